// Stand-in for ScanDataLib's IDebug: FindTreadSurface's caller hands one in, or null.
namespace ScanDataLib
{
    public interface IDebug
    {
        void ShowDebugScan(string title, ScanData scan);
    }
}
