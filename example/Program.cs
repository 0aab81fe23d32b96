/*
 * Builds a synthetic tread scan in unmanaged memory and prints how many valid points survive three
 * paths. The paths are FindTreadSurface, an Otsu mask eroded with radius 2, and that mask applied
 * by FillScanDataWithOtsuResults. Using blocks dispose each ScanData.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using OtsuFiltering;
using ScanDataLib;

/// <summary>
/// Builds a small synthetic tread scan (lugs, grooves, a run-out wave, a few invalid points), finds
/// its tread surface, then masks it by Otsu, erodes the mask and applies it.
/// </summary>
static class Program
{
    const int Rows = 40, Columns = 256;

    static unsafe ScanData MakeTread()
    {
        // The ScanData built below takes over ptr, so disposing the scan in Main frees this
        // buffer.
        IntPtr ptr = Marshal.AllocHGlobal(Rows * Columns * sizeof(float));
        float* data = (float*)ptr.ToPointer();
        for (int row = 0; row < Rows; ++row)
        {
            for (int col = 0; col < Columns; ++col)
            {
                // Each 32-column pitch has 24 lug columns and 8 groove columns; for example, row
                // 0, column 0 gets 10000 - 800 + 0 = 9200.
                bool lug = col % 32 < 24;
                double crown = -2.0 * (row - Rows / 2) * (row - Rows / 2);
                double runout = 300 * Math.Sin(2 * Math.PI * col / Columns);
                data[row * Columns + col] = (float)((lug ? 10000 + crown : 2000) + runout);
            }
        }
        // float.MaxValue marks a point invalid, so the first line printed reads 10237 of 10240.
        data[5 * Columns + 26] = data[20 * Columns + 60] = data[33 * Columns + 250] = float.MaxValue;
        return new ScanData(data, ptr, Columns, Rows, 0, Columns, 0, Rows * 100, 0, 2, Matrix.Identity);
    }

    static unsafe int Valid(ScanData scan)
    {
        int count = 0;
        for (int i = 0; i < scan.Rows * scan.Columns; ++i)
            count += scan.GetDataArray()[i] != float.MaxValue ? 1 : 0;
        return count;
    }

    static unsafe void Main()
    {
        using (ScanData scan = MakeTread())
        using (ScanData surface = OtsuFiltering.OtsuFiltering.FindTreadSurface(scan, 1, null))
        {
            Console.WriteLine("scan: {0} of {1} points valid", Valid(scan), Rows * Columns);
            Console.WriteLine("FindTreadSurface kept {0}", Valid(surface));
            OtsuFilteringResults mask = OtsuFiltering.OtsuFiltering.OtsuFilterGeometryData(scan, 100);
            mask = MorphologicalFilter.TwoDMorphologicalFilterErode(mask, 2);
            int set = 0;
            // Adding the mask bytes counts the kept points while every entry is 0 or 1.
            for (int i = 0; i < mask.Length; ++i)
                set += mask.Results[i];
            Console.WriteLine("eroded Otsu mask kept {0}", set);
            using (ScanData masked = OtsuFiltering.OtsuFiltering.FillScanDataWithOtsuResults(scan, mask))
                Console.WriteLine("FillScanDataWithOtsuResults kept {0}", Valid(masked));
            // The mask is freed only after FillScanDataWithOtsuResults has finished reading it.
            mask.Dispose();
        }
    }
}
