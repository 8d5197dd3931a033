/*
 * Declares the image helpers used for printing. They open a file stream, decode a bitmap frame
 * together with its colour context, and produce a processed bitmap for a product pixel size from
 * profile, invert and adjustment settings.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace WinPrinterOutput
{
    public enum ProfileOption
    {
        None,
        sRgb,
        AdobeRgb,
        File,
    }

    public interface IImageHelpers
    {
        (BitmapFrame frame, ColorContext colorContext) GetBitmapFrameWithContext(Stream stream);
        Stream GetFileStream(string fileName, int count = 3);

        (BitmapSource bitmapSource, ColorContext colorProfile) GetBitmapsource(BitmapSource bitmapSource,
            ColorContext colorContext, ProfileSettings profileSettings, IntSize productSizePx, bool printJobInvert,
            AdjustValuesEventArgs printJobAdjustValues, bool fill2Product);
    }
}
