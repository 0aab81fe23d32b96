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
