// Stand-in for ScanDataLib's ScanData: only the members that src/ calls, each doing the real work.
namespace ScanDataLib
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Windows.Media;

    /// <summary>
    /// Rows x Columns heights in unmanaged memory, row-major (index row*Columns+col);
    /// float.MaxValue marks an invalid point. Rows run radially from Y1 to Y2.
    /// </summary>
    public unsafe class ScanData : IDisposable
    {
        public class HarmonicInfo
        {
            /// <summary>One value per column: the fitted harmonics summed, without the mean.</summary>
            public float[] waveform;
        }

        private float* data;
        private IntPtr data_ptr;
        private readonly int format;
        private readonly int version;

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double X1 { get; private set; }
        public double X2 { get; private set; }
        public double Y1 { get; private set; }
        public double Y2 { get; private set; }
        public Matrix RegistrationMatrix { get; private set; }

        /// <summary>Takes over data_ptr, an AllocHGlobal buffer that data points into; Dispose frees it.</summary>
        public ScanData(float* data, IntPtr data_ptr, int cols, int rows, double x1, double x2, double y1, double y2, int format, int version, Matrix registration)
        {
            this.data = data;
            this.data_ptr = data_ptr;
            this.Columns = cols;
            this.Rows = rows;
            this.X1 = x1;
            this.X2 = x2;
            this.Y1 = y1;
            this.Y2 = y2;
            this.format = format;
            this.version = version;
            this.RegistrationMatrix = registration;
        }

        public int GetNumRows() { return this.Rows; }

        public int GetNumColumns() { return this.Columns; }

        public float* GetDataArray() { return this.data; }

        public float GetDataPoint(int row, int col) { return this.data[row * this.Columns + col]; }

        public void SetDataPoint(int row, int col, float value) { this.data[row * this.Columns + col] = value; }

        public double ConvertRowToRadialPos(int row)
        {
            return this.Rows < 2 ? this.Y1 : this.Y1 + (this.Y2 - this.Y1) * row / (this.Rows - 1);
        }

        public ScanData Clone()
        {
            return this.CopyRows(0, this.Rows, this.Y1, this.Y2);
        }

        public ScanData SingleRowReduction(int row)
        {
            double y = this.ConvertRowToRadialPos(row);
            return this.CopyRows(row, 1, y, y);
        }

        private ScanData CopyRows(int first_row, int rows, double y1, double y2)
        {
            int count = rows * this.Columns;
            IntPtr ptr = Marshal.AllocHGlobal(count * sizeof(float));
            float* copy = (float*)ptr.ToPointer();
            float* from = this.data + first_row * this.Columns;
            for (int i = 0; i < count; ++i)
                copy[i] = from[i];
            return new ScanData(copy, ptr, this.Columns, rows, this.X1, this.X2, y1, y2, this.format, this.version, this.RegistrationMatrix);
        }

        /// <summary>The mean of the valid points.</summary>
        public float Average()
        {
            double sum = 0;
            int count = 0;
            for (int i = 0; i < this.Rows * this.Columns; ++i)
            {
                if (this.data[i] != float.MaxValue)
                {
                    sum += this.data[i];
                    ++count;
                }
            }
            return (float)(sum / count);
        }

        /// <summary>
        /// A copy in which each invalid point is interpolated linearly between the nearest valid
        /// points of its row, or takes the nearest valid value at the row's ends.
        /// </summary>
        public ScanData LineFillInvalids()
        {
            ScanData result = this.Clone();
            for (int row = 0; row < this.Rows; ++row)
            {
                float* line = result.data + row * this.Columns;
                int prev = -1;
                for (int col = 0; col <= this.Columns; ++col)
                {
                    if (col < this.Columns && line[col] == float.MaxValue)
                        continue;
                    for (int gap = prev + 1; gap < col; ++gap)
                    {
                        if (prev == -1)
                            line[gap] = col < this.Columns ? line[col] : float.MaxValue;
                        else if (col == this.Columns)
                            line[gap] = line[prev];
                        else
                            line[gap] = line[prev] + (line[col] - line[prev]) * (gap - prev) / (col - prev);
                    }
                    prev = col;
                }
            }
            return result;
        }

        /// <summary>
        /// Fits the harmonics of the given orders over the columns of the first row, taking all
        /// columns as one turn, and returns their sum for each column.
        /// </summary>
        public HarmonicInfo TreadRROFilter(int[] orders)
        {
            int n = this.Columns;
            float[] wave = new float[n];
            foreach (int order in orders)
            {
                double a = 0, b = 0;
                for (int col = 0; col < n; ++col)
                {
                    double angle = 2 * Math.PI * order * col / n;
                    a += this.data[col] * Math.Cos(angle);
                    b += this.data[col] * Math.Sin(angle);
                }
                for (int col = 0; col < n; ++col)
                {
                    double angle = 2 * Math.PI * order * col / n;
                    wave[col] += (float)(2.0 / n * (a * Math.Cos(angle) + b * Math.Sin(angle)));
                }
            }
            return new HarmonicInfo { waveform = wave };
        }

        /// <summary>
        /// In place: each valid point becomes the median of the valid points within level columns
        /// of it on its row; invalid points stay invalid.
        /// </summary>
        public void MedianFilterRows(int level)
        {
            float[] line = new float[this.Columns];
            List<float> window = new List<float>();
            for (int row = 0; row < this.Rows; ++row)
            {
                float* values = this.data + row * this.Columns;
                for (int col = 0; col < this.Columns; ++col)
                    line[col] = values[col];
                for (int col = 0; col < this.Columns; ++col)
                {
                    if (line[col] == float.MaxValue)
                        continue;
                    window.Clear();
                    for (int j = Math.Max(0, col - level); j <= Math.Min(this.Columns - 1, col + level); ++j)
                    {
                        if (line[j] != float.MaxValue)
                            window.Add(line[j]);
                    }
                    window.Sort();
                    int mid = window.Count / 2;
                    values[col] = window.Count % 2 == 1 ? window[mid] : (window[mid - 1] + window[mid]) / 2;
                }
            }
        }

        public void Dispose()
        {
            if (this.data_ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.data_ptr);
                this.data_ptr = IntPtr.Zero;
                this.data = null;
            }
        }
    }
}
