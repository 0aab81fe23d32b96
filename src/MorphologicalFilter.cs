/*
 * Erodes a width-by-height byte mask: an output pixel stays 1 only when every input pixel in the
 * square window of side 2*radius+1 around it is nonzero. Rows within radius of the top or bottom
 * are forced to 0, while the window wraps across the left and right edges. The result goes into a
 * new unmanaged buffer that replaces the input's freed buffer.
 */
namespace OtsuFiltering
{
    using System;

    public class MorphologicalFilter
    {
        public static unsafe OtsuFilteringResults TwoDMorphologicalFilterErode(OtsuFilteringResults in_data, int radius)
        {
            var new_data = System.Runtime.InteropServices.Marshal.AllocHGlobal(in_data.Length);
            var new_data_ptr = (byte*)new_data.ToPointer();
            var old_data = in_data.Results;

            for (int i = 0; i < in_data.Length; ++i)
            {
                // Every pixel starts as 1 and the scan below only clears pixels, so a pixel
                // survives only if no zero lies in its window.
                new_data_ptr[i] = 1;
            }

            // top layers
            for (int row = 0; row < Math.Min(radius, in_data.Height); ++row)
            {
                var data_row = row * in_data.Width;
                for (int col = 0; col < in_data.Width; ++col)
                {
                    new_data_ptr[data_row + col] = 0;
                }
            }

            // bottom layers
            for (int row = Math.Max(0, in_data.Height - radius); row < in_data.Height; ++row)
            {
                var data_row = row * in_data.Width;
                for (int col = 0; col < in_data.Width; ++col)
                {
                    new_data_ptr[data_row + col] = 0;
                }
            }

            for (int row = radius; row < (in_data.Height - radius); ++row)
            {
                var data_row = row * in_data.Width;
                for (int col = 0; col < in_data.Width; ++col)
                {
                    for (int window_row = -radius; window_row <= radius; ++window_row)
                    {
                        var data_window_row = (row + window_row) * in_data.Width;
                        for (int window_col = -radius; window_col <= radius; window_col++)
                        {
                            var scan_col = col + window_col;
                            if (scan_col < 0)
                            {
                                // C# % keeps the dividend's sign, so with width 10 a scan_col of
                                // -2 gives -2 % 10 = -2, then (-2 + 10) % 10 = 8.
                                scan_col = ((scan_col % in_data.Width) + in_data.Width) % in_data.Width;
                            }

                            // Columns wrap right too, so the last column with radius 2 reads
                            // columns 0 and 1.
                            if (scan_col >= in_data.Width)
                            {
                                scan_col = scan_col % in_data.Width;
                            }

                            var data = old_data[data_window_row + scan_col];
                            if (data == 0)
                            {
                                new_data_ptr[data_row + col] = 0;
                                // Setting window_row to radius before the break also ends the
                                // outer window loop, so the first zero found stops this pixel's
                                // scan.
                                window_row = radius;
                                break;
                            }
                        }
                    }
                }
            }

            in_data.Results = new_data_ptr;
            // The struct was passed by value, so only the returned copy holds the new pointer.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(in_data.ResultsPtr);
            in_data.ResultsPtr = new_data;

            return in_data;
        }
    }
}
