namespace OtsuFiltering.Tests
{
    using System.Collections.Generic;
    using System.Windows;
    using ScanDataLib;
    using Xunit;

    public class HullTests
    {
        const float X = Scans.Invalid;

        [Fact]
        public void TreadHullKeepsTheLugLineAndCutsTheShoulders()
        {
            // (height, radial) points: a lug line with steep shoulders, and grooves at 0.
            double[] lug = { 200, 990, 1000, 1000, 1000, 990, 200 };
            var points = new List<Point>();
            for (int i = 0; i < lug.Length; ++i)
            {
                points.Add(new Point(lug[i], i * 100));
                points.Add(new Point(0, i * 100));
            }
            Assert.Equal(
                new[] { new Point(990, 100), new Point(1000, 200), new Point(1000, 400), new Point(990, 500) },
                OtsuFiltering.CalculateConvexHullTread(points, 70));
        }

        [Fact]
        public void ScanHullRunsAlongTheLugTops()
        {
            // Even columns are crowned lugs, odd ones grooves; the hull samples both, and prunes
            // the spike on row 10.
            using (ScanData scan = Scans.Make(30, 8, (row, col) => col % 2 == 0 ? 1000 - (row - 15) * (row - 15) + (row == 10 && col == 2 ? 500 : 0) : 0))
            {
                List<Point> hull = OtsuFiltering.CaclulateHull(scan, 0, 8);
                Assert.True(hull.Count > 10);
                foreach (Point p in hull)
                    Assert.Equal(1000 - (p.Y / 100 - 15) * (p.Y / 100 - 15), p.X);
            }
        }

        [Fact]
        public void TreadLineAndAreaRules()
        {
            // A 45 degree segment has a normal of X 0.707.
            Assert.True(OtsuFiltering.is_tread_line(new Point(0, 0), new Point(100, 100), 0.70));
            Assert.False(OtsuFiltering.is_tread_line(new Point(0, 0), new Point(100, 100), 0.71));
            var rectangle = new List<Point> { new Point(0, 0), new Point(3, 0), new Point(3, 2), new Point(0, 2) };
            Assert.Equal(6, OtsuFiltering.PolygonArea(rectangle));
            rectangle.Reverse();
            Assert.Equal(6, OtsuFiltering.PolygonArea(rectangle));
        }

        [Fact]
        public void OffsetsAreSignedAlongTheHullAndInvalidWhereNoSegmentSpansTheRow()
        {
            // The hull rises from 1000 at row 0 to 1200 at row 2 and does not reach row 3.
            var hull = new List<Point> { new Point(1000, 0), new Point(1200, 200) };
            using (ScanData scan = Scans.Of(2, 1200, X, 1200, 900, 1200, 900, 1200, 900))
            using (ScanData dest = scan.Clone())
            {
                OtsuFiltering.FilterByDistanceToHull(scan, dest, hull, 0, 2);
                Assert.Equal(new float[] { 200, X, 100, -200, 0, -300, X, X }, Scans.Values(dest));
            }
        }
    }
}
