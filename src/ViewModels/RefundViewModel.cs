using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.ViewModels;

/// <summary>
/// Refunds a saved invoice found by its number or barcode: the quantities to return, the journal
/// that pays back, then one refund invoice.
/// </summary>
public sealed partial class RefundViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    // One reference for every try from this dialog, so a retry cannot refund twice.
    private readonly string _reference = SaleViewModel.NewReference();
    private CartTotals _totals;

    [ObservableProperty] private string _entry = "";
    [ObservableProperty] private InvoiceDto? _invoice;
    [ObservableProperty] private JournalDto? _journal;
    /// <summary>What is paid back for the chosen quantities.</summary>
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    public RefundViewModel(SaleViewModel sale, List<JournalDto> journals)
    {
        _sale = sale;
        Journals = journals;
        _journal = journals.FirstOrDefault();
    }

    public List<JournalDto> Journals { get; }
    public ObservableCollection<RefundLine> Lines { get; } = [];
    public string Currency => _sale.Currency;

    // Another number typed: the lines shown no longer belong to it.
    partial void OnEntryChanged(string value) => Show(null);

    private void Show(InvoiceDto? invoice)
    {
        Invoice = invoice;
        Lines.Clear();
        foreach (var item in invoice?.InvoiceItems.Where(i => i.QtyOut > 0) ?? [])
        {
            var line = new RefundLine { Item = item };
            line.PropertyChanged += (_, _) => Recalc();
            Lines.Add(line);
        }
        Recalc();
    }

    private void Recalc()
    {
        _totals = CartTotals.Of(
            Lines.Where(l => l.Qty > 0).Select(l => (l.Qty, l.Item.PriceOut, l.Item.DiscountPer, l.Item.TaxPer, l.Item.TaxTypeId)),
            Invoice?.GeneralDiscountPer ?? 0);
        Amount = _totals.Payable;
    }

    [RelayCommand]
    private async Task FindAsync()
    {
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(Entry))
        {
            Error = "اكتب رقم الفاتورة أو امسح باركودها";
            return;
        }
        IsBusy = true;
        Error = null;
        try
        {
            var saved = await _sale.Backend.GetSaleForRefundAsync(Entry.Trim());
            Show(saved?.Invoice);
            if (saved is null) Error = "الفاتورة غير موجودة";
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy || Invoice is null) return;
        var chosen = Lines.Where(l => l.Qty > 0).ToList();
        if (chosen.Count == 0)
        {
            Error = "اكتب كمية المرتجع لصنف واحد على الأقل";
            return;
        }
        if (Journal is null)
        {
            Error = "اختر طريقة رد المبلغ";
            return;
        }
        IsBusy = true;
        Error = null;
        var amount = Amount;
        // Booked at the 3-place grand total, as a sale's payments are; the cashier hands back the payable.
        List<JournalAmountDto> payments = [new() { Id = Journal.Id, Title = Journal.DisplayTitle, Amount = amount }];
        CartTotals.BookExactly(payments, _totals);
        try
        {
            var result = await _sale.Backend.AddInvoiceAsync(new SaleRequest
            {
                Kind = "SaleRefund",
                RefundId = Invoice.Id,
                AccountId = Invoice.AccountId,
                GeneralDiscountPer = Invoice.GeneralDiscountPer,
                WarehouseId = _sale.SelectedWarehouse!.Id,
                Reference = _reference,
                Lines = chosen.Select(l => new SaleLine
                {
                    ItemUnitId = l.Item.ItemUnitId,
                    TaxTypeId = l.Item.TaxTypeId,
                    Qty = l.Qty,
                    NetPrice = l.Item.PriceOut,
                    DiscountPer = l.Item.DiscountPer,
                }).ToList(),
                Payments = payments,
            });
            _sale.RefundSaved(result, amount);
            _sale.CloseDialog();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            // The sale's own path for a refused save: a closed work period opens the period dialog.
            if (ex is ApiException) _sale.HandleSaveError(ex.Message);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    /// <summary>Enter finds the invoice, then saves the refund.</summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Cancel(); return true; }
        if (key != Key.Enter) return false;
        _ = Invoice is null ? FindAsync() : SaveAsync();
        return true;
    }
}
