/*
 * Console entry point that prints each chart group's description and then, given image paths, asks
 * for a printer and a job name in two dialogs. It reads that printer's default ticket into a
 * DevMode and passes one job per file to a single blocking Print call.
 */
using IccProfileChartPrinter.ProfileCharts;
using InputBox;
using WinPrinter;
using WinPrinterOutput;

namespace PrintImages;

/// <summary>
/// Lists the chart groups, asks for a printer and a job name, then prints the image files given as arguments.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // ReadChartDescriptions can return null, so the fallback to an empty list keeps the loop
        // from throwing.
        foreach (var group in new ChartDescriptionProvider().ReadChartDescriptions() ?? [])
        {
            Console.WriteLine(group.FullDescription);
        }
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: PrintImages IMAGE...");
            return 1;
        }

        var printerWindow = new InputWindow("Printer", "Choose a printer:", DevMode.GetPrinterNames().ToList());
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as a refusal and exits with 1.
        if (printerWindow.ShowDialog() != true) return 1;
        var jobWindow = new InputWindow("Print job", "Job name:", 50);
        if (jobWindow.ShowDialog() != true) return 1;

        var printer = printerWindow.Input;
        var printTicket = DevMode.GetDefaultPrintTicketFromPrinter(printer, out var printQueue);
        var devMode = DevMode.GetDevMode(printTicket, printQueue);

        var winPrint = new WinPrint();
        winPrint.progress += (_, e) => Console.WriteLine(e.Message);
        // Job numbers start at 1, so the second argument becomes job 2.
        var jobs = args.Select((file, index) => new WinPrintJob(index + 1, file, 1, false, null)).ToList();
        var printed = winPrint.Print(jobWindow.Input, printer, devMode, printQueue.ClientPrintSchemaVersion,
            jobs, 1, false, true, false).GetAwaiter().GetResult();
        // The Print result picks both the message and the exit code, with Msg shown on failure.
        Console.WriteLine(printed ? "Printed" : winPrint.Msg);
        return printed ? 0 : 1;
    }
}
