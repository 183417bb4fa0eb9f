using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>
/// Picks the sale's customer by name or phone (the device's cache answers offline), or adds one
/// quickly with a name and an optional phone when the user may add accounts.
/// </summary>
public sealed partial class CustomerPickerViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    private string? _searched;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private AccountDto? _selected;
    /// <summary>The quick-add form is shown instead of the search.</summary>
    [ObservableProperty] private bool _adding;
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newPhone = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    public CustomerPickerViewModel(SaleViewModel sale) => _sale = sale;

    public ObservableCollection<AccountDto> Results { get; } = [];
    public bool CanAdd => _sale.Session.Privileges.AccountAdd;
    public string Currency => _sale.Currency;

    [RelayCommand]
    private async Task SearchAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        try
        {
            var text = SearchText;
            var found = await _sale.SearchCustomersAsync(text.Trim());
            _searched = text;
            Results.Clear();
            foreach (var customer in found) Results.Add(customer);
            Selected = Results.FirstOrDefault();
            if (Results.Count == 0) Error = "لا يوجد عميل بهذا الاسم أو الجوال";
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Pick(AccountDto customer) => _sale.SetCustomer(customer);

    [RelayCommand]
    private void ShowAdd()
    {
        Adding = CanAdd;
        Error = null;
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!CanAdd || IsBusy) return;
        if (string.IsNullOrWhiteSpace(NewName))
        {
            Error = "اكتب اسم العميل";
            return;
        }
        IsBusy = true;
        Error = null;
        try
        {
            var customer = await _sale.Backend.QuickAddCustomerAsync(NewName.Trim(),
                string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim());
            _sale.SetCustomer(customer);
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>From the quick-add form back to the search; from the search, closes.</summary>
    [RelayCommand]
    private void Cancel()
    {
        if (!Adding) _sale.CloseDialog();
        Adding = false;
        Error = null;
    }

    /// <summary>Enter searches, then picks the chosen result while the text is unchanged; the arrows move the choice.</summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        switch (key)
        {
            case Key.Escape: Cancel(); return true;
            case Key.Enter when Adding: _ = AddAsync(); return true;
            case Key.Enter when Selected is not null && SearchText == _searched: Pick(Selected); return true;
            case Key.Enter: _ = SearchAsync(); return true;
            case Key.Up or Key.Down when !Adding && Results.Count > 0:
                var at = Selected is null ? -1 : Results.IndexOf(Selected);
                Selected = Results[Math.Clamp(at + (key == Key.Up ? -1 : 1), 0, Results.Count - 1)];
                return true;
            default: return false;
        }
    }
}
