using PosDesk.Models;

namespace PosDesk.Services;

public static class Pricing
{
    /// <summary>
    /// Shelf price of a presentation.
    /// The back office stores the price either tax-inclusive or tax-exclusive,
    /// flagged per item by PriceIncludeTax.
    /// </summary>
    public static decimal ShelfPrice(ItemUnitDto unit, ItemDto item)
    {
        var rate = item.TaxType?.Percentage ?? 0m;
        // Tax-exclusive prices get the rate added, e.g. 100 at 15% gives 115; a missing tax type
        // means rate 0.
        return item.PriceIncludeTax
            ? unit.PriceOfRetailsale
            : unit.PriceOfRetailsale * (1 + rate / 100m);
    }

    /// <summary>Net (pre-tax) price derived from a shelf price.</summary>
    public static decimal NetFromShelf(decimal shelfPrice, decimal ratePercent) =>
        shelfPrice / (1 + ratePercent / 100m);

    /// <summary>
    /// Midpoints round away from zero, e.g. 2.345 to two places gives 2.35 rather than banker's
    /// 2.34.
    /// </summary>
    public static decimal Round(decimal v, int decimals) =>
        Math.Round(v, decimals, MidpointRounding.AwayFromZero);
}
