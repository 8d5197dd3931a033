/*
 * Decodes image files into frozen WPF bitmaps and fits them to a product size in pixels.
 * GetFileStream reads a whole file into memory, retrying on failure, and GetBitmapFrameWithContext
 * decodes the first frame and pulls its first color context. GetBitmapsource then rotates the
 * image so its orientation matches the product, scales it by a fit or fill factor from
 * GetImageRatio, and in fill mode crops it around the center to the product's aspect ratio. The
 * color context is passed through unchanged, and the profile settings and adjust values are not
 * used in these steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WinPrinterOutput
{
    public class ImageHelpers : IImageHelpers
    {
        /// <summary>
        /// Turn needed to match the image's orientation to the product's: None, Right (90°) or Left
        /// (-90°).
        /// </summary>
        private enum RotateDirection
        {
            None,
            Right,
            Left
        }


        public (BitmapFrame frame, ColorContext? colorContext) GetBitmapFrameWithContext(Stream stream)
        {
            var frame = GetBitmapFrame(stream);
            ColorContext? colorContext;

            try
            {
                // A missing or unreadable color context yields null instead of failing the decode.
                colorContext = frame.ColorContexts?.FirstOrDefault();
            }
            catch (Exception)
            {
                colorContext = null;
            }

            return (frame, colorContext);
        }

        /// <summary>
        /// Each failure waits one second and retries with count reduced by one, throwing only when
        /// a read fails with count below zero; from the default 3 this gives five attempts and four
        /// waits.
        /// </summary>
        public Stream GetFileStream(string fileName, int count = 3)
        {
            byte[] fileBytes;
            try
            {
                fileBytes = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                if (count < 0)
                    throw;

                Thread.Sleep(1000);
                return GetFileStream(fileName, --count);
            }

            // The bytes are copied to memory, so the file is not held open while decoding.
            return new MemoryStream(fileBytes);
        }

        public (BitmapSource bitmapSource, ColorContext? colorProfile)
            GetBitmapsource(
                BitmapSource bitmapSource,
                ColorContext? colorContext,
                ProfileSettings profileSettings,
                IntSize productSizePx,
                bool printJobInvert,
                AdjustValuesEventArgs printJobAdjustValues,
                bool fill2Product)
        {
            (var factor, RotateDirection rotate) = GetImageRatio(bitmapSource.PixelHeight, bitmapSource.PixelWidth, productSizePx, fill2Product);

            // Rotation comes first because GetImageRatio computed the factor with width and height
            // swapped for a rotated image.
            bitmapSource = RotateBitmapSource(bitmapSource, rotate, printJobInvert);

            // Factors within 0.1 of 1 skip resizing, so 0.95 keeps the original pixel size.
            if (Math.Abs(factor - 1D) > 0.1D)
                bitmapSource = ResizeBitmapSource(bitmapSource, factor);

            // Only fill mode crops, because a fill factor makes the image cover the product with
            // overflow on one side.
            if(fill2Product)
                bitmapSource = CropBitmap(bitmapSource, productSizePx);

            return (bitmapSource, colorContext);
        }

        private BitmapSource RotateBitmapSource(BitmapSource bitmapSource,RotateDirection rotate, bool printJobInvert)
        {
            try
            {
                // Invert adds 180° to the turn: None gives 180, Right 90 becomes 270, and Left -90
                // becomes -270, which points the same way as 90.
                double? angle = null;
                if (printJobInvert)
                {
                    angle = rotate switch
                    {
                        RotateDirection.None  => 180,
                        RotateDirection.Right => 270,
                        _                     => -270 // invert
                    };
                }
                else
                {
                    angle = rotate switch
                    {
                        RotateDirection.Right => 90,
                        RotateDirection.Left  => -90,
                        _                     => angle // null
                    };
                }

                // Null only when there is no turn and no invert, and then the same instance is
                // returned.
                if (angle.HasValue)
                    bitmapSource = new TransformedBitmap(bitmapSource, new RotateTransform(angle.Value));
            }
            catch (Exception)
            {
                throw;
            }

            return bitmapSource;
        }

        private BitmapFrame GetBitmapFrame(Stream stream)
        {
            try
            {
                // Decode from stream
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);

                // Always pick the first frame
                var frame = decoder.Frames.FirstOrDefault();

                // A decoder with no frames is treated as an empty image.
                if (frame is null)
                    throw new Exception("Empty image");

                // Freezing lets the frame be used from other threads, such as the printing STA
                // thread.
                frame.Freeze();
                return frame;

            }
            catch(Exception) { throw; }
        }

        static BitmapSource CropBitmap(BitmapSource source, IntSize productSizeScalePx)
        {
            if (source == null)
                throw new ArgumentException("source");

            var int32Rect = CropBitmapIntRect(source.PixelWidth, source.PixelHeight, productSizeScalePx);
            // Null means the aspect ratios already match, so nothing is cut.
            if(int32Rect == null)
                return source;

            return CropBitmap(source, int32Rect.Value);
        }

        private BitmapSource ResizeBitmapSource(BitmapSource bitmapSource, double factor)
        {
            // Guards direct calls; GetBitmapsource already skips factors near 1.
            if (Math.Abs(factor - 1D) < 0.001D)
                return bitmapSource;

            try
            {
                var scaleTransform = new ScaleTransform(factor, factor);
                // Any failure while scaling falls back to the unscaled bitmap.
                var resized = new TransformedBitmap(bitmapSource, scaleTransform);
                resized.Freeze();
                return resized;
            }
            catch (Exception)
            {
                
            }
            return bitmapSource;
        }

        /// <summary>
        /// A square product or square image never turns; otherwise the image turns only when its
        /// orientation differs, Left for a tall image and Right for a wide one.
        /// </summary>
        private static RotateDirection GetRotateDirection(int pixelHeight, int pixelWidth, IntSize prodRectPx)
        {
            var isImageVertical = pixelHeight >= pixelWidth;

            if(prodRectPx.Height.Equals(prodRectPx.Width))
                return RotateDirection.None;

            var isProductVertical = prodRectPx.Height > prodRectPx.Width;
            
            if (pixelHeight == pixelWidth)
                return RotateDirection.None;

            if(isImageVertical == isProductVertical)
                return RotateDirection.None;

            return isImageVertical ? RotateDirection.Left : RotateDirection.Right;
        }

        /// <summary>
        /// Example: a 3000x2000 (width x height) image and a 1200x1500 product give Right, then
        /// 2000x3000; ratioX 0.6 and ratioY 0.5, so fit takes 0.5 (1000x1500, inside the product)
        /// and fill takes 0.6 (1200x1800, covering it).
        /// </summary>
        private static (double ratio, RotateDirection rotate) GetImageRatio(int pixelHeight, int pixelWidth, IntSize prodRectPx, bool fill)
        {
            var rotate = GetRotateDirection(pixelHeight, pixelWidth, prodRectPx);

            if(rotate != RotateDirection.None)
                (pixelWidth, pixelHeight) = (pixelHeight, pixelWidth);

            var ratioX = (double)prodRectPx.Width / pixelWidth;
            var ratioY = (double)prodRectPx.Height / pixelHeight;

            if (!fill)
                return (Math.Min(ratioX, ratioY), rotate);

            return (Math.Max(ratioX, ratioY), rotate);
        }

        private static BitmapSource CropBitmap(BitmapSource source, Int32Rect int32Rect)
        {
            // A rect that already spans the whole image returns the source uncropped.
            if (source.PixelWidth == int32Rect.Width && source.PixelHeight == int32Rect.Height)
                return source;

            // The rect is clamped so CroppedBitmap never reads past the image's edges.
            if (int32Rect.Width > source.PixelWidth)
                int32Rect.Width = source.PixelWidth;

            if (int32Rect.Height > source.PixelHeight)
                int32Rect.Height = source.PixelHeight;

            var croppedBitmap = new CroppedBitmap(source, int32Rect);
            croppedBitmap.Freeze();
            return croppedBitmap;
        }

        /// <summary>
        /// Short side over long side, so the value lies in (0, 1] and does not depend on
        /// orientation.
        /// </summary>
        private static double GetSizeRatio(IntSize prodSizeAny) => 
            (double)Math.Min(prodSizeAny.Width, prodSizeAny.Height) / Math.Max(prodSizeAny.Width, prodSizeAny.Height);


        private static Int32Rect? CropBitmapIntRect(int pixelWidth, int pixelHeight, IntSize productSizeScalePx)
        {
            var rect = new Int32Rect();

            var sizeRatio = GetSizeRatio(productSizeScalePx);
            var imgRatio = (double)Math.Min(pixelWidth, pixelHeight) / Math.Max(pixelWidth, pixelHeight);

            if (Math.Abs(sizeRatio - imgRatio) < 0.001D)
                return null;

            // At most 1, this is the share of the trimmed side that is kept.
            var calcFactor = Math.Min(sizeRatio, imgRatio) / Math.Max(sizeRatio, imgRatio);

            void TrimWidth()
            {
                // Keeps the full height and centers the narrower width.
                rect.Height = pixelHeight;
                rect.Width = (int)Math.Round(pixelWidth * calcFactor, MidpointRounding.ToEven);
                if (rect.Width > pixelWidth)
                    rect.Width = pixelWidth;

                rect.X = (pixelWidth - rect.Width) / 2;
            }

            void TrimHeight()
            {
                // Keeps the full width and centers the shorter height.
                rect.Width = pixelWidth;
                rect.Height = (int)Math.Round(pixelHeight * calcFactor, MidpointRounding.ToEven);
                if (rect.Height > pixelHeight)
                    rect.Height = pixelHeight;

                rect.Y = (pixelHeight - rect.Height) / 2;
            }

            // A square image is trimmed across the product's longer side, e.g. its height for a
            // wide product.
            if (pixelHeight == pixelWidth)
            {
                if (productSizeScalePx.Width > productSizeScalePx.Height)
                    TrimHeight();
                else
                    TrimWidth();

                return rect;
            }
            
            // Trims the height when the image is relatively taller than the product, else the width.
            if ((double)pixelHeight / pixelWidth > (double)productSizeScalePx.Height / productSizeScalePx.Width)
                TrimHeight();
            else
                TrimWidth();

            // Example: 1200x1800 against a 1200x1500 product gives ratios 0.8 and 0.667 and factor
            // 0.833; 1.5 > 1.25 trims the height to 1500 with Y 150.
            return rect;
        }
    }
}
