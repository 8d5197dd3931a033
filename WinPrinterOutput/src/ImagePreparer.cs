/*
 * Turns print jobs into WPF bitmaps and writes bitmaps to JPEG files. GetBitmapSources starts one
 * thread-pool task per job, and each task asks the injected image processor for one bitmap per
 * copy and raises ProgressEvent as it starts. The results are gathered by job index, then
 * flattened and sorted by frame number into one list. If any task saw the shared cancellation
 * token set, an empty list is returned instead. The static helpers wrap a bitmap in a frozen frame
 * for the JPEG encoder, or convert it between color contexts.
 */
using System;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WinPrinterOutput
{
    public class ImagePreparer
    {

        public event EventHandler<WinPrintingEventArgs>? ProgressEvent;
        private IWinPrintImageProcessor _imageProcessor;
        /// <summary>
        /// Checked once, at the start of each job's task, so a job already past that check runs all
        /// its copies.
        /// </summary>
        private CancellationToken _token;
        public ImagePreparer(IWinPrintImageProcessor imageProcessor, CancellationToken token)
        {
            _imageProcessor = imageProcessor;
            _token = token;
        }

        /// <summary>
        /// Returns one bitmap per copy of every job, in frame-number order; jobs with equal frame
        /// numbers keep job order because LINQ OrderBy is stable. For example, job 0 (frame 2,
        /// quantity 1) and job 1 (frame 1, quantity 2) yield job 1, job 1, job 0.
        /// </summary>
        public async Task<IList<BitmapSource>> GetBitmapSources(IList<WinPrintJob> printJobs, IWinPrintImageProcessor.CropParameter cropParameter, int dpi, bool pageNumber)
        {
            // The number of jobs, whatever their quantities.
            int totalPages = printJobs.Count;
            int pageCounter = 0;
            // Create parallel tasks to process each image concurrently
            var tasks = printJobs.Select((job, index) =>
                Task.Run(() =>
                {
                    if (_token.IsCancellationRequested)
                    {
                        return (index, cancelled: true, frames: new List<(BitmapSource bmi, int frameNumber)>());
                    }
                    // Counts jobs, not copies, so with jobs of quantity 2 and 3 the messages end at
                    // "2 of 2"; Interlocked keeps the count exact across tasks.
                    var newPageCounter = Interlocked.Increment(ref pageCounter);
                    // Handlers run on thread-pool threads, not the caller's, and messages may
                    // arrive out of job order.
                    OnProgressEvent(new WinPrintingEventArgs(SuccessStatus.IsPrinting) { Message = $"Processing image {newPageCounter} of {totalPages}" });

                    var frames = new List<(BitmapSource bmi, int frameNumber)>();
                    int newPageNumber = 0;
                    try
                    {
                        for (int copy = 0; copy < job.Quantity; copy++)
                        {
                            BitmapSource bmi;
                            // Jobs without a file name produce blank pages, which never carry a
                            // page number.
                            if (string.IsNullOrEmpty(job.ImageFilename))
                            {
                                bmi = _imageProcessor.GetBlankPage(cropParameter, dpi);
                            }
                            else
                            {
                                // The number is the job's position plus one, so every copy of a
                                // job shares it; when pageNumber is false it stays 0.
                                if (pageNumber) newPageNumber = index + 1;
                                bmi = _imageProcessor.GetBitmapSource(
                                    job.ImageFilename, job.AdjustValues, cropParameter, job.Invert, dpi, newPageNumber);
                            }
                            frames.Add((bmi, job.FrameNum));
                        }
                        return (index, cancelled: false, frames);
                    }
                    catch
                    {
                        throw;
                    }


                }
                )).ToList();

            // Wait for all tasks to complete and collect results in order
            var results = await Task.WhenAll(tasks);
            // A single job seeing the token discards every bitmap already made.
            if (results.Any(r => r.cancelled))
            {
                OnProgressEvent(new WinPrintingEventArgs(SuccessStatus.Cancelled) { Message = "Cancelled" });
                return new List<BitmapSource>();
            }

            // Convert to list in proper order - note Select within SelectMany already preserves order of enumeration
            return results
                .OrderBy(r => r.index)
                .SelectMany(r => r.frames)
                .OrderBy(f => f.frameNumber)
                .Select(f => f.bmi)
                .ToList();
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file at destinationFile, and the image is
        /// encoded at JPEG quality 80.
        /// </summary>
        public static void WriteJpgFile(BitmapSource bitmap, string destinationFile, int retry = 6)
        {

            var bmi = GetBitmapFrame(bitmap, null, null);

            using (Stream fs = File.Open(destinationFile, FileMode.Create, FileAccess.Write))
            {

                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(bmi);
                encoder.QualityLevel = 80;
                encoder.Save(fs);
            }
        }
        /// <summary>
        /// A non-null context becomes the frame's only color context, and null leaves it without
        /// one. Freezing makes the frame immutable, so it can be passed across threads.
        /// </summary>
        static BitmapFrame GetBitmapFrame(BitmapSource bitmapSource, BitmapMetadata? wpfMetadata, System.Windows.Media.ColorContext? context)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<System.Windows.Media.ColorContext>? colorContext = null;
            if (context != null)
            {
                colorContext = new System.Collections.ObjectModel.ReadOnlyCollection<System.Windows.Media.ColorContext>(new List<System.Windows.Media.ColorContext> { context });

            }
            BitmapFrame bitmap = BitmapFrame.Create(bitmapSource, null, wpfMetadata, colorContext);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Builds a ColorConvertedBitmap from the given source context to one made from Bgra32,
        /// with premultiplied Pbgra32 output. Its properties only take effect when set between
        /// BeginInit and EndInit.
        /// </summary>
        private static BitmapSource Convert2sRGB(BitmapSource bmp, System.Windows.Media.ColorContext context)
        {
            System.Windows.Media.ColorContext sRgb = new System.Windows.Media.ColorContext(System.Windows.Media.PixelFormats.Bgra32);
            ColorConvertedBitmap target = new ColorConvertedBitmap();
            target.BeginInit();
            target.Source = bmp;
            target.DestinationFormat = System.Windows.Media.PixelFormats.Pbgra32;
            target.DestinationColorContext = sRgb;
            target.SourceColorContext = context;
            target.EndInit();
            return target;
        }

        protected virtual void OnProgressEvent(WinPrintingEventArgs e)
        {
            ProgressEvent?.Invoke(this, e);
        }
    }
}
