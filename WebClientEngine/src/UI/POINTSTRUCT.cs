/*
 * Holds an x, y pair of ints in declaration order for native calls.
 */
using System.Runtime.InteropServices;

namespace WebClientEngine.UI
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTSTRUCT
    {
        public int x;
        public int y;

        public POINTSTRUCT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
