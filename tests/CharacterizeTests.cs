namespace OtsuFiltering.Tests
{
    using ScanDataLib;
    using Xunit;

    public class CharacterizeTests
    {
        const byte Invalid = 0, GrooveBottom = 1, LugSide = 3, LugSurface = 4;

        static unsafe byte[] Labels(ScanData scan, float threshold)
        {
            byte[] labels = new byte[scan.Rows * scan.Columns];
            fixed (byte* ptr = labels)
                OtsuFiltering.Characterize(scan, ptr, threshold);
            return labels;
        }

        [Fact]
        public void LabelsByThresholdThenStepsAndSinglePixels()
        {
            // One row, so no slope: a step of 300 makes both its points lug side, and so does a
            // lone lug pixel between grooves; the end columns keep their first labels.
            using (ScanData scan = Scans.Of(11, 500, 500, 800, 800, 800, 0, 800, 0, Scans.Invalid, 800, 800))
                Assert.Equal(
                    new[] { LugSurface, LugSide, LugSide, LugSurface, LugSurface, GrooveBottom, LugSide, GrooveBottom, Invalid, LugSurface, LugSurface },
                    Labels(scan, 100));
        }

        [Fact]
        public void SlopeTakesThreeDistinctRowsAtTheFirstValidRow()
        {
            // One column, radially: invalid, flat, flat, a steep rise, flat.
            float[] column = { Scans.Invalid, 0, 0, 1000, 1000 };
            using (ScanData scan = Scans.Make(5, 1, (row, col) => column[row]))
            {
                byte[] labels = Labels(scan, -1);
                Assert.Equal(Invalid, labels[0]);
                Assert.Equal(LugSide, labels[1]);
                Assert.Equal(LugSurface, labels[4]);
            }
        }
    }
}
