/*
 * Mirrors the Win32 monitor-information layout with the full and work-area rectangles. The
 * comparer sorts monitors by the right edge of the full rectangle, so 1920 sorts before 3840.
 */
using System.Collections.Generic;
using Utils.Interop;

namespace WebClientEngine.UI
{
    public struct MonitorInfo
    {
        private const uint MONITORINFOF_PRIMARY = 1;

        public uint size;

        public RECT monitor;

        public RECT work;

        public uint flags;

        public bool IsPrimary
        {
            get
            {
                // Exact equality, so any other set flag bit makes this false.
                if (this.flags == MONITORINFOF_PRIMARY)
                    return true;
                return false;
            }
        }
    }

    class MonitorComparer : System.Collections.Generic.IComparer<MonitorInfo>
    {
        public int Compare(MonitorInfo x, MonitorInfo y)
        {
            return x.monitor.right - y.monitor.right;
        }
    }
}
