/*
 * Empty class with no members, passed to GetBitmapsource as the adjust-values argument.
 */
namespace WinPrinterOutput;

public class AdjustValuesEventArgs
{
}
