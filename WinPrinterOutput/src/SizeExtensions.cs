/*
 * Swaps a Size's sides; portrait means strictly taller than wide, so a square is not portrait.
 */
using System.Windows;

namespace WinPrinterOutput
{
    public static class SizeExtensions
    {
        public static Size Rotate(this Size size)
        {
            return new Size(size.Height, size.Width);
        }
        public static bool IsPortrait(this Size size)
        {
            return size.Width < size.Height;
        }

    }
}
