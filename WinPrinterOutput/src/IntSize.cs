/*
 * Rounds width and height to whole numbers; midpoints go to even, so 2.5 gives 2.
 */
using System.Windows;

namespace WinPrinterOutput
{
    public readonly struct IntSize(double width, double height)
    {
        public readonly int Width = (int)Math.Round(width, 0);
        public readonly int Height = (int)Math.Round(height, 0);

    }
}
