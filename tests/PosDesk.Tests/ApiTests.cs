using Microsoft.AspNetCore.Builder;
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

/// <summary>The API jobs through ApiBackend over ApiClient against the ERP stand-in.</summary>
public class ApiTests
{
    const string Milk = "6281007031013", MilkCarton = "6281007031020", Water = "6281007036018", Gift = "2000000000411";

    [Fact]
    public async Task SignIn_gives_the_administrator_every_privilege_and_the_cashier_the_servers()
    {
        await using var erp = await Erp.StartAsync();
        var (_, admin) = await erp.SignInAsync("admin", "admin123");
        var (_, cashier) = await erp.SignInAsync();

        // The admin's seed row sets only the Admin flag, yet every privilege must come back true.
        // The cashier's row lacks the price flag, so PriceUpdate is false.
        Assert.True(admin.Privileges is { InvoiceSaleAdd: true, InvoiceSaleRefundAdd: true, PriceUpdate: true, AccountAdd: true, WorkPeriodManage: true });
        Assert.True(cashier.Privileges is { InvoiceSaleAdd: true, PriceUpdate: false });
        Assert.Equal("300000000000003", cashier.User.Store?.Organization?.TaxNumber);
        Assert.Equal("SAR", cashier.CurrencyCode);
    }

    [Fact]
    public async Task SignIn_refuses_a_user_without_the_sale_privilege_and_signs_him_out()
    {
        await using var erp = await Erp.StartAsync();
        // The viewer's seed row has no privilege flags. The client must raise an ApiException
        // carrying the Arabic text, and it must leave no refresh token for that user (Users[2]) in
        // the server's state.
        var ex = await Assert.ThrowsAsync<ApiException>(() => erp.SignInAsync("viewer"));

        Assert.Equal("هذا المستخدم ليس لديه صلاحية إضافة فواتير البيع", ex.Message);
        Assert.DoesNotContain(erp.State.Users[2].Id, erp.State.RefreshTokens.Values);
    }

    [Fact]
    public async Task SignIn_with_a_wrong_password_shows_the_servers_arabic_message()
    {
        await using var erp = await Erp.StartAsync();
        var ex = await Assert.ThrowsAsync<ApiException>(() => erp.SignInAsync("cashier", "0000"));
        Assert.Equal("كلمة المرور غير صحيحة", ex.Message);
    }

    [Fact]
    public async Task CatalogSync_takes_everything_then_only_the_changed_row_then_drops_a_deleted_unit()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();
        var branch = erp.State.Warehouses[1].Id;
        using var store = CatalogStore.Open(erp.Temp("catalog.db"));
        var sync = new CatalogSync(b, store);

        // The branch warehouse holds stock only for milk (12). The first full sync therefore
        // brings 3 items, 5 units and 1 stock row, and water, which has no row there, reads 0.
        var first = await sync.SyncAsync(branch, true);
        var catalog = Erp.Load(store, branch);
        Assert.Equal((3, 5, 1), (first.Items, first.Units, first.Stock));
        Assert.Equal(12, catalog.FindBarcode(Milk)!.Value.Product.Stock);
        Assert.Equal(0, catalog.FindBarcode(Water)!.Value.Product.Stock);

        var water = erp.State.Units.Single(u => u.Bc == Water);
        water.Price = 0.95m;
        // Touch gives the edited unit a new row version, so the second sync carries just that one
        // unit and no items.
        erp.State.Touch(water);
        var second = await sync.SyncAsync(branch, true);
        Assert.Equal((0, 1, 0), (second.Items, second.Units, second.Removed));
        Assert.Equal(0.95m, Erp.Load(store, branch).FindBarcode(Water)!.Value.Unit.PriceOfRetailsale);

