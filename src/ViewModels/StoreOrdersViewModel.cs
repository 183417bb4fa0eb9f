/*
 * Keeps the store orders it is given in one list and shows those of the chosen stage; changing the
 * chip, refreshing or advancing an order refilters that list and selects the first shown order.
 * Refresh and advance go through the backend, replace or update the list, and report it to the
 * sale view model. Choosing Completed refetches with a lookback window instead of filtering only
 * what is held.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>
/// The online store's orders by stage: each moves New → Preparing → Ready → Completed, and its slip
/// prints on the receipt printer.
/// </summary>
public sealed partial class StoreOrdersViewModel : ObservableObject, IKeyHandler
{
    // How far back the Completed chip lists finished orders.
    private const int CompletedHours = 24;
    private readonly SaleViewModel _sale;
    private List<StoreOrderDto> _all;

    [ObservableProperty] private StageFilter? _filter;
    [ObservableProperty] private StoreOrderDto? _selected;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;

    public StoreOrdersViewModel(SaleViewModel sale, List<StoreOrderDto> orders)
    {
        _sale = sale;
        _all = orders;
        _filter = Filters[0];
        Apply();
    }

    /// <summary>Key "" is all the orders listed.</summary>
    public List<StageFilter> Filters { get; } =
    [
        new() { Key = "", Title = "الكل" },
        new() { Key = "New", Title = "جديد" },
        new() { Key = "Preparing", Title = "قيد التجهيز" },
        new() { Key = "Ready", Title = "جاهز" },
        new() { Key = "Completed", Title = "مكتمل" },
    ];

    public ObservableCollection<StoreOrderDto> Orders { get; } = [];
    public string Currency => _sale.Currency;

    // Finished orders are only fetched when asked for.
    partial void OnFilterChanged(StageFilter? value)
    {
        // Completed starts a fetch that is not awaited here, and the list refills once it returns;
        // the other chips filter what is already held.
        if (value?.Key == "Completed") _ = RefreshAsync();
        else Apply();
    }

    private void Apply()
    {
        Orders.Clear();
        // No filter or an empty key shows every order; otherwise the stage must match the key
        // exactly, case included.
        foreach (var order in _all.Where(o => Filter is null || Filter.Key.Length == 0 || o.Stage == Filter.Key))
            Orders.Add(order);
        Selected = Orders.FirstOrDefault();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // Any chip other than Completed passes 0 rather than the lookback, so refreshing after
            // leaving Completed replaces the list with that fetch.
            _all = await _sale.Backend.GetStoreOrdersAsync(Filter?.Key == "Completed" ? CompletedHours : 0);
            Apply();
            _sale.StoreOrdersChanged(_all);
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task AdvanceAsync(StoreOrderDto order)
    {
        // Completed or an unknown stage has no next stage, so the order stays as it is and nothing
        // is sent.
        var next = order.Stage switch { "New" => "Preparing", "Preparing" => "Ready", "Ready" => "Completed", _ => null };
        if (next is null || IsBusy) return;
        IsBusy = true;
        Error = null;
        try
        {
            var updated = await _sale.Backend.SetStoreOrderStageAsync(order.Id, next);
            var at = _all.FindIndex(o => o.Id == order.Id);
            // An order no longer in the list is not added back, though the sale is still told
            // about the list.
            if (at >= 0) _all[at] = updated;
            Apply();
            _sale.StoreOrdersChanged(_all);
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task PrintAsync(StoreOrderDto order) => _sale.PrintStoreOrderSlipAsync(order);

    [RelayCommand]
    private void Close() => _sale.CloseDialog();

    /// <summary>Enter moves the chosen order to its next stage.</summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Close(); return true; }
        if (key == Key.Enter && Selected is not null) { _ = AdvanceAsync(Selected); return true; }
        return false;
    }
}
