/*
 * Unit tests for Catalog, each building its own catalogue from fresh units through Make. They
 * cover barcode and item-code lookup, Arabic-tolerant search with a category filter, and the stock
 * flags set by SetStock and TakeFromStock.
 */
using PosDesk.Models;

namespace PosDesk.Tests;

public class CatalogTests
{
    [Fact]
    public void FindBarcode_resolves_each_unit_barcode_the_item_code_and_a_starred_scan()
    {
        var milk = Make.Item("حليب", code: "M01");
        // The piece unit carries two barcodes in one comma-separated string, and each of them is
        // expected to resolve to that unit on its own.
        var piece = Make.Unit(milk, 1, 6.5m, "6281, 6282");
        var box = Make.Unit(milk, 12, 72m, "62819");
        var c = Make.Catalog(box, piece);

        Assert.Same(piece, c.FindBarcode("6281")!.Value.Unit);
        Assert.Same(piece, c.FindBarcode("6282")!.Value.Unit);
        // Spaces and asterisks around a scan are stripped before lookup. The item code matches
        // regardless of case and is expected to give the piece unit, not the box.
        Assert.Same(box, c.FindBarcode(" *62819* ")!.Value.Unit);
        Assert.Same(piece, c.FindBarcode("m01")!.Value.Unit);
        Assert.Null(c.FindBarcode("999"));
    }

    [Fact]
    public void Search_folds_arabic_spelling_variants_and_tashkeel_and_keeps_to_a_category()
    {
        var cat = Guid.NewGuid();
        var sweet = Make.Item("حَلوى الأميرة", cat: cat);
        var juice = Make.Item("عصير برتقال", cat: cat);
        var other = Make.Item("حلوى العيد");
        var c = Make.Catalog(Make.Unit(sweet), Make.Unit(juice), Make.Unit(other));

        Guid[] Ids(string text, Guid? category = null) => c.Search(text, category).Select(p => p.Item.Id).ToArray();
        // The query differs from the stored title in letter forms, tashkeel and the article, and
        // still finds only the sweet. The other item fails on its second word.
        Assert.Equal([sweet.Id], Ids("حلوي اميره"));
        Assert.Equal(new[] { sweet.Id, other.Id }.Order(), Ids("حَلْوى").Order());
        Assert.Equal([sweet.Id], Ids("حلوى", cat));
        // An empty query with a category lists every item in that category, two here.
        Assert.Equal(2, Ids("", cat).Length);
    }

    [Fact]
    public void SetStock_and_TakeFromStock_mark_a_tracked_item_out()
    {
        var kind = Guid.NewGuid();
        var rice = Make.Item("أرز", kind: kind);
        var sugar = Make.Item("سكر", kind: kind);
        var delivery = Make.Item("توصيل");
        var c = Make.Catalog(Make.Unit(rice), Make.Unit(sugar), Make.Unit(delivery));
        // Only the kind has HasQty, so rice and sugar track stock. Sugar has no warehouse row and
        // so reads as out, while delivery has no kind and does not track stock at all.
        c.SetStock([new ItemKindDto { Id = kind, HasQty = true }], [new WarehouseItemDto { ItemId = rice.Id, Qty = 2 }]);

        Assert.False(c.FindItem(rice.Id)!.IsOut);
        Assert.True(c.FindItem(sugar.Id)!.IsOut);
        Assert.False(c.FindItem(delivery.Id)!.TracksStock);
        // Taking both units of rice leaves none, and after the Add call the last assertion expects
        // rice to read as out.
        c.TakeFromStock(rice.Id, 2);
        c.Add([]);
        Assert.True(c.FindItem(rice.Id)!.IsOut);
    }
}
