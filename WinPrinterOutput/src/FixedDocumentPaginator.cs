/*
 * Builds a WPF FixedDocument with one page per bitmap and sends it to a named print queue through
 * an XPS document writer. Print does the building and writing on a separate STA thread, which WPF
 * visuals and printing need, while the calling thread polls the cancellation token every 20 ms.
 * Progress and errors are reported through PrintProgress, which is raised from the worker thread.
 * The page count stored in total feeds the per-page spooling messages. When polling stops, the
 * caller rethrows any exception the worker has recorded.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents.Serialization;
using System.IO;
using System.IO.Packaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Stretch = System.Windows.Media.Stretch;

namespace WinPrinterOutput
{


    public class FixedDocumentPaginator
    {
        private readonly string _printerName;
        private readonly PrintTicket _printTicket;
        /// <summary>
        /// Raised on the worker thread, so handlers that touch UI must marshal back to their own
        /// thread.
        /// </summary>
        public event EventHandler<(SuccessStatus status, string message)>? PrintProgress;
        /// <summary>
        /// Set by Print before the worker starts and read by the writer progress handler to show "n
        /// of total".
        /// </summary>
        private int total;


        public FixedDocumentPaginator(string printerName, PrintTicket printTicket)
        {
            _printerName = printerName;
            _printTicket = printTicket;
        }

        public void Print(
            string documentName,
            IList<BitmapSource> bitmaps,
            double pageWidth, double pageHeight,
            double x, double y,
            CancellationToken token)
        {
            Exception? threadEx = null;

            total = bitmaps.Count;

            // The lambda captures threadEx, so an exception caught inside is visible to the
            // polling code below.
            var thread = new Thread(new ThreadStart(() =>
        {


            try
            {
                // Cancelling before work starts returns with no progress event.
                if (token.IsCancellationRequested) return;
                var fixedDoc = new FixedDocument();
                foreach (var bmp in bitmaps)
                {
                    if (token.IsCancellationRequested)
                        return;

                    // A bitmap created on another thread can only be used here once frozen.
                    var frozen = EnsureFrozen(bmp);

                    var pageContent = new PageContent();
                    // The page is the image box plus an x margin on the left and right and a y
                    // margin on the top and bottom, e.g. width 800 with x 20 gives a page 840
                    // wide.
                    var fixedPage = new FixedPage
                    {
                        Width = pageWidth + x * 2,
                        Height = pageHeight + y * 2
                    };

                    // Uniform keeps the bitmap's aspect ratio inside the pageWidth by pageHeight
                    // box.
                    var img = new Image
                    {
                        Source = frozen,
                        Width = pageWidth,
                        Height = pageHeight,
                        Stretch = Stretch.Uniform
                    };

                    FixedPage.SetLeft(img, x);
                    FixedPage.SetTop(img, y);

                    fixedPage.Children.Add(img);
                    pageContent.Child = fixedPage;
                    fixedDoc.Pages.Add(pageContent);
                }

                PrintProgress?.Invoke(this, (SuccessStatus.IsPrinting, "Submitting print job"));

                if (token.IsCancellationRequested)
                    return;

                // Cancellation is not checked again once the write starts.
                PrintFixedDocument_XPS(
                    fixedDoc,
                    _printerName,
                    _printTicket,
                    documentName);                 // Document Name

                PrintProgress?.Invoke(this, (SuccessStatus.Printed, "Print job completed"));
            }
            catch (Exception ex)
            {
                // Kept for the calling thread, which rethrows it after polling.
                threadEx = ex;
                PrintProgress?.Invoke(this, (SuccessStatus.Error, "Error: " + ex.Message));

            }
        }
            ));

            // WPF elements such as FixedPage and Image need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Poll for cancel while thread runs
            while (thread.IsAlive)
            {
                // Breaking here only stops the wait; the worker checks the token itself between
                // pages and before submitting.
                if (token.IsCancellationRequested)
                    break;

                Thread.Sleep(20);
            }

            if (threadEx is not null)
                throw threadEx;
        }

        /// <summary>
        /// Returns a frozen bitmap, freezing the source in place when it can and otherwise freezing
        /// a clone, so the caller's instance is left as it was if Freeze throws.
        /// </summary>
        private static BitmapSource EnsureFrozen(BitmapSource src)
        {
            if (src.IsFrozen) return src;

            try
            {
                src.Freeze();
                return src;
            }
            catch
            {
                var clone = src.Clone();
                clone.Freeze();
                return clone;
            }
        }

        private void PrintFixedDocument_XPS(FixedDocument doc, string printerName, PrintTicket printTicket, string documentName)
        {
            // The server and queue are disposed when the method returns, after Write has finished.
            using var localPrintServer = new LocalPrintServer();
            using var printQueue = localPrintServer.GetPrintQueue(printerName);
            var writer = PrintQueue.CreateXpsDocumentWriter(printQueue);
            // Sets the description of the current job settings on the queue to the document name.
            printQueue.CurrentJobSettings.Description = documentName;


            // The handler turns page-level progress from the writer into PrintProgress events.
            writer.WritingProgressChanged += Writer_WritingProgressChanged;
            writer.Write(doc.DocumentPaginator, printTicket);
        }

        private void Writer_WritingProgressChanged(object sender, WritingProgressChangedEventArgs e)
        {
            // Only per-page events are reported; e.Number is the page being written.
            if (e.WritingLevel == WritingProgressChangeLevel.FixedPageWritingProgress)
                PrintProgress?.Invoke(this, (SuccessStatus.IsPrinting, $"Spooling {e.Number} of {total}"));
        }

        private void PrintFixedDocumentToJobStream(FixedDocument doc, string printerName, PrintTicket printTicket)
        {
            var localPrintServer = new LocalPrintServer();
            var printQueue = localPrintServer.GetPrintQueue(printerName);
            var job = printQueue.AddJob("IPS Job");
            using (var jobStream = job.JobStream)
            {

                using (Package package = Package.Open(jobStream, FileMode.Create))
                {
                    var packUri = new Uri("pack://temp.xps");
                    PackageStore.AddPackage(packUri, package);

                    using (XpsDocument xpsDoc = new XpsDocument(package, System.IO.Packaging.CompressionOption.Fast, packUri.ToString()))
                    {
                        XpsDocumentWriter xpsWriter = PrintQueue.CreateXpsDocumentWriter(printQueue);
                        xpsWriter.Write(doc.DocumentPaginator, printTicket);
                    }

                    PackageStore.RemovePackage(packUri);
                }
            }
        }

    }
}
