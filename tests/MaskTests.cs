/*
 * Checks that applying a mask blanks the masked points in a copy and leaves the source scan
 * unchanged. Also checks that erosion clears rows near the top and bottom and wraps across the
 * column ends.
 */
namespace OtsuFiltering.Tests
{
    using ScanDataLib;
    using Xunit;

    public class MaskTests
    {
        static unsafe OtsuFilteringResults Mask(ScanData scan, params byte[] bytes)
        {
            // The mask is sized from the scan, and the bytes are copied in row-major order, like
            // the heights.
            var mask = new OtsuFilteringResults(scan);
            for (int i = 0; i < bytes.Length; ++i)
                mask.Results[i] = bytes[i];
            return mask;
        }

        [Fact]
        public void FillBlanksMaskedPointsInALiveCloneAndLeavesTheScan()
        {
            using (ScanData scan = Scans.Make(2, 3, (row, col) => row * 3 + col))
            {
                // Mask bytes of 0 at indices 1 and 3 turn those points invalid in the full fill.
                OtsuFilteringResults mask = Mask(scan, 1, 0, 1, 0, 1, 1);
                using (ScanData all = OtsuFiltering.FillScanDataWithOtsuResults(scan, mask))
                using (ScanData second_row = OtsuFiltering.FillScanDataWithOtsuResults(scan, mask, 1, 1))
                {
                    Assert.Equal(new float[] { 0, Scans.Invalid, 2, Scans.Invalid, 4, 5 }, Scans.Values(all));
                    // With the row arguments 1, 1, only row 1 is filled, so index 1 keeps its
                    // height while index 3 is blanked.
                    Assert.Equal(new float[] { 0, 1, 2, Scans.Invalid, 4, 5 }, Scans.Values(second_row));
                    // Both fills worked on copies, so the source heights are unchanged.
                    Assert.Equal(new float[] { 0, 1, 2, 3, 4, 5 }, Scans.Values(scan));
                }
                mask.Dispose();
            }
        }

        [Fact]
        public unsafe void ErodeClearsBordersAndWrapsColumnsBothWays()
        {
            using (ScanData scan = Scans.Make(5, 6, (row, col) => 0))
            {
                byte[] bytes = new byte[30];
                // Index 13 is row 2, column 1, the only zero in the mask.
                for (int i = 0; i < 30; ++i)
                    bytes[i] = (byte)(i == 13 ? 0 : 1);
                OtsuFilteringResults mask = MorphologicalFilter.TwoDMorphologicalFilterErode(Mask(scan, bytes), 2);
                // Only row 2 is at least the radius from the top and bottom; its zero at column 1
                // erodes columns 0 to 3, and column 5 through the wrap to column 1.
                for (int i = 0; i < 30; ++i)
                    Assert.Equal(i == 16 ? 1 : 0, mask.Results[i]);
                mask.Dispose();
            }
        }
    }
}
