using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>
/// Close the open work period: count what the cashier actually has in each cash
/// box / bank account, compare against the recorded balances. Once closed, the
/// cashier can go on to the next period or sign out.
/// </summary>
public sealed partial class ClosePeriodViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;

    public WorkPeriodDto Period { get; }
    public List<CountRow> Rows { get; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _confirming;
    [ObservableProperty] private string _note = "";
    /// <summary>Set once the period has been closed — the result screen.</summary>
    [ObservableProperty] private WorkPeriodDto? _result;

    public ClosePeriodViewModel(SaleViewModel sale, WorkPeriodDto period, List<WorkPeriodJournalDto> journals)
    {
        _sale = sale;
        Period = period;
        // Cash first, then banks.
        Rows = journals.Select(j => new CountRow { Journal = j })
            .OrderBy(r => r.IsCash ? 0 : 1).ToList();
        // Each row edit re-raises CountedTotal so the shown sum follows typing; the handlers live
        // as long as the rows.
        foreach (var row in Rows)
            row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CountedTotal));
    }

    public string Currency => _sale.Currency;
    public DateTime OpenedLocal => Period.OpenedAt.ToLocalTime();

    public decimal CountedTotal => Rows.Sum(r => r.Value);

    /// <summary>The period is closed and this is the result screen.</summary>
    public bool Done => Result is not null;
    /// <summary>
    /// Hidden when the closed period comes back without a difference total.
    /// </summary>
    public bool ShowsDifference => Result?.DifferenceTotal is not null;

    [RelayCommand]
    private async Task CloseAsync()
    {
        if (IsBusy) return;
        // Blank amounts are checked before parsing so the cashier is told to type 0 rather than
        // that the value is malformed.
        if (Rows.Any(r => string.IsNullOrWhiteSpace(r.Counted)))
        {
            Error = "أدخل المبلغ المعدود لكل صندوق / بنك (اكتب 0 إذا كان فارغاً)"; return;
        }
        var bad = Rows.FirstOrDefault(r => !r.TryValue(out _));
        if (bad is not null)
        {
            Error = $"المبلغ المدخل لـ «{bad.Title}» غير صحيح، اكتب أرقاماً فقط";
            // Any bad amount drops a pending confirmation, so corrected values must be confirmed
            // again.
            Confirming = false; return;
        }
        // Two steps: the first valid press only arms the confirmation view, and only the second
        // press sends the close.
        if (!Confirming)
        {
            Confirming = true;
            Error = null;
            return;
        }

        // Together with the check at the top, this stops a second submit while the request is in
        // flight.
        IsBusy = true;
        Error = null;
        try
        {
            var closed = await _sale.Backend.ClosePeriodAsync(Period.Id,
                Rows.Select(r => (r.Journal.Id, r.Value)), string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
            Result = closed;
            // Done and ShowsDifference are computed from Result, so their change is raised here by
            // hand.
            OnPropertyChanged(nameof(Done));
            OnPropertyChanged(nameof(ShowsDifference));
            _sale.PeriodClosed();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            // On failure the dialog returns to entry, and a retry needs a fresh confirmation.
            Confirming = false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>After close, the next period must be opened before selling can resume.</summary>
    [RelayCommand]
    private void Finish()
    {
        _sale.CloseDialog();
        if (_sale.RequireOpenPeriod)
            _sale.OpenPeriodDialogCommand.Execute(null);
    }

    /// <summary>After close, ending the session continues to the next cashier's start.</summary>
    [RelayCommand]
    private Task SignOutAsync()
    {
        _sale.CloseDialog();
        return _sale.SignOutCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void Cancel()
    {
        // On the result screen, cancelling goes through Finish so the prompt to open the next
        // period is not skipped.
        if (Done) { Finish(); return; }
        _sale.CloseDialog();
    }

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        // Escape steps back one step.
        if (key == Key.Escape)
        {
            // From confirmation, Escape returns to the entry view instead of closing the dialog.
            if (Confirming && !Done) Confirming = false;
            else Cancel();
            return true;
        }
        // Enter continues with whatever the dialog's current view offers.
        if (key == Key.Return && !Done)
        {
            _ = CloseAsync();
            return true;
        }
        if (key == Key.Return && Done)
        {
            Finish();
            return true;
        }
        return false;
    }
}
