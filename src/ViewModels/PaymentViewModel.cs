using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>
/// The payment dialog: a journal picked by click or by F-key (F1 is journal 1), the amount typed on
/// the keypad (it starts at what is still due), each payment a row so a sale can be split.
/// </summary>
public sealed partial class PaymentViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;

    [ObservableProperty] private JournalOption? _selected;
    [ObservableProperty] private string? _error;

    public PaymentViewModel(SaleViewModel sale, List<JournalDto> journals, decimal payable)
    {
        _sale = sale;
        Payable = payable;
        Journals = journals.Select((j, i) => new JournalOption { Journal = j, Number = i + 1 }).ToList();
        Selected = Journals.FirstOrDefault();
        Keypad.Set(payable);
    }

    public List<JournalOption> Journals { get; }
    public ObservableCollection<PaymentRow> Rows { get; } = [];
    public Keypad Keypad { get; } = new();
    public string Currency => _sale.Currency;
    public decimal Payable { get; }
    public decimal Paid => Rows.Sum(r => r.Amount);
    public decimal Remaining => Math.Max(0, Payable - Paid);
    /// <summary>What is paid over the total; it is given back from the cash.</summary>
    public decimal Change => Math.Max(0, Paid - Payable);

    partial void OnSelectedChanged(JournalOption? oldValue, JournalOption? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    [RelayCommand]
    private void SelectJournal(JournalOption option) => Selected = option;

    /// <summary>Adds the typed amount on the chosen journal; only cash may go over what is due.</summary>
    [RelayCommand]
    private void Add()
    {
        var amount = Keypad.Value ?? 0;
        if (Selected is null || amount <= 0) return;
        if (!Selected.Journal.IsCash && amount > Remaining)
        {
            Error = "المبلغ بغير النقد أكبر من الباقي، والباقي يُرد نقداً فقط";
            return;
        }
        var row = Rows.FirstOrDefault(r => r.Journal == Selected.Journal);
        if (row is null) Rows.Add(new PaymentRow { Journal = Selected.Journal, Amount = amount });
        else row.Amount += amount;
        Changed();
    }

    [RelayCommand]
    private void RemoveRow(PaymentRow row)
    {
        Rows.Remove(row);
        Changed();
    }

    private void Changed()
    {
        Error = null;
        OnPropertyChanged(nameof(Paid));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(Change));
        if (Remaining > 0) Keypad.Set(Remaining);
        else Keypad.Text = "";
    }

    /// <summary>The typed amount counts as a payment; the change is taken off the cash rows.</summary>
    [RelayCommand]
    private async Task PayAsync()
    {
        Error = null;
        if (Keypad.Value > 0) Add();
        if (Error is not null) return;
        if (Paid < Payable)
        {
            Error = "المدفوع أقل من المطلوب: اختر طريقة دفع للباقي";
            return;
        }
        var change = Change;
        var payments = new List<JournalAmountDto>();
        foreach (var row in Rows)
        {
            var given = row.Journal.IsCash ? Math.Min(change, row.Amount) : 0;
            change -= given;
            if (row.Amount > given)
                payments.Add(new JournalAmountDto { Id = row.Journal.Id, Title = row.Journal.DisplayTitle, Amount = row.Amount - given });
        }
        // On success the sale closes the dialog; otherwise it stays open for another try.
        await _sale.SubmitSaleAsync(payments, Change);
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        switch (key)
        {
            case Key.Escape: Cancel(); return true;
            case Key.Enter: _ = PayAsync(); return true;
            case Key.Add or Key.OemPlus: Add(); return true;
            case >= Key.F1 and <= Key.F24:
                if (Journals.FirstOrDefault(j => j.Number == key - Key.F1 + 1) is { } option) Selected = option;
                return true;
            default: return Keypad.HandleKey(key);
        }
    }
}
