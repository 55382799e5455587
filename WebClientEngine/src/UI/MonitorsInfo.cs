/*
 * Collects one MonitorInfo record per display monitor by letting EnumDisplayMonitors call
 * MonitorEnum for each one, then sorts the list with MonitorComparer. The constructor fills the
 * list and UpdateInfo refreshes it. CalculateUnitedDesktop merges the monitor rectangles into one
 * bounding rectangle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Utils.Interop;

namespace WebClientEngine.UI
{
    public class MonitorsInfo : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hmon, ref MonitorInfo mi);


        protected List<MonitorInfo> _monitors = null;
        public MonitorsInfo()
        {
            _monitors = new List<MonitorInfo>();
            UpdateInfo();
        }

        ~MonitorsInfo()
        {
            Dispose();
        }


        protected bool MonitorEnum(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
        {
            MonitorInfo mi = new MonitorInfo();
            // GetMonitorInfo needs the size field set to the struct's byte size before the call.
            mi.size = (uint)Marshal.SizeOf(mi);

            bool success = GetMonitorInfo(hMonitor, ref mi);
            // The record is added even if GetMonitorInfo fails, and returning false then stops the
            // enumeration early.
            _monitors.Add(mi);

            return success;
        }

        /// <summary>
        /// The list is cleared first, so each call leaves one entry per current monitor.
        /// </summary>
        public void UpdateInfo()
        {
            this._monitors.Clear();
            MonitorEnumDelegate monitorDeleg = new MonitorEnumDelegate(this.MonitorEnum);
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, monitorDeleg, IntPtr.Zero);

            this._monitors.Sort(new MonitorComparer());
        }

        public RECT CalculateUnitedDesktop()
        {
            // The rectangle starts at all zeros, so the origin always lies inside the result. A
            // single monitor spanning (100,0) to (2020,1080) gives (0,0,2020,1080), and an empty
            // list gives all zeros.
            RECT rect = new RECT();
            foreach(var info in _monitors)
            {
                rect.left = Math.Min(rect.left, info.monitor.left);
                rect.top = Math.Min(rect.top, info.monitor.top);
                rect.right = Math.Max(rect.right, info.monitor.right);
                rect.bottom = Math.Max(rect.bottom, info.monitor.bottom);
            }

            return rect;
        }

        public List<MonitorInfo> Infos { get { return _monitors; } }


        public void Dispose()
        {
            _monitors.Clear();
        }

    

        protected delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);
    }
}
