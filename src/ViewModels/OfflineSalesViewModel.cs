/*
 * Backs a dialog listing the sales held in the local offline store. It shows pending, failed and
 * uploaded counts and lets the cashier upload, retry or reprint. Uploading is delegated to the
 * owning SaleViewModel. After each upload attempt the list and counters are rebuilt from the
 * store, so they always reflect what the store holds rather than in-memory edits.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Services;

namespace PosDesk.ViewModels;

/// <summary>
/// شاشة الفواتير المحفوظة محلياً — ترفعها يدوياً، وتعيد محاولة رفعها وتطبع إيصالاتها.
/// </summary>
public sealed partial class OfflineSalesViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    private readonly OfflineStore _store;

    public ObservableCollection<OfflineSale> Sales { get; } = new();

    public OfflineSalesViewModel(SaleViewModel sale, OfflineStore store)
    {
        _sale = sale;
        _store = store;
        // The list is filled once at construction and then rebuilt after every upload attempt.
        Load();
    }

    public string Currency => _sale.Currency;

    private void Load()
    {
        Sales.Clear();
        foreach (var s in _store.All()) Sales.Add(s);
        // The three counters are derived from the same snapshot. A sale whose status is neither
        // pending, failed nor "uploaded" is counted in none of them.
        Pending = Sales.Count(s => s.IsPending);
        Failed = Sales.Count(s => s.IsFailed);
        Sent = Sales.Count(s => s.Status == "uploaded");
    }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _pending;
    [ObservableProperty] private int _failed;
    [ObservableProperty] private int _sent;

    [RelayCommand]
    private async Task UploadAsync()
    {
        // Stops a second upload while one is running, for example when Enter is pressed during a
        // button-triggered upload.
        if (IsBusy) return;
        IsBusy = true;
        // The finally block reloads even when the upload throws, so the counters never stay stale
        // after a failed attempt.
        try { await _sale.UploadNowAsync(); }
        finally { IsBusy = false; Load(); }
    }

    [RelayCommand]
    private async Task RetryAsync(OfflineSale sale)
    {
        // Resets the sale's state in the store by its reference, then runs the same upload path
        // used for all pending sales.
        _store.Retry(sale.Reference);
        await UploadAsync();
    }

    [RelayCommand]
    private Task PrintAsync(OfflineSale sale)
        => sale.Receipt == null ? Task.CompletedTask : _sale.PrintReceiptHereAsync(sale.Receipt, reprint: true);

    [RelayCommand]
    private void Close() => _sale.CloseDialog();

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Close(); return true; }
        // The upload task is started without awaiting, because key handlers are synchronous. The
        // key is still reported as handled.
        if (key == Key.Enter) { _ = UploadAsync(); return true; }
        return false;
    }
}
