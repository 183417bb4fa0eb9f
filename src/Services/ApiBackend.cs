/*
 * Implements IPosBackend by turning each POS operation into a request on a shared ApiClient and
 * converting the JSON Data of each response into model objects. SignInAsync, or ResumeOffline when
 * restoring a saved session, sets the user id that most later query strings send as UserId. Plain
 * lookups go through the List helper, which yields an empty list when Data is missing. The PosSync
 * endpoints go through Sync, which turns a 404 into SyncUnavailableException. When an invoice post
 * fails and the sale has a reference, the code looks that reference up and reports a match as
 * already saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PosDesk.Models;

namespace PosDesk.Services;

/// The production backend: the ERP's REST API over HTTPS. When the server is
/// unreachable, <see cref="ResumeOffline"/> restores this same backend from
/// its saved refresh token.
public sealed class ApiBackend : IPosBackend
{
    /// <summary>
    /// Sent as the Lang query parameter on every request that builds its path here, except the
    /// PosSync paths.
    /// </summary>
    const string L = ApiClient.Lang;                          // POS has one Arabic UI
    readonly ApiClient _api;
    /// <summary>
    /// Empty Guid until SignInAsync or ResumeOffline assigns it, so any query sent before then
    /// carries an empty UserId.
    /// </summary>
    Guid _userId;

    public ApiBackend(ApiClient api)
    {
        _api = api;
        // The lambda reads RefreshTokenChanged each time the client raises, so handlers attached
        // after construction still receive every later token.
        _api.RefreshTokenChanged += t => RefreshTokenChanged?.Invoke(t);
    }

    /// The ERP rotates the refresh token; the host persists each one
    /// through this hook so restarts keep working.
    public event Action<string> RefreshTokenChanged;

    /// Switch this backend to offline mode after a failed connect.
    public void ResumeOffline(Session session, string refreshToken)
    {
        // Takes the user id from the saved session so UserId queries match that user; a null or
        // empty token skips restoring the client session.
        _userId = session.User.Id;
        if (!string.IsNullOrEmpty(refreshToken))
            _api.RestoreSession(refreshToken);
    }

    /// <summary>
    /// The host of a fixed base address, so every instance returns the same key regardless of the
    /// client's configuration.
    /// </summary>
    public string ServerKey => new Uri("https://acc.posdesk.example/api/").Host;

    public async Task<Session> SignInAsync(string userName, string password)
    {
        ApiResponse r;
        try
        {
            // Any ApiException other than NetworkException is rewrapped through LoginMessage;
            // network failures propagate unchanged.
            r = await _api.PostAsync($"User/Login?Lang={L}&FromApp=True",
                new { UserName = userName, Password = password });
        }
        catch (ApiException ex) when (ex is not NetworkException)
        {
            throw new ApiException(LoginMessage(ex.Message));   // wrong password / tenant problems, already Arabic
        }

        // Missing Data throws before the client sign-in below, so a response that cannot be read
        // never opens a client session.
        var user = r.Data?.ToObject<UserDto>() ?? throw new ApiException("تعذّر قراءة بيانات المستخدم");
        await _api.SignInAsync(userName, password);             // grabs cookie + refresh token
        _userId = user.Id;

        // The raw call is inspected here: anything but Success 1 with non-null Data leaves a
        // default PrivilegesDto instead of failing sign-in.
        var p = await _api.GetRawAsync($"UserPrivilege/GetByUserId?Lang={L}&UserId={_userId}");
        PrivilegesDto priv = p is { Success: 1 } && p.Data is { } d
            ? d.ToObject<PrivilegesDto>() ?? new PrivilegesDto()
            : new PrivilegesDto();                               // privileges query is best-effort

        // Signs the client out before throwing, so a refused non-admin leaves no session behind.
        if (!priv.InvoiceSaleAdd && !user.Administrator)
        {
            await _api.SignOutAsync();
            throw new ApiException("هذا المستخدم ليس لديه صلاحية إضافة فواتير البيع");
        }
        // Replaces the fetched object entirely, so administrators get these five flags set and any
        // other PrivilegesDto members at their defaults.
        if (user.Administrator)
            priv = new PrivilegesDto
            {
                InvoiceSaleAdd = true, InvoiceSaleRefundAdd = true, PriceUpdate = true,
                AccountAdd = true, WorkPeriodManage = true
            };
        return new Session { User = user, Privileges = priv };
    }

    // Login signals tenant states in English sentinels; show the
    // user an actionable Arabic line instead of the raw word.
    static string LoginMessage(string m) =>
        m.Contains("SubscriptionExpired", StringComparison.OrdinalIgnoreCase)
            ? "انتهى اشتراك المنشأة، تواصل مع الإدارة لتجديده"
            : m.Contains("TrialExpired", StringComparison.OrdinalIgnoreCase)
                ? "انتهت الفترة التجريبية للمنشأة"
                : m;

    public Task SignOutAsync() => _api.SignOutAsync();

    /// <summary>
    /// Each GetAll below is scoped by _userId and returns an empty list when the response has no
    /// Data.
    /// </summary>
    public async Task<List<WarehouseDto>> GetWarehousesAsync() =>
        List<WarehouseDto>(await _api.GetAsync($"Warehouse/GetAll?Lang={L}&UserId={_userId}"));

    public async Task<List<JournalDto>> GetJournalsAsync() =>
        List<JournalDto>(await _api.GetAsync($"Journal/GetAll?Lang={L}&UserId={_userId}"));

    public async Task<List<CategoryDto>> GetCategoriesAsync() =>
        List<CategoryDto>(await _api.GetAsync($"ItemCategory/GetAll?Lang={L}&UserId={_userId}&ForWebStore=false"));

    public async Task<List<ItemDto>> GetQuickListAsync() =>
        List<ItemDto>(await _api.GetAsync($"Item/GetQuickList?Lang={L}&UserId={_userId}"));

    public async Task<List<ItemKindDto>> GetItemKindsAsync() =>
        List<ItemKindDto>(await _api.GetAsync($"ItemKind/GetAll?Lang={L}&UserId={_userId}"));

    public async Task<List<WarehouseItemDto>> GetStockAsync(Guid warehouseId) =>
        List<WarehouseItemDto>(await _api.GetAsync(
            $"WarehouseItem/GetAll?Lang={L}&UserId={_userId}&WarehouseId={warehouseId}"));

    /// The whole unit table.
    public async Task<List<ItemUnitDto>> GetAllUnitsAsync() =>
        List<ItemUnitDto>(await _api.GetAsync($"ItemUnits/GetAll?Lang={L}&UserId={_userId}"));

    /// The hit's item rides along into any unit that omitted it.
    public async Task<BarcodeHitDto> LookupBarcodeAsync(Guid warehouseId, string barcode)
    {
        // Unknown barcode is normal during scanning, so it's a null return
        // rather than an exception path.
        try
        {
            // The barcode is URL-escaped because scanned codes may contain reserved characters;
            // Kind=Sale asks for sale-side units.
            var r = await _api.GetAsync(
                $"ItemUnits/GetByBarcode?Lang={L}&Kind=Sale&WarehouseId={warehouseId}&Barcode={Uri.EscapeDataString(barcode)}");
            var hit = r.Data?.ToObject<BarcodeHitDto>();
            // Fills Item only where a unit lacks one and skips entries whose ItemUnit is null; for
            // example, an item with two units, one already carrying an Item, changes only the
            // other.
            if (hit?.Item != null)
                foreach (var u in hit.ItemUnits.Select(x => x.ItemUnit).Where(u => u != null))
                    u!.Item ??= hit.Item;
            return hit;
        }
        catch (ApiException) { return null; }
    }

    public async Task<List<AccountDto>> SearchCustomersAsync(string text)
    {
        text = text.Trim();
        // Examples: " 0501234 " trims to seven digits and searches Phone; "1234" is too short and
        // searches Title; "05-12345" has a dash and searches Title.
        var filter = text.Length >= 5 && text.All(char.IsDigit)                 // 5+ digits → phone
            ? $"&Phone={Uri.EscapeDataString(text)}"
            : $"&Title={Uri.EscapeDataString(text)}";
        var r = await _api.GetAsync($"Account/GetAll?Lang={L}&UserId={_userId}&Kind=Customer{filter}&Page=1&PageSize=30");
        // Only the first page of up to 30 matches is read from Data.page; a missing level at any
        // step yields an empty list.
        return r.Data?["page"]?.ToObject<PagedResult<AccountDto>>()?.Results ?? new List<AccountDto>();
    }

    public async Task<AccountDto> QuickAddCustomerAsync(string name, string phone)
    {
        var r = await _api.PostRawAsync($"Account/QuickAdd?Lang={L}&UserId={_userId}",
            new { Title = name, Phone = phone, Kind = "Customer" });
        // Success is judged by Data being an object with an id, not by a status flag; otherwise
        // the server message, or a fixed Arabic fallback, is thrown.
        if (r.Data is JObject o && o["id"] != null) return o.ToObject<AccountDto>()!;
        throw new ApiException(ApiClient.Friendly(r.Message, "تعذّرت إضافة العميل"));
    }

    public async Task<WorkPeriodCurrentDto> GetCurrentPeriodAsync()
    {
        var r = await _api.GetAsync($"WorkPeriod/Current?Lang={L}");            // no UserId param
        // Missing Data yields an empty WorkPeriodCurrentDto rather than null.
        return r.Data?.ToObject<WorkPeriodCurrentDto>() ?? new WorkPeriodCurrentDto();
    }

    public async Task<WorkPeriodDto> OpenPeriodAsync(decimal openingCash, Guid? cashJournalId, string note)
    {
        var r = await _api.PostAsync($"WorkPeriod/Open?Lang={L}",
            new { OpeningCash = openingCash, CashJournalId = cashJournalId, Note = note });
        return r.Data.ToObject<WorkPeriodDto>()!;
    }

    public async Task<WorkPeriodDto> ClosePeriodAsync(Guid periodId,
        IEnumerable<(Guid JournalId, decimal Counted)> counts, string note)
    {
        // Each counted pair is sent as JournalId and Amount; ToList enumerates the counts once,
        // when the body is built.
        var r = await _api.PostAsync($"WorkPeriod/Close?Lang={L}",
            new { Id = periodId, Counts = counts.Select(c => new { JournalId = c.JournalId, Amount = c.Counted }).ToList(),
                  Note = note });
        return r.Data.ToObject<WorkPeriodDto>()!;
    }

    public async Task<SaleResult> AddInvoiceAsync(SaleRequest s)
    {
        // Only the exact Kind "SaleRefund" counts as a refund; every other Kind is sent as a sale.
        bool refund = s.Kind == "SaleRefund";
        var invoice = new
        {
            s.Kind,
            id_Warehouse = s.WarehouseId,
            id_Account = s.AccountId,
            Id_Refund = s.RefundId,
            GeneralDiscountPer = s.GeneralDiscountPer,
            Note = s.Note,
            ReferenceNumber = s.Reference
        };
        // Example: a refund line with Qty 2 and NetPrice 10 sends Quantity 0, UnitPrice 0,
        // RefundQuantity 2 and RefundUnitPrice 10; as a sale the pairs swap.
        var items = s.Lines.Select(l => new
        {
            Id_Warehouse = s.WarehouseId,
            id_ItemUnit = l.ItemUnitId,
            id_TaxType = l.TaxTypeId,
            Quantity = refund ? 0 : l.Qty,                       // sale side carries Quantity…
            UnitPrice = refund ? 0 : l.NetPrice,
            RefundQuantity = refund ? l.Qty : 0,                 // …refund side carries RefundQuantity
            RefundUnitPrice = refund ? l.NetPrice : 0,
            DiscountPer = l.DiscountPer
        }).ToList();
        // Payments of zero or below are dropped, so a zero-amount tender row never reaches the
        // server.
        var journals = s.Payments.Where(p => p.Amount > 0)
            .Select(p => new { id_Journal = p.Id, Title = p.Title, Amount = p.Amount }).ToList();

        // Print=false because the POS prints through its own request.
        var body = new
        {
            invoice,
            itemList = items,
            journalList = journals,
            offlineCreatedAt = s.OfflineCreatedAt?.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)
        };
        try
        {
            // offlineCreatedAt is a round-trip ISO 8601 UTC string, or null when the sale was not
            // created offline.
            var r = await _api.PostNewRecordAsync($"Invoice/Add?Lang={L}&Print=false&FromPos=true", body);
            return new SaleResult { Saved = r.Data?.ToObject<SavedInvoiceDto>() ?? new SavedInvoiceDto() };
        }
        catch (ApiException) when (s.Reference != null)
        {
            // A POST can complete server-side while the response is lost
            // (connection dropped mid-flight). The reference is the idempotency
            // key, so before surfacing the error check whether the invoice
            // actually landed.
            var found = await FindByReferenceAsync(s.Reference, s.Kind);
            // AlreadySaved tells the caller this result came from the lookup, not from a fresh
            // post.
            if (found != null) return new SaleResult { Saved = found, AlreadySaved = true };
            // Rethrows the original upload error when no invoice carries the reference; sales
            // without a reference never reach the lookup.
            throw;
        }
    }

    /// Look an invoice up by its POS reference. Any failure reads as "not
    /// found" so a broken lookup can never mask the real upload error.
    async Task<SavedInvoiceDto> FindByReferenceAsync(string reference, string kind)
    {
        try
        {
            var r = await _api.GetAsync(
                $"Invoice/GetAll?Lang={L}&UserId={_userId}&Kind={kind}" +
                $"&Reference={Uri.EscapeDataString(reference)}&Page=1&PageSize=1");
            // Takes the first entry of Data.page.results; PageSize=1 means at most one invoice is
            // requested.
            var hit = r.Data?["page"]?["results"]?.FirstOrDefault();
            var inv = hit?.ToObject<InvoiceDto>();
            return inv == null ? null : new SavedInvoiceDto { Invoice = inv };
        }
        catch (ApiException) { return null; }
    }

    public async Task<SavedInvoiceDto> GetSaleForRefundAsync(string numberOrBarcode)
    {
        var r = await _api.GetAsync(
            $"Invoice/GetByBarcode?Lang={L}&UserId={_userId}&Barcode={Uri.EscapeDataString(numberOrBarcode.Trim())}&Refund=true");
        // The input is trimmed before escaping; a missing Data throws an Arabic not-found
        // ApiException.
        return r.Data?.ToObject<SavedInvoiceDto>() ?? throw new ApiException("الفاتورة غير موجودة");
    }

    public async Task<List<PrintFileDto>> PrintInvoiceAsync(Guid invoiceId)
    {
        // Posts with no body and returns only the files list; a response without a files array
        // yields an empty list.
        var r = await _api.PostAsync($"Invoice/Print?Lang={L}&UserId={_userId}&Id={invoiceId}", null);
        return Files(r.Files);
    }

    public Task<byte[]> DownloadAsync(string url) => _api.DownloadAsync(url);

    async Task<JToken> Sync(string path)
    {
        // Paths here carry no Lang or UserId; a 404 is checked before Success so an ERP without
        // the module raises a distinct exception.
        var r = await _api.GetRawAsync("PosSync/" + path);
        if (r.HttpStatus == 404)
            throw new SyncUnavailableException();       // ERP predates the Sync module
        if (r.Success != 1 || r.Data == null)
            throw new ApiException(ApiClient.Friendly(r.Message, "تعذّرت مزامنة الأصناف"));
        return r.Data;
    }

    public async Task<SyncLookupsDto> SyncLookupsAsync() =>
        (await Sync("Lookups")).ToObject<SyncLookupsDto>();

    public async Task<SyncPage<SyncItemDto>> SyncItemsAsync(ulong since, int take) =>
        (await Sync($"Items?Since={since}&Take={take}")).ToObject<SyncPage<SyncItemDto>>();

    public async Task<SyncPage<SyncUnitDto>> SyncUnitsAsync(ulong since, int take) =>
        (await Sync($"Units?Since={since}&Take={take}")).ToObject<SyncPage<SyncUnitDto>>();

    public async Task<SyncIdsHashDto> SyncUnitIdsHashAsync() =>
        (await Sync("UnitIdsHash")).ToObject<SyncIdsHashDto>();

    public async Task<SyncPage<SyncStockDto>> SyncStockAsync(Guid warehouseId, ulong since, int take) =>
        (await Sync($"Stock?WarehouseId={warehouseId}&Since={since}&Take={take}")).ToObject<SyncPage<SyncStockDto>>();

    /// 16 bytes per id, concatenated.
    public async Task<List<Guid>> SyncUnitIdsAsync()
    {
        // Example: 48 decoded bytes give three Guids; 40 bytes give two, the trailing partial
        // bytes ignored; a missing ids value decodes to zero bytes and an empty list. Each 16-byte
        // slice uses the Guid byte constructor's layout.
        var raw = Convert.FromBase64String((string)(await Sync("UnitIds"))["ids"] ?? "");
        var ids = new List<Guid>(raw.Length / 16);
        for (int i = 0; i + 16 <= raw.Length; i += 16)
            ids.Add(new Guid(raw.AsSpan(i, 16)));
        return ids;
    }

    public async Task<List<StoreOrderDto>> GetStoreOrdersAsync(int completedHours)
    {
        // Read raw so any Success other than 1 becomes StoreOrdersUnavailableException with the
        // server message or an Arabic fallback.
        var r = await _api.GetRawAsync($"WebStoreOrder/GetFulfillmentQueue?Lang={L}&CompletedHours={completedHours}");
        if (r.Success != 1)
            throw new StoreOrdersUnavailableException(ApiClient.Friendly(r.Message, "طلبات المتجر غير متاحة"));
        return r.Data?.ToObject<List<StoreOrderDto>>() ?? new List<StoreOrderDto>();
    }

    public async Task<StoreOrderDto> SetStoreOrderStageAsync(Guid orderId, string stage)
    {
        // The stage string goes into the query as given and the updated order is read from Data.
        var r = await _api.PostAsync($"WebStoreOrder/SetFulfillment?Lang={L}&Id={orderId}&Status={stage}", null);
        return r.Data.ToObject<StoreOrderDto>()!;
    }

    /// <summary>
    /// Shared converter for list endpoints: absent Data, or Data that converts to null, gives an
    /// empty list.
    /// </summary>
    static List<T> List<T>(ApiResponse r) => r.Data?.ToObject<List<T>>() ?? new List<T>();

    /// <summary>
    /// Anything other than a JSON array, including null, gives an empty list.
    /// </summary>
    static List<PrintFileDto> Files(JToken files) =>
        files is JArray a ? a.ToObject<List<PrintFileDto>>() ?? new List<PrintFileDto>()
                          : new List<PrintFileDto>();
}
