/*
 * Finds the Windows taskbar window and works out its screen rectangle, size and docked edge. The
 * constructor runs Initialize, which finds the window by class name and reads its rectangle;
 * CalculateDirection then picks the edge by comparing that rectangle with the monitor GetMonitor
 * selects from MonitorsInfo. The getters only read the stored APPBARDATA, so they show the taskbar
 * as it was when the instance was built.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;


namespace WebClientEngine.UI
{
    using Utils.Interop;

    public class TaskBar : IDisposable
    {
        public enum ABMsg : int
        {
            ABM_NEW = 0,
            ABM_REMOVE,
            ABM_QUERYPOS,
            ABM_SETPOS,
            ABM_GETSTATE,
            ABM_GETTASKBARPOS,
            ABM_ACTIVATE,
            ABM_GETAUTOHIDEBAR,
            ABM_SETAUTOHIDEBAR,
            ABM_WINDOWPOSCHANGED,
            ABM_SETSTATE
        }

        public enum ABEdge : int
        {
            ABE_LEFT = 0,
            ABE_TOP,
            ABE_RIGHT,
            ABE_BOTTOM
        }
        public enum ABState : int
        {
            ABS_MANUAL = 0,
            ABS_AUTOHIDE = 1,
            ABS_ALWAYSONTOP = 2,
            ABS_AUTOHIDEANDONTOP = 3
        }

        //The edge of the screen the TaskBar is docked to
        public enum TaskBarEdge : int
        {
            /// <summary>
            /// Values match ABEdge one for one, which lets GetTaskBarEdge cast between them
            /// directly.
            /// </summary>
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3
        }

        //The state of the TaskBar
        [FlagsAttribute]
        public enum TaskBarState : int
        {
            None = 0,
            AutoHide = 1,
            AlwaysTop = 2,
            /// <summary>
            /// HideButTop equals AutoHide | AlwaysTop.
            /// </summary>
            HideButTop = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public ABEdge uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr SHAppBarMessage(ABMsg dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        protected APPBARDATA _appBar;

        protected MonitorsInfo _mInfos = null;

        //Location of the monitor
        protected int _absoluteX = 0;
   

        //Default constructor
        public TaskBar()
        {
            Initialize();
        }

        //Finders
        public Point GetTaskBarLocation()
        {
            return new Point(_appBar.rc.left, _appBar.rc.top);
        }

        public Size GetTaskBarSize()
        {
            // E.g. a rectangle from (0,1040) to (1920,1080) gives a size of 1920 by 40.
            return new Size(_appBar.rc.right - _appBar.rc.left, _appBar.rc.bottom - _appBar.rc.top);
        }

        public TaskBarEdge GetTaskBarEdge()
        {
            return (TaskBarEdge)_appBar.uEdge;
        }

        /// <summary>
        /// Returns a copy of the struct, so changes to it do not reach this instance.
        /// </summary>
        public APPBARDATA Data
        {
            get
            {
                return _appBar;
            }
        }

        protected void InitTaskBarData()
        {
            Win32API.GetWindowRect(this._appBar.hWnd, ref this._appBar.rc);
            CalculateDirection();
        }

        protected void CalculateDirection()
        {

            MonitorInfo? m = GetMonitor();
            // With no matching monitor the edge keeps its default, ABE_LEFT (0).
            if (m.HasValue)
            {
                // Any rectangle starting below its monitor's top row is taken as bottom-docked.
                if (_appBar.rc.top > m.Value.monitor.top)
                {
                    _appBar.uEdge = ABEdge.ABE_BOTTOM;
                }
                else if (_appBar.rc.left - _absoluteX > 0)
                {
                    // Reached when the rectangle starts on the monitor's top row; a left edge
                    // right of the monitor's own left, e.g. 1880 on a monitor starting at 0, means
                    // right-docked.
                    _appBar.uEdge = ABEdge.ABE_RIGHT;
                }
                else if (_appBar.rc.left - _absoluteX <= 0 && _appBar.rc.top == m.Value.monitor.top && m.Value.monitor.bottom == _appBar.rc.bottom)
                {
                    // Left-docked needs the rectangle at the monitor's left edge spanning its full
                    // height; a top-left bar only 40 rows tall on a 1080-row monitor falls through
                    // to ABE_TOP.
                    _appBar.uEdge = ABEdge.ABE_LEFT;
                }
                else
                {
                    _appBar.uEdge = ABEdge.ABE_TOP;
                }
            }
        }

        
        /// <summary>
        /// Returns the first monitor whose right edge lies past the taskbar's left edge and whose
        /// rows the taskbar reaches into, so monitor order matters.
        /// </summary>
        protected MonitorInfo? GetMonitor()
        {
            foreach (var mInfo in _mInfos.Infos)
            {
                if (mInfo.monitor.right > _appBar.rc.left && mInfo.monitor.top < _appBar.rc.bottom && _appBar.rc.top < mInfo.monitor.bottom)
                {
                    // Adds rather than assigns, so each further successful call shifts the offset
                    // again.
                    _absoluteX += mInfo.monitor.left;
                    return mInfo;
                }
            }
            return null;
        }

        protected void Initialize()
        {
            this._mInfos = new MonitorsInfo();

            this._appBar = new APPBARDATA();
            // The struct size is filled in after the window handle, taken from its marshalled
            // layout.
            this._appBar.hWnd = FindWindow("Shell_TrayWnd", "");
            this._appBar.cbSize = Marshal.SizeOf(_appBar);
            
            InitTaskBarData();
        }

        public void Dispose()
        {
            // Releases the monitor list; the finalizer calls this too, so it can run more than
            // once.
            _mInfos.Dispose();
        }

        ~TaskBar()
        {
            Dispose();
        }
    }
}
