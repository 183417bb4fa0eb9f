namespace PosDesk.Services;

/// <summary>
/// التزامن الدلتائي للأصناف: يجلب فقط ما تغيّر منذ آخر تزامن،
/// ويُرفق الصفحات في الكاش المحلي.
/// </summary>
public sealed class CatalogSync
{
    public const int PageSize = 5000;
    private readonly IPosBackend _backend;
    private readonly CatalogStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogSync(IPosBackend backend, CatalogStore store) { _backend = backend; _store = store; }
    public CatalogStore Store => _store;

    /// <param name="warehouseId">المستودع للرصيد التدريجي (null يتجاوز الرصيد).</param>
    /// <param name="checkDeleted">مطابقة بصمة أرقام الوحدات وحذف ما لم يبقَ منها.</param>
    /// <param name="progress">عدد العناصر المستلمة (تقدّم).</param>
    public async Task<SyncResult> SyncAsync(Guid? warehouseId, bool checkDeleted,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Only one sync runs at a time; a second caller waits here, and cancelling that wait
        // throws before the try, so the gate is not released.
        await _gate.WaitAsync(ct);
        try
        {
            int received = 0;

            // 1) الجداول الصغيرة (ضرائب/فئات/وحدات/أنواع): تُعاد بالكامل.
            var lk = await _backend.SyncLookupsAsync();
            // The lookup fingerprint is sorted, so the same rows arriving in a different order do
            // not count as a change and do not trigger a rewrite.
            var lkHash = string.Join("|", lk.TaxTypes.Select(t => $"{t.Id}:{t.Pct}:{t.Ar}:{t.En}")
                .Concat(lk.Categories.Select(c => $"{c.Id}:{c.Ar}:{c.En}"))
                .Concat(lk.Units.Select(u => $"{u.Id}:{u.Ar}:{u.En}"))
                .Concat(lk.Kinds.Select(k => $"{k.Id}:{k.HasQty}")).OrderBy(x => x));
            bool lookupsChanged = _store.Get("lookups") != lkHash;
            if (lookupsChanged) { _store.ReplaceLookups(lk); _store.Set("lookups", lkHash); }

            // 2) الأصناف: صفحات منذ آخر نسخة محفوظة.
            int items = 0;
            ulong since = _store.Version("v.items");
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var p = await _backend.SyncItemsAsync(since, PageSize);
                // Each page is stored together with its Next cursor, so a cancelled sync resumes
                // from the last saved page.
                if (p.Rows.Count > 0) _store.UpsertItems(p.Rows, p.Next);
                items += p.Rows.Count;
                if (progress != null) progress.Report(received += p.Rows.Count);
                // Stops when the server reports no more pages or its cursor fails to advance past
                // since; without the second check a stalled cursor would loop forever.
                if (!p.More || p.Next <= since) break;
                since = p.Next;
            }

            // 3) الباركودات.
            int units = 0;
            since = _store.Version("v.units");
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var p = await _backend.SyncUnitsAsync(since, PageSize);
                if (p.Rows.Count > 0) _store.UpsertUnits(p.Rows, p.Next);
                units += p.Rows.Count;
                if (progress != null) progress.Report(received += p.Rows.Count);
                if (!p.More || p.Next <= since) break;
                since = p.Next;
            }

            // 4) المحذوفات: بصمة العدّ+التجزئة للأرقام تُقارن بالمحلية؛ لا اختلاف = لا تنزيل.
            int removed = 0;
            if (checkDeleted)
            {
                var h = await _backend.SyncUnitIdsHashAsync();
                var local = _store.UnitIdsHash();
                // The full unit id list is downloaded only when the count or the hash differs from
                // the local set.
                if (h.Count != local.Count || h.Hash != local.Hash)
                {
                    var ids = await _backend.SyncUnitIdsAsync();
                    removed = _store.KeepOnlyUnits(ids);
                }
            }

            // 5) الرصيد التدريجي لمستودع العمل (إن أُعطي).
            int stock = 0;
            if (warehouseId.HasValue)
            {
                var w = warehouseId.Value;
                // Each warehouse keeps its own stock cursor.
                var key = "v.stock." + w.ToString("N");
                since = _store.Version(key);
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var p = await _backend.SyncStockAsync(w, since, PageSize);
                    // The stored version is never below 1 nor below since, even when the server
                    // returns Next = 0, so a completed stock pass is recorded as having run even
                    // when a page was empty, and keeps its progress.
                    _store.UpsertStock(w, p.Rows, Math.Max(Math.Max(p.Next, since), 1UL));
                    stock += p.Rows.Count;
                    if (!p.More || p.Next <= since) break;
                    since = p.Next;
                }
            }

            return new SyncResult { Items = items, Units = units, Removed = removed, Stock = stock, LookupsChanged = lookupsChanged };
        }
        finally { _gate.Release(); }
    }
}
