// Stand-in for the ERP's REST API: its in-memory data, seeded at start. Tests may change rows
// (then Touch them) or delete units.
using System.Security.Cryptography;

namespace ErpServer;

/// <summary>The stand-in's whole state: seed rows, tokens, invoices, work periods and store orders.</summary>
public sealed class ErpState
{
    /// <summary>A row the sync pages carry; V is its row version.</summary>
    public abstract class Row { public ulong V; }
    public sealed class Tax { public Guid Id; public string Ar = "", En = ""; public decimal Pct; }
    /// <summary>A category, measure, warehouse or (with Kind) journal.</summary>
    public sealed class Named { public Guid Id; public string Ar = "", En = ""; public string? Kind; }
    public sealed class ItemKind { public Guid Id; public bool HasQty; }
    public sealed class Item : Row { public Guid Id, Cat, Kind, Tax; public string Ar = "", En = "", Code = ""; public bool Inc, Quick; public string? Img; }
    public sealed class Unit : Row { public Guid Id, Item, Measure; public decimal Pcs, Price; public string Bc = ""; }
    public sealed class Stock : Row { public Guid Warehouse, Item; public decimal Qty; }
    public sealed class User { public Guid Id; public string Uid = "", Name = "", Password = "", Printer = "POS-80"; public bool Admin, Sale, Refund, Price, Account, Period; }
    public sealed class Account { public Guid Id = Guid.NewGuid(); public string Title = ""; public string? Phone; public decimal Balance; }
    public sealed class Line { public Guid Id = Guid.NewGuid(); public required Unit Unit; public Guid TaxId; public decimal TaxPer, Qty, Price, Disc, Total; }
    public sealed class Pay { public Guid Journal; public string? Title; public decimal Amount; }
    public sealed class Invoice
    {
        public Guid Id = Guid.NewGuid(), Warehouse, Period; public Guid? Account, Refund;
        public string Kind = "Sale", Num = ""; public string? Reference; public decimal Gen, Grand, Tax;
        public DateTime Created = DateTime.UtcNow; public List<Line> Lines = []; public List<Pay> Pays = [];
    }
    public sealed class Period
    {
        public Guid Id = Guid.NewGuid(), User, CashJournal; public int Num; public string UserName = "";
        public decimal Opening; public DateTime Opened = DateTime.UtcNow; public DateTime? Closed; public decimal? Counted, Expected;
    }
    public sealed class Order
    {
        public Guid Id = Guid.NewGuid(), Warehouse; public string Num = "", Customer = "", Phone = "";
        public string? Stage, Address, Note; public DateTime Created; public DateTime? Updated; public decimal Shipping;
        public List<(Unit Unit, int Qty)> Lines = [];
    }

    public TimeSpan AccessLifetime;
    public readonly Dictionary<string, (Guid User, DateTime Expires)> AccessTokens = [];
    public readonly Dictionary<string, Guid> RefreshTokens = [];
    public readonly object Store = new
    {
        Id = G(70), Title = "الفرع الرئيسي", Currency = new { Code = "SAR", Name = "ريال سعودي" },
        Organization = new { Id = G(71), Name = "Oasis Trading", NameAr = "مؤسسة الواحة التجارية", TaxNumber = "300000000000003" },
    };
    public readonly List<Tax> Taxes = [new() { Id = G(1), Ar = "ضريبة القيمة المضافة 15%", En = "VAT 15%", Pct = 15 }];
    public readonly List<Named> Categories = [new() { Id = G(2), Ar = "ألبان", En = "Dairy" }, new() { Id = G(3), Ar = "مشروبات", En = "Drinks" }];
    public readonly List<Named> Measures = [new() { Id = G(4), Ar = "حبة", En = "Piece" }, new() { Id = G(5), Ar = "كرتون", En = "Carton" }];
    public readonly List<ItemKind> ItemKinds = [new() { Id = G(6), HasQty = true }, new() { Id = G(7) }];
    public readonly List<Named> Warehouses = [new() { Id = G(8), Ar = "المستودع الرئيسي", En = "Main" }, new() { Id = G(9), Ar = "مستودع الفرع", En = "Branch" }];
    public readonly List<Named> Journals = [new() { Id = G(10), Ar = "الصندوق", En = "Cash box", Kind = "Cash" }, new() { Id = G(11), Ar = "مدى", En = "Mada", Kind = "Bank" }];
    public readonly List<Item> Items = [];
    public readonly List<Unit> Units = [];
    public readonly List<Stock> Stocks = [];
    public readonly List<User> Users =
    [
        new() { Id = G(50), Uid = "admin", Name = "المدير", Password = "admin123", Admin = true },
        new() { Id = G(51), Uid = "cashier", Name = "الكاشير", Password = "1234", Sale = true, Refund = true, Account = true, Period = true },
        new() { Id = G(52), Uid = "viewer", Name = "المراقب", Password = "1234" },
    ];
    public readonly List<Account> Accounts = [new() { Title = "محمد العتيبي", Phone = "0551234567", Balance = 120 }];
    public readonly List<Invoice> Invoices = [];
    public readonly List<Period> Periods = [];
    public readonly List<Order> Orders = [];
    private ulong _version;

