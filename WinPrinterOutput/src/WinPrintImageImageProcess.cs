/*
 * Builds frozen Pbgra32 bitmaps the size of the printable page. GetCropParameter first turns page
 * and product sizes in 1/96 inch into a CropParameter holding pixel sizes and the product
 * rectangle. GetBitmapSource then opens and decodes the file through IImageHelpers, checks the
 * cancellation token, and has the helper apply profile, inversion and adjustments. Finally
 * GetWriteableBitmap scales the result into the product rectangle and can stamp a page number box
 * straight into the back buffer. The DrawingContext helpers draw the same kind of page as vector
 * drawing in 1/96 inch units.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;

namespace WinPrinterOutput
{
    public class WinPrintImageImageProcess : IWinPrintImageProcessor
    {
        private readonly ProfileSettings _profileSettings;
        /// <summary>
        /// Checked once per GetBitmapSource call, after decoding and before the heavier processing.
        /// </summary>
        private CancellationToken _token;
        private IImageHelpers _imageHelpers;

        public WinPrintImageImageProcess(IImageHelpers imageHelpers, ProfileSettings profileSettings,
            bool centreImage, bool cropMarks, CancellationToken token)
        {
            _profileSettings = profileSettings;
            _imageHelpers = imageHelpers;
            CentreImage = centreImage;
            CropMarks = cropMarks;
            _token = token;
        }


        private bool CropMarks { get; set; }
        /// <summary>
        /// The default placement rule for GetCropParameter; a single call can still centre the
        /// image when the product nearly fills the page.
        /// </summary>
        private bool CentreImage { get; set; }

        public BitmapSource GetBitmapSource(string fileName, AdjustValuesEventArgs printJobAdjustValues, 
            IWinPrintImageProcessor.CropParameter cropParameter, bool printJobInvert, int dpi, int pageNumber)
        {
            // The stream is disposed when this method returns.
            using var strm = _imageHelpers.GetFileStream(fileName, 3);
            var (frame, inputColorContext) = _imageHelpers.GetBitmapFrameWithContext(strm);

            // A cancelled token throws OperationCanceledException here, so no page bitmap is
            // built.
            if (_token.IsCancellationRequested)
            {
                _token.ThrowIfCancellationRequested();
            }
            
            // The colour profile the helper returns is discarded; only the processed bitmap is
            // placed on the page.
            var (bitmapSource, _) = _imageHelpers.GetBitmapsource(frame, inputColorContext, _profileSettings,
                cropParameter.ProductSizePx, printJobInvert, printJobAdjustValues, true);

            return GetWriteableBitmap(bitmapSource, cropParameter.ImageInProdRect96, cropParameter, dpi, pageNumber);
        }

        public BitmapSource GetBlankPage(IWinPrintImageProcessor.CropParameter cropParameter, int dpi)
        {
            IntSize fullPageSizePx = cropParameter.FullPagePrintablePx;
            // A new WriteableBitmap starts with every byte zero, which in Pbgra32 is fully
            // transparent.
            WriteableBitmap wb =
                new(
                    fullPageSizePx.Width,
                    fullPageSizePx.Height,
                    dpi,
                    dpi,
                    PixelFormats.Pbgra32,
                    null);
            wb.Freeze();
            return wb;
        }

        /// <summary>
        /// Page pixels come from pageRect96, while pageSize96 is used only for the near-full test.
        /// Example at 300 dpi: pageRect 816x1056 gives 2550x3300 px, and a 384x576 product gives
        /// 1200x1800 px. When centred, the product sits at X=(816-384)/2=216 and
        /// Y=(1056-576)/2=240.
        /// </summary>
        public IWinPrintImageProcessor.CropParameter GetCropParameter(Rect pageRect96, Size productSize96, Size pageSize96, int dpi)
        {
            // The gap, in 1/96 inch, below which the product is treated as filling the page.
            double centringMargin96 = 11d;

            // Scales 1/96 inch to printer pixels by dpi/96; for example, 300 dpi gives a factor of
            // 3.125.
            var fullPageSizePx = new IntSize(dpi / 96d * pageRect96.Width, dpi / 96d * pageRect96.Height);
            var centreImage = CentreImage;

            Rect GetImageInProductRect()
            {
                
                // Both gaps must be under 11 units. For example, page 816 by 1056 with product 810
                // by 1050 gives gaps of 6 and 6, so the image is centred. A product larger than
                // the page gives negative gaps, which also pass.
                if (pageSize96.Width - productSize96.Width < centringMargin96 && pageSize96.Height - productSize96.Height < centringMargin96)
                {
                    // Decided for this call only; the instance keeps what the constructor set.
                    centreImage = true;
                }

                Rect imageInProdRect96 = new();
                imageInProdRect96.Width = productSize96.Width;
                imageInProdRect96.Height = productSize96.Height;
                if (centreImage)
                {
                    // Centring uses pageRect96, so a product larger than the printable rectangle
                    // gets negative X or Y.
                    imageInProdRect96.Y = (pageRect96.Height - imageInProdRect96.Height) / 2;
                    imageInProdRect96.X = (pageRect96.Width - imageInProdRect96.Width) / 2;
                }
                else
                {
                    imageInProdRect96.Y = 0;
                    imageInProdRect96.X = 0;
                }
                return imageInProdRect96;
            }

            var imageInProductRect96 = GetImageInProductRect();

            // The int casts truncate; for example, 97 units at 300 dpi is 303.125 and becomes 303
            // px.
            IntSize productSizePx =
                new((int)(productSize96.Width * dpi / 96d),
                    (int)(productSize96.Height * dpi / 96d));
            
            // Fill2Product keeps its default of true.
            return new IWinPrintImageProcessor.CropParameter()
            {
                ImageInProdRect96 = imageInProductRect96,
                FullPagePrintablePx = fullPageSizePx,
                ProductSizePx = productSizePx,
            };

        }

        /// <summary>
        /// First turns the product to match the page orientation, then clips each dimension to the
        /// page separately. The flag is true when either dimension was clipped. Example: page
        /// 816x1056 and product 800x1100 give 800x1056 with the flag true.
        /// </summary>
        public (Size size, bool exceeds) GetProductSized2Page(Size pageSize96, Size productSize96)
        {
            bool isSmaller = false;
            if (pageSize96.IsPortrait() != productSize96.IsPortrait())
            {
                productSize96 = productSize96.Rotate();
            }
            
            var productSizeClipped = productSize96;
            if (productSize96.Width > pageSize96.Width)
            {
                isSmaller = true;
                productSizeClipped.Width =  pageSize96.Width;
            }

            if (productSize96.Height > pageSize96.Height)
            {
                isSmaller = true;
                productSizeClipped.Height = pageSize96.Height;
            }
            
            return (productSizeClipped, isSmaller);
        }

        /// <summary>
        /// The product is the whole printable rectangle. Centred or not, the image lands at X=Y=0,
        /// because the centring offsets work out to zero.
        /// </summary>
        public IWinPrintImageProcessor.CropParameter GetCropParameter(Rect pageRect96, Size pageSize96, int dpi)
        {
            return GetCropParameter(pageRect96, pageRect96.Size, pageSize96, dpi);
        }
        

       
        /// <summary>
        /// Draws the product image onto a writeable bitmap the size of the printable page.
        /// </summary>
        /// <param name="src">Image source.</param>
        /// <param name="imageInProdRect96">Position and size of the image on the page in 1/96 inch.</param>
        /// <param name="cropParameter">Page and product sizes.</param>
        /// <param name="dpi">Printer resolution.</param>
        /// <param name="pageNumber">Page number to stamp, or 0 for none.</param>
        /// <returns>Printable writeable bitmap.</returns>
        private WriteableBitmap GetWriteableBitmap(BitmapSource src, Rect imageInProdRect96, IWinPrintImageProcessor.CropParameter cropParameter, int dpi, int pageNumber)
        {
            // Create WriteableBitmap with dimensions as production page (printer page size).
            int imageWidthPx = cropParameter.FullPagePrintablePx.Width; 
            // Pixels outside the product rectangle stay zero, which is transparent.
            int imageHeightPx = cropParameter.FullPagePrintablePx.Height;

            var wb = new WriteableBitmap(imageWidthPx, imageHeightPx, dpi, dpi, PixelFormats.Pbgra32, null);
            wb.Lock();

            // Drawing product image at its position in production page (in pixels).
            try
            {
                // The same dpi/96 factor as GetCropParameter, but here each value is rounded
                // rather than truncated.
                var rect96ToPxRatio = dpi / 96d;
                // RECTANGLE of product image in production page in pixels (PRINT)
                Int32Rect arrayPrintRect =
                    new (
                        (int)Math.Round(imageInProdRect96.X * rect96ToPxRatio),
                        (int)Math.Round(imageInProdRect96.Y * rect96ToPxRatio),
                        (int)Math.Round(imageInProdRect96.Width * rect96ToPxRatio),
                        (int)Math.Round(imageInProdRect96.Height * rect96ToPxRatio)    
                    );

               
                
                // Converts to the page's Pbgra32 format, so the copied bytes match the target
                // layout of 4 bytes per pixel.
                src = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
                src.Freeze();
                
                // CopyPixels below needs the source to have exactly the rectangle's pixel size.
                // ProductSizePx truncates while arrayPrintRect rounds, so the two can differ by a
                // pixel, and the scale makes up the difference.
                if (src.PixelWidth !=  arrayPrintRect.Width || src.PixelHeight != arrayPrintRect.Height)
                {
                    src = new TransformedBitmap (src,new ScaleTransform(
                            (double)arrayPrintRect.Width / src.PixelWidth,
                            (double)arrayPrintRect.Height / src.PixelHeight)
                    );
                    src.Freeze();
                }
                // Number of bytes in row of product image
                var sourceWidthB = arrayPrintRect.Width * ((wb.Format.BitsPerPixel + 7) / 8); // + 7 - ceil by division on 8
                
                // Array of product image pixels
                var sourceArray = new byte[sourceWidthB * arrayPrintRect.Height];
                // Data from image source (0,0 to picture width, picture height) to array of product image pixels
                src.CopyPixels(sourceArray, sourceWidthB,0);
                // Writting array of product image pixels from sourceArray to product sized area on production page of WriteableBitmapon place at array with (position x, position y, product image width, product image height)
                wb.WritePixels(arrayPrintRect,
                    sourceArray, sourceWidthB, 0); 
                // The number is stamped into the same locked bitmap. Its placement follows the
                // page orientation, not the product's.
                if (pageNumber > 0)
                {
                    DrawPageNumber(wb, imageInProdRect96, cropParameter.IsPortrait, pageNumber);
                }
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable if copying or stamping throws.
                wb.Unlock();
            }

            // Freezing makes the bitmap read-only so other threads can use it.
            wb.Freeze();
            return wb;
        }

        /// <summary>
        /// The text size is 1/30 of the product width on portrait pages, or of its height on
        /// landscape pages, and never less than 10. A width of 384 gives 12.8, and a width of 240
        /// gives 8, which is raised to 10. Portrait pages get a rotated box near the bottom-left;
        /// landscape pages get an upright box near the bottom-right.
        /// </summary>
        private static void DrawPageNumber(WriteableBitmap wb, Rect productRect96, bool isPortrait, int pageNumber)
        {
            // One pixel per device-independent unit, so the text is measured in 1/96 inch like the
            // product rectangle.
            double pixelsPerDip = 1d;
            double txtSize;
            if (isPortrait)
            {
                txtSize =  Math.Max(productRect96.Width/ 30, 10);
            }
            else 
            {
                txtSize =  Math.Max(productRect96.Height/ 30, 10);
            }

            var typeface = new Typeface("Arial");
            var txt = new FormattedText(pageNumber.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, txtSize,Brushes.Black, pixelsPerDip);
            if (isPortrait)
            {
                DrawPageNumberRotate(wb, txt, productRect96);
            }
            else
            {

                DrawPageNumberNoRotate(wb, txt, productRect96);

            }
        }
        
         /// <summary>
         /// Draws the number turned 90 degrees in a light gray box, renders it at the page bitmap's
         /// dpi, and copies the pixels straight into the back buffer. The box's left edge is 25
         /// units right of the product's left edge, and its bottom is 25 units above the product's
         /// bottom. Example at 300 dpi: the -25 correction becomes -78 px and is negated to 78, so
         /// a product left edge of 216 gives xPos = 78 + 675 = 753.
         /// </summary>
         private static void DrawPageNumberRotate(WriteableBitmap wb, FormattedText txt, Rect productRect96)
        {
           
            DrawingVisual dv = new();
            
            int angle = 90;
            int dxCorrection96 = -25; // small blank border on page to allow for taping
            int dyCorrection96 = -25; // small blank border on page to allow for taping
            double txtWidth = txt.Width;
            double txtHeight =txt.Height;
            // Turning by 90 degrees swaps the text's width and height, so the box is the text
            // height wide and the text width tall.
            double boxWidth = txtHeight;
            double boxHeight = txtWidth;
            int widthPx = (int)Math.Ceiling(boxWidth * wb.DpiX / 96);
            int heightPx = (int)Math.Ceiling(boxHeight * wb.DpiY / 96);

            Int32Rect arrayPrintRect;
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.LightGray, null, new Rect(0, 0, boxWidth, boxHeight));
                // The translate moves the text's centre onto the box's centre. The rotation then
                // turns it about its own centre, so the upright text fills the box.
                dc.PushTransform(new TranslateTransform((boxWidth - txtWidth) / 2, (boxHeight - txtHeight) / 2));
                dc.PushTransform(new RotateTransform(angle, txtWidth / 2, txtHeight / 2));
                dc.DrawText(txt, new System.Windows.Point(0, 0));
                
                arrayPrintRect = new(0,0,widthPx,heightPx);
                dc.Pop();
                
                dc.Pop();
            }


            // Rendering at the page's dpi maps the 1/96 inch box onto exactly widthPx by heightPx
            // pixels.
            RenderTargetBitmap rtb = new RenderTargetBitmap(widthPx, heightPx, wb.DpiX, wb.DpiY, PixelFormats.Pbgra32);
             rtb.Render(dv);
             
            // The 25-unit corrections are converted to pixels like the product rectangle.
            int xPos = -(int)(dxCorrection96 * wb.DpiX / 96) + (int)(productRect96.Left * wb.DpiX / 96);
            int yPos = (int)(dyCorrection96 * wb.DpiY / 96) + (int)(productRect96.Bottom * wb.DpiY / 96) - heightPx;

            wb.Lock();
            // The destination pointer skips yPos rows and xPos pixels at 4 bytes each. Using the
            // page's stride lays each rendered row onto the next page row. The box must lie fully
            // inside the page bitmap, because this write goes straight to memory with no clipping.
            rtb.CopyPixels(arrayPrintRect, wb.BackBuffer + yPos * wb.BackBufferStride + xPos * 4,
                wb.BackBufferStride * heightPx, wb.BackBufferStride);
            // The changes go through a raw pointer, so the dirty rectangle is what tells WPF to
            // refresh that area.
            wb.AddDirtyRect(new Int32Rect(xPos, yPos, widthPx, heightPx));
            wb.Unlock();
        }
         
         /// <summary>
         /// The same copy as the rotated version, but with upright text. The box's right edge is 25
         /// units left of the product's right edge, and its bottom is 25 units above the product's
         /// bottom.
         /// </summary>
         private static void DrawPageNumberNoRotate(WriteableBitmap wb, FormattedText txt, Rect productRect96)
         {
           
             DrawingVisual dv = new();
            
             int dxCorrection96 = -25; // small blank border on page to allow for taping
             int dyCorrection96 = -25; // small blank border on page to allow for taping
             
             int widthPx = (int)Math.Ceiling(txt.Width * wb.DpiX / 96);
             int heightPx = (int)Math.Ceiling(txt.Height * wb.DpiY / 96);

             Int32Rect arrayPrintRect;
             using (var dc = dv.RenderOpen())
             {
                 dc.DrawRectangle(Brushes.LightGray, null, new Rect(0, 0, txt.Width, txt.Height));
                 dc.DrawText(txt, new System.Windows.Point(0, 0));
                 arrayPrintRect = new(0,0,widthPx, heightPx);
             }


             RenderTargetBitmap rtb = new RenderTargetBitmap(widthPx, heightPx, wb.DpiX, wb.DpiY, PixelFormats.Pbgra32);
             rtb.Render(dv);
             
             // Example at 300 dpi: a product right edge of 600 gives 1875 px. The correction gives
             // -78, so a 40 px wide box starts at 1875 - 78 - 40 = 1757.
             int xPos = (int)(dxCorrection96 * wb.DpiX / 96) + (int)(productRect96.Right * wb.DpiX / 96) - widthPx;
             int yPos = (int)(dyCorrection96 * wb.DpiY / 96) + (int)(productRect96.Bottom * wb.DpiY / 96) - heightPx;

             wb.Lock();
             rtb.CopyPixels(arrayPrintRect, wb.BackBuffer + yPos * wb.BackBufferStride + xPos * 4,
                 wb.BackBufferStride * heightPx, wb.BackBufferStride);
             wb.AddDirtyRect(new Int32Rect(xPos, yPos, widthPx, heightPx));
             wb.Unlock();
         }
         
        /// <summary>
        /// Builds a vector page in 1/96 inch, in this order: a white page, optional crop marks, the
        /// image in productRect96, then an optional page number. The number is rotated when the
        /// product is taller than it is wide.
        /// </summary>
        private static DrawingVisual DrawImage(BitmapSource bi, Size fullPageSize96, Rect productRect96, int drawPageNumber = 0, Rect? rectCrop96 = null)
        {
            // Create a rectangle and draw it in the DrawingContext.
            var fullPagerect = new Rect(0, 0, fullPageSize96.Width, fullPageSize96.Height);

           
            DrawingVisual dv = new ();
            var dc = dv.RenderOpen();

            // The white page is drawn first so that the marks, image and number paint over it.
            dc.DrawRectangle(Brushes.White, null, fullPagerect);
            if (rectCrop96.HasValue)
            {
                DrawCropMarks(dc, rectCrop96.Value);
            }
            dc.DrawImage(bi, productRect96);
            if (drawPageNumber > 0)
            {
                if (productRect96.Height > productRect96.Width)
                {
                    DrawPageNumberRotate(dc, productRect96, drawPageNumber);
                }
                else
                {
                    DrawPageNumber(dc, productRect96, drawPageNumber);
                    
                }
            }
            // Closing the context commits the drawing to the visual before it is returned.
            dc.Close();

            return dv;
        }
        
        /// <summary>
        /// At each of the four corners it draws one vertical and one horizontal gray line. Each
        /// line sits 1 unit outside the rectangle and runs from 5 to 20 units out from it. For
        /// example, a corner at (100,100) gives a vertical line at x=99 from y=94 up to y=79.
        /// </summary>
        private static void DrawCropMarks(DrawingContext dc, Rect rect)
        {
            var p1 = new Point(rect.X -1, rect.Y -1-5);
            var p2 = new Point(rect.X  -1-5, rect.Y -1);

            var p11 = new Point(rect.X-1, rect.Y-1-20);
            var p12 = new Point(rect.X-1-20, rect.Y-1);
            DrawLine(p1, p11);
            DrawLine(p2, p12);
        
            var p3 = new Point(rect.X + rect.Width+1, rect.Y-1-5);
            var p4 = new Point(rect.X + rect.Width+1+5, rect.Y-1);
        
            var p13 = new Point(rect.X + rect.Width+1, rect.Y-1-20);
            var p14 = new Point(rect.X + rect.Width+1+20, rect.Y-1);
            DrawLine(p3, p13);
            DrawLine(p4, p14);
        
            var p5 = new Point(rect.X + rect.Width+1, rect.Y+ rect.Height+1+5);
            var p6 = new Point(rect.X + rect.Width+1+5, rect.Y+ rect.Height+1);
        
            var p15 = new Point(rect.X + rect.Width+1, rect.Y+ rect.Height+1+20);
            var p16 = new Point(rect.X + rect.Width+1+20, rect.Y+ rect.Height+1);
            DrawLine(p5, p15);
            DrawLine(p6, p16);
        
        
            var p7 = new Point(rect.X-1, rect.Y+ rect.Height+1+5);
            var p8 = new Point(rect.X-1-5, rect.Y+ rect.Height+1);
        
            var p17 = new Point(rect.X-1, rect.Y+ rect.Height+1+20);
            var p18 = new Point(rect.X-1-20, rect.Y+ rect.Height+1);
            DrawLine(p7, p17);
            DrawLine(p8, p18);

            void DrawLine(Point from, Point to)
            {
                // Create a gray Pen that outlines shapes.
                Pen myPen = new Pen(Brushes.Gray, 1);
                dc.DrawLine(myPen, from, to);
            }
        }
        /// <summary>
        /// The text size is 5 plus 1/60 of the smaller product side, and k scales the offsets with
        /// the product height. Example: a 384x576 product gives a size of 5 + 6.4 = 11.4 and k =
        /// 5.76. The gray box pads the text by 2k on each side and by k above and below.
        /// </summary>
        private static void DrawPageNumber(DrawingContext dc, Rect productRect96, int pageNumber)
        {
            var txtSize = 5 + Math.Min(productRect96.Height, productRect96.Width) / 60;

            var k = productRect96.Height / 100;

            var typeface = new Typeface("Arial");

            var txt = new FormattedText(pageNumber.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, txtSize, Brushes.Black, 1d);
            var p = new Point(productRect96.Width -txt.Width * k*2, productRect96.Bottom - txt.Height * k/1.5);
            dc.DrawRectangle(Brushes.LightGray,null, new Rect(new Point(p.X- k*2, p.Y - k), new Size(txt.Width + k* 4, txt.Height + k*2)));
            dc.DrawText(txt, p);
        }
        
        

         /// <summary>
         /// A 90 degree rotation about the origin maps a point (x, y) to (-y, x). So the point
         /// (Height - textWidth*k, -textHeight*k/3) lands near the left edge, textHeight*k/3
         /// across, and Height - textWidth*k down.
         /// </summary>
         private static void DrawPageNumberRotate(DrawingContext dc, Rect productRect96, int pageNumber)
        {
           
            RotateTransform myRotateTransform = new RotateTransform();
            myRotateTransform.Angle = 90;

           dc.PushTransform(myRotateTransform);
            
            var txtSize = 5 + Math.Min(productRect96.Height, productRect96.Width) / 60;

            var k = productRect96.Width / 100;

            var typeface = new Typeface("Arial");

            var txt = new FormattedText(pageNumber.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, txtSize, Brushes.Black, 1d);
            var p = new Point(productRect96.Height -txt.Width * k, -txt.Height * k/3);
            dc.DrawRectangle(Brushes.LightGray,null, new Rect(new Point(p.X- k*2, p.Y - k), new Size(txt.Width + k* 4, txt.Height + k*2)));
            dc.DrawText(txt, p);

            // Removes the rotation so later drawing on this context is not turned.
            dc.Pop();
        
        }
    }
}
