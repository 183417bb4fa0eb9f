// Stand-in for the ERP's REST API: the endpoints PosDesk's ApiClient and ApiBackend call, under /api/,
// answering in the ERP's envelope (success, message, data, files) from the in-memory ErpState.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static ErpServer.ErpState;

namespace ErpServer;

/// <summary>Builds the stand-in's minimal API over an ErpState, or starts it for tests.</summary>
public static class ErpApi
{
    record Creds(string UserName, string Password);
    record TokenBody(string? RefreshToken);
    record OpenBody(decimal OpeningCash, Guid? CashJournalId);
    record Count(Guid JournalId, decimal Amount);
    record CloseBody(Guid Id, List<Count> Counts);
    record AccountBody(string? Title, string? Phone);
    record NewRecord(Head Invoice, List<NewLine> ItemList, List<NewPay> JournalList);
    record Head(string Kind, Guid Id_Warehouse, Guid? Id_Account, Guid? Id_Refund, decimal GeneralDiscountPer, string? ReferenceNumber);
    record NewLine(Guid Id_ItemUnit, Guid Id_TaxType, decimal Quantity, decimal UnitPrice, decimal RefundQuantity, decimal RefundUnitPrice, decimal DiscountPer);
    record NewPay(Guid Id_Journal, string? Title, decimal Amount);

    static readonly string[] Stages = ["New", "Preparing", "Ready", "Completed"];

    /// <summary>Starts the stand-in on url (port 0 picks a free one; read it from app.Urls) over the given state.</summary>
    public static async Task<WebApplication> StartAsync(string url, ErpState state)
    {
        var app = Create(["--urls", url, "--hostBuilder:reloadConfigOnChange=false"], state);
        await app.StartAsync();
        return app;
    }

