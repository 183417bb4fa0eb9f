using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.ViewModels;

/// <summary>
/// One computed snapshot of the cart's amounts. Tax per tax type and the
/// discounted net are rounded to 3 decimal places, the payable to 2.
/// </summary>
public readonly record struct CartTotals(
    decimal BeforeTax,
    decimal Discount,
    decimal Tax,
    decimal Grand,
    decimal Payable,
    decimal Qty)
{
    /// <summary>Lines/discount %/tax rate/tax id straight off a cart.</summary>
    public static CartTotals Of(IEnumerable<CartLine> lines, decimal generalDiscountPer = 0) =>
        Of(lines.Select(l =>
            (l.Qty, l.NetPrice, l.DiscountPer, l.TaxRate, l.TaxTypeId)),
            generalDiscountPer);

    public static CartTotals Of(
        IEnumerable<(decimal Qty, decimal Net, decimal DiscPer, decimal TaxRate, Guid TaxId)> lines,
        decimal generalDiscountPer)
    {
        decimal gross = 0, discount = 0, net = 0, qty = 0;
        var taxBuckets = new Dictionary<Guid, decimal>();

        foreach (var l in lines)
        {
            var lineGross = l.Qty * l.Net;
            // Both discounts multiply rather than add: 10% on the line and 5% general leave 0.9 ×
            // 0.95 = 0.855 of gross, i.e. 14.5% off.
            var discounted = lineGross * (1 - l.DiscPer / 100m) * (1 - generalDiscountPer / 100m);
            gross += lineGross;
            discount += lineGross - discounted;
            // The tax itself goes into the per-id buckets.
            net += discounted;
            qty += l.Qty;
            // Each tax id's tax stays unrounded until all lines are added, so rounding happens
            // once per bucket, not per line.
            taxBuckets[l.TaxId] = taxBuckets.GetValueOrDefault(l.TaxId)
                                  + discounted * l.TaxRate / 100m;
        }

        var taxTotal = taxBuckets.Values.Sum(t => Math.Round(t, 3));
        var grand = Pricing.Round(net, 3) + taxTotal;
        return new CartTotals(gross, discount, taxTotal, grand, Pricing.Round(grand, 2), qty);
    }

    /// <summary>
    /// When the payments add up exactly to the payable amount, the difference
    /// between the grand total and the payable is added to the largest payment.
    /// </summary>
    public static void BookExactly(List<JournalAmountDto> payments, CartTotals totals)
    {
        var paidSoFar = payments.Sum(p => p.Amount);
        // Exact decimal equality is required; an empty, short or over-paid list is left as is.
        if (payments.Count == 0
            || paidSoFar != totals.Payable
            || totals.Grand == totals.Payable) return;

        // The difference may be negative. With Grand 10.004 and Payable 10.00, 0.004 is added.
        // Ties go to the earliest equal payment in list order.
        var largest = payments.OrderByDescending(p => p.Amount).First();
        largest.Amount += totals.Grand - totals.Payable;
    }
}
