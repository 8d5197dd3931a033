using System.Windows;

namespace WinPrinterOutput
{
    public static class SizeExtensions
    {
        public static Size Rotate(this Size intSize)
        {
            return new Size(intSize.Height, intSize.Width);
        }
        public static bool IsPortrait(this Size size)
        {
            // A square size is not portrait.
            return size.Width < size.Height;
        }

    }
}
