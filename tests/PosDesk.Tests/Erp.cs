/*
 * Test fixture that starts the ERP server in-process over one ErpState. It hands out ApiBackend
 * clients for that server and builds catalogues and sales the way the sale screen does.
 * RestartAsync disposes the web app and starts a new one on the same Url with the same state, so
 * data survives a simulated outage. Temporary files share one folder, which is deleted on dispose.
 */
using ErpServer;
using Microsoft.AspNetCore.Builder;
using PosDesk.Models;
using PosDesk.Services;
using PosDesk.ViewModels;

namespace PosDesk.Tests;

/// <summary>The ERP stand-in started in-process on a free loopback port, and the program's pieces over it.</summary>
internal sealed class Erp : IAsyncDisposable
{
    private WebApplication _app;
    private readonly string _dir = Directory.CreateTempSubdirectory("posdesk-erp-").FullName;

    /// <summary>
    /// RestartAsync binds again to this Url, so it has to be the address the app actually listens
    /// on.
    /// </summary>
    private Erp(WebApplication app, ErpState state) => (_app, State, Url) = (app, state, app.Urls.First());

    public ErpState State { get; }
    public string Url { get; }
    /// <summary>
    /// Main and Cash are simply the first warehouse and the first journal in the state.
    /// </summary>
    public Guid Main => State.Warehouses[0].Id;
    public Guid Cash => State.Journals[0].Id;
    public string Temp(string name) => Path.Combine(_dir, name);

    public static async Task<Erp> StartAsync(TimeSpan? accessLifetime = null)
    {
        // The access lifetime defaults to 15 minutes when a test gives none.
        var state = new ErpState(accessLifetime ?? TimeSpan.FromMinutes(15));
        return new Erp(await ErpApi.StartAsync("http://127.0.0.1:0", state), state);
    }

    public Task StopAsync() => _app.StopAsync();

    public async Task RestartAsync()
    {
        // The old app is disposed before the new one binds the same Url, and State is passed back
        // in, so its data carries over.
        await _app.DisposeAsync();
        _app = await ErpApi.StartAsync(Url, State);
    }

    /// <summary>
    /// The client's base address is the server Url with "/api/" appended.
    /// </summary>
    public ApiBackend Backend() => new(new ApiClient(Url + "/api/"));

    public async Task<(IPosBackend Backend, Session Session)> SignInAsync(string user = "cashier", string password = "1234")
    {
        IPosBackend backend = Backend();
        return (backend, await backend.SignInAsync(user, password));
    }

    /// <summary>The device catalogue as the sale screen loads it: the synced file, with the warehouse's stock.</summary>
    public static Catalog Load(CatalogStore store, Guid warehouse)
    {
        var catalog = new Catalog();
        // Units come from the synced store, with an empty second list, as in the sale screen's
        // load.
        catalog.Load(store.LoadUnits(true), []);
        // Stock is applied after the units are loaded, using the store's kinds and the given
        // warehouse's quantities.
        catalog.SetStock(store.LoadKinds(), store.LoadStock(warehouse));
        return catalog;
    }

    public async Task<Catalog> CatalogAsync(IPosBackend backend)
    {
        // Each call syncs into a new database file, so catalogues never share a store. The store
        // is disposed once the catalogue is loaded.
        using var store = CatalogStore.Open(Temp(Guid.NewGuid().ToString("N") + ".db"));
        await new CatalogSync(backend, store).SyncAsync(Main, true);
        return Load(store, Main);
    }

    /// <summary>A sale from the main warehouse as SaleViewModel.BuildSale makes it, paid in cash exactly.</summary>
    public (SaleRequest Request, CartTotals Totals) Sale(Catalog catalog, decimal generalDiscountPer, params (string Barcode, decimal Qty, decimal DiscountPer)[] lines)
    {
        var cart = lines.Select(l =>
        {
            var hit = catalog.FindBarcode(l.Barcode)!.Value;
            // The empty callback is all CartLine needs here, since these lines never change.
            return new CartLine(hit.Product, hit.Unit, l.Qty, () => { }) { DiscountPer = l.DiscountPer };
        }).ToList();
        var totals = CartTotals.Of(cart, generalDiscountPer);
        // One cash payment of exactly the payable amount, which BookExactly then works on together
        // with the totals.
        var payments = new List<JournalAmountDto> { new() { Id = Cash, Title = "الصندوق", Amount = totals.Payable } };
        CartTotals.BookExactly(payments, totals);
        return (new SaleRequest
        {
            Kind = "Sale", WarehouseId = Main, GeneralDiscountPer = generalDiscountPer, Reference = "POS-" + Guid.NewGuid().ToString("N"),
            Lines = cart.Select(l => new SaleLine { ItemUnitId = l.Unit.Id, TaxTypeId = l.TaxTypeId, Qty = l.Qty, NetPrice = l.NetPrice, DiscountPer = l.DiscountPer }).ToList(),
            Payments = payments,
        }, totals);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        // The folder is deleted only after the app is disposed.
        Directory.Delete(_dir, true);
    }
}
