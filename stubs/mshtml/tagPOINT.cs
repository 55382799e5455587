// Stand-in for Microsoft's mshtml interop assembly (Microsoft.mshtml.dll), which no package
// registry serves. It holds the one type the project uses: mshtml.tagPOINT, the point that
// IDocHostShowUI.ShowHelp receives.
namespace mshtml
{
    public struct tagPOINT
    {
        public int x;
        public int y;
    }
}
