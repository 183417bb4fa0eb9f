/*
 * Checks the cart's arithmetic in four cases: line totals over mixed tax rates, line and general
 * discounts, the price reset when a line's unit changes, and how BookExactly fits payments to the
 * unrounded grand total.
 */
using PosDesk.Models;
using PosDesk.ViewModels;

namespace PosDesk.Tests;

public class CartTests
{
    [Fact]
    public void Totals_of_two_tax_rates_with_a_line_and_a_general_discount()
    {
        var a = Make.Item("أ", tax: 15);
        var b = Make.Item("ب", tax: 5);
        var (ua, ub) = (Make.Unit(a, price: 11.5m), Make.Unit(b, price: 21m));
        var c = Make.Catalog(ua, ub);
        var changes = 0;
        var la = new CartLine(c.FindItem(a.Id)!, ua, 2, () => changes++);
        var lb = new CartLine(c.FindItem(b.Id)!, ub, 1, () => changes++) { DiscountPer = 10 };

        Assert.Equal((1, 23m, 18.9m), (changes, la.Total, lb.Total));
        // Both prices are tax-included: 23 at 15% is 20 net and 21 at 5% is 20 net, 40 in all. The
        // 10% line discount takes 2, and the general 5% takes 1.9 of the remaining 38, so 3.9. Tax
        // is 19 × 15% + 17.1 × 5% = 3.705, the total 36.1 + 3.705 = 39.805, paid as 39.81.
        Assert.Equal(new CartTotals(40m, 3.9m, 3.705m, 39.805m, 39.81m, 3m), CartTotals.Of([la, lb], 5));
    }

    [Fact]
    public void Picking_a_unit_drops_a_changed_price()
    {
        var milk = Make.Item("حليب");
        var (piece, box) = (Make.Unit(milk, 1, 6.5m), Make.Unit(milk, 12, 72m));
        var line = new CartLine(Make.Catalog(piece, box).FindItem(milk.Id)!, piece, 1, () => { }) { ShelfPrice = 6m };

        Assert.True(line.PriceChanged);
        line.Unit = box;
        Assert.Equal((72m, false), (line.ShelfPrice, line.PriceChanged));
    }

    [Fact]
    public void BookExactly_puts_the_rounding_on_the_largest_payment_and_leaves_a_short_payment()
    {
        var totals = new CartTotals(40m, 3.9m, 3.705m, 39.805m, 39.81m, 3m);
        var (cash, card, part) = (new JournalAmountDto { Amount = 9.81m }, new JournalAmountDto { Amount = 30m }, new JournalAmountDto { Amount = 20m });

        // Cash and card pay 39.81 against 39.805, so the 0.005 comes off the larger payment, the
        // card. A lone 20 falls short and is left unchanged.
        CartTotals.BookExactly([cash, card], totals);
        CartTotals.BookExactly([part], totals);
        Assert.Equal((9.81m, 29.995m, 20m), (cash.Amount, card.Amount, part.Amount));
    }
}
