using PosDesk.Models;

namespace PosDesk.Services;

/// <summary>A sellable item with all of its unit presentations.</summary>
public sealed class Product
{
    public required ItemDto Item { get; init; }
    public required List<ItemUnitDto> Units { get; init; }

    /// <summary>المفرد</summary>
    public ItemUnitDto DefaultUnit => Units[0];

    public string Title => Item.Title ?? Item.TitleAr ?? Item.TitleEn ?? "";

    /// <summary>Shelf price of the default unit (the price the customer pays).</summary>
    public decimal DisplayPrice => Pricing.ShelfPrice(DefaultUnit, Item);

    /// <summary>Only show the unit when there is more than one presentation.</summary>
    public string? UnitTitle => Units.Count > 1 ? DefaultUnit.Unit?.Title : null;

    /// <summary>
    /// Only absolute http or https URLs count, so local paths and other schemes show no image.
    /// </summary>
    public bool HasImage => Uri.TryCreate(Item.Image, UriKind.Absolute, out var u)
                            && u.Scheme is "http" or "https";

    public string? ImageUrl => HasImage ? Item.Image! : null;

    /// <summary>Item kind tracks warehouse quantities — the grid fills this in once loaded.</summary>
    public bool TracksStock { get; internal set; }

    /// <summary>Pieces in stock across all warehouses. Null when not tracked / not loaded.</summary>
    public decimal? Stock { get; internal set; }

    public bool ShowsStock => TracksStock && Stock is not null;

    public bool IsOut => ShowsStock && Stock <= 0;

    /// <summary>
    /// Stock is held in pieces; dividing by the default unit's pieces shows it in that unit, e.g.
    /// 30 pieces with 12 per unit gives "2.5". Max guards against zero pieces.
    /// </summary>
    public string StockText => Stock is not { } s ? "" :
        (s / Math.Max(DefaultUnit.Pieces, 1)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    internal string SearchKey { get; init; } = "";
}

public sealed class Catalog
{
    private readonly Dictionary<string, (ItemUnitDto Unit, Product Product)> _byBarcode =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, Product> _byItem = new();
    private readonly Dictionary<Guid, TaxTypeDto> _taxTypes = new();

    public IReadOnlyList<Product> Products { get; private set; } = Array.Empty<Product>();
    public IReadOnlyList<Product> QuickList { get; private set; } = Array.Empty<Product>();

    /// <param name="units">All sellable unit presentations on this device.</param>
    /// <param name="quickList">Items marked as quick-access, in display order.</param>
    public void Load(IEnumerable<ItemUnitDto> units, IEnumerable<ItemDto> quickList)
    {
        _byBarcode.Clear();
        _byItem.Clear();
        _taxTypes.Clear();

        var products = new List<Product>();
        foreach (var group in units.Where(u => u.Item is not null).GroupBy(u => u.ItemId))
        {
            // Sorted by pieces ascending, so Units[0] is always the smallest presentation and
            // DefaultUnit, DisplayPrice and the internal code all use it.
            var sorted = group.OrderBy(u => u.Pieces).ToList();  // قطعة ، ربطة ، كرتونة
            var item = sorted[0].Item!;

            if (item.TaxType is not null)
                _taxTypes[item.TaxType.Id] = item.TaxType;

            var product = new Product
            {
                Item = item,
                Units = sorted,
                SearchKey = Normalize($"{item.TitleAr} {item.TitleEn} {item.Title} {item.Code}")
            };
            products.Add(product);
            _byItem[item.Id] = product;

            // every barcode of every unit ("6285,6285111,628511" etc.) resolves to this product
            foreach (var unit in sorted)
                foreach (var code in SplitBarcodes(unit.Barcode))
                    _byBarcode.TryAdd(code, (unit, product));

            // internal code also resolves to the small unit
            if (!string.IsNullOrWhiteSpace(item.Code))
                _byBarcode.TryAdd(item.Code.Trim(), (sorted[0], product));
        }

        Products = products.OrderBy(p => p.Title, StringComparer.CurrentCulture).ToList();

        // Only the items passed in as QuickList, displayed in that order.
        // If none of them is known, fall back to every quick-access item so the grid is never empty.
        QuickList = quickList.Select(i => _byItem.GetValueOrDefault(i.Id)).OfType<Product>().ToList();
        if (QuickList.Count == 0)
            QuickList = Products.Where(p => p.Item.QuickList).ToList();

        // Products are new objects, so stock flags must be reapplied from the cached kinds and
        // quantities.
        ApplyStock();
    }

