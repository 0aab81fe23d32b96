namespace OtsuFiltering.Tests
{
    using ScanDataLib;
    using Xunit;

    public class OtsuTests
    {
        const float X = Scans.Invalid;

        [Fact]
        public void ThresholdIsMidwayBetweenTheOtsuSplitAndTheUpperPeakOfTheValidPointsInRange()
        {
            // Columns 1 to 4 hold 0, 0, 500, 1000 and four invalid points; columns 0 and 5 are
            // out of range. Bins of 100: the split is bin 4, the upper peak bin 5, so 4.5 * 100.
            using (ScanData scan = Scans.Of(6, -3000, 0, 0, 500, X, 4000, -3000, 1000, X, X, X, 4000))
                Assert.Equal(450f, OtsuFiltering.CalculateOtsuThresold(scan, 1, 4, 100));
        }

        [Fact]
        public unsafe void MaskKeepsValidPointsFromTheUpperPeakBin()
        {
            using (ScanData scan = Scans.Of(6, 0, 0, 500, 1000, 1000, X))
            {
                OtsuFilteringResults mask = OtsuFiltering.OtsuFilterGeometryData(scan, 100);
                byte[] bytes = new byte[mask.Length];
                for (int i = 0; i < mask.Length; ++i)
                    bytes[i] = mask.Results[i];
                Assert.Equal(new byte[] { 0, 0, 0, 1, 1, 0 }, bytes);
                // A second Dispose, which the dispose pattern allows, frees nothing more.
                mask.Dispose();
                mask.Dispose();
            }
        }
    }
}
