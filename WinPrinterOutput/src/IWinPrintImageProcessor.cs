/*
 * Declares how page images are composed. GetCropParameter works out the page and product geometry,
 * and GetBitmapSource and GetBlankPage use it to build printer-resolution bitmaps.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace WinPrinterOutput
{
    public interface IWinPrintImageProcessor
    {
        public class CropParameter
        {
            public IntSize FullPagePrintablePx;
            /// <summary>
            /// Where the product image sits on the page, in 1/96 inch units.
            /// </summary>
            public Rect ImageInProdRect96;
            public IntSize ProductSizePx;
            /// <summary>
            /// Orientation follows the printable page size in pixels, so a square page counts as
            /// landscape.
            /// </summary>
            public bool IsPortrait => FullPagePrintablePx.Width < FullPagePrintablePx.Height;
            public bool Fill2Product = true;
        }
        BitmapSource GetBitmapSource(string fileName, AdjustValuesEventArgs printJobAdjustValues, 
            CropParameter cropParameter, bool printJobInvert, int dpi, int pageNumber);

        BitmapSource GetBlankPage(CropParameter cropParameter, int dpi);

        CropParameter GetCropParameter(Rect pageRect96, Size productSize96, Size pageSize, int dpi);

        public CropParameter GetCropParameter(Rect pageRect96, Size pageSize, int dpi);
        
        (Size size, bool exceeds) GetProductSized2Page(Size pageSize96, Size productSize96);
    }
}
