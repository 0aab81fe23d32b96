namespace OtsuFiltering.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Media;
    using ScanDataLib;

    /// <summary>Builds scans for the tests, as a caller of the library does.</summary>
    static class Scans
    {
        public const float Invalid = float.MaxValue;

        /// <summary>A scan whose rows run radially from 0 to 100 per row.</summary>
        public static unsafe ScanData Make(int rows, int cols, Func<int, int, float> height)
        {
            IntPtr ptr = Marshal.AllocHGlobal(rows * cols * sizeof(float));
            float* data = (float*)ptr.ToPointer();
            for (int row = 0; row < rows; ++row)
                for (int col = 0; col < cols; ++col)
                    data[row * cols + col] = height(row, col);
            return new ScanData(data, ptr, cols, rows, 0, cols, 0, (rows - 1) * 100, 0, 2, Matrix.Identity);
        }

        /// <summary>A scan of the given heights, row-major, cols a row.</summary>
        public static ScanData Of(int cols, params float[] heights)
        {
            return Make(heights.Length / cols, cols, (row, col) => heights[row * cols + col]);
        }

        /// <summary>The heights of a scan, row-major.</summary>
        public static unsafe float[] Values(ScanData scan)
        {
            float[] values = new float[scan.Rows * scan.Columns];
            Marshal.Copy((IntPtr)scan.GetDataArray(), values, 0, values.Length);
            return values;
        }
    }
}
