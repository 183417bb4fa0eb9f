/*
 * Runs the cashier's sale screen. It holds the catalog, the cart, held carts, the work period,
 * printing, store-order polling, and a local store for sales made without a connection. LoadAsync
 * must run first: it opens the offline store, fetches warehouses, journals and the period in
 * parallel, loads the catalog, and then starts the order, catalog-sync and upload timers. Sales go
 * through SubmitSaleAsync, which posts online or falls back to KeepOffline, which writes the sale
 * and receipt locally for UploadPendingAsync to send later. IsOnline, ConnectionLevel and the
 * pending counts tie these paths together: the connection bar reads them, and offline selling is
 * refused once the oldest unsent sale is too old.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;
using PosDesk.Services;
using PosDesk.Views;

namespace PosDesk.ViewModels;

public sealed partial class SaleViewModel : ObservableObject
{
    /// <summary>
    /// At most this many product tiles are shown. One extra item is fetched only to tell whether
    /// more exist.
    /// </summary>
    private const int MaxTiles = 160;

    private readonly ShellViewModel _shell;
    private readonly ReceiptPrinter _printer;
    /// <summary>
    /// Ticks every 20 seconds to refresh Now. It is stopped on sign-out together with the other
    /// timers.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Held carts are loaded per user id at construction and saved back after every change, so each
    /// cashier sees only their own.
    /// </summary>
    private readonly List<HeldCart> _held;

    [ObservableProperty] private CategoryChip? _selectedCategory;
    [ObservableProperty] private bool _moreProducts;
    [ObservableProperty] private CartLine? _selectedLine;
    [ObservableProperty] private AccountDto? _customer;
    [ObservableProperty] private decimal _generalDiscountPer;
    [ObservableProperty] private CartTotals _totals;
    [ObservableProperty] private LastSale? _lastSale;
    /// <summary>
    /// Holds whichever dialog view model is open, or null. Key handling and focus decisions both
    /// check it.
    /// </summary>
    [ObservableProperty] private object? _dialog;
    [ObservableProperty] private WorkPeriodDto? _period;
    [ObservableProperty] private bool _requireOpenPeriod;
    [ObservableProperty] private int _heldCount;
    [ObservableProperty] private bool _printAfterSale;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    private bool _isSaving;
    /// <summary>
    /// Created on the first BuildSale and kept until the cart is reset. Retries and held carts
    /// therefore reuse the same reference.
    /// </summary>
    private string? _cartReference;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WarehouseTitle))]
    private WarehouseDto? _selectedWarehouse;

    /// <summary>
    /// Null in demo mode or when the file fails to open. Every offline path checks it and refuses
    /// offline selling when it is null.
    /// </summary>
    private OfflineStore? _offline;
    /// <summary>
    /// Guards UploadPendingAsync against overlapping runs from the timer, the manual button and the
    /// reconnect trigger.
    /// </summary>
    private bool _uploading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectionBar))]
    private int _pendingUploads;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectionBar))]
    private int _failedUploads;
    /// <summary>
    /// Ranges from 0 to 3: 0 means nothing is waiting, 1 means waiting, 2 means the warning age has
    /// passed, and 3 means the block age has passed and offline selling is refused.
    /// </summary>
    [ObservableProperty] private int _connectionLevel;

    /// <summary>
    /// Set only when a local catalog file is in use. Its presence switches stock and catalog
    /// refreshes from direct API calls to incremental sync.
    /// </summary>
    private CatalogSync? _sync;
    /// <summary>
    /// Counts sync timer ticks, so deleted items are checked on only every fifteenth tick.
    /// </summary>
    private int _syncTicks;
    private List<ItemKindDto>? _kinds;
    /// <summary>
    /// True while LoadAsync fills the warehouses, so the warehouse change handler skips its stock
    /// reload during startup.
    /// </summary>
    private bool _loading;
    private Catalog _catalog = new();
    private List<WorkPeriodJournalDto> _periodJournals = [];
    private List<CategoryDto> _categories = [];

    public ObservableCollection<WarehouseDto> Warehouses { get; } = [];
    public ObservableCollection<JournalDto> PaymentJournals { get; } = [];
    public ObservableCollection<CategoryChip> Categories { get; } = [];
    public ObservableCollection<Product> VisibleProducts { get; } = [];
    public ObservableCollection<CartLine> Lines { get; } = [];

    [ObservableProperty] private DateTime _now = DateTime.Now;
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    private bool _isBusy;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectionBar))]
    private bool _isOnline = true;
    /// <summary>
    /// Drives automatic uploads every 30 seconds once StartUploads has run with an offline store
    /// available.
    /// </summary>
    private readonly DispatcherTimer _uploadTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    [ObservableProperty] private string _connectionText = "";

    // فواتير بدون اتصال تراكمت: 12 ساعة تنبيه، 20 ساعة منع (هامش من مهلة 24 ساعة).
    public static readonly TimeSpan WarnAfter = TimeSpan.FromHours(12);
    /// <summary>
    /// Both ages are measured from the oldest unsent sale's UTC time in RefreshOfflineInfo.
    /// </summary>
    public static readonly TimeSpan BlockAfter = TimeSpan.FromHours(20);

    public SaleViewModel(ShellViewModel shell, Session session)
    {
        _shell = shell;
        Session = session;
        _printer = new ReceiptPrinter(shell.Backend);
        // The held count is set through its backing field, so no change notification fires before
        // the view binds.
        _held = HeldCartStore.Load(session.User.Id);
        _heldCount = _held.Count;
        _printAfterSale = shell.Settings.PrintAfterSale;
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) => Now = DateTime.Now;
        _clock.Start();
        // Any add, remove or clear in Lines renumbers the lines and recomputes the totals.
        // Quantity edits reach Recalculate through the callback passed to each CartLine.
        Lines.CollectionChanged += (_, _) => Recalculate();
    }

    public Session Session { get; }
    public IPosBackend Backend => _shell.Backend;
    public bool IsDemo => _shell.IsDemo;
    public string CashierName => Session.User.Name ?? Session.User.Uid ?? "";

    /// <summary>
    /// An empty code or "SAR" maps to the local riyal label. Any other code is shown as is.
    /// </summary>
    public string Currency => string.IsNullOrEmpty(Session.CurrencyCode) || Session.CurrencyCode == "SAR"
        ? "ر.س"
        : Session.CurrencyCode;

    public bool CanChangePrice => Session.Privileges.PriceUpdate;
    public bool CanRefund => Session.Privileges.InvoiceSaleRefundAdd;
    public bool ShowProgress => IsBusy || IsSaving;

    /// <summary>
    /// Returns true and shows a notice only while an invoice is saving. Every cart-changing action
    /// calls this first and aborts on true.
    /// </summary>
    private bool CartLocked()
    {
        if (!IsSaving) return false;
        _shell.Notify("جاري حفظ الفاتورة، انتظر لحظة…", ToastKind.Info);
        return true;
    }

    public string WarehouseTitle => SelectedWarehouse?.Title ?? "اختر المخزن";
    public bool HasLines => Lines.Count > 0;
    public bool HasPeriod => Period is not null;

    /// <summary>
    /// Each of the three startup calls is wrapped, so one failure does not cancel the others.
    /// Session expiry and network loss set flags instead of failing the load, and other errors are
    /// collected and shown as one notice at the end.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        var failed = new List<string>();
        var expired = false;
        var noConnection = false;

        // Returns null for any failure, so the callers below must treat null as "not loaded" and
        // may substitute cached values.
        async Task<T?> Catch<T>(Task<T> task, string name) where T : class
        {
            try
            {
                return await task;
            }
            catch (SessionExpiredException)
            {
                expired = true;
                return null;
            }
            catch (NetworkException)
            {
                noConnection = true;
                return null;
            }
            catch (Exception ex)
            {
                failed.Add(name + ": " + ex.Message);
                return null;
            }
        }

        // Opened before the network calls, so the pending counts and offline fallback are ready
        // even when every call fails.
        OpenOfflineStore();
        var warehousesTask = Catch(Backend.GetWarehousesAsync(), "");
        var journalsTask = Catch(Backend.GetJournalsAsync(), "");
        var periodTask = Catch(Backend.GetCurrentPeriodAsync(), "");
        await Task.WhenAll(warehousesTask, journalsTask, periodTask);

        // An expired session without an offline session cannot continue and signs out. With an
        // offline session, expiry is treated like a lost connection below.
        if (expired && _shell.OfflineSession is null)
        {
            IsLoading = false;
            _shell.Notify("انتهت الجلسة، سجّل الدخول مرة أخرى", ToastKind.Error);
            await _shell.SignOutAsync();
            return;
        }

        var warehouses = warehousesTask.Result;
        var journals = journalsTask.Result;
        var period = periodTask.Result;
        if (_shell.OfflineSession is { } offline)
        {
            // A full successful load refreshes the offline session's cache. A partial success with
            // no network or auth failure leaves the cache untouched and does not switch to offline
            // mode.
            if (warehouses is not null && journals is not null && period is not null)
            {
                offline.Warehouses = warehouses;
                offline.Journals = journals;
                offline.Period = period;
                offline.Save();
            }
            else if (noConnection || expired)
            {
                IsOnline = false;
                // Only the missing pieces are replaced from the cache. Any that did load keep
                // their fresh values.
                warehouses ??= offline.Warehouses;
                journals ??= offline.Journals;
                period ??= offline.Period;
                _shell.Notify("لا يوجد اتصال بالسيرفر: البيع مستمر، والفواتير تُحفظ على الجهاز وتُرفع تلقائياً عند عودة الاتصال", ToastKind.Error);
            }
        }

        _loading = true;
        Warehouses.Clear();
        foreach (var warehouse in warehouses ?? [])
            Warehouses.Add(warehouse);
        // Prefers the warehouse saved in settings. Otherwise it takes the first one, or null when
        // the list is empty.
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == _shell.Settings.WarehouseId) ?? Warehouses.FirstOrDefault();

        PaymentJournals.Clear();
        // Drops journals with the IsTabby flag and orders cash journals first. The first cash
        // journal then also comes first in payment lists.
        foreach (var journal in (journals ?? []).Where(j => !j.IsTabby).OrderBy(j => j.IsCash ? 0 : 1))
            PaymentJournals.Add(journal);

        try
        {
            // Only session expiry can escape LoadCatalogAsync. It leads to sign-out the same way
            // as the earlier check.
            await LoadCatalogAsync(failed);
        }
        catch (SessionExpiredException)
        {
            IsLoading = false;
            _shell.Notify("انتهت الجلسة، سجّل الدخول مرة أخرى", ToastKind.Error);
            await _shell.SignOutAsync();
            return;
        }

        // Cleared only after the catalog load, so selecting the warehouse above did not trigger a
        // second stock fetch.
        _loading = false;
        IsLoading = false;
        if (period is not null)
            ApplyPeriod(period);

        if (failed.Count > 0)
            _shell.Notify("تعذّر تحميل: " + string.Join(" | ", failed), ToastKind.Error);
        // Checked against the fetched lists, not the collections. A null result from a failed call
        // does not raise these notices.
        if (warehouses is not null && warehouses.Count == 0)
            _shell.Notify("لا يوجد مخزن متاح لهذا المستخدم", ToastKind.Error);
        if (journals is not null && PaymentJournals.Count == 0)
            _shell.Notify("لا توجد طرق دفع (صناديق / بنوك) لهذا المستخدم", ToastKind.Error);
        if (failed.Count == 0 && _catalog.Products.Count == 0)
            _shell.Notify("لا توجد أصناف معرّفة في النظام", ToastKind.Error);

        // The period dialog opens right after load when the server requires an open period and
        // none is open.
        if (Period is null && RequireOpenPeriod)
            OpenPeriodDialog();
        FocusSearch();
        // The three background loops start only after the catalog is ready. Each returns early
        // when its prerequisite is missing.
        StartStoreOrders();
        StartCatalogSync();
        StartUploads();
    }

    /// <summary>
    /// Shown whenever the app is offline or any local sale is still pending or was refused by the
    /// server.
    /// </summary>
    public bool ShowConnectionBar => !IsOnline || PendingUploads > 0 || FailedUploads > 0;
    public bool CanSellOffline => _offline is not null;

    private void OpenOfflineStore()
    {
        if (IsDemo || _offline is not null) return;
        // The store file is keyed by server and by organization id. It falls back to the store id
        // and then to an empty GUID when neither is known.
        var scopeId = Session.User.Store?.Organization?.Id is { } org && org != Guid.Empty
            ? org
            : (Session.User.Store?.Id ?? Guid.Empty);
        try
        {
            _offline = OfflineStore.Open(OfflineStore.PathFor(Backend.ServerKey, scopeId));
            // Uploaded sales older than three days are removed on each open, keeping the local
            // file from growing without bound.
            _offline.PurgeUploaded(TimeSpan.FromDays(3));
        }
        catch (Exception ex)
        {
            _shell.Notify("ملف فواتير البيع بدون اتصال لا يفتح، البيع بالإنترنت فقط: " + ex.Message, ToastKind.Error);
        }
        // Runs even when opening fails, so the connection bar shows the offline-without-store
        // text.
        RefreshOfflineInfo();
    }

    private void StartUploads()
    {
        if (_offline is null) return;
        // Both the timer and the immediate call pass announce false, so background uploads never
        // show the "still offline" notice.
        _uploadTimer.Tick += async (_, _) => await UploadPendingAsync(false);
        _uploadTimer.Start();
        _ = UploadPendingAsync(false);
    }

    public void RefreshOfflineInfo()
    {
        // Without a local store, only the online state matters: level 0 when online, 1 when
        // offline.
        if (_offline is null)
        {
            ConnectionText = IsOnline ? "" : "غير متصل بالسيرفر";
            ConnectionLevel = IsOnline ? 0 : 1;
            return;
        }

        var (pending, refused, oldest) = _offline.Summary();
        PendingUploads = pending;
        FailedUploads = refused;
        var age = oldest is null ? TimeSpan.Zero : DateTime.UtcNow - oldest.Value;
        // For example, 2 pending sales with the oldest 13 hours old gives level 2. At 21 hours it
        // is level 3, and with nothing pending it is 0 whatever the age.
        ConnectionLevel = pending + refused == 0 ? 0 : age >= BlockAfter ? 3 : age >= WarnAfter ? 2 : 1;

        var parts = new List<string>();
        if (!IsOnline)
            parts.Add("غير متصل — البيع مستمر وتُحفظ الفواتير على الجهاز");
        if (pending > 0)
            parts.Add($"{pending} فاتورة بانتظار الرفع" + (age.TotalMinutes >= 1 ? " (أقدمها منذ " + Ago(age) + ")" : ""));
        if (refused > 0)
            parts.Add($"{refused} فاتورة رفضها السيرفر: راجعها");
        // Levels 3 and 2 are mutually exclusive, so at most one deadline message is added.
        if (ConnectionLevel == 3)
            parts.Add("تجاوزت 20 ساعة: لا بيع بدون اتصال حتى تُرفع (مهلة هيئة الزكاة 24 ساعة)");
        else if (ConnectionLevel == 2)
            parts.Add("اقتربت مهلة الـ 24 ساعة لهيئة الزكاة: اتصل بالإنترنت");
        ConnectionText = string.Join(" · ", parts);
    }

    /// <summary>
    /// 90 minutes gives TotalHours 1.5 and prints as 1 hour. 45 minutes prints as 45 minutes,
    /// truncated rather than rounded.
    /// </summary>
    private static string Ago(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} ساعة" : $"{(int)t.TotalMinutes} دقيقة";

    private async Task UploadPendingAsync(bool announce)
    {
        if (_offline is null || _uploading) return;
        // Returns cheaply when this user has nothing pending, but still refreshes the bar so
        // refused counts stay current. Other users' sales in the same file are left for them.
        if (_offline.Pending(Session.User.Id).Count == 0)
        {
            RefreshOfflineInfo();
            return;
        }

        _uploading = true;
        int sent, refused;
        try
        {
            // A new uploader is created per run over the shared backend and store. It reports
            // sent, refused and connection outcomes that drive the state below.
            var result = await new OfflineUploader(Backend, _offline).UploadAsync(Session.User.Id);
            sent = result.Sent;
            refused = result.Refused;
            // A run with no connection marks the app offline. Only a run that sent something marks
            // it online again, so a run with zero sent leaves IsOnline unchanged.
            if (result.NoConnection)
                IsOnline = false;
            else if (sent > 0)
                IsOnline = true;
            if (result.SignInNeeded)
                _shell.Notify("سجّل الدخول بالإنترنت مرة أخرى لرفع الفواتير المحفوظة على الجهاز", ToastKind.Error);
        }
        finally
        {
            _uploading = false;
            // Always resets the guard and refreshes the counts, even when the uploader throws. The
            // exception still propagates to the caller.
            RefreshOfflineInfo();
        }

        if (sent > 0)
        {
            _shell.Notify($"تم رفع {sent} فاتورة بيعت بدون اتصال", ToastKind.Success);
            // Uploaded sales change server stock, so stock is reloaded in the background.
            _ = RefreshStockAsync();
        }
        if (refused > 0)
            _shell.Notify($"رفض السيرفر {refused} فاتورة بيعت بدون اتصال: افتح قائمة فواتير الجهاز لمعرفة السبب", ToastKind.Error);
        else if (announce && sent == 0 && !IsOnline)
            _shell.Notify("لا يوجد اتصال بالسيرفر بعد", ToastKind.Error);
    }

    /// <summary>
    /// Returns false and leaves the cart intact when there is no store, when the level-3 age limit
    /// is reached, or when writing fails. Only a successful write empties the cart and counts as a
    /// completed sale.
    /// </summary>
    private bool KeepOffline(SaleRequest request, List<JournalAmountDto> payments, decimal change)
    {
        if (_offline is null)
        {
            _shell.Notify("لا يوجد اتصال بالسيرفر، والبيع بدون اتصال غير متاح على هذا الجهاز", ToastKind.Error);
            return false;
        }
        RefreshOfflineInfo();
        // The summary is refreshed first, so the block check uses the current oldest age and not a
        // value from the last timer tick.
        if (ConnectionLevel == 3)
        {
            _shell.Notify("لا يمكن البيع بدون اتصال: فواتير محفوظة منذ أكثر من 20 ساعة لم تُرفع بعد (مهلة هيئة الزكاة 24 ساعة). اتصل بالإنترنت أولاً", ToastKind.Error);
            return false;
        }

        var soldAt = DateTime.UtcNow;
        // A copy of the request with OfflineCreatedAt set to the sale time. The caller's request
        // object is not modified.
        var stamped = new SaleRequest
        {
            Kind = request.Kind,
            WarehouseId = request.WarehouseId,
            AccountId = request.AccountId,
            GeneralDiscountPer = request.GeneralDiscountPer,
            Note = request.Note,
            Reference = request.Reference,
            Lines = request.Lines,
            Payments = request.Payments,
            OfflineCreatedAt = soldAt,
        };
        // Built before ResetCart, because it reads Lines, Totals and Customer, which the reset
        // clears.
        var receipt = BuildReceipt(request.Reference, payments, change, soldAt);
        try
        {
            _offline.Add(new OfflineSale
            {
                Reference = request.Reference,
                UserId = Session.User.Id,
                SoldAtUtc = soldAt,
                Total = Totals.Payable,
                Request = stamped,
                Receipt = receipt,
            });
        }
        catch (Exception ex)
        {
            _shell.Notify("تعذّر حفظ الفاتورة على الجهاز: " + ex.Message, ToastKind.Error);
            return false;
        }

        foreach (var line in Lines)
        {
            // Deducts pieces, which is quantity times the unit's piece count, from both the
            // in-memory catalog and the local stock file. Stock therefore stays consistent between
            // syncs. For example, 2 boxes of 12 deduct 24.
            _catalog.TakeFromStock(line.Product.Item.Id, line.Qty * line.Unit.Pieces);
            if (SelectedWarehouse is not null)
                _sync?.Store.AdjustStock(SelectedWarehouse.Id, line.Product.Item.Id, -(line.Qty * line.Unit.Pieces));
        }

        // For offline sales Num is the local reference. ReprintLastAsync relies on this to find
        // the stored receipt.
        LastSale = new LastSale
        {
            Num = request.Reference,
            Total = Totals.Payable,
            Change = change,
            IsOffline = true,
        };
        ResetCart();
        RefreshProducts();
        Dialog = null;
        RefreshOfflineInfo();
        _shell.Notify("تم حفظ الفاتورة على الجهاز، وتُرفع تلقائياً عند عودة الاتصال", ToastKind.Success);
        if (PrintAfterSale)
            _ = PrintReceiptHereAsync(receipt);
        return true;
    }

    /// <summary>
    /// Line, subtotal, discount, tax and payment amounts are rounded to 2 places. Total uses
    /// Totals.Payable as is.
    /// </summary>
    private ReceiptData BuildReceipt(string reference, List<JournalAmountDto> payments, decimal change, DateTime soldAt) => new()
    {
        Organization = Session.OrganizationName,
        TaxNumber = Session.User.Store?.Organization?.TaxNumber,
        Branch = Session.BranchName,
        Cashier = CashierName,
        Customer = Customer?.Title,
        Reference = reference,
        SoldAtUtc = soldAt,
        Currency = Currency,
        Lines = Lines.Select(l => new ReceiptLine
        {
            Title = l.Title,
            Unit = l.HasUnits ? l.UnitTitle : null,
            Qty = l.Qty,
            Total = Pricing.Round(l.Total, 2),
        }).ToList(),
        BeforeTax = Pricing.Round(Totals.BeforeTax, 2),
        Discount = Pricing.Round(Totals.Discount, 2),
        Tax = Pricing.Round(Totals.Tax, 2),
        Total = Totals.Payable,
        Payments = payments.Select(p => new ReceiptPayment
        {
            Title = p.Title ?? "",
            Amount = Pricing.Round(p.Amount, 2),
        }).ToList(),
        Change = change,
    };

    public async Task PrintReceiptHereAsync(ReceiptData receipt, bool reprint = false)
    {
        // Uses the printer chosen for this device when set. Otherwise it uses the user's ticket
        // printer from the session.
        var outcome = await _printer.PrintSlipAsync(ReceiptSlip.Build(receipt, reprint), ReceiptPrinterName, Session.User.TicketPrinter);
        if (outcome.MissingPrinter is not null)
            _shell.Notify("الطابعة \"" + outcome.MissingPrinter + "\" غير موجودة على هذا الجهاز: اختر طابعة من زر الطابعة أعلى الشاشة", ToastKind.Error);
        else if (!outcome.Success)
            _shell.Notify(outcome.Error!, ToastKind.Error);
    }

    [RelayCommand]
    private void ShowOfflineSales()
    {
        // Without a local store the command does nothing, since there are no local sales to list.
        if (_offline is null) return;
        Dialog = new OfflineSalesViewModel(this, _offline);
    }

    public Task UploadNowAsync() => UploadPendingAsync(true);

    /// <summary>
    /// Fed by a Progress&lt;int&gt;, so the count updates on the UI context that created it.
    /// </summary>
    private void Progress(int n)
    {
        // أول استعمال على جهاز جديد: التقدّم يمنع الظن بأن البرنامج علّق.
        LoadingText = $"تحميل الأصناف لأول مرة على هذا الجهاز… {n:N0}";
    }

    /// <summary>
    /// Every two minutes it pulls catalog changes and stock. Every fifteenth tick, about 30
    /// minutes, it also checks for deletions.
    /// </summary>
    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    [ObservableProperty] private string _loadingText = "جاري تحميل الأصناف وطرق الدفع…";
    [ObservableProperty] private string _catalogStatus = "";
    [ObservableProperty] private bool _catalogOffline;
    [ObservableProperty] private string _emptyText = "";

    /// <summary>
    /// يحمّل الأصناف من ملف الجهاز إن وُجد، وإلا ينزّلها إلى الملف لأول مرة،
    /// وإذا تعذّر الملف أو المزامنة يحمّلها من السيرفر مباشرة.
    /// </summary>
    private async Task LoadCatalogAsync(List<string> failed)
    {
        // Uses the same scope rule as the offline store, so both files belong to the same
        // organization or store.
        var scopeId = Session.User.Store?.Organization?.Id is { } org && org != Guid.Empty
            ? org
            : (Session.User.Store?.Id ?? Guid.Empty);
        CatalogStore? store = null;
        try
        {
            // Demo mode never opens a local catalog and goes straight to the API path.
            if (!IsDemo)
                store = CatalogStore.Open(CatalogStore.PathFor(Backend.ServerKey, scopeId));
        }
        catch (Exception ex)
        {
            failed.Add("ملف الأصناف على الجهاز: " + ex.Message);
        }

        if (store is not null)
        {
            var sync = new CatalogSync(Backend, store);
            // A file that already holds a catalog is shown immediately. The background sync
            // updates it afterwards, and its failures only change the status text.
            if (store.HasCatalog)
            {
                // تجهّز الصفحة من الملف فوراً، ثم يأتي التحديث من الخلفية.
                _sync = sync;
                await ApplyStoreCatalogAsync();
                // بدون انتظار: التحديث يجري في الخلفية ولا يعطّل البيع.
                _ = SyncCatalogAsync(checkDeleted: true, announce: false);
                return;
            }

            try
            {
                // أول فتح على هذا الجهاز: تنزيل الأصناف كاملة إلى الملف.
                LoadingText = "تحميل الأصناف لأول مرة على هذا الجهاز…";
                var progress = new Progress<int>(Progress);
                // The first full download runs for the currently selected warehouse. This is why
                // warehouses are loaded before the catalog in LoadAsync.
                await sync.SyncAsync(SelectedWarehouse?.Id, false, progress);
                _sync = sync;
                await ApplyStoreCatalogAsync();
                CatalogStatus = "الأصناف محدّثة " + DateTime.Now.ToString("hh:mm tt");
                return;
            }
            catch (SyncUnavailableException)
            {
                // المزامنة غير متاحة: تحميل الأصناف من السيرفر كما كان.
                store.Dispose();
            }
            catch (SessionExpiredException)
            {
                store.Dispose();
                // Rethrown so that LoadAsync signs the user out.
                throw;
            }
            catch (Exception ex)
            {
                store.Dispose();
                failed.Add("الأصناف: " + ex.Message);
                // Other errors stop catalog loading entirely with no API fallback. The notice
                // lists the reason.
                return;
            }
        }

        await LoadCatalogFromApiAsync(failed);
    }

    private async Task LoadCatalogFromApiAsync(List<string> failed)
    {
        // Unlike the loader in LoadAsync, session expiry is rethrown here rather than recorded,
        // and network errors are added to the failure list.
        async Task<T?> Catch<T>(Task<T> task, string name) where T : class
        {
            try
            {
                return await task;
            }
            catch (SessionExpiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed.Add(name + ": " + ex.Message);
                return null;
            }
        }

        var categoriesTask = Catch(Backend.GetCategoriesAsync(), string.Empty);
        var quickTask = Catch(Backend.GetQuickListAsync(), "");
        var unitsTask = Catch(Backend.GetAllUnitsAsync(), "");
        var kindsTask = Catch(Backend.GetItemKindsAsync(), "");

        await Task.WhenAll(categoriesTask, quickTask, unitsTask, kindsTask);

        _kinds = await kindsTask;
        // Missing lists become empty, so a failed call leaves an empty catalog rather than a null.
        _catalog.Load(await unitsTask ?? [], await quickTask ?? []);
        _categories = await categoriesTask ?? [];
        BuildCategories(_categories);

        // الكميات تجيء بعد الأصناف: مكالمة واحدة للمخزن كله.
        await RefreshStockAsync();
    }

    /// <summary>
    /// يحمّل الكتالوج من ملف الجهاز: الشاشة تجهز في ثانية بدل دقائق كل مرة.
    /// </summary>
    private async Task ApplyStoreCatalogAsync()
    {
        var store = _sync!.Store;
        var warehouseId = SelectedWarehouse?.Id;
        // Reading the file and building the catalog run off the UI thread. The results are applied
        // back on the calling context after the await.
        var (catalog, categories, kinds) = await Task.Run(() =>
        {
            var units = store.LoadUnits(true);
            var itemKinds = store.LoadKinds();
            var c = new Catalog();
            // The quick list is rebuilt from unit rows whose item has the QuickList flag,
            // de-duplicated by item id, since an item can have several units.
            c.Load(units, units.Select(u => u.Item).Where(i => i.QuickList).DistinctBy(i => i.Id));
            c.SetStock(itemKinds, warehouseId is null ? null : store.LoadStock(warehouseId.Value));
            // التصنيفات من الملف: ما عاد يُنتظر السيرفر لرسم الفئات.
            return (c, store.LoadCategories(true), itemKinds);
        });
        _catalog = catalog;
        _categories = categories;
        _kinds = kinds;
        BuildCategories(_categories);

        // If the warehouse changed during the background load, the stock just applied belongs to
        // the old one and is reloaded.
        if (SelectedWarehouse?.Id != warehouseId)
            await ApplyLocalStockAsync();
        RefreshProducts();
    }

    private async Task ApplyLocalStockAsync()
    {
        if (_sync is null) return;
        var warehouseId = SelectedWarehouse?.Id;
        // A null warehouse passes null stock to SetStock.
        var stock = warehouseId is null ? null : await Task.Run(() => _sync!.Store.LoadStock(warehouseId.Value));
        // Discards the result if the warehouse changed while the stock was loading.
        if (SelectedWarehouse?.Id != warehouseId) return;
        _catalog.SetStock(_kinds, stock);
        RefreshProducts();
    }

    private void StartCatalogSync()
    {
        if (_sync is null) return;
        // Pre-increment, so ticks 15, 30 and so on run with deletion checks.
        _syncTimer.Tick += async (_, _) => await SyncCatalogAsync(checkDeleted: ++_syncTicks % 15 == 0, announce: false);
        _syncTimer.Start();
    }

    /// <summary>
    /// يجلب فقط ما تغيّر منذ آخر مزامنة، ومعه كميات المخزن المختار.
    /// </summary>
    private async Task SyncCatalogAsync(bool checkDeleted, bool announce)
    {
        if (_sync is null) return;
        try
        {
            var result = await _sync.SyncAsync(SelectedWarehouse?.Id, checkDeleted);
            // A changed catalog is rebuilt in full from the file. Otherwise only the stock for the
            // selected warehouse is reapplied.
            if (result.CatalogChanged)
                await ApplyStoreCatalogAsync();
            else
                await ApplyLocalStockAsync();
            CatalogOffline = false;
            IsOnline = true;
            CatalogStatus = "الأصناف محدّثة " + DateTime.Now.ToString("hh:mm tt");
            if (announce)
                Notify(result.CatalogChanged
                    ? $"تم تحديث الأصناف: {result.Items + result.Units:N0} تعديل{(result.Removed > 0 ? $"، حذف {result.Removed:N0}" : "")} — {_catalog.QuickList.Count} صنف سريع من {_catalog.Products.Count:N0}"
                    : $"الأصناف محدّثة ({_catalog.Products.Count:N0} صنف)", ToastKind.Success);
        }
        catch (SessionExpiredException)
        {
            // Expiry leaves CatalogOffline and the status unchanged and does not record a sync
            // time.
            if (announce)
                Notify("انتهت الجلسة، سجّل الدخول مرة أخرى", ToastKind.Error);
            return;
        }
        catch (Exception ex)
        {
            // انقطاع الإنترنت ليس خطأ: الأصناف تبقى من الملف والبيع مستمر.
            if (ex is NetworkException)
                IsOnline = false;
            CatalogOffline = true;
            // Reads the last successful sync time written below, saved in round-trip UTC format
            // and shown in local time.
            var stamp = _sync.Store.Get("synced.at");
            var when = stamp is not null && DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                ? d.ToLocalTime().ToString("hh:mm tt") : "";
            CatalogStatus = "غير متصل — الأصناف المحفوظة على الجهاز" + (when.Length > 0 ? " (آخر تحديث " + when + ")" : "");
            if (announce)
                Notify("تعذّر تحديث الأصناف: " + ex.Message, ToastKind.Error);
            return;
        }
        // وقت آخر مزامنة: يظهر في الحالة عند انقطاع الاتصال.
        _sync.Store.Set("synced.at", DateTime.UtcNow.ToString("o"));
    }

    [RelayCommand]
    private async Task ReloadCatalogAsync()
    {
        IsBusy = true;
        try
        {
            // With a local file, the manual reload is an announced sync that includes the deletion
            // check. Otherwise units and the quick list are refetched from the API.
            if (_sync is not null)
            {
                await SyncCatalogAsync(checkDeleted: true, announce: true);
                return;
            }
            var unitsTask = Backend.GetAllUnitsAsync();
            var quickTask = Backend.GetQuickListAsync();
            await Task.WhenAll(unitsTask, quickTask);
            // Unlike the startup path, the results are not wrapped here. A failure of either call
            // goes to the catch and shows its message.
            _catalog.Load(unitsTask.Result, quickTask.Result);
            // Reuses the category list from the last load, rebuilding only which chips have quick
            // items.
            BuildCategories(_categories);
            await RefreshStockAsync();
            Notify($"تم تحديث الأصناف: {_catalog.QuickList.Count} صنف سريع من {_catalog.Products.Count}", ToastKind.Success);
        }
        catch (Exception ex)
        {
            Notify(ex.Message, ToastKind.Error);
        }
        finally
        {
            IsBusy = false;
            FocusSearch();
        }
    }

    private void ApplyPeriod(WorkPeriodCurrentDto current)
    {
        Period = current.Period;
        RequireOpenPeriod = current.RequireOpenPeriod;
        _periodJournals = current.Journals;
        // HasPeriod is computed from Period, so it is raised by hand here and wherever Period
        // changes.
        OnPropertyChanged(nameof(HasPeriod));
    }

    /// <summary>
    /// مع ملف الجهاز تأتي الكميات بمزامنة التغييرات؛ بدونه تُطلب من السيرفر.
    /// </summary>
    private async Task RefreshStockAsync()
    {
        if (SelectedWarehouse is null) return;
        // With a local catalog, stock arrives through sync, so a direct API stock call is never
        // made.
        if (_sync is not null)
        {
            await SyncCatalogAsync(checkDeleted: false, announce: false);
            return;
        }

        var warehouseId = SelectedWarehouse.Id;
        try
        {
            var items = await Backend.GetStockAsync(warehouseId);
            // Ignores the result when the warehouse was switched during the request.
            if (SelectedWarehouse?.Id != warehouseId) return;
            _catalog.SetStock(_kinds, items);
        }
        catch (Exception ex) when (ex is ApiException or SessionExpiredException)
        {
            // من غير كميات: لا يكذب البرنامج ولا يمنع البيع.
            _catalog.SetStock(_kinds, null);
            _shell.Notify("تعذّر تحميل الكميات المتاحة: " + ex.Message, ToastKind.Error);
        }
        RefreshProducts();
    }

    /// <summary>
    /// يرجع رسالة النفاد (مع المتاح بالوحدة المختارة) أو null إذا الكمية تكفي.
    /// الكمية بالقطع للصنف في كل السلة: سطور الصنف الأخرى مع الكمية الجديدة لهذا السطر.
    /// </summary>
    public string? StockProblem(Product product, CartLine? line, ItemUnitDto unit, decimal qty)
    {
        if (!product.ShowsStock) return null;
        // Sums pieces of this item across the other cart lines plus the proposed quantity. For
        // example, with stock 10, other lines holding 6 pieces and 1 box of 6 proposed, 12 exceeds
        // 10 and the check fails.
        var afterThisSale = Lines
            .Where(l => l.Product.Item.Id == product.Item.Id && l != line)
            .Sum(l => l.Qty * l.Unit.Pieces) + qty * unit.Pieces;
        // Stock is assumed present when ShowsStock is true. The 0.0001 margin stops decimal
        // rounding from blocking an exact match.
        if (afterThisSale <= product.Stock!.Value + 0.0001m) return null;

        // Stock is shown in the chosen unit: 10 pieces in boxes of 6 shows 1.667. A zero or
        // negative stock gives the out-of-stock message.
        var available = Math.Max(0, product.Stock.Value) / Math.Max(unit.Pieces, 1m);
        return available <= 0
            ? $"«{product.Title}» نفذ من {SelectedWarehouse?.Title}"
            : $"المتاح من «{product.Title}» في {SelectedWarehouse?.Title}: {available:0.###} {unit.Unit?.Title} فقط";
    }

    private readonly DispatcherTimer _storeOrdersTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Ids of every store order already seen, so only orders that newly appear in the New stage
    /// trigger an alert.
    /// </summary>
    private readonly HashSet<Guid> _seenStoreOrders = [];
    [ObservableProperty] private bool _isSearchingAll;
    /// <summary>
    /// Counts barcode lookups in flight, because SubmitSearch allows concurrent runs. IsBusy clears
    /// only when the last one finishes.
    /// </summary>
    private int _lookups;

    /// <summary>
    /// يفحص رصيد كل صنف في السلة قبل الدفع، بكميات الأصناف الحالية في الكتالوج.
    /// </summary>
    private bool CartStockOk()
    {
        // One line per item is enough, because StockProblem adds every other line of that item to
        // this line's quantity.
        foreach (var line in Lines.GroupBy(l => l.Product.Item.Id).Select(g => g.First()))
        {
            // Prefers the catalog's current product, so stock refreshed since the line was added
            // is used.
            var product = _catalog.FindItem(line.Product.Item.Id) ?? line.Product;
            if (StockProblem(product, line, line.Unit, line.Qty) is { } problem)
            {
                SelectedLine = line;
                Notify(problem, ToastKind.Error);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// يجدد الأصناف الظاهرة: بالنص يبحث في كل الكتالوج، وبدونه يعرض الأصناف السريعة.
    /// </summary>
    private void RefreshProducts()
    {
        // Strips a leading quantity prefix such as "3*", so "3*milk" filters on "milk" while the
        // cashier is still typing.
        var text = Regex.Replace(SearchText ?? "", @"^\s*\d+(\.\d+)?\s*\*", "");
        IsSearchingAll = !string.IsNullOrWhiteSpace(text);
        var source = IsSearchingAll
            ? _catalog.Search(text)
            : SelectedCategory?.Id is { } categoryId
                ? _catalog.QuickList.Where(p => p.Item.ItemCategoryId == categoryId)
                : _catalog.QuickList;

        // Takes 161 items for the limit of 160. MoreProducts becomes true only when the extra item
        // exists.
        var all = source.Take(MaxTiles + 1).ToList();
        MoreProducts = all.Count > MaxTiles;

        VisibleProducts.Clear();
        foreach (var product in all.Take(MaxTiles))
            VisibleProducts.Add(product);

        // The empty text distinguishes a failed search, a catalog with no quick items, and a
        // category filter with no matches.
        EmptyText = IsSearchingAll
            ? "لا يوجد صنف بهذا الاسم أو الكود"
            : _catalog.QuickList.Count == 0
                ? "لا توجد أصناف سريعة. امسح باركود الصنف، أو فعّل «صنف سريع» للصنف من لوحة التحكم ليظهر هنا"
                : "لا توجد أصناف سريعة في هذا التصنيف";
    }

    private void BuildCategories(IEnumerable<CategoryDto> categories)
    {
        // The selected category id is kept across the rebuild and restored when it is still
        // present. Otherwise the quick chip, always added first, is selected.
        var keep = SelectedCategory?.Id;
        Categories.Clear();
        // «الأصناف السريعة» ليست تصنيفاً: بلا Id.
        Categories.Add(new CategoryChip { Title = $"الأصناف السريعة ({_catalog.QuickList.Count})", IsQuick = true });

        // لا تظهر إلا التصنيفات التي فيها أصناف سريعة.
        var used = _catalog.QuickList.Select(p => p.Item.ItemCategoryId).ToHashSet();
        // A category chip is added only when at least one quick item belongs to it.
        foreach (var c in categories.Where(c => used.Contains(c.Id)))
            Categories.Add(new CategoryChip { Id = c.Id, Title = c.Title ?? "" });

        SelectedCategory = Categories.FirstOrDefault(c => keep.HasValue && c.Id == keep) ?? Categories.First();
    }

    partial void OnSearchTextChanged(string value) => RefreshProducts();
    partial void OnSelectedCategoryChanged(CategoryChip? value) => RefreshProducts();

    partial void OnGeneralDiscountPerChanged(decimal value) => Recalculate();

    partial void OnPrintAfterSaleChanged(bool value)
    {
        _shell.Settings.PrintAfterSale = value;
        _shell.Settings.Save();
    }

    partial void OnSelectedWarehouseChanged(WarehouseDto? value)
    {
        // The choice is saved in settings even during load. The stock reload is skipped then,
        // because LoadAsync handles it.
        if (value is null) return;
        _shell.Settings.WarehouseId = value.Id;
        _shell.Settings.Save();
        if (_loading) return;
        // Shows stock from the local file at once, then starts a sync or API fetch for fresher
        // figures.
        _ = ApplyLocalStockAsync();
        _ = RefreshStockAsync();
    }

    partial void OnIsOnlineChanged(bool value)
    {
        RefreshOfflineInfo();
        // Coming back online triggers an immediate upload attempt instead of waiting up to 30
        // seconds for the timer.
        if (value) _ = UploadPendingAsync(false);
    }

    public void AddUnit(Product product, ItemUnitDto unit, decimal qty)
    {
        if (CartLocked()) return;
        // Merges into an existing line only when that line uses the same unit at its original
        // price with no discount. Otherwise a separate line is added.
        var existing = Lines.FirstOrDefault(l => l.Unit.Id == unit.Id && !l.PriceChanged && !l.HasDiscount);
        // When merging, the check uses the merged quantity and excludes the existing line, so its
        // quantity is not counted twice.
        var problem = existing is not null
            ? StockProblem(product, existing, unit, existing.Qty + qty)
            : StockProblem(product, null, unit, qty);
        if (problem is not null)
        {
            Notify(problem, ToastKind.Error);
            FocusSearch();
            return;
        }

        // Clears the last-sale banner once a new cart starts.
        LastSale = null;
        if (existing is not null)
        {
            existing.Qty += qty;
            Select(existing);
        }
        else
        {
            // The callback lets the line trigger a totals recalculation when its own values
            // change.
            var line = new CartLine(product, unit, qty, Recalculate);
            Lines.Add(line);
            Select(line);
        }
        FocusSearch();
    }

    private void Select(CartLine line)
    {
        SelectedLine = line;
        // إعادة ضبط الإشارة ليشتغل التأثير حتى عند اختيار نفس السطر (بعد زيادة سريعة).
        line.Flash = false;
        line.Flash = true;
    }

    private void Recalculate()
    {
        // Indexes are 1-based and rebuilt on every change, so the numbering stays contiguous after
        // a removal.
        for (var i = 0; i < Lines.Count; i++)
            Lines[i].Index = i + 1;
        Totals = CartTotals.Of(Lines, GeneralDiscountPer);
        OnPropertyChanged(nameof(HasLines));
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SubmitSearchAsync()
    {
        var text = (SearchText ?? "").Trim();
        // Enter on an empty search box opens payment when the cart has lines.
        if (text.Length == 0)
        {
            if (HasLines)
                OpenPayment();
            return;
        }
        if (CartLocked()) return;

        // «كمية*باركود»: يضيف الصنف بالكمية المكتوبة.
        var qty = 1m;
        // "2.5*123" sets quantity 2.5 and code "123". A zero quantity falls back to 1, and a bare
        // "2*" adds nothing.
        var m = Regex.Match(text, @"^(\d+(?:\.\d+)?)\s*\*\s*(.*)$");
        if (m.Success)
        {
            qty = decimal.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            text = m.Groups[2].Value.Trim();
            if (qty <= 0) qty = 1m;
            if (text.Length == 0) return;
        }

        // An exact barcode match wins and adds the matched unit, not the item's default unit.
        if (_catalog.FindBarcode(text) is { } codeHit)
        {
            AddUnit(codeHit.Product, codeHit.Unit, qty);
            SearchText = "";
            return;
        }

        var matches = _catalog.Search(text).Take(2).ToList();
        // A single name match is added directly, but only for non-numeric text. An all-digit text
        // that partially matches one item goes to the barcode lookup instead.
        if (matches.Count == 1 && !text.All(char.IsDigit))
        {
            AddUnit(matches[0], matches[0].DefaultUnit, qty);
            SearchText = "";
            return;
        }

        if (text.All(char.IsDigit) && SelectedWarehouse is not null)
        {
            // باركود رقمي غير موجود في الكتالوج: يُسأل عنه السيرفر، وقد يرجع كمية مع الصنف.
            SearchText = "";
            _lookups++;
            IsBusy = true;
            try
            {
                var hit = await Backend.LookupBarcodeAsync(SelectedWarehouse.Id, text);
                // Drops entries with no unit or no item before adding them to the catalog.
                var units = hit?.ItemUnits.Select(u => u.ItemUnit).Where(u => u?.Item is not null).Cast<ItemUnitDto>().ToList();
                if (hit is not null && units is { Count: > 0 })
                {
                    _catalog.Add(units);
                    // Prefers the unit the server selected and falls back to the first returned
                    // unit.
                    var picked = _catalog.FindUnit(hit.SelectedId) ?? _catalog.FindUnit(units[0].Id);
                    // The lock is checked again after the await, because a sale may have started
                    // saving during the lookup.
                    if (picked is { } found && !CartLocked())
                    {
                        // A server quantity other than 1 overrides the typed one. Otherwise the
                        // typed quantity is used.
                        AddUnit(found.Product, found.Unit, hit.Qty is > 0m and not 1m ? hit.Qty : qty);
                        return;
                    }
                    // A unit found while the cart was locked is dropped without the not-found
                    // notice, since CartLocked already showed one.
                    if (picked is not null)
                        return;
                }
            }
            finally
            {
                if (--_lookups == 0) IsBusy = false;
            }
            Notify($"لا يوجد صنف بالباركود \"{text}\"", ToastKind.Error);
            return;
        }

        // Several matches or a partial name leave the text in place, so the tiles show the
        // results.
        if (matches.Count == 0)
        {
            Notify($"لا يوجد صنف بالباركود أو الاسم \"{text}\"", ToastKind.Error);
            SearchText = "";
        }
    }

    [RelayCommand]
    private void AddProduct(Product product) => AddUnit(product, product.DefaultUnit, 1);

    [RelayCommand]
    private void Increase(CartLine line)
    {
        // A null parameter from the keyboard shortcuts means the selected line is used.
        line ??= SelectedLine!;
        if (line is null || CartLocked()) return;
        var problem = StockProblem(line.Product, line, line.Unit, line.Qty + 1);
        if (problem is not null) { Notify(problem, ToastKind.Error); return; }
        line.Qty += 1;
        SelectedLine = line;
    }

    [RelayCommand]
    private void Decrease(CartLine line)
    {
        line ??= SelectedLine!;
        if (line is null || CartLocked()) return;
        SelectedLine = line;
        // Decreasing a line at quantity 1 or less removes it.
        if (line.Qty > 1) line.Qty -= 1;
        else Remove(line);
    }

    [RelayCommand]
    private void Remove(CartLine line)
    {
        line ??= SelectedLine!;
        if (line is null || CartLocked()) return;
        var index = Lines.IndexOf(line);
        Lines.Remove(line);
        // Selects the line that moved into the removed position, or the new last line. For
        // example, removing the third of three lines selects the second.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Min(index, Lines.Count - 1)];
        FocusSearch();
    }

    [RelayCommand]
    private void ClearCart()
    {
        if (!HasLines || CartLocked()) return;
        // Clearing asks for confirmation first. The reset runs only from the dialog's confirm
        // action.
        Dialog = new ConfirmDialogViewModel(this, "إلغاء الفاتورة",
            $"سيتم حذف {Lines.Count} صنف من السلة. متابعة؟", "نعم، ألغِ الفاتورة",
            true, () =>
            {
                ResetCart();
                return Task.CompletedTask;
            });
    }

    private void ResetCart()
    {
        Lines.Clear();
        SelectedLine = null;
        Customer = null;
        GeneralDiscountPer = 0;
        // Dropping the reference means the next cart gets a fresh one, so the server will not
        // treat it as a retry of the last sale.
        _cartReference = null;
        Recalculate();
    }

    [RelayCommand]
    private void EditLine(CartLine line)
    {
        line ??= SelectedLine!;
        if (line is null || CartLocked()) return;
        SelectedLine = line;
        Dialog = new LineEditorViewModel(this, line);
    }

    public void CloseDialog()
    {
        Dialog = null;
        FocusSearch();
    }

    [RelayCommand]
    private void OpenPayment()
    {
        if (!HasLines)
        {
            Notify("السلة فارغة، أضف صنفاً أولاً", ToastKind.Info);
            return;
        }
        // Payment opens only when a warehouse is chosen, a required period is open and every item
        // passes the stock check.
        if (CartLocked() || !EnsureReadyToSell() || !CartStockOk()) return;
        Dialog = new PaymentViewModel(this, PaymentJournals.ToList(), Totals.Payable);
    }

    [RelayCommand]
    private async Task QuickPayAsync(string kindName)
    {
        if (!HasLines || CartLocked() || !EnsureReadyToSell() || !CartStockOk()) return;
        // "cash" picks the first cash journal. Any other value picks the first non-cash journal.
        var isCash = kindName == "cash";
        var journal = isCash
            ? PaymentJournals.FirstOrDefault(j => j.IsCash)
            : PaymentJournals.FirstOrDefault(j => !j.IsCash);
        if (journal is null)
        {
            Notify(isCash ? "لا يوجد صندوق نقدي لهذا المستخدم" : "لا توجد شبكة / بنك لهذا المستخدم", ToastKind.Error);
            return;
        }
        // Pays the full payable amount with no change from the single journal.
        await SubmitSaleAsync([new JournalAmountDto
        {
            Id = journal.Id,
            Title = journal.DisplayTitle,
            Amount = Totals.Payable,
        }], change: 0);
    }

    private bool EnsureReadyToSell()
    {
        if (SelectedWarehouse is null)
        {
            Notify("اختر المخزن أولاً", ToastKind.Error);
            return false;
        }
        // When a period is required but missing, the open-period dialog is shown instead of a
        // notice.
        if (Period is null && RequireOpenPeriod)
        {
            OpenPeriodDialog();
            return false;
        }
        return true;
    }

    [RelayCommand]
    private void PickCustomer()
    {
        if (!CartLocked()) Dialog = new CustomerPickerViewModel(this);
    }

    /// <summary>
    /// بالإنترنت يبحث في السيرفر ويحفظ النتائج على الجهاز؛ بدون اتصال يبحث
    /// في العملاء المحفوظين على الجهاز.
    /// </summary>
    public async Task<List<AccountDto>> SearchCustomersAsync(string text)
    {
        try
        {
            var found = await Backend.SearchCustomersAsync(text);
            IsOnline = true;
            // Caching found customers locally is best effort, and a failure never affects the
            // search.
            try { _offline?.RememberCustomers(found); } catch { }
            return found;
        }
        catch (NetworkException) when (_offline is not null)
        {
            IsOnline = false;
            return _offline.SearchCustomers(text);
        }
    }

    public void SetCustomer(AccountDto? customer)
    {
        Customer = customer;
        if (customer is not null && _offline is not null)
        {
            // Remembering the picked customer lets it be found offline later, even if it came from
            // an online search.
            try { _offline.RememberCustomers([customer]); } catch { }
        }
        CloseDialog();
    }

    [RelayCommand]
    private void ClearCustomer() => Customer = null;

    [RelayCommand]
    private void InvoiceDiscount()
    {
        if (!CanChangePrice)
        {
            _shell.Notify("الخصم يحتاج صلاحية تعديل السعر", ToastKind.Error);
            return;
        }
        if (!HasLines || CartLocked()) return;
        Dialog = new DiscountViewModel(this);
    }

    [RelayCommand]
    private void Hold()
    {
        if (CartLocked()) return;
        if (!HasLines)
        {
            // Hold with an empty cart opens the held list instead.
            if (_held.Count > 0) ShowHeld();
            return;
        }
        // The newest held cart is inserted first. Each line keeps its shelf price and discount, so
        // a resumed cart prices the same.
        _held.Insert(0, new HeldCart
        {
            CustomerId = Customer?.Id,
            CustomerTitle = Customer?.Title,
            GeneralDiscountPer = GeneralDiscountPer,
            Reference = _cartReference,
            Total = Totals.Payable,
            Lines = Lines.Select(l => new HeldLine
            {
                ItemUnitId = l.Unit.Id,
                Title = l.Title,
                Qty = l.Qty,
                ShelfPrice = l.ShelfPrice,
                DiscountPer = l.DiscountPer,
            }).ToList(),
        });
        HeldCartStore.Save(Session.User.Id, _held);
        HeldCount = _held.Count;
        ResetCart();
        Notify("تم تعليق الفاتورة، تقدر ترجع لها من زر \"المعلّقة\"", ToastKind.Success);
        FocusSearch();
    }

    [RelayCommand]
    private void ShowHeld()
    {
        if (_held.Count == 0)
        {
            Notify("لا توجد فواتير معلّقة", ToastKind.Info);
            return;
        }
        Dialog = new HeldListViewModel(this, _held);
    }

    public void ResumeHeld(HeldCart cart)
    {
        if (CartLocked()) return;
        // The current cart is held first, so resuming never discards lines. That cart goes to the
        // front of the list.
        if (HasLines)
            Hold();

        // Removed before ResetCart so it cannot be held again.
        _held.Remove(cart);
        ResetCart();
        var missing = 0;
        foreach (var line in cart.Lines)
        {
            // Lines whose unit no longer exists in the catalog are skipped and counted for the
            // notice.
            var found = _catalog.FindUnit(line.ItemUnitId);
            if (found is null)
            {
                missing++;
                continue;
            }
            var cartLine = new CartLine(found.Value.Product, found.Value.Unit, line.Qty, Recalculate)
            {
                ShelfPrice = line.ShelfPrice,
                DiscountPer = line.DiscountPer,
            };
            Lines.Add(cartLine);
        }
        GeneralDiscountPer = cart.GeneralDiscountPer;
        _cartReference = cart.Reference;
        if (cart.CustomerId is { } customerId)
            Customer = new AccountDto { Id = customerId, Title = cart.CustomerTitle };
        SelectedLine = Lines.LastOrDefault();
        HeldCartStore.Save(Session.User.Id, _held);
        HeldCount = _held.Count;
        if (missing > 0)
            Notify(missing + " صنف لم يعد موجوداً في الأصناف ولم يُسترجع", ToastKind.Error);
        CloseDialog();
    }

    public void DeleteHeld(HeldCart cart)
    {
        _held.Remove(cart);
        HeldCartStore.Save(Session.User.Id, _held);
        HeldCount = _held.Count;
        // The list dialog closes itself once the last held cart is deleted.
        if (_held.Count == 0)
            CloseDialog();
    }

    [RelayCommand]
    private void Refund()
    {
        if (!CanRefund)
        {
            Notify("ليس لديك صلاحية المرتجع", ToastKind.Error);
            return;
        }
        if (SelectedWarehouse is null)
        {
            Notify("اختر المخزن أولاً", ToastKind.Error);
            return;
        }
        // Refunds are refused offline, unlike sales.
        if (!IsOnline)
        {
            Notify("المرتجع يحتاج اتصالاً بالإنترنت (للتحقق من الفاتورة الأصلية)", ToastKind.Error);
            return;
        }
        if (Period is null && RequireOpenPeriod)
        {
            OpenPeriodDialog();
            return;
        }
        Dialog = new RefundViewModel(this, PaymentJournals.ToList());
    }

    [RelayCommand]
    private void OpenPeriodDialog()
    {
        // With a known open period, the dialog is allowed offline. Only opening a new one needs
        // the network.
        if (!IsOnline && Period is null)
        {
            Notify("فتح الوردية يحتاج اتصالاً بالإنترنت", ToastKind.Error);
            return;
        }

        // Only period journals of kind "Cash", compared case-insensitively, go to the opening
        // dialog. The third argument passes whether opening is optional.
        var cashJournals = _periodJournals.Where(j => string.Equals(j.Kind, "Cash", StringComparison.OrdinalIgnoreCase)).ToList();
        Dialog = new OpenPeriodViewModel(this, cashJournals, !RequireOpenPeriod);
    }

    [RelayCommand]
    private async Task ClosePeriodDialogAsync()
    {
        if (Period is null)
        {
            OpenPeriodDialog();
            return;
        }
        if (!IsOnline)
        {
            Notify("إغلاق الوردية يحتاج اتصالاً بالإنترنت", ToastKind.Error);
            return;
        }
        // Pending sales are uploaded first and then counted again. Closing stays blocked while any
        // of this user's sales are still only on the device.
        if (PendingUploads > 0)
            await UploadPendingAsync(announce: true);
        if (_offline?.Pending(Session.User.Id).Count > 0)
        {
            Notify("ارفع الفواتير المحفوظة على الجهاز قبل إغلاق الوردية", ToastKind.Error);
            return;
        }
        if (HasLines)
        {
            Notify("أكمل الفاتورة الحالية أو علّقها قبل إغلاق الوردية", ToastKind.Error);
            return;
        }
        Dialog = new ClosePeriodViewModel(this, Period, _periodJournals);
    }

    public void PeriodOpened(WorkPeriodDto period)
    {
        Period = period;
        // The new period is saved into the offline session, so an offline sign-in later still sees
        // it as open.
        KeepPeriodForOffline();
        OnPropertyChanged(nameof(HasPeriod));
        Notify($"تم فتح الوردية #{period.Num}، بالتوفيق!", ToastKind.Success);
        CloseDialog();
    }

    public void PeriodClosed()
    {
        Period = null;
        KeepPeriodForOffline();
        OnPropertyChanged(nameof(HasPeriod));
    }

    /// <summary>
    /// حالة الوردية تُحفظ لجلسة البيع بدون اتصال: من دونها تظهر الوردية المفتوحة
    /// مغلقة عند الدخول بدون إنترنت.
    /// </summary>
    private void KeepPeriodForOffline()
    {
        // Does nothing without an offline session, such as in demo mode.
        if (_shell.OfflineSession is not { } offline) return;
        offline.Period = new WorkPeriodCurrentDto
        {
            Period = Period,
            RequireOpenPeriod = RequireOpenPeriod,
            Journals = _periodJournals,
        };
        offline.Save();
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (HasLines)
        {
            Notify("أكمل الفاتورة الحالية أو علّقها قبل تسجيل الخروج", ToastKind.Error);
            return;
        }
        var pending = _offline?.Pending(Session.User.Id).Count ?? 0;
        // Asks for confirmation when unsent sales exist. If a confirmation dialog is already
        // showing, it signs out directly.
        if (pending > 0 && Dialog is not ConfirmDialogViewModel)
        {
            Dialog = new ConfirmDialogViewModel(this, "فواتير لم تُرفع",
                $"لديك {pending} فاتورة محفوظة على الجهاز لم تُرفع بعد. تبقى محفوظة وتُرفع تلقائياً عند دخولك القادم بالإنترنت بنفس المستخدم. تسجيل الخروج؟",
                "تسجيل الخروج", true,
                () => FinishSignOutAsync());
            return;
        }
        await FinishSignOutAsync();
    }

    private async Task FinishSignOutAsync()
    {
        // All four timers are stopped, so no tick runs against this view model after sign-out.
        _clock.Stop();
        _storeOrdersTimer.Stop();
        _syncTimer.Stop();
        _uploadTimer.Stop();
        await _shell.SignOutAsync();
    }

    public void Notify(string message, ToastKind kind = ToastKind.Info) => _shell.Notify(message, kind);

    public SaleRequest BuildSale(IEnumerable<JournalAmountDto> payments) => new()
    {
        Kind = "Sale",
        WarehouseId = SelectedWarehouse!.Id,
        AccountId = Customer?.Id,
        GeneralDiscountPer = GeneralDiscountPer,
        // مرجع واحد للسلة في كل محاولات الحفظ: السيرفر يتعرّف على الفاتورة المحفوظة فلا تتكرّر.
        Reference = _cartReference ??= NewReference(),
        Lines = Lines.Where(l => l.Qty > 0).Select(l => new SaleLine
        {
            ItemUnitId = l.Unit.Id,
            TaxTypeId = l.TaxTypeId,
            Qty = l.Qty,
            NetPrice = l.NetPrice,
            DiscountPer = l.DiscountPer,
        }).ToList(),
        Payments = [.. payments],
    };

    /// <param name="change">الباقي إذا الدفع نقداً أكثر من المطلوب (للعرض في النافذة).</param>
    public async Task<bool> SubmitSaleAsync(List<JournalAmountDto> payments, decimal change)
    {
        // A second call while saving returns false at once, so double key presses cannot post
        // twice.
        if (IsSaving) return false;
        IsSaving = true;
        SaleRequest? request = null;
        try
        {
            // الدفعات تُضبط على إجمالي الفاتورة بالضبط قبل الإرسال.
            CartTotals.BookExactly(payments, Totals);
            request = BuildSale(payments);
            // When already known to be offline, the network call is skipped and the sale is saved
            // locally.
            if (!IsOnline && _offline is not null)
                return KeepOffline(request, payments, change);
            // Posted with the cart's fixed reference. The server's AlreadySaved flag then reports
            // a retry of an invoice it already has.
            var result = await Backend.AddInvoiceAsync(request);
            IsOnline = true;
            var invoice = result.Saved.Invoice;
            LastSale = new LastSale
            {
                Num = invoice?.Num ?? "",
                InvoiceId = invoice?.Id ?? Guid.Empty,
                Total = invoice?.GrandTotal ?? Totals.Payable,
                Change = change,
            };
            // Stock is deducted before ResetCart clears the lines, then refreshed from the source
            // in the background.
            foreach (var line in Lines)
                _catalog.TakeFromStock(line.Product.Item.Id, line.Qty * line.Unit.Pieces);

            ResetCart();
            RefreshProducts();
            _ = RefreshStockAsync();
            Dialog = null;

            // The period's counter is bumped locally, so the period view updates without a server
            // round trip.
            if (Period is not null)
                Period.SalesCount += 1;

            Notify(result.AlreadySaved
                ? "الفاتورة " + LastSale.Num + " كانت محفوظة من المحاولة السابقة، لم تُكرَّر"
                : "تم حفظ الفاتورة " + LastSale.Num, ToastKind.Success);
            // Auto-print runs only when the server returned an invoice id.
            if (PrintAfterSale && LastSale.InvoiceId != Guid.Empty)
                _ = PrintInvoiceAsync(LastSale.InvoiceId);
            return true;
        }
        catch (NetworkException) when (request is not null && _offline is not null)
        {
            IsOnline = false;
            return KeepOffline(request, payments, change);
        }
        catch (SessionExpiredException) when (request is not null && _offline is not null &&
                                              _shell.SignedInOffline)
        {
            // دخل بدون إنترنت والتوكن منتهٍ: تُحفظ الفاتورة على الجهاز وتُرفع بعد الدخول بالإنترنت.
            return KeepOffline(request, payments, change);
        }
        catch (SessionExpiredException ex)
        {
            Notify(ex.Message, ToastKind.Error);
            return false;
        }
        catch (ApiException ex)
        {
            // API errors go through HandleSaveError, which also reacts to work-period errors.
            HandleSaveError(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Notify("تعذّر حفظ الفاتورة: " + ex.Message, ToastKind.Error);
            return false;
        }
        finally
        {
            IsSaving = false;
            // Focus returns to search only when no dialog is open. After a failed payment the
            // payment dialog stays open.
            if (Dialog is null) FocusSearch();
        }
    }

    /// <summary>
    /// Gives "POS-OFF-" followed by the first 16 hex digits of a new GUID in upper case, for
    /// example POS-OFF-3F2A9C10B7D44E6A.
    /// </summary>
    public static string NewReference() => "POS-OFF-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    public void HandleSaveError(string message)
    {
        // A message mentioning a work period, in Arabic or English, marks the period closed and
        // required, then opens the dialog to start one.
        if (message.Contains("فترة عمل") || message.Contains("work period", StringComparison.OrdinalIgnoreCase))
        {
            Period = null;
            RequireOpenPeriod = true;
            OnPropertyChanged(nameof(HasPeriod));
            OpenPeriodDialog();
        }
        Notify(message, ToastKind.Error);
    }

    /// <summary>
    /// يحاول الطباعة ولا ينفجر عند الفشل: الفاتورة محفوظة وإعادة الطباعة متاحة.
    /// </summary>
    public async Task PrintInvoiceAsync(Guid invoiceId)
    {
        if (IsDemo)
        {
            _shell.Notify("الوضع التجريبي: لا تتم الطباعة", ToastKind.Info);
            return;
        }
        // لا طابعة فواتير لهذا المستخدم في النظام: لا طباعة، ويُنبَّه الكاشير لضبطها.
        if (Session.User.TicketPrinter is null)
        {
            _shell.Notify("الفاتورة محفوظة. لا توجد طابعة فواتير لهذا المستخدم: اضبطها من لوحة التحكم (المستخدمين ← طابعة التذاكر)", ToastKind.Error);
            return;
        }

        try
        {
            var files = await Backend.PrintInvoiceAsync(invoiceId);
            var outcome = await _printer.PrintAsync(files, ReceiptPrinterName);
            // A missing printer opens the printer choice with this invoice id, but only when no
            // other dialog is open. Otherwise the failure goes unreported here.
            if (outcome.MissingPrinter is not null && Dialog is null)
                // الطابعة غير موجودة على الجهاز: اختيار طابعة ثم الطباعة مباشرة.
                Dialog = new PrinterSettingsViewModel(this,
                    "الطابعة \"" + outcome.MissingPrinter + "\" غير موجودة على هذا الجهاز. اختر طابعة الفواتير لهذا الجهاز، وستُطبع الفاتورة مباشرة.",
                    invoiceId);
            else if (!outcome.Success)
                _shell.Notify(outcome.Error + " — اضغط F8 لإعادة الطباعة", ToastKind.Error);
        }
        catch (Exception ex)
        {
            _shell.Notify("الفاتورة محفوظة لكن تعذّرت الطباعة: " + ex.Message + " — اضغط F8 لإعادة الطباعة", ToastKind.Error);
        }
    }

    /// <summary>
    /// طلبات المتجر تُفحص كل 30 ثانية؛ إذا لم تكن الخدمة متاحة يتوقف الفحص.
    /// أول فحص لا ينبّه: يسجّل الطلبات الموجودة فقط.
    /// </summary>
    private void StartStoreOrders()
    {
        _storeOrdersTimer.Tick += async (_, _) => await PollStoreOrdersAsync();
        _storeOrdersTimer.Start();
        // The first poll runs at once, and the timer repeats every 30 seconds.
        _ = PollStoreOrdersAsync();
    }

    private async Task PollStoreOrdersAsync()
    {
        List<StoreOrderDto> orders;
        try
        {
            orders = await Backend.GetStoreOrdersAsync(0);
        }
        catch (StoreOrdersUnavailableException)
        {
            // An unavailable service stops the polling for the rest of the session and hides the
            // shortcut through StoreOrdersAvailable.
            StoreOrdersAvailable = false;
            _storeOrdersTimer.Stop();
            return;
        }
        catch
        {
            // Any other error skips this poll quietly. The timer tries again.
            return;
        }

        StoreOrdersAvailable = true;
        // Fresh orders are computed before the seen set is updated. An order becomes "fresh" only
        // once, while its stage is New.
        var fresh = orders.Where(o => o.Stage == "New" && !_seenStoreOrders.Contains(o.Id)).ToList();
        foreach (var order in orders)
            _seenStoreOrders.Add(order.Id);

        StoreOrdersChanged(orders);
        // The first successful poll only records existing orders. Alerts start from the second
        // poll on.
        if (_storeOrdersPolled && fresh.Count > 0)
        {
            System.Media.SystemSounds.Exclamation.Play();
            _shell.Notify(fresh.Count == 1
                ? $"🛒 طلب جديد من المتجر #{fresh[0].Num} — {fresh[0].WebStoreUser?.Name}"
                : $"🛒 {fresh.Count} طلبات جديدة من المتجر", ToastKind.Success);
        }
        _storeOrdersPolled = true;
    }

    public void StoreOrdersChanged(IEnumerable<StoreOrderDto> orders)
    {
        var list = orders.ToList();
        NewStoreOrders = list.Count(o => o.Stage == "New");
        // Counts every order not in the Completed stage, including new ones.
        ActiveStoreOrders = list.Count(o => o.Stage != "Completed");
    }

    [ObservableProperty] private bool _storeOrdersAvailable;
    [ObservableProperty] private int _newStoreOrders;
    [ObservableProperty] private int _activeStoreOrders;

    private bool _storeOrdersPolled;

    /// <summary>
    /// يفتح قائمة طلبات المتجر كاملة.
    /// </summary>
    [RelayCommand]
    private async Task OpenStoreOrdersAsync()
    {
        if (CartLocked()) return;
        try
        {
            var orders = await Backend.GetStoreOrdersAsync(0);
            Dialog = new StoreOrdersViewModel(this, orders);
        }
        catch (Exception ex)
        {
            Notify("تعذّر تحميل طلبات المتجر: " + ex.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// يطبع إيصال طلب المتجر على طابعة الفواتير المختارة لهذا الجهاز، أو طابعة المستخدم.
    /// </summary>
    public async Task PrintStoreOrderSlipAsync(StoreOrderDto order)
    {
        if (IsDemo)
        {
            Notify("الوضع التجريبي: لا تتم الطباعة", ToastKind.Info);
            return;
        }
        var outcome = await _printer.PrintSlipAsync(
            StoreOrderSlip.Build(order, Session.OrganizationName),
            ReceiptPrinterName,
            Session.User.TicketPrinter);
        if (outcome.MissingPrinter is not null)
            Notify("الطابعة \"" + outcome.MissingPrinter + "\" غير موجودة على هذا الجهاز: اختر طابعة من زر الطابعة أعلى الشاشة", ToastKind.Error);
        else if (!outcome.Success)
            Notify(outcome.Error!, ToastKind.Error);
    }

    /// <summary>
    /// Null means no device-specific printer is set, and the user's printer from the system is
    /// used.
    /// </summary>
    public string? ReceiptPrinterName => _shell.Settings.ReceiptPrinter;

    public void SetReceiptPrinter(string? name)
    {
        _shell.Settings.ReceiptPrinter = name;
        _shell.Settings.Save();
        OnPropertyChanged(nameof(ReceiptPrinterName));
        Notify(name is null ? "الطباعة حسب إعداد المستخدم في النظام" : "طابعة الفواتير لهذا الجهاز: " + name, ToastKind.Success);
    }

    [RelayCommand]
    private void PrinterSettings()
    {
        if (!CartLocked()) Dialog = new PrinterSettingsViewModel(this, null, null);
    }

    [RelayCommand]
    private async Task ReprintLastAsync()
    {
        // Offline sales are reprinted from the receipt kept in the local store, matched by
        // reference.
        if (LastSale is { IsOffline: true } && _offline is not null)
        {
            var kept = _offline.All().FirstOrDefault(s => s.Reference == LastSale.Num);
            if (kept?.Receipt is not null)
                await PrintReceiptHereAsync(kept.Receipt, reprint: true);
            return;
        }
        // An online reprint needs a saved invoice id and asks the server for the printable files.
        if (LastSale is null || LastSale.InvoiceId == Guid.Empty) return;
        IsBusy = true;
        try
        {
            await PrintInvoiceAsync(LastSale.InvoiceId);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void RefundSaved(SaleResult result, decimal amount)
    {
        var invoice = result.Saved.Invoice;
        LastSale = new LastSale
        {
            Num = invoice?.Num ?? "",
            InvoiceId = invoice?.Id ?? Guid.Empty,
            Total = invoice?.GrandTotal ?? amount,
            Change = amount,
            IsRefund = true,
        };
        if (Period is not null)
            Period.RefundsCount += 1;
        _ = RefreshStockAsync();
        Notify("تم حفظ المرتجع " + LastSale.Num, ToastKind.Success);
    }

    /// <summary>
    /// اختصارات الكاشير بالكيبورد. يرجع true إذا استهلك المفتاح،
    /// فلا يصل الحرف إلى حقل البحث.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys mods, bool typingInSearch)
    {
        // An open dialog that handles keys receives every key. One that does not handle keys gets
        // keys through normal focus.
        if (Dialog is IKeyHandler dialogKeys)
            return dialogKeys.HandleKey(key, mods);
        // نافذة مفتوحة بلا اختصارات خاصة: المفاتيح لها.
        if (Dialog is not null)
            return false;

        switch (key)
        {
            case Key.F1:
                FocusSearch();
                return true;
            case Key.F2:
                PickCustomer();
                return true;
            case Key.F3:
                EditLine(null!);
                return true;
            case Key.F4:
                InvoiceDiscount();
                return true;
            case Key.F5:
                Hold();
                return true;
            case Key.F6:
                ShowHeld();
                return true;
            case Key.F7:
                Refund();
                return true;
            case Key.F8:
                if (LastSale is not null) _ = ReprintLastAsync();
                return true;
            case Key.F9:
                _ = QuickPayAsync("cash");
                return true;
            case Key.F10:
                _ = QuickPayAsync("card");
                return true;
            case Key.F12:
                OpenPayment();
                return true;
            case Key.F11 when StoreOrdersAvailable:
                _ = OpenStoreOrdersAsync();
                return true;

            case Key.Delete when mods == ModifierKeys.Control:
                ClearCart();
                return true;
            // Delete removes the selected line unless the cashier is editing non-empty search
            // text. Ctrl+Delete clears the cart.
            case Key.Delete when !typingInSearch || string.IsNullOrEmpty(SearchText):
                Remove(null!);
                return true;

            case Key.OemPlus or Key.Add:
                // Plus and minus change the quantity only when the search box is empty. Otherwise
                // they are typed as text.
                if (string.IsNullOrEmpty(SearchText)) { Increase(null!); return true; }
                break;
            case Key.OemMinus or Key.Subtract:
                if (string.IsNullOrEmpty(SearchText)) { Decrease(null!); return true; }
                break;

            case Key.Up:
                if (Lines.Count > 0)
                {
                    // With nothing selected, Up selects the last line. Otherwise it moves up one
                    // and stops at the first.
                    SelectedLine = Lines[Math.Max(0, (SelectedLine is null ? Lines.Count : Lines.IndexOf(SelectedLine)) - 1)];
                    return true;
                }
                break;
            case Key.Down:
                if (Lines.Count > 0)
                {
                    // With nothing selected, Down selects the first line. Otherwise it moves down
                    // one and stops at the last.
                    SelectedLine = Lines[Math.Min(Lines.Count - 1, SelectedLine is null ? 0 : Lines.IndexOf(SelectedLine) + 1)];
                    return true;
                }
                break;

            case Key.Escape:
                if (!string.IsNullOrEmpty(SearchText))
                    SearchText = "";
                FocusSearch();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Raised by FocusSearch, so the view can move keyboard focus back to the search box.
    /// </summary>
    public event Action? FocusSearchRequested;

    /// <summary>الكاشير لا يحتاج الماوس: الباركود والأرقام السريعة دائماً في اليد.</summary>
    public void FocusSearch() => FocusSearchRequested?.Invoke();
}