    /// <summary>
    /// Which item kinds track quantities, and current stock per item.
    /// Either may be null when the endpoint failed — then nothing is shown as stock /
    /// nothing is blocked.
    /// </summary>
    public void SetStock(IEnumerable<ItemKindDto>? kinds, IEnumerable<WarehouseItemDto>? stock)
    {
        // A null kinds list keeps the previous set, while a null stock list clears quantities.
        if (kinds is not null)
            _stockKinds = kinds.Where(k => k.HasQty).Select(k => k.Id).ToHashSet();

        _stock = stock?.GroupBy(s => s.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Qty));

        ApplyStock();
    }

    private HashSet<Guid>? _stockKinds;
    private Dictionary<Guid, decimal>? _stock;

    /// <summary>Subtract a just-confirmed sale so the grid matches the server right away.</summary>
    public void TakeFromStock(Guid itemId, decimal pieces)
    {
        if (_stock is null) return;
        // An item with no stock row starts from zero, so a sale can drive it negative and IsOut
        // becomes true.
        _stock[itemId] = _stock.GetValueOrDefault(itemId) - pieces;
        ApplyStock();
    }

    private void ApplyStock()
    {
        foreach (var p in Products)
        {
            p.TracksStock = _stockKinds is not null
                            && p.Item.ItemKindId is { } k && _stockKinds.Contains(k);
            // Tracked items with no warehouse row show 0 rather than null.
            p.Stock = p.TracksStock && _stock is not null ? _stock.GetValueOrDefault(p.Item.Id) : null;
        }
    }

    /// <summary>Merge the remaining price tables once they arrive.</summary>
    public void Add(IEnumerable<ItemUnitDto> units) =>
        Load(Products.SelectMany(p => p.Units).Concat(units)
                     .GroupBy(u => u.Id).Select(g => g.Last()),
             QuickList.Select(q => q.Item));   // keep whatever was marked as QuickList

    public (ItemUnitDto Unit, Product Product)? FindBarcode(string code) =>
        _byBarcode.TryGetValue(code.Trim().Trim('*'), out var hit) ? hit : null;

    public Product? FindItem(Guid itemId) => _byItem.GetValueOrDefault(itemId);

    public (ItemUnitDto Unit, Product Product)? FindUnit(Guid unitId)
    {
        // Linear scan over every unit; there is no index by unit Id.
        foreach (var p in Products)
            foreach (var u in p.Units)
                if (u.Id == unitId) return (u, p);
        return null;
    }

    public IEnumerable<Product> Search(string text, Guid? categoryId = null)
    {
        IEnumerable<Product> scope = Products;
        if (categoryId is not null)
            scope = scope.Where(p => p.Item.ItemCategoryId == categoryId);

        var q = Normalize(text);
        if (q.Length == 0) return scope;

        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return scope.Where(p => words.All(w => p.SearchKey.Contains(w, StringComparison.Ordinal)))
                    .OrderBy(p => p.SearchKey.StartsWith(words[0], StringComparison.Ordinal) ? 0 : 1);
    }

    public static IEnumerable<string> SplitBarcodes(string? barcode) =>
        string.IsNullOrWhiteSpace(barcode)
            ? Array.Empty<string>()
            : barcode.Split(new[] { ',', ';', '|', '\n', '\r', ' ', '،' },
                            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Normalise Arabic for matching (spelling variants and tashkeel).</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";

        // Alef variants, teh marbuta and alef maqsura fold to one letter so spelling variants
        // match; tatweel maps to the null char and is then removed with tashkeel U+064B to U+0652.
        var sb = s.Trim().ToLowerInvariant()
                  .Select(c => c switch
                  {
                      'آ' or 'أ' or 'إ' => 'ا',
                      'ة' => 'ه',
                      'ى' => 'ي',
                      'ـ' => '\0',                               // tatweel
                      _ => c
                  })
                  .Where(c => c != '\0' && !(c is >= '\u064B' and <= '\u0652'))   // tashkeel
                  .ToArray();
        // Collapses runs of spaces so splitting the query on single spaces gives clean words.
        return string.Join(' ', new string(sb).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
