using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace WinPrinterOutput;

/// <summary>
/// Generates document pages for printing.
/// </summary>
class ImagePaginator : DocumentPaginator
{
    List<WinPrint.ImageData> imagesList;
    int _dpiWid;
    double _extentWidthOrigin;
    double _extentHeightOrigin;
    double _extentWidthPx;
    double _extentHeightPx;
    int _pageCount;
    bool _debug;
    Size _pageSize;

    public event PrintProgress printProgress;
    public class PrintEventArgs : EventArgs
    {
        public int Page;
        public required string Message;
    }
    // Delegates
    public delegate void PrintProgress(object sender, PrintEventArgs printEventArgs);

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public ImagePaginator(List<WinPrint.ImageData> images, int dpiWid, 
                          double extentWidthOrigin, double extentHeightOrigin,
                          double extentWidthPx, double extentHeightPx,
                          Size pageSize, bool debug)
    {
        imagesList = images;
        // The count is fixed here, one page per image, so items added to the list later are not
        // printed.
        _pageCount = imagesList.Count;
        _pageSize = pageSize;
        _dpiWid = dpiWid;
        _extentWidthOrigin = extentWidthOrigin;
        _extentHeightOrigin = extentHeightOrigin;
        _extentWidthPx = extentWidthPx;
        _extentHeightPx = extentHeightPx;
        _debug = debug;
    }

    // Gets the DocumentPage for the specified page number.
    public override DocumentPage GetPage(int pageNumber)
    {
        // Any exception while building a page is reported as "Error" and thrown on, so the print
        // fails with its cause.
        try
        {
            var visual = WinPrint.GetVisual(imagesList[pageNumber].Image,
                                            imagesList[pageNumber].WidIn,
                                            imagesList[pageNumber].HtIn,
                                            _dpiWid,
                                            _extentWidthOrigin,
                                            _extentHeightOrigin,
                                            _extentWidthPx,
                                            _extentHeightPx,
                                            imagesList[pageNumber].Invert, 
                                            imagesList[pageNumber].FillPage, 
                                            _debug);
            // A null visual means the image could not be rendered; it is reported as "Image error"
            // and no page is returned.
            if (visual is null)
            {
                printProgress?.Invoke(this, new PrintEventArgs { Message = "Image error", Page = pageNumber + 1 });
                return null;
            }
            // The same page-sized rectangle serves as bleed and content box, so each page covers
            // the whole paper with no margin.
            Rect pageSize = new(_pageSize);
            DocumentPage dPage = new(visual, _pageSize, pageSize, pageSize);
            // Progress is raised after the page object exists; page numbers are one-based, while
            // pageNumber is zero-based.
            printProgress?.Invoke(this, new PrintEventArgs { Message = "Printing", Page = pageNumber + 1 });
        return dPage;
        }
        catch (Exception)
        {
            printProgress?.Invoke(this, new PrintEventArgs { Message = "Error", Page = pageNumber + 1 });
            throw;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the total page count is valid.
    /// </summary>
    public override bool IsPageCountValid
    {
        get
        {
            // Always true because the count is known up front from the image list and no
            // background pagination happens.
            return true;
        }
    }

    /// <summary>
    /// Gets the number of columns
    /// </summary>
    public int Columns
    {
        get
        {
            return 1;
        }
    }

    /// <summary>
    /// Gets the number of rows
    /// </summary>
    public int Rows
    {
        get
        {
            return 1;
        }
    }

    /// <summary>
    /// Gets a count of the number of pages currently formatted.
    /// </summary>
    public override int PageCount
    {
        get
        {
            return _pageCount;
        }
    }

    /// <summary>
    /// Gets or sets the suggested size of the page.
    /// </summary>
    public override Size PageSize
    {
        get
        {
            return _pageSize;
        }
        set
        {
            // A new size applies to pages built after the change, since GetPage reads the field on
            // each call.
            _pageSize = value;
        }
    }

    /// <summary>
    /// Gets the element being paginated.
    /// </summary>
    public override IDocumentPaginatorSource Source
    {
        get
        {
            // No source element exists; pages come only from the image list.
            return null;
        }
    }
}
