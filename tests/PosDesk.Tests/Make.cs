/*
 * Builders for test items and units. Each item gets its own new tax type (15 per cent by default)
 * and tax-inclusive prices. A unit defaults to one piece at a price of 1. Catalog loads the given
 * units with an empty second list.
 */
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

/// <summary>Items and units for catalogue and cart tests; prices include tax.</summary>
internal static class Make
{
    public static ItemDto Item(string title, decimal tax = 15, Guid? cat = null, Guid? kind = null, string? code = null)
    {
        // A new tax type per item, with its id copied onto the item, so TaxTypeId and TaxType
        // always agree.
        var t = new TaxTypeDto { Id = Guid.NewGuid(), Percentage = tax };
        // Title and TitleAr both take the given title, so a search on either name sees the same
        // text.
        return new() { Id = Guid.NewGuid(), Title = title, TitleAr = title, Code = code, ItemCategoryId = cat,
                       ItemKindId = kind, TaxTypeId = t.Id, TaxType = t, PriceIncludeTax = true };
    }

    public static ItemUnitDto Unit(ItemDto item, decimal pieces = 1, decimal price = 1, string? barcode = null) =>
        new() { Id = Guid.NewGuid(), ItemId = item.Id, Item = item, Pieces = pieces, PriceOfRetailsale = price, Barcode = barcode };

    public static Catalog Catalog(params ItemUnitDto[] units)
    {
        var c = new Catalog();
        c.Load(units, []);
        return c;
    }
}
