/*
 * Exposes a COM-visible local storage object with a lazily created shared instance: Instance
 * builds it on the first call and returns that same object afterwards. Dispose, which the
 * finalizer also runs, does nothing.
 */
using System;
using System.Runtime.InteropServices;
using Utils;

namespace WebClientEngine
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class LocalStorage : Marshaler, ILocalStorage, IDisposable
    {
        private static LocalStorage instance = null;

        /// <summary>
        /// Being public, this constructor lets callers create separate objects alongside the shared
        /// one returned by Instance.
        /// </summary>
        public LocalStorage()
        { }

        ~LocalStorage()
        {
            Dispose();
        }

        public static LocalStorage Instance()
        {
            if (instance == null)
            {
                instance = new LocalStorage();
            }
            return instance;
        }
        #region IDispose

        public void Dispose()
        {

        }
        #endregion IDispose
    }
}