    /// <summary>The app over state, or over fresh seed data whose access lifetime is the AccessTokenSeconds setting.</summary>
    public static WebApplication Create(string[] args, ErpState? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (state is not null) builder.Logging.ClearProviders();
        var s = state ?? new ErpState(TimeSpan.FromSeconds(builder.Configuration.GetValue("AccessTokenSeconds", 900)));
        var app = builder.Build();
        var gate = new SemaphoreSlim(1, 1);

        // One request at a time over the state; all but sign-in and the token calls want a live access token.
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var path = c.Request.Path.Value ?? "";
                if (!path.StartsWith("/api/Authentication/", StringComparison.OrdinalIgnoreCase) && !path.Equals("/api/User/Login", StringComparison.OrdinalIgnoreCase))
                {
                    var h = c.Request.Headers.Authorization.ToString();
                    if (!h.StartsWith("Bearer ") || !s.AccessTokens.TryGetValue(h[7..], out var a) || a.Expires <= DateTime.UtcNow)
                    {
                        c.Response.StatusCode = 401;
                        return;
                    }
                    c.Items["user"] = s.Users.First(u => u.Id == a.User);
                }
                await next();
            }
            finally { gate.Release(); }
        });

        static User U(HttpContext c) => (User)c.Items["user"]!;
        Period? OpenPeriod(HttpContext c) => s.Periods.FirstOrDefault(p => p.User == U(c).Id && p.Closed is null);
        object ItemJson(Item i)
        {
            var t = s.Taxes.First(x => x.Id == i.Tax);
            return new
            {
                i.Id, Title = i.Ar, TitleAr = i.Ar, TitleEn = i.En, i.Code, ItemCategoryId = i.Cat, ItemKindId = i.Kind, TaxTypeId = i.Tax,
                TaxType = new { t.Id, Title = t.Ar, Percentage = t.Pct }, PriceIncludeTax = i.Inc, QuickList = i.Quick, Image = i.Img,
            };
        }
        object UnitJson(Unit u, bool withItem) => new
        {
            u.Id, ItemId = u.Item, Pieces = u.Pcs, PriceOfRetailsale = u.Price, Barcode = u.Bc,
            Item = withItem ? ItemJson(s.Items.First(i => i.Id == u.Item)) : null,
            Unit = s.Measures.FirstOrDefault(m => m.Id == u.Measure) is { } m ? new { m.Id, Title = m.Ar } : null,
        };
        object AccountJson(Account a) => new { a.Id, a.Title, a.Phone, a.Balance };
        object InvoiceJson(Invoice i)
        {
            bool sale = i.Kind == "Sale";
            var paid = i.Pays.Sum(p => p.Amount);
            return new
            {
                i.Id, i.Kind, i.Num, AccountId = i.Account, WarehouseId = i.Warehouse, GeneralDiscountPer = i.Gen, GrandTotal = i.Grand, i.Tax,
                PaidTotal = paid, Remaining = i.Grand - paid, CreatedDate = i.Created, ReferenceNumber = i.Reference,
                InvoiceItems = i.Lines.Select(l => new
                {
                    l.Id, ItemUnitId = l.Unit.Id, TaxTypeId = l.TaxId, QtyOut = sale ? l.Qty : 0, PriceOut = sale ? l.Price : 0,
                    QtyIn = sale ? 0 : l.Qty, PriceIn = sale ? 0 : l.Price, DiscountPer = l.Disc, l.TaxPer,
                    TotalOut = sale ? l.Total : 0, TotalIn = sale ? 0 : l.Total, ItemUnit = UnitJson(l.Unit, true),
                }),
                Account = s.Accounts.FirstOrDefault(a => a.Id == i.Account) is { } a ? AccountJson(a) : null,
            };
        }
        object Saved(Invoice i) => new { Invoice = InvoiceJson(i), Journals = i.Pays.Select(p => new { Id = p.Journal, p.Title, p.Amount }), QrCode = (string?)null };
        object PeriodJson(Period p, object? journals = null) => new
        {
            p.Id, p.Num, Status = p.Closed is null ? "Open" : "Closed", p.UserName, OpeningCash = p.Opening, OpenedAt = p.Opened, ClosedAt = p.Closed,
            SalesCount = s.Invoices.Count(i => i.Period == p.Id && i.Kind == "Sale"), RefundsCount = s.Invoices.Count(i => i.Period == p.Id && i.Kind != "Sale"),
            CountedTotal = p.Counted, ExpectedTotal = p.Expected, DifferenceTotal = p.Counted - p.Expected, Journals = journals,
        };
        object OrderJson(Order o)
        {
            var total = o.Lines.Sum(l => l.Unit.Price * l.Qty);
            return new
            {
                o.Id, o.Num, Status = "Paid", FulfillmentStatus = o.Stage, FulfillmentUpdatedDate = o.Updated, GrandTotal = total, ShippingFees = o.Shipping,
                PaidUp = total + o.Shipping, o.Note, DeliveryAddress = o.Address, DeliveryDate = (DateTime?)null, CreatedDate = o.Created,
                Warehouse = s.Warehouses.Where(w => w.Id == o.Warehouse).Select(w => new { w.Id, Title = w.Ar }).FirstOrDefault(),
                WebStoreUser = new { Name = o.Customer, o.Phone },
                OrderItems = o.Lines.Select(l => new { Quantity = l.Qty, UnitPrice = l.Unit.Price, Total = l.Unit.Price * l.Qty, ItemUnit = UnitJson(l.Unit, true) }),
            };
        }
        IResult Page<T>(IEnumerable<T> rows, ulong since, int take, Func<T, object> json) where T : Row
        {
            var all = rows.Where(r => r.V > since).OrderBy(r => r.V).ToList();
            var page = all.Take(take).ToList();
            return Ok(new { Next = page.Count > 0 ? page[^1].V : 0UL, More = all.Count > take, Rows = page.Select(json) });
        }

        var api = app.MapGroup("/api");

        api.MapPost("Authentication/Login", (Creds b) =>
            s.Users.FirstOrDefault(u => u.Uid == b.UserName && u.Password == b.Password) is { } u ? Ok(s.Issue(u.Id)) : Fail("Wrong user name or password / اسم المستخدم أو كلمة المرور غير صحيحة"));
        api.MapPost("Authentication/Refresh", (TokenBody b) =>
            b.RefreshToken is { } r && s.RefreshTokens.Remove(r, out var user) ? Ok(s.Issue(user)) : Fail("Invalid refresh token / انتهت الجلسة", 401));
        api.MapPost("Authentication/Logout", (TokenBody b) => Ok(b.RefreshToken is { } r && s.RefreshTokens.Remove(r)));
        api.MapPost("User/Login", (Creds b) =>
            s.Users.FirstOrDefault(u => u.Uid == b.UserName) is not { } u ? Fail("User not found / المستخدم غير موجود")
            : u.Password != b.Password ? Fail("Wrong password / كلمة المرور غير صحيحة")
            : Ok(new { u.Id, u.Uid, u.Name, Administrator = u.Admin, s.Store, TicketPrinter = new { Name = u.Printer } }));
        api.MapGet("UserPrivilege/GetByUserId", (Guid userId) => s.Users.FirstOrDefault(u => u.Id == userId) is { } u
            ? Ok(new { InvoiceSaleAdd = u.Sale, InvoiceSaleRefundAdd = u.Refund, PriceUpdate = u.Price, AccountAdd = u.Account, WorkPeriodManage = u.Period })
            : Fail("User not found / المستخدم غير موجود"));

        api.MapGet("Warehouse/GetAll", () => Ok(s.Warehouses.Select(w => new { w.Id, Title = w.Ar })));
        api.MapGet("Journal/GetAll", () => Ok(s.Journals.Select(j => new { j.Id, Title = j.Ar, j.Kind })));
        api.MapGet("ItemCategory/GetAll", () => Ok(s.Categories.Select(c => new { c.Id, Title = c.Ar })));
        api.MapGet("Item/GetQuickList", () => Ok(s.Items.Where(i => i.Quick).Select(ItemJson)));
        api.MapGet("ItemKind/GetAll", () => Ok(s.ItemKinds.Select(k => new { k.Id, k.HasQty })));
        api.MapGet("WarehouseItem/GetAll", (Guid warehouseId) => Ok(s.Stocks.Where(x => x.Warehouse == warehouseId).Select(x => new { ItemId = x.Item, x.Qty })));
        api.MapGet("ItemUnits/GetAll", () => Ok(s.Units.Select(u => UnitJson(u, true))));
        api.MapGet("ItemUnits/GetByBarcode", (string barcode) => s.Units.FirstOrDefault(u => u.Bc == barcode.Trim()) is { } hit
            ? Ok(new
            {
                SelectedId = hit.Id, Item = ItemJson(s.Items.First(i => i.Id == hit.Item)), Qty = 1,
                ItemUnits = s.Units.Where(u => u.Item == hit.Item).Select(u => new { ItemUnit = UnitJson(u, false) }),
            })
            : Fail("Barcode not found / الباركود غير موجود"));

        api.MapGet("Account/GetAll", (string? phone, string? title, int page, int pageSize) =>
        {
            var found = s.Accounts.Where(a => (phone is null || (a.Phone ?? "").Contains(phone)) && (title is null || a.Title.Contains(title))).ToList();
            return Ok(new { Page = new { TotalCount = found.Count, Results = found.Skip((page - 1) * pageSize).Take(pageSize).Select(AccountJson) } });
        });
        api.MapPost("Account/QuickAdd", (AccountBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Title)) return Fail("Title is required / اسم العميل مطلوب");
            var a = new Account { Title = b.Title.Trim(), Phone = b.Phone };
            s.Accounts.Add(a);
            return Ok(AccountJson(a));
        });

        api.MapGet("WorkPeriod/Current", (HttpContext c) => Ok(new
        {
            Period = OpenPeriod(c) is { } p ? PeriodJson(p) : null, RequireOpenPeriod = true,
            Journals = s.Journals.Select(j => new { j.Id, TitleAr = j.Ar, TitleEn = j.En, j.Kind }),
        }));
        api.MapPost("WorkPeriod/Open", (HttpContext c, OpenBody b) =>
        {
            if (OpenPeriod(c) is not null) return Fail("A work period is already open / توجد فترة عمل مفتوحة");
            var p = new Period
            {
                User = U(c).Id, UserName = U(c).Name, Num = s.Periods.Count + 1, Opening = b.OpeningCash,
                CashJournal = b.CashJournalId ?? s.Journals.First(j => j.Kind == "Cash").Id,
            };
            s.Periods.Add(p);
            return Ok(PeriodJson(p));
        });
        // Expected per journal: the opening cash on the cash journal plus sales' payments less refunds'.
        api.MapPost("WorkPeriod/Close", (HttpContext c, CloseBody b) =>
        {
            if (OpenPeriod(c) is not { } p || p.Id != b.Id) return Fail("No open work period / لا توجد فترة عمل مفتوحة");
            var rows = s.Journals.Select(j =>
            {
                var expected = (j.Id == p.CashJournal ? p.Opening : 0) + s.Invoices.Where(i => i.Period == p.Id)
                    .Sum(i => (i.Kind == "Sale" ? 1 : -1) * i.Pays.Where(x => x.Journal == j.Id).Sum(x => x.Amount));
                var counted = b.Counts.Where(x => x.JournalId == j.Id).Sum(x => x.Amount);
                return new { JournalId = j.Id, Expected = expected, Counted = counted, Difference = counted - expected };
            }).ToList();
            (p.Closed, p.Expected, p.Counted) = (DateTime.UtcNow, rows.Sum(r => r.Expected), rows.Sum(r => r.Counted));
            return Ok(PeriodJson(p, rows));
        });

        // Totals as the till's CartTotals.Of computes them: the net to 3 places away from zero, each tax type's VAT to 3 places
        // with Math.Round's default (a half goes to even), and the total their sum, not rounded to 2 places.
        api.MapPost("Invoice/Add", async (HttpContext c) =>
        {
            var r = JsonSerializer.Deserialize<NewRecord>((await c.Request.ReadFormAsync())["NewRecord"].ToString(), JsonSerializerOptions.Web)!;
            var h = r.Invoice;
            if (OpenPeriod(c) is not { } period) return Fail("No open work period / افتح فترة عمل قبل البيع");
            if (h.ReferenceNumber is not null && s.Invoices.Any(i => i.Reference == h.ReferenceNumber))
                return Fail("Reference number already exists / رقم المرجع مستخدم في فاتورة محفوظة");
            bool refund = h.Kind == "SaleRefund";
            var original = s.Invoices.FirstOrDefault(i => i.Id == h.Id_Refund && i.Kind == "Sale");
            if (refund && original is null) return Fail("Original invoice not found / الفاتورة الأصلية غير موجودة");
            var inv = new Invoice
            {
                Kind = h.Kind, Num = (1001 + s.Invoices.Count).ToString(), Warehouse = h.Id_Warehouse, Account = h.Id_Account, Refund = h.Id_Refund,
                Reference = h.ReferenceNumber, Gen = h.GeneralDiscountPer, Period = period.Id,
                Pays = r.JournalList.Select(p => new Pay { Journal = p.Id_Journal, Title = p.Title, Amount = p.Amount }).ToList(),
            };
            foreach (var l in r.ItemList)
            {
                if (s.Units.FirstOrDefault(u => u.Id == l.Id_ItemUnit) is not { } unit) return Fail("Item unit not found / وحدة الصنف غير موجودة");
                decimal qty = refund ? l.RefundQuantity : l.Quantity, price = refund ? l.RefundUnitPrice : l.UnitPrice;
                inv.Lines.Add(new Line
                {
                    Unit = unit, TaxId = l.Id_TaxType, TaxPer = s.Taxes.FirstOrDefault(t => t.Id == l.Id_TaxType)?.Pct ?? 0, Qty = qty, Price = price,
                    Disc = l.DiscountPer, Total = qty * price * (1 - l.DiscountPer / 100) * (1 - h.GeneralDiscountPer / 100),
                });
            }
            decimal Refundable(Unit u) => original!.Lines.Where(o => o.Unit == u).Sum(o => o.Qty)
                - s.Invoices.Where(i => i.Refund == original.Id).SelectMany(i => i.Lines).Where(o => o.Unit == u).Sum(o => o.Qty);
            if (refund && inv.Lines.Any(l => l.Qty > Refundable(l.Unit)))
                return Fail("Refund quantity exceeds the sold quantity / كمية المرتجع أكبر من الكمية المباعة");
            inv.Tax = inv.Lines.GroupBy(l => l.TaxId).Sum(g => Math.Round(g.Sum(l => l.Total * l.TaxPer / 100), 3));
            inv.Grand = Math.Round(inv.Lines.Sum(l => l.Total), 3, MidpointRounding.AwayFromZero) + inv.Tax;
            foreach (var l in inv.Lines) s.AdjustStock(inv.Warehouse, l.Unit.Item, (refund ? 1 : -1) * l.Qty * l.Unit.Pcs);
            s.Invoices.Add(inv);
            return Ok(Saved(inv));
        });
        api.MapGet("Invoice/GetAll", (string? kind, string? reference, int page, int pageSize) =>
        {
            var found = s.Invoices.Where(i => (kind is null || i.Kind == kind) && (reference is null || i.Reference == reference)).OrderByDescending(i => i.Created).ToList();
            return Ok(new { Page = new { TotalCount = found.Count, Results = found.Skip((page - 1) * pageSize).Take(pageSize).Select(InvoiceJson) } });
        });
        api.MapGet("Invoice/GetByBarcode", (string barcode) => s.Invoices.FirstOrDefault(i => i.Num == barcode && i.Kind == "Sale") is { } i
            ? Ok(Saved(i)) : Fail("Invoice not found / الفاتورة غير موجودة"));
        api.MapPost("Invoice/Print", (HttpContext c, Guid id) => s.Invoices.FirstOrDefault(i => i.Id == id) is { } i
            ? Ok(null, new[] { new { Printer = new { Name = U(c).Printer }, CashDrawer = i.Kind == "Sale", FileUrl = $"{c.Request.Scheme}://{c.Request.Host}/api/Invoice/File?Id={i.Id}", Copies = 1 } })
            : Fail("Invoice not found / الفاتورة غير موجودة"));
        api.MapGet("Invoice/File", (Guid id) => s.Invoices.FirstOrDefault(i => i.Id == id) is { } i
            ? Results.File(Pdf($"{i.Kind} {i.Num}", i.Created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC", "VAT " + Money(i.Tax), "Total " + Money(i.Grand) + " SAR"), "application/pdf")
            : Results.NotFound());

        api.MapGet("PosSync/Lookups", () => Ok(new
        {
            Categories = s.Categories.Select(n => new { n.Id, n.Ar, n.En }), Units = s.Measures.Select(n => new { n.Id, n.Ar, n.En }),
            TaxTypes = s.Taxes.Select(t => new { t.Id, t.Ar, t.En, t.Pct }), Kinds = s.ItemKinds.Select(k => new { k.Id, k.HasQty }),
        }));
        api.MapGet("PosSync/Items", (ulong since, int take) => Page(s.Items, since, take, i => new { i.Id, i.Ar, i.En, i.Code, i.Cat, i.Kind, i.Tax, i.Inc, i.Quick, i.Img, i.V }));
        api.MapGet("PosSync/Units", (ulong since, int take) => Page(s.Units, since, take, u => new { u.Id, u.Item, Unit = u.Measure, u.Pcs, u.Price, u.Bc, u.V }));
        api.MapGet("PosSync/Stock", (Guid warehouseId, ulong since, int take) => Page(s.Stocks.Where(x => x.Warehouse == warehouseId), since, take, x => new { x.Item, x.Qty, x.V }));
        // The same hash as the till's CatalogStore.UnitIdsHash: SHA-256 over the sorted ids' 16-byte forms.
        api.MapGet("PosSync/UnitIdsHash", () =>
        {
            var ids = s.Units.Select(u => u.Id).Order().ToList();
            return Ok(new { ids.Count, Hash = Convert.ToBase64String(SHA256.HashData(ids.SelectMany(i => i.ToByteArray()).ToArray())) });
        });
        api.MapGet("PosSync/UnitIds", () => Ok(new { Ids = Convert.ToBase64String(s.Units.SelectMany(u => u.Id.ToByteArray()).ToArray()) }));

        api.MapGet("WebStoreOrder/GetFulfillmentQueue", (int completedHours) =>
            Ok(s.Orders.Where(o => o.Stage != "Completed" || o.Updated > DateTime.UtcNow.AddHours(-completedHours)).OrderBy(o => o.Created).Select(OrderJson)));
        api.MapPost("WebStoreOrder/SetFulfillment", (Guid id, string status) =>
        {
            if (s.Orders.FirstOrDefault(o => o.Id == id) is not { } o) return Fail("Order not found / الطلب غير موجود");
            if (!Stages.Contains(status)) return Fail("Unknown stage / مرحلة غير معروفة");
            (o.Stage, o.Updated) = (status, DateTime.UtcNow);
            return Ok(OrderJson(o));
        });
        return app;
    }

    static IResult Ok(object? data, object? files = null) => Results.Json(new { success = 1, message = "Done / تمت العملية", data, files });

    static IResult Fail(string message, int status = 400) => Results.Json(new { success = 0, message, data = (object?)null, files = (object?)null }, statusCode: status);

    static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A one-page PDF with one line of text each.</summary>
    static byte[] Pdf(params string[] lines)
    {
        var text = "BT /F1 11 Tf 14 TL 12 130 Td " + string.Concat(lines.Select(l => $"({l}) Tj T* ")) + "ET";
        string[] objects =
        [
            "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 226 150]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>",
            $"<</Length {text.Length}>>stream\n{text}\nendstream", "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
