namespace PosDesk.Views;

using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using PosDesk.Models;
using PosDesk.Services;

/// <summary>
/// Prints slips built here and the ERP's PDF print files on a Windows printer, and opens the cash
/// drawer. A named printer that is not installed gives MissingPrinter; no name asks through the
/// system print dialog. Failures come back as a PrintOutcome, never as exceptions.
/// </summary>
public sealed class ReceiptPrinter(IPosBackend backend)
{
    /// <summary>The width slips are laid out at before they are scaled to the paper.</summary>
    private const double SlipWidth = 440;
    /// <summary>PDF pages are rendered at 72 × 3 = 216 dpi, about a thermal printer's 203.</summary>
    private const double Scale = 3;

    public Task<PrintOutcome> PrintSlipAsync(FrameworkElement slip, string? printerName, PrinterDto? userPrinter)
    {
        try
        {
            if (Open(printerName ?? userPrinter?.Name, out var dialog) is { } refused) return Task.FromResult(refused);
            slip.Width = SlipWidth;
            dialog.PrintVisual(Fit(dialog, slip), "PosDesk");
            return Task.FromResult(new PrintOutcome());
        }
        catch (Exception ex)
        {
            return Task.FromResult(new PrintOutcome { Error = "تعذّرت الطباعة: " + ex.Message });
        }
    }

    public async Task<PrintOutcome> PrintAsync(List<PrintFileDto> files, string? printerName)
    {
        try
        {
            foreach (var file in files.Where(f => !string.IsNullOrEmpty(f.FileUrl)))
            {
                if (Open(printerName ?? file.Printer?.Name, out var dialog) is { } refused) return refused;
                var pages = Pages(await backend.DownloadAsync(file.FileUrl!)).Select(p => Fit(dialog, p)).ToList();
                for (var copy = 0; copy < file.Copies; copy++)
                    foreach (var page in pages)
                        dialog.PrintVisual(page, "PosDesk");
                if (file.CashDrawer)
                    try { OpenDrawer(dialog.PrintQueue.FullName); }
                    catch (Win32Exception ex) { return new PrintOutcome { Error = "طُبعت الفاتورة لكن تعذّر فتح درج النقود: " + ex.Message }; }
            }
            return new PrintOutcome();
        }
        catch (Exception ex)
        {
            return new PrintOutcome { Error = "تعذّرت الطباعة: " + ex.Message };
        }
    }

    /// <summary>
    /// A print dialog on the named printer (its Windows name or full name), or the one the
    /// cashier picks when no name is given.
    /// </summary>
    private static PrintOutcome? Open(string? name, out PrintDialog dialog)
    {
        dialog = new PrintDialog();
        if (string.IsNullOrWhiteSpace(name))
            return dialog.ShowDialog() == true ? null : new PrintOutcome { Error = "أُلغيت الطباعة" };
        var queue = new LocalPrintServer()
            .GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .FirstOrDefault(q => name.Equals(q.FullName, StringComparison.OrdinalIgnoreCase)
                                 || name.Equals(q.Name, StringComparison.OrdinalIgnoreCase));
        if (queue is null) return new PrintOutcome { MissingPrinter = name };
        dialog.PrintQueue = queue;
        return null;
    }

    /// <summary>
    /// Lays the element out at its own width, scaled down to the printable width when wider.
    /// </summary>
    private static Viewbox Fit(PrintDialog dialog, FrameworkElement element)
    {
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var box = new Viewbox { Child = element, Width = Math.Min(dialog.PrintableAreaWidth, element.DesiredSize.Width) };
        box.Measure(new Size(box.Width, double.PositiveInfinity));
        box.Arrange(new Rect(box.DesiredSize));
        return box;
    }

    private static List<FrameworkElement> Pages(byte[] pdf)
    {
        using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(Scale));
        return Enumerable.Range(0, reader.GetPageCount()).Select(i =>
        {
            using var page = reader.GetPageReader(i);
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            return (FrameworkElement)new Image
            {
                Source = BitmapSource.Create(width, height, 72 * Scale, 72 * Scale, PixelFormats.Bgra32, null,
                    page.GetImage(new NaiveTransparencyRemover()), width * 4)
            };
        }).ToList();
    }

    /// <summary>
    /// Sends the ESC/POS drawer pulse (ESC p 0 25 250) raw to the printer the drawer hangs on.
    /// </summary>
    private static void OpenDrawer(string printer)
    {
        byte[] pulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            if (StartDocPrinter(handle, 1, new DocInfo()) == 0 || !StartPagePrinter(handle)
                || !WritePrinter(handle, pulse, pulse.Length, out _))
                throw new Win32Exception();
            EndPagePrinter(handle);
            EndDocPrinter(handle);
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string Name = "Cash drawer";
        public string? Output;
        public string DataType = "RAW";
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv")]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv")]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr handle);
}
