/*
 * Holds one byte per pixel in row-major order, in unmanaged memory sized from a ScanData's column
 * and row counts; Results and ResultsPtr address the same block.
 */
namespace OtsuFiltering
{
    using System;
    using ScanDataLib;

    public struct OtsuFilteringResults : IDisposable
    {
        public int Width;
        public int Height;
        public unsafe byte* Results;
        public IntPtr ResultsPtr;

        public int Length { get { return this.Width * this.Height; } }

        public unsafe OtsuFilteringResults(ScanData in_data)
        {
            this.Width = in_data.GetNumColumns();
            this.Height = in_data.GetNumRows();
            // AllocHGlobal does not zero memory, so the bytes are undefined until written.
            this.ResultsPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(this.Width * this.Height);
            this.Results = (byte*)this.ResultsPtr.ToPointer();
        }

        public unsafe void Dispose()
        {
            // Zeroing the pointer after freeing makes a repeated Dispose call do nothing.
            if (this.ResultsPtr != IntPtr.Zero)
            {
                this.Results = null;
                System.Runtime.InteropServices.Marshal.FreeHGlobal(this.ResultsPtr);
                this.ResultsPtr = IntPtr.Zero;
            }

            GC.SuppressFinalize(this);
        }
    }
}
