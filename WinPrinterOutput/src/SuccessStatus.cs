/*
 * Lists the states a print job can report, from not printed to cancelled.
 */
using System.Printing;
using System.Windows;

namespace WinPrinterOutput
{
    public enum SuccessStatus
    {
        NotPrinted,
        Held,
        IsPrinting,
        Log,
        Warning,
        Cancelling,
        Printed,
        Error ,
        Cancelled ,
    }
}
