using System.Printing;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PosDesk.ViewModels;

/// <summary>
/// Chooses this device's receipt printer among the printers installed on it, or goes back to the
/// user's printer in the ERP. Opened for an invoice, the invoice prints once a printer is saved.
/// </summary>
public sealed partial class PrinterSettingsViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    private readonly Guid? _invoiceId;

    [ObservableProperty] private string? _selected;
    [ObservableProperty] private string? _error;

    public PrinterSettingsViewModel(SaleViewModel sale, string? message, Guid? invoiceId)
    {
        _sale = sale;
        _invoiceId = invoiceId;
        Message = message;
        _selected = sale.ReceiptPrinterName;
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
            Printers = queues.Select(q => q.FullName).ToList();
        }
        catch (Exception ex)
        {
            Printers = [];
            _error = "تعذّرت قراءة الطابعات المثبتة على الجهاز: " + ex.Message;
        }
    }

    public string? Message { get; }
    /// <summary>The Windows names of the installed printers.</summary>
    public List<string> Printers { get; }
    public string? UserPrinter => _sale.Session.User.TicketPrinter?.Name;

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrEmpty(Selected))
        {
            Error = "اختر طابعة من القائمة";
            return;
        }
        _sale.SetReceiptPrinter(Selected);
        _sale.CloseDialog();
        if (_invoiceId is { } id)
            await _sale.PrintInvoiceAsync(id);
    }

    [RelayCommand]
    private void UseUserPrinter()
    {
        _sale.SetReceiptPrinter(null);
        _sale.CloseDialog();
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Cancel(); return true; }
        if (key == Key.Enter) { _ = SaveAsync(); return true; }
        return false;
    }
}
