/*
 * Prints a list of image jobs on a named Windows printer. The public Print builds a print ticket
 * from DEVMODE bytes, applies copy count and duplex, and finds the matching queue. It then reads
 * the imageable area and the first image's size in 1/96-inch units. After an optional oversize
 * warning it derives one crop parameter, and the private Print renders every job through
 * ImagePreparer and passes the bitmaps to FixedDocumentPaginator. Outcomes are reported as a bool
 * plus Msg, and progress through the progress event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;
using WinPrinter;
namespace WinPrinterOutput
{
    public class WinPrint
    {
        /// <summary>
        /// Reset to 0 by each public Print call and sent as TotalPages with the Preparing message;
        /// no other line here changes it.
        /// </summary>
        private int totalPages;
        public WinPrint()
        { }
        public class WinPrintEventArgs() : EventArgs
        {
            public string Message = string.Empty;
            public int Page = 0;
            public int TotalPages = 0;
        }
        public delegate void Progress(object sender, WinPrintEventArgs winPrintEventArgs);
        public event Progress? progress;
        public enum PageFill
        {
            Fit,
            Fill,
            Force,
        }
        public string Msg = string.Empty;
        public static bool PrinterExists(string name)
        {
            if (WinPrinter.DevMode.GetPrinterNames().Contains(name))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false with Msg set for an unusable media size or a printing exception. A missing
        /// queue, a missing imageable area or a declined size warning also return false, but leave
        /// Msg empty.
        /// </summary>
        public async Task<bool> Print(string pageName, string selectedPrinter, byte[] devModeItem, int schema, List<WinPrintJob> images, int qty, bool isDuplex, bool fillOption, bool debug)
        {
            Msg = string.Empty;
            if (pageName.Length > 50) pageName = pageName[..50];
            var printTicket = WinPrinter.DevMode.GetPrintTicket(devModeItem, selectedPrinter, schema);
            if (!printTicket.PageMediaSize.Height.HasValue || !printTicket.PageMediaSize.Width.HasValue)
            {
                Msg = "Invalid page media size.";
                return false;
            }
            // Several copies or duplex, when asked for, replace those of the DEVMODE.
            if (qty > 1) printTicket.CopyCount = qty;
            if (isDuplex) printTicket.Duplexing = Duplexing.TwoSidedLongEdge;
            // 300 dpi is used unless the ticket gives a positive horizontal resolution; the
            // vertical resolution is not consulted.
            int dpi = 300;
            using PrintServer server = new();
            using PrintQueue? printQueue = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]).Where(pqs => pqs.FullName == selectedPrinter).FirstOrDefault();
            if (printQueue == null) return false;
            if (printTicket.PageResolution != null && printTicket.PageResolution.X > 0)
            {
                dpi = printTicket.PageResolution.X.Value;
            }

            totalPages = 0;
            PrintCapabilities printCapabilities = printQueue.GetPrintCapabilities(printTicket);
            if (printCapabilities.PageImageableArea == null) return false;
            PrintDialog printDlg = new()
            {
                PrintTicket = printTicket,
                PrintQueue = printQueue
            };
            // width and height of media
            double width = printTicket.PageMediaSize.Width.Value;
            double height = printTicket.PageMediaSize.Height.Value;
            Size printSizeIn = new Size(width, height);
            Rect pageRect96 = GetPageRect96(printQueue, printTicket);
            // Get the size of the images
            Size imageSize = GetImageSize96(images[0].ImageFilename);
            // create image process class to manger image preparation
            IWinPrintImageProcessor imageProcessInfo = new WinPrintImageImageProcess(new ImageHelpers(), new ProfileSettings() { AddProfile = false, UseIccProfile = ProfileOption.None }, false, false, new CancellationToken());
            // check if the image size exceeds the paper size and determine if cropping or scaling is needed
            var imageSize2Page = imageProcessInfo.GetProductSized2Page(pageRect96.Size, imageSize);
            // ask whether to proceed if the image exceeds the page size
            if (imageSize2Page.exceeds && MessageBox.Show("The image size exceeds the page size.", "Size Alert", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return false;
            }
            // Computed from the first image and applied to every job; fill makes the whole
            // imageable area the product.
            IWinPrintImageProcessor.CropParameter cropParameter = fillOption
                ? imageProcessInfo.GetCropParameter(pageRect96, printSizeIn, dpi)
                : imageProcessInfo.GetCropParameter(pageRect96, imageSize2Page.size, printSizeIn, dpi);



            try
            {
                await Print(printDlg, pageName, images, cropParameter, dpi);
            }
            catch (OutOfMemoryException)
            {
                Msg = "Printing: Out of memory. Use Preview to print fewer pages at a time";
                return false;
            }
            catch (Exception e)
            {
                Msg = e.Message;
                return false;
            }
            return true;
        }
        private Size GetImageSize96(string fileName)
        {
            BitmapImage bi = GetImage(fileName);
            return new Size(bi.Width, bi.Height);
        }
        private Size GetImageSizePx(string fileName)
        {
            BitmapImage bi = GetImage(fileName);
            return new Size(bi.PixelWidth, bi.PixelHeight);
        }
        /// <summary>
        /// Divides the 1/96-inch size by 96 to give inches.
        /// </summary>
        private Size GetImageSizeIn(string fileName)
        {
            BitmapImage bi = GetImage(fileName);
            return new Size(bi.Width / 96.0, bi.Height / 96.0);
        }

        /// <summary>
        /// Renders all jobs at the ticket's dpi, then hands the bitmaps, with the imageable area's
        /// origin and size, to FixedDocumentPaginator.
        /// </summary>
        private async Task Print(PrintDialog printDlg, string pageName, List<WinPrintJob> images, IWinPrintImageProcessor.CropParameter cropParameter, int dpi)
        {
            using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            progress?.Invoke(this, new WinPrintEventArgs { Message = "Preparing...", Page = 0, TotalPages = totalPages });
            // The token source is local and is not cancelled here, so preparation runs to
            // completion.
            var imagePreparer = new ImagePreparer(new WinPrintImageImageProcess(new ImageHelpers(), new ProfileSettings() { AddProfile = false, UseIccProfile = ProfileOption.None }, false, false, cancellationTokenSource.Token), cancellationTokenSource.Token);
            cropParameter.Fill2Product = false;
            var bitmapSources = await imagePreparer.GetBitmapSources(images, cropParameter, dpi, false);
            Rect pageRect96 = GetPageRect96(printDlg.PrintQueue, printDlg.PrintTicket);
            FixedDocumentPaginator documentPaginator = new FixedDocumentPaginator(printDlg.PrintQueue?.FullName ?? string.Empty, printDlg.PrintTicket);
            // Only the message is forwarded, so Page and TotalPages stay 0 in these events.
            documentPaginator.PrintProgress += (object sender, (SuccessStatus successStatus, string message) args) =>
            {
                progress?.Invoke(this, new WinPrintEventArgs { Message = args.message });
            };
            documentPaginator.Print(pageName, bitmapSources, pageRect96.Width, pageRect96.Height, pageRect96.X, pageRect96.Y, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Returns the printable area's origin and extent as the print capabilities report them,
        /// and throws when the driver gives no imageable area.
        /// </summary>
        private static Rect GetPageRect96(PrintQueue printQueue, PrintTicket printTicket)
        {
            PrintCapabilities printCapabilities = printQueue.GetPrintCapabilities(printTicket);
            if (printCapabilities.PageImageableArea == null)
            {
                throw new Exception("Invalid page setup");
            }
            return new Rect(
        printCapabilities.PageImageableArea.OriginWidth,
        printCapabilities.PageImageableArea.OriginHeight,
        printCapabilities.PageImageableArea.ExtentWidth,
        printCapabilities.PageImageableArea.ExtentHeight);


        }
        /// <summary>
        /// Fill takes the whole imageable area, which may crop; otherwise GetSizeNoFill gives the
        /// largest size without cropping.
        /// </summary>
        static Size GetProductRect96(Rect pageRect96, Size printSizeIn, bool fill)
        {
            Size printSize96;
            if (fill)//print scaled to page size (fill and crop)
            {
                printSize96 = pageRect96.Size;
            }
            else //print scaled to maximum size without cropping
            {
                printSize96 = GetSizeNoFill(pageRect96, printSizeIn);
            }
            return printSize96;
        }

        /// <summary>
        /// Turns the print size to match the page's orientation, converts inches to 1/96 inch with
        /// truncation, then clamps each side to the page on its own, so clamping can change the
        /// aspect ratio. Example: 4 x 6 inches on a 768 x 1056 page is not swapped and gives 384 x
        /// 576; on a 1056 x 768 page it swaps to 6 x 4 and gives 576 x 384.
        /// </summary>
        private static Size GetSizeNoFill(Rect pageRect96, Size printSizeIn)
        {
            bool isPrintPortrait = printSizeIn.Width > printSizeIn.Height;
            // Swaps when exactly one of page and print size is wider than tall; squares count as
            // not wider.
            if (!(pageRect96.Width > pageRect96.Height == isPrintPortrait))
            {
                (printSizeIn.Width, printSizeIn.Height) = (printSizeIn.Height, printSizeIn.Width);
            }
            Size printSize96 = new Size((int)(96 * printSizeIn.Width), (int)(96 * printSizeIn.Height)); // in 1/96 inches
            if (printSize96.Width > pageRect96.Width)
            {
                printSize96.Width = pageRect96.Width;
            }
            if (printSize96.Height > pageRect96.Height)
            {
                printSize96.Height = pageRect96.Height;
            }
            return printSize96;
        }

        private static bool IsOdd(int value)
        {
            return value % 2 != 0;
        }
        /// <summary>
        /// OnLoad caching decodes the whole image during EndInit, which lets the stream be closed
        /// right after, even when decoding fails; embedded color profiles are ignored.
        /// </summary>
        private static BitmapImage GetImage(string path)
        {
            BitmapImage bi = new();
            bi.BeginInit();
            bi.StreamSource = new FileStream(path, FileMode.Open, FileAccess.Read);
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            try
            {
                bi.EndInit();
            }
            finally
            {
                bi.StreamSource.Dispose();
            }
            return bi;
        }
        /// <summary>
        /// Compares aspect ratios: when both are at most 1, or both are above 1, the product size
        /// is kept; otherwise its sides swap and doRotate is set. Example: a 6 x 4 product (1.5) on
        /// an 8.5 x 11 page (about 0.77) becomes 4 x 6 with doRotate true.
        /// </summary>
        private static Size RotatePage(double prodWidth, double prodHeight, double pageWidth, double pageHeight, out bool doRotate)
        {
            doRotate = false;
            double prod = prodWidth / prodHeight;
            double page = pageWidth / pageHeight;
            if ((prod <= 1 && page <= 1) || (prod > 1 && page > 1)) return new Size(prodWidth, prodHeight);
            doRotate = true;
            return new Size(prodHeight, prodWidth);

        }
        /// <summary>
        /// Keeps the bitmap when its orientation matches the target, with a square bitmap matching
        /// either; otherwise it turns it 90 degrees, or -90 when invert is set, and sets rotated.
        /// When the orientation matches, invert only turns it 180 degrees. A square target passes
        /// neither test, so the bitmap is always turned.
        /// </summary>
        private static BitmapSource RotateImage(BitmapSource bi, double width, double height, bool invert, out bool rotated)
        {
            rotated = false;
            if (width > height && bi.Width >= bi.Height)
            {
                return invert ? Rotate(bi, 180) : bi;
            }
            if (width < height && bi.Width <= bi.Height)
            {
                return invert ? Rotate(bi, 180) : bi;
            }
            rotated = true;
            return invert ? Rotate(bi, -90) : Rotate(bi, 90);
        }
        /// <summary>
        /// Rotation is given in degrees, clockwise for positive values as RotateTransform uses.
        /// </summary>
        private static BitmapSource Rotate(BitmapSource bi, int rotation)
        {
            TransformedBitmap tb = new();
            tb.BeginInit();
            tb.Source = bi;
            RotateTransform transform = new(rotation);
            tb.Transform = transform;
            tb.EndInit();

            return tb;
        }
        /// <summary>
        /// Filenameshort is recomputed from Image on each read.
        /// </summary>
        public class ImageData
        {
            public required string Image;
            public string Filenameshort { get { return Path.GetFileName(Image); } }
            public double WidIn;
            public double HtIn;
            public PageFill FillPage;
            public bool Invert;
        }

    }
}
