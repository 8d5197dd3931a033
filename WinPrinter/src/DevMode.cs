/*
 * Converts between WPF print tickets and the printer driver's DEVMODE byte buffer, and shows the
 * driver's own document-properties dialog over a WPF window. Each conversion builds a
 * PrintTicketConverter for one printer name and schema version. The setup overloads turn the
 * ticket into a DEVMODE, pin it, let the native dialog edit that buffer in place, and then convert
 * it back into a ticket. Printer lookups enumerate both local and connected queues.
 */
using System;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WinPrinter;

public static class DevMode
{
    /// <summary>
    /// Wide-character binding to the spooler API. SetLastError lets callers read the Win32 error
    /// after a failed call.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int DocumentProperties(nint hwnd, nint hPrinter,
        [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName, nint pDevModeOutput, nint pDevModeInput, int fMode);

    /// <summary>
    /// Shows the driver dialog seeded from the caller's ticket and replaces that ticket through
    /// ref. It returns the native result unchanged.
    /// </summary>
    public static int PrinterSetup(ref PrintTicket selectedPrintQueuePrintTicket, PrintQueue selectedPrintQueue, Window window)
    {
        var printTicketConverter =
            new PrintTicketConverter(selectedPrintQueue.FullName, selectedPrintQueue.ClientPrintSchemaVersion);

        var handle = new WindowInteropHelper(window).Handle;

        // UserDefault is the base, so settings the ticket leaves out come from the user's default
        // DEVMODE for this printer.
        var devMode = printTicketConverter.ConvertPrintTicketToDevMode(selectedPrintQueuePrintTicket, BaseDevModeType.UserDefault);
        // Pinning keeps the managed array at a fixed address while native code reads and writes
        // it.
        var devHandle = GCHandle.Alloc(devMode, GCHandleType.Pinned);
        var devModeAddress = devHandle.AddrOfPinnedObject();
            
        // This is DM_IN_BUFFER, DM_IN_PROMPT and DM_OUT_BUFFER (8 + 4 + 2), so the dialog starts
        // from the input buffer and writes the edited settings back.
        const int dmPromptNoCancel = 0xE;

        // The window handle makes the dialog owned by the WPF window. With a zero printer handle,
        // the printer is chosen by name. Input and output share one address, so the edits land in
        // devMode itself.
        var result = DocumentProperties(handle, IntPtr.Zero, selectedPrintQueue.FullName,
            devModeAddress, devModeAddress, dmPromptNoCancel);
        // Convert devMode to PrintTicket
        selectedPrintQueuePrintTicket = printTicketConverter.ConvertDevModeToPrintTicket(devMode);

        // The pin is released only after the converter has read the edited array.
        devHandle.Free();

        return result;
    }

    /// <summary>
    /// Works the same as the ref overload but takes a name and schema version, and returns the
    /// edited ticket through out.
    /// </summary>
    public static int PrinterSetup(PrintTicket selectedPrintQueuePrintTicket, string name, 
        int clientPrintSchemaVersion, Window window, out PrintTicket newPrintQueuePrintTicket)
    {
        var printTicketConverter =
            new PrintTicketConverter(name, clientPrintSchemaVersion);

        nint handle = new WindowInteropHelper(window).Handle;

        var devMode = printTicketConverter.ConvertPrintTicketToDevMode(selectedPrintQueuePrintTicket, BaseDevModeType.UserDefault);
        var devHandle = GCHandle.Alloc(devMode, GCHandleType.Pinned);
        var devModeAddress = devHandle.AddrOfPinnedObject();

        const int dmPromptNoCancel = 0xE;
        var result = DocumentProperties(handle, nint.Zero, name,
            devModeAddress, devModeAddress, dmPromptNoCancel);
        // Convert devMode to PrintTicket
        newPrintQueuePrintTicket = printTicketConverter.ConvertDevModeToPrintTicket(devMode);

        devHandle.Free();

        return result;
    }

    /// <summary>
    /// The collection is disposed when this returns, after the names have been copied into the
    /// array.
    /// </summary>
    public static string[] GetPrinterNames()
    {
        using var printQueues = GetPrintQueueCollection();
        return printQueues.Select(printer => printer.FullName).ToArray();
    }

    private static PrintQueueCollection GetPrintQueueCollection()
    {
        return new PrintServer().GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
    }

    public static byte[] GetDevMode(PrintTicket selectedPrintQueuePrintTicket, PrintQueue selectedPrintQueue)
    {
        var printTicketConverter =
            new PrintTicketConverter(selectedPrintQueue.FullName, selectedPrintQueue.ClientPrintSchemaVersion);
        return printTicketConverter.ConvertPrintTicketToDevMode(selectedPrintQueuePrintTicket, BaseDevModeType.UserDefault);
    }

    public static byte[] GetDevMode(PrintTicket selectedPrintQueuePrintTicket, string name, int clientPrintSchemaVersion)
    {
        var printTicketConverter =
            new PrintTicketConverter(name, clientPrintSchemaVersion);
        return printTicketConverter.ConvertPrintTicketToDevMode(selectedPrintQueuePrintTicket, BaseDevModeType.UserDefault);
    }

    /// <summary>
    /// Reverse of GetDevMode. The byte array must be a DEVMODE for the same printer driver.
    /// </summary>
    public static PrintTicket GetPrintTicket(byte[] myDevMode, PrintQueue selectedPrintQueue)
    {
        var printTicketConverter =
            new PrintTicketConverter(selectedPrintQueue.FullName, selectedPrintQueue.ClientPrintSchemaVersion);
        return printTicketConverter.ConvertDevModeToPrintTicket(myDevMode);
    }

    public static PrintTicket GetPrintTicket(byte[] myDevMode, string name, int clientPrintSchemaVersion)
    {
        var printTicketConverter =
            new PrintTicketConverter(name, clientPrintSchemaVersion);
        return printTicketConverter.ConvertDevModeToPrintTicket(myDevMode);
    }

    /// <summary>
    /// Matches FullName by exact ordinal equality and takes the first hit. If nothing matches, it
    /// returns null and printQueue stays null.
    /// </summary>
    public static PrintTicket GetDefaultPrintTicketFromPrinter(string fullName, out PrintQueue printQueue)
    {
        printQueue = null;
        var selectedPrintQueue = new PrintServer()
            .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
            .Where(p => p.FullName == fullName).FirstOrDefault();
        if (selectedPrintQueue != null)
        {
            printQueue = selectedPrintQueue;
            return printQueue.DefaultPrintTicket;
        }
        return null;
    }
}
