/*
 * Separates the raised lug surface of a scan from grooves and walls in a row-major float grid
 * where float.MaxValue marks a missing or rejected point. FindTreadSurface drives the main path.
 * It subtracts a per-column waveform and an average, then builds a trimmed convex hull from points
 * sampled in four columns. It turns each value into its signed offset from that hull and picks a
 * histogram threshold that blends the Otsu split with the fullest upper bin. Finally it labels
 * cells with byte codes and blanks everything not labelled lug surface. The hull helpers pass
 * Point lists whose X is the scan value and Y the row's radial position, and some of them sort or
 * empty the lists they receive. Parallel steps split work by row, by column or by hull half, so
 * tasks write separate cells or lists.
 */
using System;
using System.Runtime.InteropServices;
using ScanDataLib;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace OtsuFiltering
{
    public class OtsuFiltering
    {

        /// <summary>
        /// An Otsu threshold over hull offsets at or above this value makes FindTreadSurface apply
        /// another, stronger row median and compute the threshold again.
        /// </summary>
        public const int TREAD_SURFACE_THRESHOLD = 10000;

        /// <summary>
        /// Label codes stored one byte per cell, in the same row-major order as the scan values, by
        /// Characterize and RefineCharaterizationBasedOnSlope.
        /// </summary>
        private const byte char_invalid = 0;
        private const byte char_groove_bottom = 1;
        private const byte char_groove_side = 2;
        private const byte char_lug_side = 3;
        private const byte char_lug_surface = 4;
        private const byte char_pin_vent = 5;

        /// <summary>
        /// Returns a copy of in_data in which each point whose residual, after removing wave[col]
        /// plus average, falls below the threshold of all residuals becomes float.MaxValue, and
        /// every other point gets its value from in_data back. wave needs at least Columns entries.
        /// The residuals are written into the copy first so that the threshold is computed from
        /// them rather than from the raw values.
        /// </summary>
        unsafe public static ScanData TreadRejectionFilterFromHarmonic(ScanData in_data, float[] wave, float average)
        {
            ScanData result = in_data.Clone();
            float* data = in_data.GetDataArray();
            float* tmp = result.GetDataArray();
            int rows = in_data.Rows;
            int cols = in_data.Columns;
            int pos = 0;
            int col;
            float threshold;
            for (int row = 0; row < rows; ++row)
            {
                for (col = 0; col < cols; ++col)
                    tmp[pos + col] -= wave[col] + average;
                pos += cols;
            }
            // Threshold over every column with bins 100 wide; CalculateOtsuThresold averages the
            // Otsu split with the peak of the upper half of the histogram.
            threshold = CalculateOtsuThresold(result, 0, result.Columns, 100);
            pos = 0;
            for (int row = 0; row < rows; ++row)
            {
                for (int i = 0; i < cols; ++i)
                {
                    // A residual below the threshold sits low against the waveform and is
                    // rejected; otherwise the residual is replaced by the original value, so the
                    // result carries values, not residuals.
                    if (tmp[pos + i] < threshold)
                        tmp[pos + i] = float.MaxValue;
                    else
                        tmp[pos + i] = data[pos + i];
                }
                pos += cols;
            }
            return result;
        }


        /// <summary>
        /// Splits each row into 32 equal column blocks, the last one also taking the columns left
        /// over when 32 does not divide the row. In each block, points outside the lower and
        /// upper percentiles of that block's values are rejected. lower and upper are fractions of
        /// the block size. upper must stay below 1, because upper * Count is used as an index.
        /// Example: a step of 20 with lower 0.05 and upper 0.95 keeps the sorted values at indices
        /// 1 to 19.
        /// </summary>
        unsafe public static ScanData TreadRejectionFilter(ScanData in_data, double lower, double upper)
        {
            float* data = in_data.GetDataArray();
            int rows = in_data.GetNumRows();
            int cols = in_data.GetNumColumns();
            // Every cell of this buffer is written below, because the 32 blocks together cover all
            // columns; the buffer is then handed to the returned ScanData with its IntPtr.
            IntPtr result_ptr = Marshal.AllocHGlobal(rows * cols * sizeof(float));
            float* result = (float*)result_ptr.ToPointer();

            float CurrentMin;

            float CurrentMax = 0;
            int numBins = 32;
            int step = cols / numBins;
            List<float> line_values = new List<float>();
            for (int col_idx = 0; col_idx < numBins; ++col_idx)
            {
                // Example: cols 100 gives step 3, so blocks 0 to 30 cover 3 columns each and block
                // 31 covers columns 93 to 99.
                int end = col_idx == numBins - 1 ? cols : col_idx * step + step;
                for (int row_idx = 0; row_idx < rows; ++row_idx)
                {
                    int row_pos = row_idx * cols;
                    line_values.Clear();
                    CurrentMax = 0;
                    CurrentMin = 0;
                    for (int j = col_idx * step; j < end; ++j)
                    {
                        line_values.Add(data[j + row_pos]);
                    }
                    // Sorting lets both percentile bounds be read by index; a value equal to
                    // either bound is kept because the tests below are strict.
                    line_values.Sort();
                    CurrentMin = line_values[(int)(line_values.Count * lower)];
                    CurrentMax = line_values[(int)(line_values.Count * upper)];
                    for (int j = col_idx * step; j < end; ++j)
                    {
                        if (data[j + row_pos] < CurrentMin || data[j + row_pos] > CurrentMax)
                            result[j + row_pos] = float.MaxValue;
                        else
                            result[j + row_pos] = data[j + row_pos];
                    }
                }
            }
            // The result keeps in_data's X1, X2, Y1, Y2 and registration matrix.
            return new ScanData(result, result_ptr, cols, rows, in_data.X1, in_data.X2, in_data.Y1, in_data.Y2, 0, 2, in_data.RegistrationMatrix);
        }

        /// <summary>
        /// Cross product of (p0 - p1) and (p2 - p1): negative when p0, p1, p2 turn counterclockwise
        /// in a y-up frame, positive when clockwise, zero when collinear. Example: (0,0), (1,0),
        /// (1,1) gives (0-1)*(1-0) - (1-1)*(0-0) = -1.
        /// </summary>
        static double direction(Point p0, Point p1, Point p2)
        {
            return (p0.X - p1.X) * (p2.Y - p1.Y) - (p2.X - p1.X) * (p0.Y - p1.Y);
        }


        /// <summary>
        /// Sorts rawProfile in place by X, then Y, and takes its first and last points as the ends
        /// of the hull. Points between them go to upperPoints when direction is negative, which is
        /// above the chord in a y-up frame when leftPt lies left of rightPt. All others, including
        /// points on the chord, go to lowerPoints. The end points join neither list, and rawProfile
        /// must hold at least one point.
        /// </summary>
        static void partition_points(List<Point> rawProfile, List<Point> upperPoints, List<Point> lowerPoints, out Point leftPt, out Point rightPt)
        {
            rawProfile.Sort(delegate (Point p1, Point p2)
            {
                return p1.X != p2.X ? Math.Sign(p1.X - p2.X) : Math.Sign(p1.Y - p2.Y);
            });
            int leftIndex = 0;
            int rightIndex = rawProfile.Count - 1;
            leftPt = rawProfile[leftIndex];
            rightPt = rawProfile[rightIndex];
            for (int i = leftIndex + 1; i < rawProfile.Count - 1; i++)
            {
                if (direction(leftPt, rightPt, rawProfile[i]) < 0)
                    upperPoints.Add(rawProfile[i]);
                else
                    lowerPoints.Add(rawProfile[i]);
            }
        }

        /// <summary>
        /// Monotone-chain pass. Starting from leftPt, it appends the input points in their sorted
        /// order and then rightPt. After each append it drops the middle of the last three points
        /// while their turn is not strictly on the wanted side. With factor 1 a middle point below
        /// its neighbours' chord survives (lower hull); with -1 one above it survives (upper hull).
        /// Collinear middles are dropped. input ends empty and output ends with rightPt.
        /// </summary>
        static void build_half_hull(List<Point> input, List<Point> output, int factor, Point leftPt, Point rightPt)
        {
            input.Add(rightPt);
            output.Add(leftPt);

            while (input.Count != 0)
            {
                output.Add(input[0]);
                input.RemoveAt(0);
                // Popping only while three or more points remain means index 0, leftPt, is never
                // removed.
                while (output.Count >= 3)
                {
                    int i = output.Count - 1;
                    if (factor * direction(output[i - 2], output[i], output[i - 1]) > 0)
                        break;
                    output.RemoveAt(i - 1);
                }
            }

        }

        /// <summary>
        /// Both halves are built concurrently; each task consumes its own point list, fills its own
        /// hull list and gets its own copies of the end points, since Point is a struct.
        /// </summary>
        static void build_hull(List<Point> lowerPoints, List<Point> lowerHull, List<Point> upperPoints, List<Point> upperHull, Point leftPt, Point rightPt)
        {
            Parallel.Invoke(
                () => build_half_hull(lowerPoints, lowerHull, 1, leftPt, rightPt),
                () => build_half_hull(upperPoints, upperHull, -1, leftPt, rightPt)
            );
        }

        /// <summary>
        /// True when the segment p1 to p2 runs close enough to the Y axis. The normalised normal
        /// (dy, -dx) has X component dy / length, the sine of the segment's angle to the X axis.
        /// Example with threshold sin 70° ≈ 0.94: (0,0) to (1,10) gives 10/√101 ≈ 0.995 and passes,
        /// while (0,0) to (1,1) gives 0.707 and fails.
        /// </summary>
        public static bool is_tread_line(Point p1, Point p2, double threshold)
        {
            Vector vector = p2 - p1;
            Vector norm = new Vector(vector.Y, -vector.X);
            norm.Normalize();
            if (Math.Abs(norm.X) < threshold)
                return false;
            return true;
        }

        /// <summary>
        /// Joins the two half hulls into one cycle, then keeps only the run of near-Y-axis segments
        /// around the cycle's middle index.
        /// </summary>
        static void combineHullTread(List<Point> total_hull, List<Point> lowerHull, List<Point> upperHull, double HullEndPointGap, double angle_threshold_degrees)
        {
            total_hull.AddRange(lowerHull);

            upperHull.Reverse();

            // lowerHull runs from leftPt to rightPt and the reversed upperHull runs back from
            // rightPt to leftPt. Dropping its first and last entries lists each end point once, so
            // total_hull is a closed cycle without repeats.
            total_hull.AddRange(upperHull.GetRange(1, upperHull.Count - 2));

            // When the first edge is longer than HullEndPointGap, leftPt moves to the end, so that
            // long edge becomes the wrap-around edge and the middle index shifts by one.
            if ((total_hull[0] - total_hull[1]).Length > HullEndPointGap)
            {
                Point pt = total_hull[0];
                total_hull.RemoveAt(0);
                total_hull.Add(pt);
            }
            // Remove sections of the hull that do not represent the
            // tread line within the required tolerance.
            // split the hull into end points and run backwards and forwards
            // until the hull normals stop influencing the direction.
            double threshold = Math.Sin(Math.PI / 180.0 * angle_threshold_degrees);

            bool ret = true;

            // Walks backwards from the middle while each segment (i-1, i) passes. At the first
            // failure indices 0 to i-1 are removed, so total_hull[i], the failing segment's end
            // nearer the middle, becomes the first point. If the walk reaches i = 0, nothing is
            // removed.
            int i = total_hull.Count / 2;

            while (i > 0)
            {
                ret = is_tread_line(total_hull[i - 1], total_hull[i], threshold);
                if (!ret)
                    break;
                --i;
            }

            if (!ret)
            {
                total_hull.RemoveRange(0, i);
            }

            // The middle is recomputed on the shortened list. Example: 9 points whose segments 3-4
            // and 6-7 fail. The backward walk stops at i = 4 and leaves old points 4 to 8. The
            // forward walk starts at new index 2 (old 6), fails on old segment 6-7 and keeps old
            // points 4 to 6.
            i = total_hull.Count / 2;

            for (; i < total_hull.Count; ++i)
            {
                ret = is_tread_line(total_hull[i - 1], total_hull[i], threshold);
                if (!ret)
                    break;
            }

            if (!ret)
            {
                total_hull.RemoveRange(i, total_hull.Count - i);
            }
        }

        /// <summary>
        /// Computes the convex hull of points and trims it to the near-Y-axis run around its
        /// middle, with the end-point gap fixed at 75000. points is sorted in place by
        /// partition_points and must not be empty.
        /// </summary>
        public static List<Point> CalculateConvexHullTread(List<Point> points, double angle_threshold_degrees)
        {
            List<Point> upperPoints = new List<Point>();
            List<Point> lowerPoints = new List<Point>();
            List<Point> lowerHull = new List<Point>();
            List<Point> upperHull = new List<Point>();
            Point leftPt, rightPt;

            partition_points(points, upperPoints, lowerPoints, out leftPt, out rightPt);

            build_hull(lowerPoints, lowerHull, upperPoints, upperHull, leftPt, rightPt);

            List<Point> hull = new List<Point>();

            combineHullTread(hull, lowerHull, upperHull, 75000, angle_threshold_degrees);

            return hull;
        }

        /// <summary>
        /// Appends one Point per valid row of the given column, X being the stored value and Y the
        /// row's radial position; rows holding float.MaxValue are skipped. curr_ptr steps by
        /// Columns to walk down the column.
        /// </summary>
        unsafe static void AddPoints(ScanData data, List<Point> points, int column)
        {
            float* in_ptr = data.GetDataArray();
            int curr_ptr = column;
            for (int row = 0; row < data.Rows; ++row)
            {
                float curr_value = in_ptr[curr_ptr];
                if (curr_value != float.MaxValue)
                {
                    double radial_pos = data.ConvertRowToRadialPos(row);
                    points.Add(new Point(curr_value, radial_pos));
                }
                curr_ptr += data.Columns;
            }
        }

        /// <summary>
        /// Trapezoid form of the shoelace formula over the points as a closed ring, the last point
        /// joined back to the first. The absolute value makes the winding order irrelevant.
        /// Example: (0,0), (1,0), (1,1), (0,1) sums 0 + 0 - 1 + 0 = -1, area 1. An empty list gives
        /// 0.
        /// </summary>
        public static double PolygonArea(List<Point> Points)
        {
            int count = Points.Count;
            double area = 0.0;

            for (int p = 0; p < count; p++)
            {
                int next = (p + 1) % count;
                area += (Points[next].X - Points[p].X) * (Points[next].Y + Points[p].Y) / 2;
            }

            return Math.Abs(area);
        }

        /// <summary>
        /// Builds a hull from points sampled in four columns, then runs 20 outlier rounds. Each
        /// round finds the interior hull point whose removal shrinks the polygon area most and
        /// deletes one matching entry from the sample points. It then rebuilds the hull, so a
        /// single spike cannot hold the hull out.
        /// </summary>
        public static List<Point> CaclulateHull(ScanData scan, int start_column, int num_cols)
        {
            List<Point> points = new List<Point>();
            // Sampled columns are start_column plus 0, num_cols/3, 2*num_cols/3 and 3*num_cols/4
            // in integer division; for example num_cols 1200 from column 0 samples columns 0, 400,
            // 800 and 900.
            AddPoints(scan, points, start_column);
            AddPoints(scan, points, start_column + num_cols / 3);
            AddPoints(scan, points, start_column + 2 * num_cols / 3);
            AddPoints(scan, points, start_column + 3 * num_cols / 4);

            double angle_threshold_degrees = 70;

            List<Point> total_hull = CalculateConvexHullTread(points, angle_threshold_degrees);

            for (int j = 0; j < 20; ++j)
            {
                int minIndex = 0;
                double minArea = double.MaxValue;
                // Only interior indices are tried, so the hull's first and last points are never
                // picked. With fewer than three hull points the loop is skipped and minIndex stays
                // 0. Strict < keeps the earliest index on ties.
                for (int i = 1; i < total_hull.Count - 1; ++i)
                {
                    List<Point> temp_points = new List<Point>(total_hull);
                    temp_points.RemoveAt(i);
                    double area = PolygonArea(temp_points);
                    if (area < minArea)
                    {
                        minArea = area;
                        minIndex = i;
                    }
                }
                Point p = total_hull[minIndex];
                // List.Remove deletes only the first point equal by value, so duplicates leave the
                // sample set one per round.
                points.Remove(p);
                total_hull = CalculateConvexHullTread(points, angle_threshold_degrees);
            }
            return total_hull;
        }

        /// <summary>
        /// This methods smoothens out area that get falsely characterized 
        /// as lug tops.
        /// </summary>
        unsafe public static void RefineCharaterizationBasedOnSlope(ScanData in_data, byte* characterization, double lug_angle_threshold_degrees)
        {
            float* data = in_data.GetDataArray();
            int rows = in_data.Rows;
            int cols = in_data.Columns;
            // Compared below with the X component of the fitted line's unit normal; 45 degrees
            // gives about 0.707.
            double lug_angle_threshold = Math.Cos(lug_angle_threshold_degrees * Math.PI / 180.0);
            // Columns run in parallel. Each task only reads data and writes characterization at
            // cells of its own column. characterization must hold one byte per scan cell in
            // row-major order.
            Parallel.For(0, cols, col =>
            {
                for (int curr_row = 0; curr_row < rows; ++curr_row)
                {
                    int pos = curr_row * in_data.Columns + col;
                    float Pc = data[pos];
                    if (Pc != float.MaxValue)
                    {
                        // Look first behind.
                        int prev_row = -1;
                        // Nearest valid row above the current one; prev_row stays -1 when the
                        // current row is the first valid row in the column.
                        for (int j = curr_row - 1; j != -1; --j)
                        {
                            int prev_pos = j * in_data.Columns + col;
                            float prev_val = data[prev_pos];
                            if (prev_val != float.MaxValue)
                            {
                                prev_row = j;
                                break;
                            }
                        }
                        // No background data found; Look ahead.
                        if (prev_row == -1)
                        {
                            // For the first valid row of a column the "previous" point comes from
                            // below. The next search then starts past it, so the fit uses the
                            // current row and the two following valid rows.
                            for (int j = curr_row + 1; j < rows; ++j)
                            {
                                int prev_pos = j * in_data.Columns + col;
                                float prev_val = data[prev_pos];
                                if (prev_val != float.MaxValue)
                                {
                                    prev_row = j;
                                    break;
                                }
                            }
                        }
                        int next_row = -1;

                        // Starting after the later of prev_row and curr_row keeps the three rows
                        // distinct.
                        for (int j = Math.Max(prev_row + 1, curr_row + 1); j < rows; ++j)
                        {
                            int next_pos = j * in_data.Columns + col;
                            float next_val = data[next_pos];
                            if (next_val != float.MaxValue)
                            {
                                next_row = j;
                                break;
                            }
                        }
                        if (next_row != -1)
                        {
                            // Got a valid prev point, and a valid next point.
                            int pos_prev = prev_row * in_data.Columns + col;
                            float Pp = data[pos_prev];
                            int pos_next = next_row * in_data.Columns + col;
                            float Pn = data[pos_next];

                            // The three points use radial position as x and the stored value as y.
                            // Centring them on their mean makes Sxx, Syy and Sxy the entries of
                            // the 2x2 scatter matrix S.
                            double x1_x = in_data.ConvertRowToRadialPos(prev_row);
                            double x2_x = in_data.ConvertRowToRadialPos(curr_row);
                            double x3_x = in_data.ConvertRowToRadialPos(next_row);

                            double x1_y = Pp;
                            double x2_y = Pc;
                            double x3_y = Pn;

                            double Xbar = (x1_x + x2_x + x3_x) / 3;
                            double Ybar = (x1_y + x2_y + x3_y) / 3;

                            x1_x = x1_x - Xbar;
                            x2_x = x2_x - Xbar;
                            x3_x = x3_x - Xbar;

                            x1_y = x1_y - Ybar;
                            x2_y = x2_y - Ybar;
                            x3_y = x3_y - Ybar;

                            double Sxx = (x1_x * x1_x) + (x2_x * x2_x) + (x3_x * x3_x);
                            double Syy = (x1_y * x1_y) + (x2_y * x2_y) + (x3_y * x3_y);
                            double Sxy = (x1_x * x1_y) + (x2_x * x2_y) + (x3_x * x3_y);
                            double Syx = Sxy;

                            // a is the trace and b the determinant of S, so mu1 and mu2 are its
                            // larger and smaller eigenvalues.
                            double a = Sxx + Syy;
                            double b = (Sxx * Syy) - (Sxy * Syx);

                            double mu1 = a / 2 + Math.Sqrt((a * a / 4) - b);
                            double mu2 = a / 2 - Math.Sqrt((a * a / 4) - b);

                            // Since (S - mu1 I)(S - mu2 I) = 0, applying (S - mu I) to (1,1)
                            // yields an eigenvector of the other eigenvalue. So v1 lies along the
                            // best-fit line and v2 along its normal.
                            Vector v1 = new Vector(Sxx + Syx - mu2, Syy + Sxy - mu2);
                            Vector v2 = new Vector(Sxx + Syx - mu1, Syy + Sxy - mu1);

                            v1.Normalize();
                            v2.Normalize();

                            // A normal within the threshold angle of the radial axis means the
                            // value changes faster than radial position, a slope above 1 at 45
                            // degrees. Example: (0,0), (1,2), (2,4) give Sxx 2, Syy 8, Sxy 4, mu1
                            // 10, mu2 0, and v2 = (-4,2)/√20. Its |X| of 0.894 exceeds 0.707, so
                            // lug surface or groove bottom becomes lug side.
                            if (Math.Abs(v2.X) > lug_angle_threshold)
                            {
                                byte curr_char = characterization[pos];

                                // Group: 0 is NaN,
                                //        1 is Grove Bottom,
                                //        2 is Groove Side,
                                //        3 is Lug Side,
                                //        4 is Lug Top.
                                if (curr_char == char_lug_surface)
                                    characterization[pos] = char_lug_side;
                                else if (curr_char == char_groove_bottom)
                                    characterization[pos] = char_lug_side;
                            }
                        }
                        // else there is no valid next point.
                        // Nothing much we can do in such cases.
                    }
                }
            });
        }

        /// <summary>
        /// Copies size bytes into a new block from Marshal.AllocHGlobal; the caller frees it with
        /// Marshal.FreeHGlobal, as Characterize does.
        /// </summary>
        unsafe public static byte* CopyChar(byte* src, int size)
        {
            byte* dest = (byte*)Marshal.AllocHGlobal(size).ToPointer();
            for (int i = 0; i < size; ++i)
                dest[i] = src[i];
            return dest;
        }

        // The following function replaces values in full size char_surface
        // array to reflect initial characterization of the regions.
        unsafe public static void Characterize(ScanData in_data, byte* characterization, float init_threshold)
        {
            float* data = in_data.GetDataArray();
            int rows = in_data.Rows;
            int cols = in_data.Columns;

            // First pass: float.MaxValue becomes invalid, values below init_threshold become
            // groove bottom and all others lug surface.
            for (int row = 0; row < rows; ++row)
            {
                int pos = row * in_data.Columns;
                for (int col = 0; col < cols; ++col)
                {
                    float tmp = data[pos + col];

                    if (tmp == float.MaxValue)
                    {
                        characterization[pos + col] = char_invalid;
                    }
                    else if (tmp < init_threshold)
                    {
                        characterization[pos + col] = char_groove_bottom;
                    }
                    else
                        characterization[pos + col] = char_lug_surface;
                }
            }

            // Slope refinement runs on the first-pass labels, so steep points are already lug side
            // before the jump test looks for pairs of lug surface.
            RefineCharaterizationBasedOnSlope(in_data, characterization, 45);

            // The jump pass reads characterization and writes this copy, so a mark made for one
            // pair does not change what later pairs in the row compare.
            byte* tmp_surface = CopyChar(characterization, rows * cols);


            for (int row = 0; row < rows; ++row)
            {
                int pos = row * in_data.Columns;
                for (int col = 1; col < cols; ++col)
                {
                    byte curr_char = characterization[pos + col];
                    byte prev_char = characterization[pos + col - 1];

                    if (curr_char == char_lug_surface && prev_char == char_lug_surface)
                    {
                        float curr_height = data[pos + col];
                        float prev_height = data[pos + col - 1];
                        // Neighbouring lug-surface cells whose values differ by more than 150 are
                        // both relabelled lug side; for example 1000 next to 1200 differ by 200.
                        if (Math.Abs(curr_height - prev_height) > 150)
                        {
                            tmp_surface[pos + col] = char_lug_side;
                            tmp_surface[pos + col - 1] = char_lug_side;
                        }
                    }
                }
            }


            for (int row = 0; row < rows; ++row)
            {
                int pos = row * in_data.Columns;
                // Isolated lug-surface cells in the copy, with neither horizontal neighbour lug
                // surface, become lug side; every other interior cell takes the copy's label.
                // Columns 0 and cols-1 are not written, so they keep the labels from the slope
                // pass.
                for (int col = 1; col < cols - 1; ++col)
                {
                    byte prev = tmp_surface[pos + col - 1];
                    byte curr = tmp_surface[pos + col];
                    byte next = tmp_surface[pos + col + 1];

                    if (curr == char_lug_surface && prev != char_lug_surface && next != char_lug_surface)
                        characterization[pos + col] = char_lug_side;
                    else
                        characterization[pos + col] = curr;
                }
            }
            // Frees the block allocated by CopyChar.
            Marshal.FreeHGlobal((IntPtr)tmp_surface);
        }

        /// <summary>
        /// Subtracts harmonic[col] plus average from every cell of each column in place; harmonic
        /// needs at least Columns entries.
        /// </summary>
        unsafe private static void SubtractWaveAndAverage(ScanData data, float[] harmonic, float average)
        {
            int rows = data.Rows;
            int cols = data.Columns;
            float* ptr = data.GetDataArray();

            for (int i = 0; i < rows; ++i)
            {
                int pos = i * cols;
                for (int j = 0; j < cols; ++j)
                {
                    float* inVal = ptr + (pos + j);
                    *inVal -= harmonic[j] + average;
                }
            }
        }

        /// <summary>
        /// Adds harmonic[col] plus average to every cell in place, the reverse of
        /// SubtractWaveAndAverage for the same arguments.
        /// </summary>
        unsafe private static void AddWaveAndAverage(ScanData data, float[] harmonic, float average)
        {
            int rows = data.Rows;
            int cols = data.Columns;
            float* ptr = data.GetDataArray();

            for (int i = 0; i < rows; ++i)
            {
                int pos = i * cols;
                for (int j = 0; j < cols; ++j)
                {
                    float* inVal = ptr + (pos + j);
                    *inVal += harmonic[j] + average;
                }
            }
        }

        /// <summary>
        /// Returns a row-median-filtered copy of scan where every cell not labelled lug surface is
        /// float.MaxValue. Short valid runs closed by such a cell are cleared too. The hull,
        /// offsets, threshold and labels all come from working copies.
        /// </summary>
        unsafe public static ScanData FindTreadSurface(ScanData scan, int filter_level, IDebug m_debug)
        {
            m_debug = null;

            // One label byte per cell, filled by Characterize and freed just before the return.
            IntPtr surface_ptr = Marshal.AllocHGlobal(scan.Rows * scan.Columns);
            byte* surface = (byte*)surface_ptr.ToPointer();

            List<int> orders = new List<int>();

            orders.Add(1);
            orders.Add(2);
            orders.Add(3);
            orders.Add(4);

            using (ScanData single_row = scan.SingleRowReduction(scan.Rows / 2))
            {

                using (ScanData no_invalid = single_row.LineFillInvalids())
                {
                    // info.waveform comes from TreadRROFilter with orders 1 to 4 on the reduction
                    // after LineFillInvalids, while the average is taken from the reduction before
                    // filling.
                    ScanData.HarmonicInfo info = no_invalid.TreadRROFilter(orders.ToArray());
                    float average = single_row.Average();
                    ScanData tread = scan.Clone();

                    // tread is the copy returned to the caller; its rows are median filtered with
                    // filter_level before anything reads from it.
                    tread.MedianFilterRows(filter_level);

                    float* tread_ptr = tread.GetDataArray();

                    using (ScanData harmonic_removed = tread.Clone())
                    {
                        // Hull points and offsets are taken from this copy, with the per-column
                        // waveform and average removed, not from scan.
                        SubtractWaveAndAverage(harmonic_removed, info.waveform, average);

                        if (m_debug != null)
                            m_debug.ShowDebugScan("Harmonic Subtraction Result", harmonic_removed);

                        using (ScanData from_hull = scan.Clone())
                        {
                            // The hull samples columns 0, Columns/3, 2*Columns/3 and 3*Columns/4.
                            List<Point> hull = CaclulateHull(harmonic_removed, 0, scan.Columns);

                            // from_hull is overwritten with each point's signed value-axis offset
                            // from the hull at the same radial position, or float.MaxValue where
                            // no hull segment spans that position.
                            FilterByDistanceToHull(harmonic_removed, from_hull, hull, 0, scan.Columns);

                            if (m_debug != null)
                                m_debug.ShowDebugScan("Filter Distance To Hull", from_hull);

                            float Bmax = 0;
                            // Tries at most four times. Each retry applies a stronger row median
                            // (2, 3, 4) until the threshold drops below
                            // TREAD_SURFACE_THRESHOLD. If it never does, the last threshold is
                            // used anyway, on the data it was taken from.
                            for (int i = 1; i < 5; ++i)
                            {
                                Bmax = CalculateOtsuThresold(from_hull, 0, scan.Columns, 100);
                                if (Bmax < TREAD_SURFACE_THRESHOLD || i == 4)
                                    break;
                                from_hull.MedianFilterRows(i + 1);
                                if (m_debug != null)
                                    m_debug.ShowDebugScan("Median " + i, from_hull);

                            }
                            // Labels come from the offsets and the last threshold computed;
                            // afterwards only lug-surface cells keep their values in tread and
                            // from_hull.
                            Characterize(from_hull, surface, Bmax);

                            int rows = from_hull.Rows;
                            int cols = from_hull.Columns;

                            float* from_hull_ptr = from_hull.GetDataArray();

                            for (int row = 0; row < rows; ++row)
                            {
                                int pos = row * cols;
                                for (int col = 0; col < cols; ++col)
                                {
                                    if (surface[pos + col] != char_lug_surface)
                                    {
                                        tread_ptr[pos + col] = float.MaxValue;
                                        from_hull_ptr[pos + col] = float.MaxValue;
                                    }
                                }
                            }

                            if (m_debug != null)
                                m_debug.ShowDebugScan("Flat Data Before Std Deviation", from_hull);

                            int max_blob_size = 20;

                            // Clears short runs of valid cells along each row, and a run is
                            // checked only when an invalid cell ends it, so a run reaching the
                            // row's last column stays. Example: valid columns 5 to 14 ended by
                            // column 15 give 15 - 5 = 10 < 20. Columns 5 to 15 then become
                            // float.MaxValue in both grids.
                            for (int row = 0; row < rows; ++row)
                            {
                                int pos = row * cols;
                                int start = -1;
                                for (int col = 0; col < cols; ++col)
                                {
                                    if (from_hull_ptr[pos + col] == float.MaxValue)
                                    {
                                        if (start != -1)
                                        {
                                            if (col - start < max_blob_size)
                                            {
                                                // The loop starts at col, the invalid cell that
                                                // ended the run, so rewriting it changes nothing.
                                                for (int i = col; i >= start; i--)
                                                {
                                                    tread_ptr[pos + i] = float.MaxValue;
                                                    from_hull_ptr[pos + i] = float.MaxValue;
                                                }
                                            }
                                            start = -1;
                                        }
                                    }
                                    else
                                    {
                                        if (start == -1)
                                            start = col;
                                    }
                                }
                            }

                            if (m_debug != null)
                                m_debug.ShowDebugScan("Flat Data After Blob", from_hull);
                        }
                    }
                    if (m_debug != null)
                        m_debug.ShowDebugScan("Tread", tread);
                    // tread sits outside every using block and belongs to the caller; the label
                    // map is freed here.
                    Marshal.FreeHGlobal(surface_ptr);
                    return tread;
                }
            }
        }

        /// <summary>
        /// Writes into dest, for the given columns of each row, the signed value-axis distance from
        /// each valid point in scan to the hull. For each segment whose ends differ in Y, t places
        /// the point's radial position along it; t outside 0 to 1 means the segment does not span
        /// it, and the nearest crossing wins. Example: segment (100,0) to (200,10) and point
        /// (180,5) give t 0.5, crossing 150, offset 30.
        /// </summary>
        unsafe public static void FilterByDistanceToHull(ScanData scan, ScanData dest, List<Point> hull, int start_column, int num_cols)
        {
            float* profile_values = scan.GetDataArray();
            float* offset_map = dest.GetDataArray();
            // Rows run in parallel and each task writes only its own row of dest. Both grids are
            // indexed with dest.Columns, so they need the same width.
            Parallel.For(0, scan.Rows, i =>
            {
                int row_pos = i * dest.Columns + start_column;

                for (int j = 0; j < num_cols; ++j)
                {

                    float value = profile_values[row_pos + j];
                    if (value == float.MaxValue)
                    {
                        offset_map[row_pos + j] = float.MaxValue;
                        continue;
                    }
                    Point pt = new Point(value, scan.ConvertRowToRadialPos(i));
                    Point closest = new Point(double.NaN, double.NaN);
                    double distance = double.MaxValue;


                    for (int k = 0; k < hull.Count - 1; ++k)
                    {
                        double p1_p2_x = hull[k + 1].X - hull[k].X;
                        double p1_p2_y = hull[k + 1].Y - hull[k].Y;

                        // A segment with no Y extent cannot be crossed at one radial position;
                        // skipping it also avoids dividing by zero.
                        if (p1_p2_y == 0)
                            continue;

                        double t = (pt.Y - hull[k].Y) / p1_p2_y;
                        double x_value = t * p1_p2_x + hull[k].X;
                        // check for validity of the formula.
                        if (t < 0 || t > 1)
                            continue;

                        Point pR = new Point(x_value, t * p1_p2_y + hull[k].Y);
                        double distancetoPR = Math.Abs(pR.X - pt.X);
                        if (distancetoPR < distance)
                        {
                            closest = pR;
                            distance = distancetoPR;
                        }
                    }
                    // closest stays NaN only when no segment spans the point's radial position,
                    // and such a point is rejected.
                    if (double.IsNaN(closest.X))
                    {
                        offset_map[row_pos + j] = float.MaxValue;
                    }
                    else
                    {
                        // Positive when the point lies at a larger value than the hull crossing,
                        // negative when smaller.
                        double diff = pt.X - closest.X;
                        offset_map[row_pos + j] = (float)diff;
                    }
                }
            });
        }

        /// <summary>
        /// Keeps values at or above the threshold from CalculateOtsuThresold, then rejects points
        /// around jumps between row neighbours, then every point left with a rejected neighbour.
        /// Neighbours wrap around the row ends, pairing column 0 with the last column.
        /// </summary>
        unsafe public static ScanData TreadRejectionBySlope(ScanData in_data, int bin_size)
        {
            int rows = in_data.GetNumRows();
            int cols = in_data.GetNumColumns();

            double max_bins;
            double min_bins;

            int col_idx = 0;
            int pos = 0;
            int len = cols;
            ScanData tmp = in_data.Clone();
            float Bmax = CalculateOtsuThresold(tmp, 0, tmp.Columns, bin_size);
            float* data = tmp.GetDataArray();
            int row;

            min_bins = double.MaxValue;
            max_bins = double.MinValue;

            for (row = 0; row < rows; ++row)
            {
                for (col_idx = 0; col_idx < len; ++col_idx)
                {
                    float mark = data[pos + col_idx];
                    if (mark != float.MaxValue)
                    {
                        double curr = mark;
                        if (curr >= Bmax)
                        {
                            if (curr > max_bins)
                            {
                                max_bins = curr;
                            }
                            if (curr < min_bins)
                            {
                                min_bins = curr;
                            }
                        }
                        // Values below the threshold become float.MaxValue in tmp itself, so the
                        // jump pass compares only kept points.
                        if (curr < Bmax)
                        {
                            data[pos + col_idx] = float.MaxValue;
                        }
                    }
                }
                pos += len;
            }

            pos = 0;

            ScanData good_data = tmp.Clone();

            min_bins = double.MaxValue;
            max_bins = double.MinValue;

            for (row = 0; row < rows; ++row)
            {
                for (col_idx = 0; col_idx < cols; ++col_idx)
                {
                    int p_col = col_idx - 1;
                    if (p_col < 0)
                        p_col += cols;
                    int n_col = col_idx + 1;
                    n_col = n_col % cols;

                    // The jump tests read tmp and write good_data, so a rejection made for one
                    // column does not hide that point from the next column's tests.
                    double prev = tmp.GetDataPoint(row, p_col);
                    double current = tmp.GetDataPoint(row, col_idx);
                    double next = tmp.GetDataPoint(row, n_col);

                    // Example: prev 500, current 520, next 760. The 240 jump rejects next, prev to
                    // next at 260 rejects current, and prev stays since 500 to 520 is only 20.
                    if (prev != float.MaxValue && current != float.MaxValue)
                    {
                        if (Math.Abs(prev - current) > 150)
                        {
                            good_data.SetDataPoint(row, p_col, float.MaxValue);
                        }

                        if (next != float.MaxValue)
                        {
                            if (Math.Abs(current - next) > 150)
                            {
                                good_data.SetDataPoint(row, n_col, float.MaxValue);
                            }
                            if (Math.Abs(prev - next) > 200)
                            {
                                good_data.SetDataPoint(row, col_idx, float.MaxValue);
                            }

                        }
                    }
                }
            }

            ScanData result = good_data.Clone();
            for (row = 0; row < rows; ++row)
            {
                for (col_idx = 0; col_idx < cols; ++col_idx)
                {
                    double c_value = good_data.GetDataPoint(row, col_idx);

                    if (c_value != float.MaxValue)
                    {
                        int p_col = col_idx - 1;
                        if (p_col < 0)
                            p_col += cols;
                        int n_col = col_idx + 1;
                        n_col = n_col % cols;
                        double p_value = good_data.GetDataPoint(row, p_col);
                        double n_value = good_data.GetDataPoint(row, n_col);

                        // A point survives only if both wrapped neighbours survived the jump pass.
                        // Reading good_data and writing result removes one point at each edge
                        // rather than cascading along the row.
                        if (p_value == float.MaxValue || n_value == float.MaxValue)
                        {
                            result.SetDataPoint(row, col_idx, float.MaxValue);
                        }
                    }
                }
            }
            // Both intermediate copies are disposed; result belongs to the caller.
            tmp.Dispose();
            good_data.Dispose();
            return result;
        }

        /// <summary>
        /// Returns a new grid of each point's signed offset from hull, as FilterByDistanceToHull
        /// computes it. Offsets below the threshold of those offsets become float.MaxValue. The
        /// returned values are offsets, not in_data's values.
        /// </summary>
        unsafe public static ScanData TreadRejectionBySlope(ScanData in_data, List<Point> hull, int bin_size)
        {
            int rows = in_data.GetNumRows();
            int cols = in_data.GetNumColumns();
            // FilterByDistanceToHull writes every column of each row into this buffer, which is
            // handed to the new ScanData with its IntPtr.
            IntPtr tmp_ptr = Marshal.AllocHGlobal(rows * cols * sizeof(float));
            float* tmp_data = (float*)tmp_ptr.ToPointer();

            ScanData tmp = new ScanData(
                tmp_data,
                tmp_ptr,
                cols, rows,
                in_data.X1, in_data.X2, in_data.Y1, in_data.Y2, 0, 2, in_data.RegistrationMatrix);

            FilterByDistanceToHull(in_data, tmp, hull, 0, cols);

            double max_bins;
            double min_bins;

            float Bmax = CalculateOtsuThresold(tmp, 0, in_data.Columns, bin_size);

            int pos = 0;
            int col_idx = 0;
            int len = tmp.Columns;
            float* tmp_pos = tmp.GetDataArray();


            min_bins = double.MaxValue;
            max_bins = double.MinValue;

            for (int row = 0; row < rows; ++row)
            {
                for (col_idx = 0; col_idx < len; ++col_idx)
                {
                    float mark = tmp_pos[pos + col_idx];
                    if (mark != float.MaxValue)
                    {
                        double curr = mark;
                        if (curr >= Bmax)
                        {
                            if (curr > max_bins)
                            {
                                max_bins = curr;
                            }
                            if (curr < min_bins)
                            {
                                min_bins = curr;
                            }
                        }
                        if (curr < Bmax)
                        {
                            tmp_pos[pos + col_idx] = float.MaxValue;
                        }
                    }
                }
                pos += len;
            }
            return tmp;
        }

        /// <summary>
        /// Thresholds the valid values in columns start_column to start_column + num_cols - 1 of
        /// every row. Values fall into bins bin_size wide starting at the minimum. The Otsu split
        /// bin and the fullest bin of the upper half are averaged and mapped back to a value.
        /// </summary>
        static unsafe public float CalculateOtsuThresold(ScanData in_data, int start_column, int num_cols, int bin_size)
        {
            float* ptr = in_data.GetDataArray();

            int rows = in_data.Rows;
            int total_count = num_cols * rows;
            int bad = 0;
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int row = 0; row < rows; ++row)
            {
                int start_pos = row * in_data.Columns + start_column;
                for (int col = 0; col < num_cols; ++col)
                {
                    float value = ptr[start_pos + col];
                    if (value > max && value != float.MaxValue)
                    {
                        max = value;
                    }
                    if (value < min && value != float.MaxValue)
                    {
                        min = value;
                    }
                }
            }

            // ceil(range / bin_size) + 1 bins leave room for the maximum; min 0, max 1000 and
            // bin_size 100 give 11 bins, with 1000 in bin 10.
            int[] bin = new int[(int)Math.Ceiling(((max - min) / bin_size)) + 1];

            for (int row = 0; row < rows; ++row)
            {
                int start_pos = row * in_data.Columns + start_column;
                for (int col = 0; col < num_cols; ++col)
                {
                    float value = ptr[start_pos + col];
                    if (value != float.MaxValue)
                    {
                        // The offset from min is truncated to an int before integer division, so
                        // 199.9 above min with bin_size 100 lands in bin 1.
                        int position = ((int)(value - min)) / bin_size;
                        bin[position]++;
                    }
                    else
                        bad++;
                }
            }
            // total sums bin index times count, so the class means below are in bin units.
            long cnt = 0, total = 0;
            for (int ii = 0; ii < bin.Length; ii++)
            {
                cnt += bin[ii];
                total += ii * bin[ii];
            }

            // total_count now counts only valid samples, matching the histogram.
            total_count -= bad;
            // Start from 0, as the lug tops are usually higher compared to grooves.
            long back = 0;
            double sum_back = 0;
            double Bvariance = 0;
            double Bmax = 0, Bstep = 0;

            int peak = int.MinValue;
            int peak_bin = 0;

            // Find the fullest bin in the upper half of the histogram.
            for (int ii = bin.Length / 2; ii < bin.Length; ++ii)
            {
                // Strict > keeps the first of equally full bins; with 11 bins the search covers
                // bins 5 to 10.
                if (bin[ii] > peak)
                {
                    peak = bin[ii];
                    peak_bin = ii;
                }
            }
            // Bins 0 to ii form the lower class. The scan stops once the upper class would be
            // empty, and >= lets a later split win a tie in between-class variance.
            for (int ii = 0; ii < bin.Length; ++ii)
            {
                back += bin[ii];
                if (back != 0)
                {
                    long fore = total_count - back;
                    if (fore == 0)
                        break;
                    sum_back += ii * bin[ii]; // Calculate sum of background.
                    double mb = sum_back / back;
                    double mf = (total - sum_back) / fore;
                    // Calculate Between Class Variance
                    double bv = back * fore * (mb - mf) * (mb - mf);
                    if (bv >= Bvariance)
                    {
                        Bvariance = bv;
                        Bstep = ii;
                    }
                }
            }
            // Averaging with the peak bin moves the cut towards the upper cluster and can land on
            // a half bin. Example: Otsu bin 3, peak bin 8, bin_size 100 and min 0 give step 5.5
            // and threshold 550.
            Bstep = (Bstep + peak_bin) / 2;

            Bmax = Bstep * bin_size + min;
            return (float)Bmax;
        }

        /// <summary>
        /// Builds a 0/1 mask over the whole grid. A cell gets 1 when its value is valid and at or
        /// above the lower edge of the fullest bin in the histogram's upper half.
        /// </summary>
        unsafe public static OtsuFilteringResults OtsuFilterGeometryData(ScanData in_data, int bin_size)
        {
            float* ptr = in_data.GetDataArray();

            int rows = in_data.GetNumRows();
            int cols = in_data.GetNumColumns();
            int total_count = rows * cols;
            int bad = 0;
            float min, max;

            // min and max start from the last cell when it is valid, so the scan below stops one
            // short of it; otherwise they start from the opposite extremes.
            if (ptr[total_count - 1] != float.MaxValue)
            {
                min = ptr[total_count - 1];
                max = ptr[total_count - 1];
            }
            else
            {
                min = float.MaxValue;
                max = float.MinValue;
            }

            for (int ll = 0; ll < total_count - 1; ll++)
            {
                if (ptr[ll] > max && ptr[ll] != float.MaxValue)
                {
                    max = ptr[ll];
                }

                if (ptr[ll] < min && ptr[ll] != float.MaxValue)
                {
                    min = ptr[ll];
                }
            }

            int[] bin = new int[(int)Math.Ceiling(((max - min) / bin_size)) + 1];
            for (int jj = 0; jj < total_count; jj++)
            {
                if (ptr[jj] != float.MaxValue)
                {
                    int position = ((int)(ptr[jj] - min)) / bin_size;
                    bin[position]++;
                }
                else
                    bad++;
            }

            long cnt = 0, total = 0;
            for (int ii = 0; ii < bin.Length; ii++)
            {
                cnt += bin[ii];
                total += ii * bin[ii];
            }

            total_count -= bad;
            // Start from 0, as the lug tops are usually higher compared to grooves.
            long back = 0;
            double sum_back = 0;
            double Bvariance = 0;
            double Bmax = 0;
            int Bstep = 0;

            int peak = int.MinValue;
            int peak_bin = 0;

            // Find the fullest bin in the upper half of the histogram.
            for (int ii = bin.Length / 2; ii < bin.Length; ++ii)
            {
                if (bin[ii] > peak)
                {
                    peak = bin[ii];
                    peak_bin = ii;
                }
            }

            for (int ii = 0; ii < bin.Length; ++ii)
            {
                back += bin[ii];
                if (back != 0)
                {
                    long fore = total_count - back;
                    if (fore == 0)
                        break;
                    sum_back += ii * bin[ii]; // Calculate sum of background.
                    double mb = sum_back / back;
                    double mf = (total - sum_back) / fore;
                    // Calculate Between Class Variance
                    double bv = back * fore * (mb - mf) * (mb - mf);
                    if (bv >= Bvariance)
                    {
                        Bvariance = bv;
                        Bstep = ii;
                    }
                }
            }

            // The threshold is the peak bin's lower edge using min truncated to an int; min 12.7,
            // peak_bin 7 and bin_size 100 give 712.
            Bmax = peak_bin * bin_size + (int)min;

            OtsuFilteringResults results = new OtsuFilteringResults(in_data);

            byte* res_ptr = results.Results;

            // The loop variable walks flat cell indices, not rows: each of the first
            // results.Length values gets 1 or 0, and invalid cells get 0.
            for (int row = 0; row < results.Length; ++row)
            {
                if (ptr[row] != float.MaxValue)
                {
                    if (ptr[row] >= Bmax)
                        res_ptr[row] = 1;
                    else
                        res_ptr[row] = 0;
                }
                else
                    res_ptr[row] = 0;
            }

            return results;
        }

        /// <summary>
        /// Returns a copy of in_data with every cell whose mask byte is 0 set to float.MaxValue.
        /// Mask and grid are both indexed as row * results.Width + col, so Width must equal the
        /// grid's column count.
        /// </summary>
        unsafe static public ScanData FillScanDataWithOtsuResults(ScanData in_data, OtsuFilteringResults results)
        {
            ScanData data = in_data.Clone();
            float* in_ptr = data.GetDataArray();
            byte* res_ptr = results.Results;

            for (int row = 0; row < data.Rows; ++row)
            {
                int pos = row * results.Width;

                for (int col = 0; col < results.Width; ++col)
                {
                    if (res_ptr[pos + col] == 0)
                    {
                        in_ptr[pos + col] = float.MaxValue;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Works like the overload above but only on rows start to end, both inclusive; other rows
        /// keep their values even where the mask is 0.
        /// </summary>
        unsafe static public ScanData FillScanDataWithOtsuResults(ScanData in_data, OtsuFilteringResults results, int start, int end)
        {
            ScanData data = in_data.Clone();
            float* in_ptr = data.GetDataArray();
            byte* res_ptr = results.Results;

            for (int row = start; row <= end; ++row)
            {
                int pos = row * results.Width;

                for (int col = 0; col < results.Width; ++col)
                {
                    if (res_ptr[pos + col] == 0)
                    {
                        in_ptr[pos + col] = float.MaxValue;
                    }
                }
            }

            return data;
        }
    }
}
