/*
 * Implements IPosBackend entirely in memory: the constructor seeds items and units through Add,
 * and each data call answers from instance fields after a short Delay. State carries across calls,
 * so order matters. OpenPeriodAsync must run before AddInvoiceAsync. Sales raise _sold, which
 * GetStockAsync subtracts, and only sales are kept in _saved for GetSaleForRefundAsync. Store
 * orders are built on first access and then changed in place by SetStoreOrderStageAsync, while
 * every sync method throws SyncUnavailableException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PosDesk.Models;

namespace PosDesk.Services;

/// <summary>
/// خدمة الخلفية المستخدمة في العروض التجريبية فقط، وتعمل بلا سيرفر.
/// </summary>
public sealed class DemoBackend : IPosBackend
{
    /// <summary>
    /// The open work period, or null when none is open; AddInvoiceAsync refuses every invoice while
    /// this is null.
    /// </summary>
    private WorkPeriodDto? _period;
    /// <summary>
    /// The list order matters: Add picks a category by its index in this list, from 0 to 4.
    /// </summary>
    private readonly List<CategoryDto> _categories = new()
    {
        new() { Id = Guid.NewGuid(), Title = "ألبان" },
        new() { Id = Guid.NewGuid(), Title = "مشروبات" },
        new() { Id = Guid.NewGuid(), Title = "حلويات" },
        new() { Id = Guid.NewGuid(), Title = "كهرباء" },
        new() { Id = Guid.NewGuid(), Title = "منظفات" },
    };
    private readonly List<JournalDto> _journals = new()
    {
        new() { Id = Guid.NewGuid(), Title = "الصندوق", Kind = "Cash" },
        new() { Id = Guid.NewGuid(), Title = "مدى", Kind = "Bank" },
        new() { Id = Guid.NewGuid(), Title = "فيزا / ماستر", Kind = "Bank" },
        new() { Id = Guid.NewGuid(), Title = "تحويل بنكي", Kind = "Bank" },
    };
    /// <summary>
    /// Filled by the constructor through Add: one piece unit per item, plus a second unit for items
    /// given a box, so unit indexes do not match item indexes.
    /// </summary>
    private readonly List<ItemUnitDto> _units = new();
    private readonly List<AccountDto> _customers = new()
    {
        new() { Id = Guid.NewGuid(), Title = "محمد العتيبي", Phone = "0551234567", Balance = 120 },
        new() { Id = Guid.NewGuid(), Title = "مؤسسة الريان التجارية", Phone = "0509876543", Balance = 0 },
        new() { Id = Guid.NewGuid(), Title = "سارة القحطاني", Phone = "0561112233", Balance = -40 },
    };
    /// <summary>
    /// Incremented before use, so the first invoice is numbered 1001.
    /// </summary>
    private int _invoiceNo = 1000;
    /// <summary>
    /// Sale invoices keyed by their number string, the key GetSaleForRefundAsync looks up.
    /// </summary>
    private readonly Dictionary<string, SavedInvoiceDto> _saved = new();
    /// <summary>
    /// Left null until StoreOrders first runs; after that the same list and order objects are
    /// returned and edited.
    /// </summary>
    private List<StoreOrderDto>? _storeOrders;
    /// <summary>
    /// Pieces sold per item id during this instance's life, not per unit, so box sales count every
    /// piece in the box.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _sold = new();
    private static readonly TaxTypeDto Vat = new()
    {
        Id = Guid.Parse("00000000-0000-0000-0000-000000000015"),
        Title = "ضريبة 15%",
        Percentage = 15m,
    };
    /// <summary>
    /// The only item kind this backend reports, marked HasQty; every seeded item uses it.
    /// </summary>
    private static readonly Guid StockKind = Guid.Parse("00000000-0000-0000-0000-0000000000a1");

    public DemoBackend()
    {
        // Field initializers have already filled _categories, so Add can index it here; the
        // insertion order fixes both the stock index in GetStockAsync and the unit indexes used by
        // DemoOrder.
        Add(0, "حليب المراعي كامل الدسم 1 لتر", 6.50m, "6281007031013", box: "كرتون", boxPieces: 12, boxPrice: 72m);
        Add(0, "لبن المراعي 2 لتر", 9.75m, "6281007032010");
        Add(0, "جبنة كرافت شرائح", 14.25m, "6281007033017");
        Add(0, "زبادي نادك 170 جم", 1.50m, "6281007034014", box: "علبة 6", boxPieces: 6, boxPrice: 8.50m);
        Add(0, "الباجهينة من اجود انواع الالبان", 11m, "6281007035011");
        Add(1, "مياه نوفا 330 مل", 1m, "6281007036018", box: "كرتون 40", boxPieces: 40, boxPrice: 28m);
        Add(1, "عصير السعودية برتقال", 3.50m, "6281007037015");
        Add(1, "بيبسي علبة 320 مل", 2.75m, "6281007038012");
        Add(1, "قهوة باريستا مثلجة", 7m, "6281007039019");
        Add(2, "شوكولاتة جالكسي", 4.50m, "6281007040015");
        Add(2, "بسكويت أبو ولد", 2m, "6281007041012");
        Add(2, "كعك العالي", 12.50m, "6281007042019");
        Add(2, "آيس كريم لاتيه", 6m, "6281007043016");
        Add(3, "طلبون 6 خط الرائد", 38m, "6281007044013");
        Add(3, "فلتر ماء ثلاثي إيطالي", 145m, "6281007045010");
        Add(3, "عداد كهرباء الماني 65 أمبير", 89m, "6281007046017");
        Add(3, "فتيلة دفاية 85 كورية", 24m, "6281007047014", quick: false);
        Add(4, "صابون فيري 1 لتر", 13.95m, "6281007048011");
        Add(4, "مناديل فاين 200 منديل", 5.25m, "6281007049018");
        Add(4, "كلوركس مبيض 3.78 لتر", 16m, "6281007050014", quick: false);
    }

    // ─────────────── الجلسة ───────────────

    public string ServerKey => "demo";
    /// <summary>
    /// Empty accessors discard subscriptions, so handlers are never called.
    /// </summary>
    public event Action<string>? RefreshTokenChanged { add { } remove { } }
    public void ResumeOffline(Session session, string refreshToken) { }

    /// <summary>
    /// النموذج التجريبي لا يدعم المزامنة.
    /// </summary>
    public Task<SyncLookupsDto> SyncLookupsAsync()
        => throw new SyncUnavailableException();

    /// <summary>
    /// Like the other sync methods, this throws before any Task is returned.
    /// </summary>
    public Task<SyncPage<SyncItemDto>> SyncItemsAsync(ulong since, int take)
        => throw new SyncUnavailableException();

    public Task<SyncPage<SyncUnitDto>> SyncUnitsAsync(ulong since, int take)
        => throw new SyncUnavailableException();

    public Task<SyncIdsHashDto> SyncUnitIdsHashAsync()
        => throw new SyncUnavailableException();

    public Task<List<Guid>> SyncUnitIdsAsync()
        => throw new SyncUnavailableException();

    public Task<SyncPage<SyncStockDto>> SyncStockAsync(Guid warehouseId, ulong since, int take)
        => throw new SyncUnavailableException();

    /// <summary>
    /// Waits 120 ms, then completes with the same value it was given, with no copy.
    /// </summary>
    static Task<T> Delay<T>(T value) => Task.Delay(120).ContinueWith(_ => value);

    /// <summary>
    /// Succeeds for any credentials; the password is not read and the user name becomes Uid.
    /// </summary>
    public Task<Session> SignInAsync(string userName, string password) => Delay(new Session
    {
        User = new UserDto
        {
            Id = Guid.Parse("00000000-0000-0000-0000-00000000de30"),
            Uid = userName,
            Name = "مدير مالي",
            Store = new StoreDto
            {
                Title = "الفرع الرئيسي",
                Currency = new CurrencyDto { Code = "SAR", Name = "ريال" },
                Organization = new OrganizationDto { NameAr = "متجر الواحة التجريبي", TaxNumber = "300000000000003" },
            },
        },
        Privileges = new PrivilegesDto
        {
            InvoiceSaleAdd = true,
            InvoiceSaleRefundAdd = true,
            PriceUpdate = true,
            AccountAdd = true,
            WorkPeriodManage = true,
        },
    });

    public Task SignOutAsync() => Task.CompletedTask;

    // ─────────────── بيانات ───────────────

    public Task<List<WarehouseDto>> GetWarehousesAsync() => Delay(new List<WarehouseDto>
    {
        new() { Id = Guid.NewGuid(), Title = "المخزن الرئيسي" },
        new() { Id = Guid.NewGuid(), Title = "مخزن الفرع" },
    });

    /// <summary>
    /// Returns the field list itself, so later calls see any change made to it.
    /// </summary>
    public Task<List<JournalDto>> GetJournalsAsync() => Delay(_journals);
    public Task<List<CategoryDto>> GetCategoriesAsync() => Delay(_categories);
    /// <summary>
    /// Box items own two units, so DistinctBy keeps one entry per item.
    /// </summary>
    public Task<List<ItemDto>> GetQuickListAsync() =>
        Delay(_units.Select(u => u.Item).Where(i => i.QuickList).DistinctBy(i => i.Id).ToList());
    public Task<List<ItemUnitDto>> GetAllUnitsAsync() => Delay(_units);
    public Task<List<ItemKindDto>> GetItemKindsAsync() =>
        Delay(new List<ItemKindDto> { new() { Id = StockKind, HasQty = true } });

    /// <summary>
    /// رصيد كل صنف: صفر للصنف الرابع، وقليل لكل خامس، ويُطرح منه ما بيع
    /// في هذه الجلسة دون أن ينزل تحت الصفر.
    /// </summary>
    public Task<List<WarehouseItemDto>> GetStockAsync(Guid warehouseId) => Delay(
        _units.Select(u => u.ItemId).Distinct().Select((id, i) =>
        {
            // Stock is indexed by item position, so item 1 starts at 30 + 1*7 = 37; after 40
            // pieces are sold Math.Max holds it at 0.
            var qty = _sold.TryGetValue(id, out var sold) ? Math.Max(0m, Stock(i) - sold) : Stock(i);
            return new WarehouseItemDto { ItemId = id, Qty = qty };
        }).ToList());

    /// <summary>
    /// Index 3 gives 0, indexes 0, 5, 10 and 15 give 4, and the rest give 30 + 7i, e.g. 2 gives 44.
    /// </summary>
    private static decimal Stock(int i) => i == 3 ? 0 : i % 5 == 0 ? 4 : 30 + i * 7;

    public Task<BarcodeHitDto?> LookupBarcodeAsync(Guid warehouseId, string barcode)
        => Delay<BarcodeHitDto?>(null);

    /// <summary>
    /// Blank text returns every customer; otherwise the trimmed text is matched as a substring of
    /// the title or phone, and a null phone never matches.
    /// </summary>
    public Task<List<AccountDto>> SearchCustomersAsync(string text) =>
        Delay(_customers.Where(c => string.IsNullOrWhiteSpace(text) || c.Title.Contains(text.Trim()) || c.Phone?.Contains(text.Trim()) == true).ToList());

    public Task<AccountDto> QuickAddCustomerAsync(string name, string phone)
    {
        // Added to _customers, so later searches return it; Balance keeps its default.
        var c = new AccountDto { Id = Guid.NewGuid(), Title = name, Phone = phone };
        _customers.Add(c);
        return Delay(c);
    }

    // ─────────────── فترة العمل ───────────────

    public Task<WorkPeriodCurrentDto> GetCurrentPeriodAsync() => Delay(new WorkPeriodCurrentDto
    {
        Period = _period,
        RequireOpenPeriod = true,
        Journals = _journals.Where(j => !j.IsTabby)
            .Select(j => new WorkPeriodJournalDto { Id = j.Id, TitleAr = j.Title, Kind = j.Kind }).ToList(),
    });

    public Task<WorkPeriodDto> OpenPeriodAsync(decimal openingCash, Guid? cashJournalId, string? note)
    {
        // Replaces any period already open; the cash journal and note are not stored.
        _period = new WorkPeriodDto
        {
            Id = Guid.NewGuid(),
            Num = 2,
            Status = "Open",
            OpeningCash = openingCash,
            OpenedAt = DateTime.UtcNow,
            UserName = "مدير مالي",
            SalesCount = 0,
            RefundsCount = 0,
        };
        return Delay(_period);
    }

    public Task<WorkPeriodDto> ClosePeriodAsync(Guid periodId, IEnumerable<(Guid JournalId, decimal Counted)> counts, string? note)
    {
        // With no open period a blank WorkPeriodDto is closed instead, and _period is cleared
        // either way, so sales fail until a new period opens.
        var p = _period ?? new WorkPeriodDto();
        p.Status = "Closed";
        p.ClosedAt = DateTime.UtcNow;
        p.CountedTotal = counts.Sum(c => c.Counted);
        _period = null;
        return Delay(p);
    }

    // ─────────────── الفواتير ───────────────

    public Task<SaleResult> AddInvoiceAsync(SaleRequest request)
    {
        // Every invoice kind needs an open period.
        if (_period == null)
            throw new ApiException("افتح فترة عمل قبل البيع.");

        // Only sales add to _sold; other kinds leave stock unchanged.
        if (request.Kind == "Sale")
            foreach (var l in request.Lines)
            {
                var u = _units.First(x => x.Id == l.ItemUnitId);
                // Quantity is multiplied by the unit's pieces, so 2 boxes of 12 add 24.
                _sold[u.ItemId] = _sold.GetValueOrDefault(u.ItemId) + l.Qty * u.Pieces;
            }

        // Other kinds also use up a number, even though only sales are stored.
        var num = (++_invoiceNo).ToString();
        var items = request.Lines.Select(l =>
        {
            var u = _units.First(x => x.Id == l.ItemUnitId);
            return new InvoiceItemDto
            {
                ItemUnitId = l.ItemUnitId,
                TaxTypeId = l.TaxTypeId,
                QtyOut = l.Qty,
                PriceOut = l.NetPrice,
                DiscountPer = l.DiscountPer,
                TaxPer = Vat.Percentage,
                ItemUnit = u,
            };
        }).ToList();

        // Net of line and general discounts, e.g. 2 x 10 with 10% and 5% gives 17.1; VAT is then
        // added below, 2.565 tax and 19.665 grand total before Pricing.Round.
        var total = items.Sum(l => l.QtyOut * l.PriceOut * (1 - l.DiscountPer / 100m) * (1 - request.GeneralDiscountPer / 100m));
        var saved = new SavedInvoiceDto
        {
            Invoice = new InvoiceDto
            {
                Id = Guid.NewGuid(),
                Num = num,
                Kind = request.Kind,
                GrandTotal = Pricing.Round(total * (1 + Vat.Percentage / 100m), 2),
                Tax = Pricing.Round(total * Vat.Percentage / 100m, 2),
                CreatedDate = DateTime.UtcNow,
                InvoiceItems = items,
                GeneralDiscountPer = request.GeneralDiscountPer,
            },
            Journals = request.Payments,
        };
        // Only sales can later be found for refund.
        if (request.Kind == "Sale")
            _saved[num] = saved;

        return Delay(new SaleResult { Saved = saved });
    }

    public Task<SavedInvoiceDto> GetSaleForRefundAsync(string numberOrBarcode)
    {
        // The input is trimmed and must equal an invoice number exactly; barcodes are not looked
        // up.
        if (!_saved.TryGetValue(numberOrBarcode.Trim(), out var s))
            throw new ApiException("الفاتورة غير موجودة");
        return Delay(s);
    }

    public Task<List<PrintFileDto>> PrintInvoiceAsync(Guid invoiceId)
        => Delay(new List<PrintFileDto>());

    // ─────────────── الطلبات الإلكترونية ───────────────

    List<StoreOrderDto> StoreOrders() => _storeOrders ??= new()
    {
        DemoOrder("261008142201", 34, "عبدالله الشهري", "0551112233", "الرياض، حي النرجس، شارع الأمير سعود، فيلا 12", null, (0, 2), (5, 1), (9, 3)),
        DemoOrder("261008143515", 21, "نورة السبيعي", "0567778899", null, "Preparing", (2, 1), (12, 2)),
        DemoOrder("261008144802", 9, "فهد القحطاني", "0503334455", "جدة، حي الروضة، عمارة 7 شقة 3", "Ready", (14, 1)),
        DemoOrder("261008150110", 3, "ريم العتيبي", "0598887766", null, null, (6, 4), (10, 2), (1, 1)),
    };

    /// <summary>
    /// Each line's item value is an index into _units, not into the items, and quantities are
    /// multiplied by the unit's retail price.
    /// </summary>
    StoreOrderDto DemoOrder(string num, int minutesAgo, string name, string phone, string? address, string? stage, params (int item, int qty)[] lines)
    {
        var items = lines.Select(l =>
        {
            var u = _units[l.item];
            return new StoreOrderItemDto
            {
                Quantity = l.qty, UnitPrice = u.PriceOfRetailsale, Total = u.PriceOfRetailsale * l.qty,
                ItemUnit = u
            };
        }).ToList();
        // GrandTotal sums only the item totals; ShippingFees is 25 when an address is given and 0
        // otherwise.
        return new StoreOrderDto
        {
            Id = Guid.NewGuid(), Num = num, Status = "Paid", FulfillmentStatus = stage,
            CreatedDate = DateTime.UtcNow.AddMinutes(-minutesAgo),
            WebStoreUser = new() { Name = name, Phone = phone },
            DeliveryAddress = address,
            ShippingFees = address == null ? 0 : 25,
            GrandTotal = items.Sum(i => i.Total),
            Note = num.EndsWith("02") ? "الرجاء الاتصال قبل التوصيل" : null,
            OrderItems = items,
        };
    }

    /// <summary>
    /// A zero or negative completedHours hides Completed orders, and any positive value shows them
    /// all regardless of age.
    /// </summary>
    public Task<List<StoreOrderDto>> GetStoreOrdersAsync(int completedHours) =>
        Delay(StoreOrders().Where(o => o.FulfillmentStatus != "Completed" || completedHours > 0).ToList());

    public Task<StoreOrderDto> SetStoreOrderStageAsync(Guid orderId, string stage)
    {
        // First throws if the id is unknown; the change is made on the cached order, so later
        // listings show it.
        var o = StoreOrders().First(x => x.Id == orderId);
        o.FulfillmentStatus = stage;
        o.FulfillmentUpdatedDate = DateTime.UtcNow;
        return Delay(o);
    }

    public Task<byte[]> DownloadAsync(string url) => Delay(Array.Empty<byte>());

    /// <summary>
    /// Creates the item with VAT and PriceIncludeTax set, a single-piece unit priced at price, and
    /// an optional box unit.
    /// </summary>
    private void Add(int cat, string name, decimal price, string barcode, bool quick = true,
        string? box = null, decimal boxPieces = 0, decimal boxPrice = 0)
    {
        // Code takes the last four characters of the barcode, so barcodes shorter than four throw.
        var item = new ItemDto
        {
            Id = Guid.NewGuid(), Title = name, TitleAr = name,
            ItemCategoryId = _categories[cat].Id, ItemKindId = StockKind,
            TaxTypeId = Vat.Id, TaxType = Vat, PriceIncludeTax = true,
            QuickList = quick, Code = barcode[^4..],
        };
        _units.Add(new ItemUnitDto
        {
            Id = Guid.NewGuid(), ItemId = item.Id, Item = item, Pieces = 1,
            PriceOfRetailsale = price, Barcode = barcode, Unit = new UnitDto { Title = "حبة" },
        });
        // The box unit shares the item and takes the piece barcode with "9" appended, with its own
        // piece count and price.
        if (box != null)
            _units.Add(new ItemUnitDto
            {
                Id = Guid.NewGuid(), ItemId = item.Id, Item = item, Pieces = boxPieces,
                PriceOfRetailsale = boxPrice, Barcode = barcode + "9", Unit = new UnitDto { Title = box },
            });
    }
}