        // Deleting the carton row bumps no version. The third sync must still report it as one
        // removal, after which the store no longer finds the barcode.
        erp.State.Units.RemoveAll(u => u.Bc == MilkCarton);
        var third = await sync.SyncAsync(branch, true);
        Assert.Equal((1, 0), (third.Removed, third.Stock));
        Assert.Null(Erp.Load(store, branch).FindBarcode(MilkCarton));
    }

    [Fact]
    public async Task Sale_is_saved_with_the_carts_grand_total_and_tax_fully_paid_and_a_resend_returns_it()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();
        // Worked net: the milk line's 50 halves 2 × 6.50 to 6.50. With gift wrapping's 5.00 that
        // makes 11.50 tax-included, or 10.00 net at 15%. Water's 9 × 0.87 = 7.83 is tax-excluded,
        // which gives the 17.83 below.
        await b.OpenPeriodAsync(0, erp.Cash, null);
        // Net 17.83, so the VAT is 2.6745: a half at the third place.
        var (request, totals) = erp.Sale(await erp.CatalogAsync(b), 0, (Milk, 2, 50), (Water, 9, 0), (Gift, 1, 0));

        var saved = await b.AddInvoiceAsync(request);
        // The identical request, with the same Reference, is sent again. It must come back as the
        // stored invoice, not as a second one.
        var again = await b.AddInvoiceAsync(request);

        Assert.Equal((totals.Grand, totals.Tax, 0m), (saved.Saved.Invoice.GrandTotal, saved.Saved.Invoice.Tax, saved.Saved.Invoice.Remaining));
        Assert.False(saved.AlreadySaved);
        Assert.True(again.AlreadySaved);
        Assert.Equal(saved.Saved.Invoice.Id, again.Saved.Invoice.Id);
        Assert.Single(erp.State.Invoices);
        // Milk started at 48 in the main warehouse, and two pieces were sold.
        Assert.Equal(48 - 2, (await b.GetStockAsync(erp.Main)).Single(s => s.ItemId == erp.State.Items[0].Id).Qty);
    }

    [Fact]
    public async Task Refund_takes_back_part_of_a_sale_found_by_its_number_and_no_more_than_was_sold()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();
        await b.OpenPeriodAsync(0, erp.Cash, null);
        var sale = await b.AddInvoiceAsync(erp.Sale(await erp.CatalogAsync(b), 0, (Milk, 3, 0)).Request);

        // The sale number is padded with spaces, and the lookup must still find the sale.
        var found = await b.GetSaleForRefundAsync(" " + sale.Saved.Invoice.Num + " ");
        var line = Assert.Single(found!.Invoice.InvoiceItems);
        // Each refund gets a new Reference, so a later one is not taken as a resend. The cash
        // payment is 6.50 a piece because milk's price already includes tax.
        SaleRequest Refund(decimal qty) => new()
        {
            Kind = "SaleRefund", WarehouseId = erp.Main, RefundId = found.Invoice.Id, Reference = Guid.NewGuid().ToString("N"),
            Lines = [new() { ItemUnitId = line.ItemUnitId, TaxTypeId = line.TaxTypeId, Qty = qty, NetPrice = line.PriceOut }],
            Payments = [new() { Id = erp.Cash, Amount = 6.5m * qty }],
        };
        var refund = await b.AddInvoiceAsync(Refund(1));

        Assert.Equal(Milk, line.ItemUnit?.Barcode);
        Assert.Equal(("SaleRefund", 6.5m), (refund.Saved.Invoice.Kind, refund.Saved.Invoice.GrandTotal));
        // Three pieces were sold and one is already refunded, so 3 more exceeds the 2 left and is
        // refused.
        await Assert.ThrowsAsync<ApiException>(() => b.AddInvoiceAsync(Refund(3)));
    }

    [Fact]
    public async Task WorkPeriod_opens_and_closes_with_the_expected_counted_and_difference_totals()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();
        Assert.Null((await b.GetCurrentPeriodAsync()).Period);

        // The period opens with 100 in the cash journal. The sale of two milk pieces, 2 × 6.50 =
        // 13.00, adds to what the drawer should hold.
        var opened = await b.OpenPeriodAsync(100, erp.Cash, "بداية");
        var (request, totals) = erp.Sale(await erp.CatalogAsync(b), 0, (Milk, 2, 0));
        await b.AddInvoiceAsync(request);
        var current = await b.GetCurrentPeriodAsync();
        // Cash is counted 2 short of 100 plus the sale, and the bank journal as zero. That gives
        // expected 113, counted 111 and a difference of −2 (counted minus expected).
        var closed = await b.ClosePeriodAsync(opened.Id, current.Journals.Select(j => (j.Id, j.Kind == "Cash" ? 100 + totals.Payable - 2 : 0m)), null);

        Assert.Equal(opened.Id, current.Period?.Id);
        // The two journals are the seed's cash box and Mada.
        Assert.Equal(2, current.Journals.Count);
        Assert.Equal((100 + totals.Payable, 100 + totals.Payable - 2, -2m), (closed.ExpectedTotal, closed.CountedTotal, closed.DifferenceTotal));
        Assert.Equal(("Closed", 1), (closed.Status, closed.SalesCount));
        Assert.Null((await b.GetCurrentPeriodAsync()).Period);
    }

    [Fact]
    public async Task Customers_are_found_by_phone_and_by_title_and_added()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();

        var added = await b.QuickAddCustomerAsync("سعد الحربي", "0509998877");

        // The seeded customer's phone 0551234567 contains 05512. The added customer is found both
        // by part of its title and by its whole phone.
        Assert.Equal("محمد العتيبي", Assert.Single(await b.SearchCustomersAsync("05512")).Title);
        Assert.Equal(added.Id, Assert.Single(await b.SearchCustomersAsync("الحربي")).Id);
        Assert.Equal(added.Id, Assert.Single(await b.SearchCustomersAsync("0509998877")).Id);
    }

    [Fact]
    public async Task StoreOrders_are_listed_and_advanced_a_stage()
    {
        await using var erp = await Erp.StartAsync();
        var (b, _) = await erp.SignInAsync();
        var orders = await b.GetStoreOrdersAsync(24);

        var moved = await b.SetStoreOrderStageAsync(orders.Single(o => o.Stage == "New").Id, "Preparing");

        // The seed has two orders. W-1001 has no stage, is listed as New, and has two lines and an
        // address. W-1002 is already Preparing. Moving the first order therefore leaves both
        // Preparing.
        Assert.Equal(2, orders.Count);
        Assert.Equal(("Preparing", 2, true), (moved.Stage, moved.OrderItems.Count, moved.IsDelivery));
        Assert.All(await b.GetStoreOrdersAsync(24), o => Assert.Equal("Preparing", o.Stage));
    }

    [Fact]
    public async Task Print_returns_the_ticket_printers_file_and_it_downloads_as_a_pdf()
    {
        await using var erp = await Erp.StartAsync();
        var (b, session) = await erp.SignInAsync();
        await b.OpenPeriodAsync(0, erp.Cash, null);
        var sale = await b.AddInvoiceAsync(erp.Sale(await erp.CatalogAsync(b), 0, (Milk, 1, 0)).Request);

        var file = Assert.Single(await b.PrintInvoiceAsync(sale.Saved.Invoice.Id));
        var pdf = await b.DownloadAsync(file.FileUrl!);
        var relative = await b.DownloadAsync($"Invoice/File?Id={sale.Saved.Invoice.Id}");

        // The cashier's seed row names its printer POS-80, and the print job must carry the
        // session's ticket printer.
        Assert.Equal(session.User.TicketPrinter?.Name, file.Printer.Name);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf));
        // The same file fetched by a path relative to the API base must give the same bytes as the
        // absolute FileUrl.
        Assert.Equal(pdf, relative);
    }

    [Fact]
    public async Task Token_refresh_renews_a_lapsed_access_token_and_a_revoked_refresh_token_ends_the_session()
    {
        // Access tokens last one second here, so each 1.1 s delay lets the current token lapse and
        // forces the next call through a refresh.
        await using var erp = await Erp.StartAsync(TimeSpan.FromSeconds(1));
        var (b, _) = await erp.SignInAsync();
        await Task.Delay(1100);

        Assert.Equal(2, (await b.GetWarehousesAsync()).Count);

        // A gateway error on the refresh is no rejection: the session lives on once the server is back.
        await Task.Delay(1100);
        await erp.StopAsync();
        // A throwaway app on the stopped server's address answers every request with 503. The call
        // must fail as a network error, not as an ended session.
        await using (var gateway = WebApplication.Create(["--urls", erp.Url, "--hostBuilder:reloadConfigOnChange=false"]))
        {
            gateway.Run(c => { c.Response.StatusCode = 503; return Task.CompletedTask; });
            await gateway.StartAsync();
            await Assert.ThrowsAsync<NetworkException>(() => b.GetWarehousesAsync());
        }
        await erp.RestartAsync();
        // After the restart the session renews with the refresh token it still holds.
        Assert.Equal(2, (await b.GetWarehousesAsync()).Count);

        // With every refresh token revoked on the server and the access token lapsed, the refresh
        // is rejected and the session ends.
        erp.State.RefreshTokens.Clear();
        await Task.Delay(1100);
        await Assert.ThrowsAsync<SessionExpiredException>(() => b.GetWarehousesAsync());
    }

    [Fact]
    public async Task ResumeOffline_with_a_saved_refresh_token_refreshes_on_the_first_call()
    {
        await using var erp = await Erp.StartAsync();
        var online = erp.Backend();
        string? saved = null;
        online.RefreshTokenChanged += t => saved = t;
        var session = await online.SignInAsync("cashier", "1234");

        // The second backend starts from the session and the refresh token captured through
        // RefreshTokenChanged, without signing in. Its first call must get a new access token
        // through that refresh token.
        var resumed = erp.Backend();
        resumed.ResumeOffline(session, saved!);

        Assert.Equal(2, (await resumed.GetWarehousesAsync()).Count);
    }

    [Fact]
    public async Task OfflineUploader_keeps_sales_pending_while_the_server_is_down_and_uploads_them_once_it_is_back()
    {
        await using var erp = await Erp.StartAsync();
        var (b, session) = await erp.SignInAsync();
        await b.OpenPeriodAsync(0, erp.Cash, null);
        var catalog = await erp.CatalogAsync(b);
        using var store = OfflineStore.Open(erp.Temp("offline.db"));
        foreach (var qty in new[] { 1m, 2m })
        {
            var (r, totals) = erp.Sale(catalog, 0, (Milk, qty, 0));
            // Each queued sale copies the warehouse, reference, lines and payments from the built
            // request and adds the offline creation time.
            store.Add(new OfflineSale
            {
                Reference = r.Reference!, UserId = session.User.Id, SoldAtUtc = DateTime.UtcNow, Total = totals.Payable,
                Request = new SaleRequest { WarehouseId = r.WarehouseId, Reference = r.Reference, Lines = r.Lines, Payments = r.Payments, OfflineCreatedAt = DateTime.UtcNow },
            });
        }
        var uploader = new OfflineUploader(b, store);

        await erp.StopAsync();
        // With the server stopped, the upload reports no connection and leaves both sales pending
        // for this user.
        var down = await uploader.UploadAsync(session.User.Id);
        Assert.True(down is { NoConnection: true, Sent: 0 });
        Assert.Equal(2, store.Pending(session.User.Id).Count);

        await erp.RestartAsync();
        // Once the server is back both sales go up. A second run finds nothing pending, and the
        // server holds exactly two invoices.
        Assert.Equal(2, (await uploader.UploadAsync(session.User.Id)).Sent);
        Assert.Equal(0, (await uploader.UploadAsync(session.User.Id)).Sent);
        Assert.Equal(2, erp.State.Invoices.Count);
    }
}
