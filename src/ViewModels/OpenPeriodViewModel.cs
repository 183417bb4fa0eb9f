using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>
/// Opens a work period with the opening cash, its cash journal and a note. When the ERP requires a
/// period it cannot be cancelled; the cashier can sign out instead.
/// </summary>
public sealed partial class OpenPeriodViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;

    [ObservableProperty] private WorkPeriodJournalDto? _journal;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    public OpenPeriodViewModel(SaleViewModel sale, List<WorkPeriodJournalDto> cashJournals, bool optional)
    {
        _sale = sale;
        Journals = cashJournals;
        _journal = cashJournals.FirstOrDefault();
        Optional = optional;
    }

    /// <summary>The cash journals; each shows TitleAr.</summary>
    public List<WorkPeriodJournalDto> Journals { get; }
    /// <summary>The opening cash.</summary>
    public Keypad Keypad { get; } = new();
    /// <summary>Selling works without a period, so the dialog can be cancelled.</summary>
    public bool Optional { get; }
    public string Currency => _sale.Currency;

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        try
        {
            var period = await _sale.Backend.OpenPeriodAsync(Keypad.Value ?? 0, Journal?.Id,
                string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
            _sale.PeriodOpened(period);
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (Optional) _sale.CloseDialog();
    }

    [RelayCommand]
    private Task SignOutAsync()
    {
        _sale.CloseDialog();
        return _sale.SignOutCommand.ExecuteAsync(null);
    }

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Cancel(); return true; }
        if (key == Key.Enter) { _ = OpenAsync(); return true; }
        return Keypad.HandleKey(key);
    }
}