    public ErpState(TimeSpan accessLifetime)
    {
        AccessLifetime = accessLifetime;
        AddItem(G(20), "حليب طازج 1 لتر", "Fresh milk 1L", G(2), G(6), true, true, (G(21), G(4), 1, 6.50m, "6281007031013"), (G(22), G(5), 12, 72m, "6281007031020"));
        AddItem(G(30), "مياه 330 مل", "Water 330ml", G(3), G(6), false, true, (G(31), G(4), 1, 0.87m, "6281007036018"), (G(32), G(5), 40, 30m, "6281007036025"));
        AddItem(G(40), "تغليف هدايا", "Gift wrapping", G(3), G(7), true, false, (G(41), G(4), 1, 5m, "2000000000411"));
        AdjustStock(G(8), G(20), 48); AdjustStock(G(8), G(30), 200); AdjustStock(G(9), G(20), 12);
        Orders.Add(new() { Num = "W-1001", Customer = "عبدالله الشهري", Phone = "0551112233", Address = "الرياض، حي النرجس، فيلا 12", Shipping = 25,
            Warehouse = G(8), Created = DateTime.UtcNow.AddMinutes(-30), Lines = [(Units[0], 2), (Units[2], 6)] });
        Orders.Add(new() { Num = "W-1002", Customer = "نورة السبيعي", Phone = "0567778899", Stage = "Preparing", Note = "الرجاء الاتصال قبل الوصول",
            Warehouse = G(8), Created = DateTime.UtcNow.AddMinutes(-15), Updated = DateTime.UtcNow.AddMinutes(-5), Lines = [(Units[1], 1)] });
    }

    /// <summary>Gives the row the next version, so the next sync page carries it.</summary>
    public void Touch(Row row) => row.V = ++_version;

    /// <summary>Adds delta pieces to an item's stock in a warehouse, for item kinds that keep quantities.</summary>
    public void AdjustStock(Guid warehouse, Guid item, decimal delta)
    {
        if (!ItemKinds.Any(k => k.HasQty && k.Id == Items.First(i => i.Id == item).Kind)) return;
        var row = Stocks.FirstOrDefault(s => s.Warehouse == warehouse && s.Item == item);
        if (row is null) Stocks.Add(row = new Stock { Warehouse = warehouse, Item = item });
        row.Qty += delta;
        Touch(row);
    }

    /// <summary>A new access and refresh token pair for the user, as Authentication/Login and Refresh return it.</summary>
    public object Issue(Guid user)
    {
        string access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var expires = DateTime.UtcNow + AccessLifetime;
        AccessTokens[access] = (user, expires);
        RefreshTokens[refresh] = user;
        return new { AccessToken = access, RefreshToken = refresh, AccessTokenExpiresAtUtc = expires };
    }

    private void AddItem(Guid id, string ar, string en, Guid cat, Guid kind, bool inc, bool quick,
        params (Guid Id, Guid Measure, decimal Pcs, decimal Price, string Bc)[] units)
    {
        var item = new Item { Id = id, Ar = ar, En = en, Code = units[0].Bc[^4..], Cat = cat, Kind = kind, Tax = G(1), Inc = inc, Quick = quick };
        Items.Add(item);
        Touch(item);
        foreach (var u in units)
        {
            var unit = new Unit { Id = u.Id, Item = id, Measure = u.Measure, Pcs = u.Pcs, Price = u.Price, Bc = u.Bc };
            Units.Add(unit);
            Touch(unit);
        }
    }

    private static Guid G(int n) => new($"00000000-0000-0000-0000-{n:D12}");
}
