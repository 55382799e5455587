using System;
using System.Reflection;
using System.Windows.Forms;
using mshtml;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace WebClientEngine.UI
{
    public partial class WebRender : WebBrowser
    {
        private const int WM_CHAR = 0x0102;
        private const int WM_PARENTNOTIFY = 0x0210;
        private const int WM_DESTROY = 0x0002;

        // This is the WebBrowserSite superclass that contains an internal class 
        // (DocHostUIHandler) implementing the underlying IDocHostUIHandler2 interface.
        protected class WebBrowserSiteExt : WebBrowserSite, IServiceProvider, IDocHostShowUI
        {
            // Instantiate a NewWindowManager that will modify the way that new browser windows are created.
            private readonly NewWindowManager _manager;
            private Guid _managerId = new Guid("D2BC4C84-3F72-4a52-A604-7BCBF3982CBB");

            public WebBrowserSiteExt(WebBrowser host)
                : base(host)
            {
                _manager = new NewWindowManager();
            }
            #region IServiceProvider Members
            /// <summary>
            /// Provide custom IServiceProvider services, including the functionality to
            /// create new web browser windows.
            /// </summary>
            /// <param name="guidService"></param>
            /// <param name="riid"></param>
            /// <param name="ppvObject"></param>
            /// <returns>1 if this is a request for the new window manager, -1 for other requests.</returns>
            public int QueryService(ref Guid guidService, ref Guid
riid, out IntPtr ppvObject)
            {
                // The manager is handed out only when both the service id and the interface id
                // equal _managerId. Any other request gets a zero pointer and -1.
                if (guidService == _managerId && riid == _managerId)
                {
                    // The returned interface pointer belongs to the caller.
                    ppvObject = Marshal.GetComInterfaceForObject(_manager,
typeof(INewWindowManager));
                    if (ppvObject != IntPtr.Zero)
                        return 1;
                }
                ppvObject = IntPtr.Zero;
                return -1;
            }
            #endregion IServiceProvider Members
            #region IDocHostShowUI Members
            /// <summary>
            /// Allows the host to display its message UI instead of IE's message UI.
            /// </summary>
            /// <param name="hwnd"></param>
            /// <param name="lpstrText"></param>
            /// <param name="lpstrCaption"></param>
            /// <param name="dwType"></param>
            /// <param name="lpstrHelpFile"></param>
            /// <param name="dwHelpContext"></param>
            /// <param name="lpResult"></param>
            /// <returns></returns>
            public int ShowMessage(IntPtr hwnd, String lpstrText, String
lpstrCaption, uint dwType, String lpstrHelpFile, uint dwHelpContext, ref int
lpResult)
            {
                // Returning 0 tells the browser the message was handled, so no browser message box
                // appears and the result is reported as 0.
                lpResult = 0;
                return 0;
            }
            /// <summary>
            /// Call to allow the host to display its help UI instead of IE's help UI
            /// </summary>
            /// <param name="hwnd"></param>
            /// <param name="pszHelpFile"></param>
            /// <param name="uCommand"></param>
            /// <param name="dwData"></param>
            /// <param name="ptMouse"></param>
            /// <param name="pDispatchObjectHit"></param>
            /// <returns>0 to replace IE's help UI</returns>
            public int ShowHelp(IntPtr hwnd, String pszHelpFile, uint
uCommand, uint dwData, tagPOINT ptMouse, Object pDispatchObjectHit)
            {
                // Returning 0 suppresses the browser's own help.
                return 0;
            }
            #endregion IDocHostShowUI Members
        }
        private ClosingEventHandler _closing;
        /// <summary>
        /// We need to replace the default WebBrowserSite implementation with one that replaces
        /// some of the service providers we will need. See WebBrowserSiteExt.
        /// </summary>
        /// <returns></returns>
        protected override WebBrowserSiteBase CreateWebBrowserSiteBase()
        {
            // This site supplies the new-window manager service and the message and help handlers
            // above.
            return new WebBrowserSiteExt(this);
        }
        /// <summary>
        /// Key combinations listed in LimitedShortcut are not passed on to the browser,
        /// except for character messages.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override bool PreProcessMessage(ref Message msg)
        {
            // WParam holds the virtual-key code, and OR-ing in the current ModifierKeys gives a
            // combined Keys value. For example, Keys.N (0x4E) with Control (0x20000) gives
            // 0x2004E, which equals Keys.Control | Keys.N and is then checked against
            // LimitedShortcut.
            int key = (int)msg.WParam | (int)ModifierKeys;
            // WM_CHAR carries a character code rather than a virtual key, so typed characters are
            // never held back, even when the combined value matches a listed shortcut.
            if (msg.Msg != WM_CHAR &&
                Enum.IsDefined(typeof(LimitedShortcut), (LimitedShortcut)key))
            {
                // Skipping the base call keeps the combination away from the browser's accelerator
                // handling, and false lets it continue through normal dispatch to the host.
                return false;
            }
            return base.PreProcessMessage(ref msg);
        }
        /// <summary>
        /// Sets the container, painting and double buffering styles and paints the background.
        /// </summary>
        public WebRender()
        {
            this.SetStyle(ControlStyles.ContainerControl |
                ControlStyles.ResizeRedraw |
                ControlStyles.StandardClick |
                ControlStyles.UserMouse |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.StandardDoubleClick |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            using (System.Drawing.Graphics graphics = CreateGraphics())
            {
                InvokePaintBackground(this, new PaintEventArgs(graphics, ClientRectangle));
            }
        }
        /// <summary>
        /// Raised when a child window of the browser is destroyed.
        /// </summary>
        public event ClosingEventHandler Closing
        {
            add
            {
                _closing += value;
            }
            remove
            {
                _closing -= value;
            }
        }
        /// <summary>
        /// Watches the parent notifications of the browser's child windows and raises
        /// Closing when a child window is destroyed.
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_PARENTNOTIFY:
                    // Closing is never raised in the designer.
                    if (!DesignMode)
                    {
                        if (m.WParam.ToInt32() == WM_DESTROY)
                        {
                            if (_closing != null)
                            {
                                _closing(this, EventArgs.Empty);
                            }
                        }
                    }
                    // The notification gets default processing only and bypasses WebBrowser's
                    // WndProc.
                    DefWndProc(ref m);
                    return;
                default:
                    break;
            }
            base.WndProc(ref m);
        }
    }

}
