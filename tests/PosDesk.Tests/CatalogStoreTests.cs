/*
 * Exercises the local catalogue store on its own. It stores lookups, items, units and stock with
 * the version of each batch, then loads them back joined. It checks which rows go when units are
 * pruned, that the unit-id hash ignores insertion order, and that Open starts afresh on an
 * unreadable file or a different schema value.
 */
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

public class CatalogStoreTests
{
    /// <summary>
    /// Each call gets a fresh Guid in the path, so no two tests share a store file.
    /// </summary>
    static string NewPath() => CatalogStore.PathFor("pos.test:5000", Guid.NewGuid());

    static SyncUnitDto Unit(Guid item, Guid? id = null) => new() { Id = id ?? Guid.NewGuid(), Item = item, Pcs = 1, Price = 1 };

    [Fact]
    public void Stored_catalogue_loads_back_joined_with_taxes_measures_and_items()
    {
        using var s = CatalogStore.Open(NewPath());
        var (tax, box, cat, kind, wh, item) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        s.ReplaceLookups(new SyncLookupsDto
        {
            TaxTypes = [new SyncTaxDto { Id = tax, Ar = "ضريبة", En = "VAT", Pct = 15 }],
            Units = [new SyncNamedDto { Id = box, Ar = "كرتون", En = "Box" }],
            Categories = [new SyncNamedDto { Id = cat, Ar = "ألبان" }],
            Kinds = [new ItemKindDto { Id = kind, HasQty = true }],
        });
        s.UpsertItems([new SyncItemDto { Id = item, Ar = "حليب", En = "Milk", Code = "M1", Cat = cat, Kind = kind, Tax = tax, Inc = true }], 7);
        // The second unit belongs to an item that is never stored, so the joined load drops it and
        // only one unit comes back.
        s.UpsertUnits([new SyncUnitDto { Id = Guid.NewGuid(), Item = item, Unit = box, Pcs = 12, Price = 72.1m, Bc = "629" }, Unit(Guid.NewGuid())], 9);
        s.UpsertStock(wh, [new SyncStockDto { Item = item, Qty = 2.5m }], 3);
        // The stored 2.5, less 1, is 1.5.
        s.AdjustStock(wh, item, -1);

        var u = Assert.Single(s.LoadUnits(arabic: false));
        Assert.Equal(("Milk", "Box", 15m, 12m, 72.1m, "629", true, cat),
            (u.Item!.Title, u.Unit!.Title, u.Item.TaxType!.Percentage, u.Pieces, u.PriceOfRetailsale, u.Barcode, u.Item.PriceIncludeTax, u.Item.ItemCategoryId));
        // The category has no English name, so the Arabic title comes back even with arabic:false.
        Assert.Equal("ألبان", Assert.Single(s.LoadCategories(arabic: false)).Title);
        Assert.True(Assert.Single(s.LoadKinds()).HasQty);
        Assert.Equal(1.5m, Assert.Single(s.LoadStock(wh)!).Qty);
        // A warehouse with no stock rows gives null, not an empty list.
        Assert.Null(s.LoadStock(Guid.NewGuid()));
        // The items version is the 7 passed with the item batch.
        Assert.Equal((true, 7ul), (s.HasCatalog, s.Version("v.items")));
    }

    [Fact]
    public void KeepOnlyUnits_removes_the_others_and_items_left_without_a_unit()
    {
        using var s = CatalogStore.Open(NewPath());
        var (a, b, keep) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        s.UpsertItems([new SyncItemDto { Id = a }, new SyncItemDto { Id = b }], 1);
        s.UpsertUnits([Unit(a, keep), Unit(a), Unit(b)], 1);

        // Two of the three units go. Item b is then left without a unit and is removed too, which
        // is why a unit added for b afterwards does not load.
        Assert.Equal(2, s.KeepOnlyUnits([keep]));
        s.UpsertUnits([Unit(b)], 2);
        Assert.Equal(keep, Assert.Single(s.LoadUnits(arabic: true)).Id);
    }

    [Fact]
    public void UnitIdsHash_does_not_depend_on_row_order()
    {
        var ids = Enumerable.Range(0, 5).Select(_ => Guid.NewGuid()).ToList();
        using var s1 = CatalogStore.Open(NewPath());
        using var s2 = CatalogStore.Open(NewPath());
        s1.UpsertUnits(ids.Select(i => Unit(Guid.Empty, i)), 1);
        s2.UpsertUnits(ids.AsEnumerable().Reverse().Select(i => Unit(Guid.Empty, i)), 1);

        Assert.Equal(s1.UnitIdsHash(), s2.UnitIdsHash());
        // Dropping one id from the same set must change the hash.
        s2.KeepOnlyUnits(ids.Skip(1).ToList());
        Assert.NotEqual(s1.UnitIdsHash().Hash, s2.UnitIdsHash().Hash);
    }

    [Fact]
    public void Open_rebuilds_a_damaged_file_or_one_of_another_schema()
    {
        var path = NewPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is 4096 bytes of text rather than a database, and Open must still give a
        // working store.
        File.WriteAllText(path, new string('x', 4096));
        using (var s = CatalogStore.Open(path))
        {
            s.UpsertUnits([Unit(Guid.NewGuid())], 5);
            Assert.True(s.HasCatalog);
            // Writing a different schema value makes the next Open rebuild, so the catalogue is
            // gone.
            s.Set("schema", "0");
        }
        using (var s = CatalogStore.Open(path))
            Assert.False(s.HasCatalog);
    }
}
