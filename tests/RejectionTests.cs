namespace OtsuFiltering.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using ScanDataLib;
    using Xunit;

    public class RejectionTests
    {
        const float X = Scans.Invalid;

        [Fact]
        public void PercentilesAreTakenInEachOfThe32Blocks()
        {
            // Blocks of 5 columns, each 100 higher than the one before: 30% and 70% keep the
            // block's sorted values at indices 1 to 3. The last block also takes the 2 columns
            // left over, so its 7 values keep indices 2 to 4.
            float[] pattern = { 5, 1, 3, 2, 4 };
            using (ScanData scan = Scans.Make(1, 162, (row, col) => pattern[col % 5] + 100 * System.Math.Min(col / 5, 31)))
            using (ScanData kept = OtsuFiltering.TreadRejectionFilter(scan, 0.3, 0.7))
            {
                float[] expected = Scans.Values(scan).Select((v, col) => v % 100 >= 2 && v % 100 <= 4 ? v : X).ToArray();
                Assert.Equal(expected, Scans.Values(kept));
            }
        }

        [Fact]
        public void HarmonicIsRemovedBeforeTheThresholdAndHeightsAreKept()
        {
            float[] wave = { 0, 3000, 0, -3000, 0, 3000, 0, -3000 };
            float[] lug = { 1000, 1000, 0, 0, 1000, 1000, 0, 0 };
            using (ScanData scan = Scans.Make(1, 8, (row, col) => 5000 + wave[col] + lug[col]))
            using (ScanData kept = OtsuFiltering.TreadRejectionFilterFromHarmonic(scan, wave, 5000))
                Assert.Equal(new float[] { 6000, 9000, X, X, 6000, 9000, X, X }, Scans.Values(kept));
        }

        [Fact]
        public void SlopeRejectionRemovesGroovesStepsAndPointsBesideThem()
        {
            // The Otsu threshold is 950; the ramp through 1120 loses its centre, the step of 180
            // from 1240 both of its points, and then every point beside an invalid one goes.
            using (ScanData scan = Scans.Of(18, 0, 0, 0, 1000, 1000, 1000, 1000, 1000, 1120, 1240, 1240, 1240, 1240, 1420, 1420, 1420, 1420, 0))
            using (ScanData kept = OtsuFiltering.TreadRejectionBySlope(scan, 100))
                Assert.Equal(new float[] { X, X, X, X, 1000, 1000, 1000, X, X, X, 1240, X, X, X, X, 1420, X, X }, Scans.Values(kept));
        }

        [Fact]
        public void HullOffsetsBelowTheirThresholdAreRejected()
        {
            var hull = new List<Point> { new Point(1000, 0), new Point(1000, 300) };
            using (ScanData scan = Scans.Make(4, 2, (row, col) => col == 0 ? 1000 : 0))
            using (ScanData offsets = OtsuFiltering.TreadRejectionBySlope(scan, hull, 100))
                Assert.Equal(new float[] { 0, X, 0, X, 0, X, 0, X }, Scans.Values(offsets));
        }
    }
}
