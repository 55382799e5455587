/*
 * Runs a delegate under the token held in expProcToken. The constructor calls the virtual
 * Initialize to fill it, and Impersonate wraps the call in that token's impersonation, or runs it
 * directly while the field is zero. Dispose closes the token once.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace Utils
{
    /// <summary>
    /// Runs code under a duplicated token. The base takes the token of this process; where no
    /// token can be had, the code runs as the process itself.
    /// </summary>
    public class ProcessImpersonation : IDisposable
    {
        protected IntPtr expProcToken = IntPtr.Zero;

        public ProcessImpersonation()
        {
            Initialize();
        }

        ~ProcessImpersonation()
        {
            Dispose();
        }

        /// <summary>
        /// Runs from the base constructor, so an override runs before the derived constructor's
        /// body.
        /// </summary>
        protected virtual void Initialize()
        {
            IntPtr procToken = IntPtr.Zero;
            try
            {
                if (Interop.Win32API.OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0002 | 0x0004 | 0x0008, ref procToken) != 0)
                {
                    Interop.Win32API.DuplicateToken(procToken, 2, ref expProcToken);
                }
            }
            finally
            {
                // Only the duplicate is kept; the opened token is closed whether or not
                // duplication succeeded.
                if (procToken != IntPtr.Zero)
                {
                    Interop.Win32API.CloseHandle(procToken);
                }
            }
        }

        public object Impersonate(Invoker del)
        {
            if (expProcToken == IntPtr.Zero)
            {
                return del();
            }
            using (WindowsImpersonationContext context = WindowsIdentity.Impersonate(expProcToken))
            {
                return del();
            }
        }

        public void Dispose()
        {
            if (expProcToken != IntPtr.Zero)
            {
                Interop.Win32API.CloseHandle(expProcToken);
                // Zeroing makes a later Dispose, such as the finalizer's, a no-op.
                expProcToken = IntPtr.Zero;
            }
        }
    }
}
