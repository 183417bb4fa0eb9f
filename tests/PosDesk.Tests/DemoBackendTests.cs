/*
 * Tests against DemoBackend, the in-memory backend. A sale is refused until a period is open, then
 * lowers the warehouse stock and can be found for refund by its number. Customer search still
 * works after a customer is quick-added without a phone.
 */
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

public class DemoBackendTests
{
    [Fact]
    public async Task A_sale_needs_an_open_period_then_cuts_stock_and_is_found_for_refund()
    {
        IPosBackend demo = new DemoBackend();
        var wh = Guid.NewGuid();
        // An item with at least 30 in stock is picked, so selling two leaves a plain difference to
        // check.
        var before = (await demo.GetStockAsync(wh)).First(s => s.Qty >= 30);
        var piece = (await demo.GetAllUnitsAsync()).First(u => u.ItemId == before.ItemId);
        var sale = new SaleRequest { WarehouseId = wh, Lines = [new SaleLine { ItemUnitId = piece.Id, Qty = 2, NetPrice = 10 }] };

        // With no open period, AddInvoiceAsync throws ApiException.
        await Assert.ThrowsAsync<ApiException>(() => demo.AddInvoiceAsync(sale));
        await demo.OpenPeriodAsync(100, null, null);
        var num = (await demo.AddInvoiceAsync(sale)).Saved.Invoice.Num;

        Assert.Equal(before.Qty - 2, (await demo.GetStockAsync(wh)).Single(s => s.ItemId == piece.ItemId).Qty);
        // The sale screen counts on the period it shares with the demo, so the demo must not count too.
        Assert.Equal(0, (await demo.GetCurrentPeriodAsync()).Period!.SalesCount);
        var found = await demo.GetSaleForRefundAsync($" {num} ");
        // The number is looked up with spaces around it. 23 is the grand total the demo gives two
        // units at a net price of 10, and the invoice is expected to have that one line.
        Assert.Equal((23m, piece.Id), (found!.Invoice.GrandTotal, Assert.Single(found.Invoice.InvoiceItems).ItemUnitId));
    }

    [Fact]
    public async Task A_customer_quick_added_without_a_phone_does_not_break_a_later_search()
    {
        IPosBackend demo = new DemoBackend();
        var added = await demo.QuickAddCustomerAsync("عميل جديد", null);

        Assert.Empty(await demo.SearchCustomersAsync("لا أحد"));
        Assert.Equal(added.Id, Assert.Single(await demo.SearchCustomersAsync("عميل")).Id);
        // A phone fragment still finds exactly one customer, even though the customer added above
        // has no phone.
        Assert.Single(await demo.SearchCustomersAsync("055123"));
    }
}
