/*
 * Event data for a print status with an optional exception; Message is required, so each
 * construction must set it in an object initializer.
 */
using System;

namespace WinPrinterOutput;

public class WinPrintingEventArgs:EventArgs
{
    private WinPrintingEventArgs() { }
    public WinPrintingEventArgs(SuccessStatus printStatus)
    {
        PrintStatus = printStatus;
    }

    public WinPrintingEventArgs(Exception ex)
    {
        ExceptionError = ex;
        // The exception constructor always fixes the status to Error, so IsError is true.
        PrintStatus = SuccessStatus.Error;
    }

    public required string Message { get; init; }
    public bool IsError => PrintStatus == SuccessStatus.Error;
    public SuccessStatus PrintStatus { get; init; }
    public Exception? ExceptionError;
}
