using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using mshtml;

namespace WebClientEngine.UI
{
    /// <summary>
    /// The COM IServiceProvider through which the browser asks its site for services, such as the
    /// new window manager.
    /// </summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
    }

    /// <summary>
    /// Lets the host show the browser's message boxes and help itself.
    /// </summary>
    [ComImport, Guid("C4D244B0-D43E-11CF-893B-00AA00BDCE1A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDocHostShowUI
    {
        [PreserveSig]
        int ShowMessage(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string lpstrText, [MarshalAs(UnmanagedType.LPWStr)] string lpstrCaption,
            uint dwType, [MarshalAs(UnmanagedType.LPWStr)] string lpstrHelpFile, uint dwHelpContext, ref int lpResult);

        [PreserveSig]
        int ShowHelp(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszHelpFile, uint uCommand, uint dwData, tagPOINT ptMouse,
            [MarshalAs(UnmanagedType.IDispatch)] object pDispatchObjectHit);
    }

    /// <summary>
    /// Asked by the browser before it opens a new window.
    /// </summary>
    [ComImport, Guid("D2BC4C84-3F72-4a52-A604-7BCBF3982CBB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INewWindowManager
    {
        [PreserveSig]
        int EvaluateNewWindow([MarshalAs(UnmanagedType.LPWStr)] string pszUrl, [MarshalAs(UnmanagedType.LPWStr)] string pszName,
            [MarshalAs(UnmanagedType.LPWStr)] string pszUrlContext, [MarshalAs(UnmanagedType.LPWStr)] string pszFeatures,
            [MarshalAs(UnmanagedType.Bool)] bool fReplace, uint dwFlags, uint dwUserActionTime);
    }

    /// <summary>
    /// Refuses every new browser window: the page lives in the one window of the program.
    /// </summary>
    [ComVisible(true)]
    public class NewWindowManager : INewWindowManager
    {
        private const int E_FAIL = unchecked((int)0x80004005);

        public int EvaluateNewWindow(string pszUrl, string pszName, string pszUrlContext, string pszFeatures, bool fReplace, uint dwFlags, uint dwUserActionTime)
        {
            return E_FAIL;
        }
    }

    /// <summary>
    /// Key combinations kept from the browser (see WebRender.PreProcessMessage).
    /// </summary>
    public enum LimitedShortcut
    {
        CtrlN = Keys.Control | Keys.N,
        CtrlO = Keys.Control | Keys.O,
        CtrlP = Keys.Control | Keys.P,
        CtrlL = Keys.Control | Keys.L,
        F5 = Keys.F5
    }
}
