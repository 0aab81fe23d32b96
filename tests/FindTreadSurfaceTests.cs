namespace OtsuFiltering.Tests
{
    using System;
    using ScanDataLib;
    using Xunit;

    public class FindTreadSurfaceTests
    {
        [Fact]
        public void KeepsLugPointsAndBlanksGrooves()
        {
            const int rows = 40, cols = 256;
            // Lugs 24 columns wide with a crowned top, grooves 8 wide, a run-out wave over one
            // turn and a few invalid points.
            Func<int, int, float> height = (row, col) => (float)(
                (col % 32 < 24 ? 10000 - 2.0 * (row - 20) * (row - 20) : 2000)
                + 300 * Math.Sin(2 * Math.PI * col / cols));
            using (ScanData scan = Scans.Make(rows, cols, (row, col) =>
                (row == 5 && col == 26) || (row == 20 && col == 60) || (row == 20 && col == 3) ? Scans.Invalid : height(row, col)))
            using (ScanData tread = OtsuFiltering.FindTreadSurface(scan, 1, null))
            {
                for (int row = 0; row < rows; ++row)
                    for (int col = 0; col < cols; ++col)
                        if (col % 32 >= 24)
                            Assert.Equal(Scans.Invalid, tread.GetDataPoint(row, col));
                // Row 20's first lug is cut by its invalid point; its other lugs are kept.
                for (int col = 32; col < cols; ++col)
                    if (col % 32 < 24)
                        Assert.InRange(tread.GetDataPoint(20, col), height(20, col) - 10, height(20, col) + 10);
            }
        }
    }
}
