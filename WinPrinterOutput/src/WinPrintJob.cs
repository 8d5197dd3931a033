/*
 * Holds one image print request: frame number, source file, copy count, inversion, optional
 * adjustments, an index flag and an optional destination file name.
 */
using System.Printing;
using System.Runtime.CompilerServices;
using WinPrinter;

namespace WinPrinterOutput;

public record WinPrintJob(int FrameNum, string ImageFilename,
    int Quantity, bool Invert, AdjustValuesEventArgs? AdjustValues)
{
    /// <summary>
    /// Copies and `with` expressions run this constructor.
    /// </summary>
    public WinPrintJob(WinPrintJob original)
    {
        FrameNum = original.FrameNum;
        // IsIndex and DestFileName are not positional, so copies keep them only because they are
        // copied here.
        IsIndex = original.IsIndex;
        DestFileName = original.DestFileName;
        ImageFilename = original.ImageFilename;
        Quantity = original.Quantity;
        AdjustValues = original.AdjustValues;
        Invert = original.Invert;
    }
    public bool IsIndex { get; init; }
    /// <summary>
    /// Declared explicitly so Invert can still be changed after construction. Its starting value is
    /// the positional argument.
    /// </summary>
    public bool Invert { get; set; } = Invert;
    public string? DestFileName { get; set; }
}
