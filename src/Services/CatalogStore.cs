/*
 * Keeps a local SQLite copy of a catalog (items, sale units, lookups and per-warehouse stock) and
 * rebuilds it from empty when the file fails its integrity or schema check. Writers run each batch
 * inside a Tx from Begin, which holds _lock for the batch and commits or rolls back when disposed.
 * Readers rebuild DTOs from text columns, joining units to items, taxes and measures in memory. A
 * meta table keeps the schema version and a sync version per data set; a version of 0 means that
 * set was never stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Data.Sqlite;
using PosDesk.Models;

namespace PosDesk.Services;

public sealed class CatalogStore : IDisposable
{
    /// <summary>
    /// Written into meta on first creation; EnsureSchema compares the stored value with this one,
    /// and a mismatch makes Open discard the file.
    /// </summary>
    private const int SchemaVersion = 1;

    private readonly SqliteConnection _db;
    /// <summary>
    /// Set only between Begin and Tx.Dispose; Command attaches it to every command, so calls made
    /// during a batch join that transaction.
    /// </summary>
    private SqliteTransaction? _tx;
    /// <summary>
    /// Guards the single connection and _tx; Monitor is reentrant, so helpers that lock again
    /// inside a batch on the same thread do not block.
    /// </summary>
    private readonly object _lock = new();

    public string FilePath { get; }

    private CatalogStore(string path)
    {
        FilePath = path;
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        try
        {
            _db.Open();
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        }
        catch
        {
            _db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A file that fails quick_check, throws SqliteException, or holds a different schema version
    /// is deleted together with its -wal and -shm files and recreated empty. Only the second
    /// construction's exceptions reach the caller.
    /// </summary>
    public static CatalogStore Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            var store = new CatalogStore(path);
            try
            {
                var check = store.Scalar("PRAGMA quick_check;") as string;
                // quick_check returns the single string "ok" when the file is sound; anything
                // else, or a false result from EnsureSchema, falls through to deletion.
                if (check == "ok" && store.EnsureSchema()) return store;
            }
            catch (SqliteException) { }
            store.Dispose();
        }
        catch (SqliteException) { }
        // Drops any pooled connections before deleting the files.
        SqliteConnection.ClearAllPools();
        foreach (var stale in new[] { path, path + "-wal", path + "-shm" })
            if (File.Exists(stale)) File.Delete(stale);
        var fresh = new CatalogStore(path);
        fresh.EnsureSchema();
        return fresh;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', so "pos.example.com:5001" yields
    /// "pos_example_com_5001". The N format writes the Guid as 32 hex digits with no hyphens.
    /// </summary>
    public static string PathFor(string serverHost, Guid organizationId)
    {
        var safe = new string(serverHost.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZaltaNix", "catalog", $"{safe}-{organizationId:N}.db");
    }

    /// <summary>
    /// Returns true for a new file (it stamps the version) or a matching version, and false for any
    /// other stored version. Decimals are kept as TEXT so they round-trip through Dec and DecOf
    /// without loss.
    /// </summary>
    private bool EnsureSchema()
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS items (id TEXT PRIMARY KEY, ar TEXT, en TEXT, code TEXT, cat TEXT,
                                              kind TEXT, tax TEXT, inc INTEGER, quick INTEGER, img TEXT);
            CREATE TABLE IF NOT EXISTS units (id TEXT PRIMARY KEY, item TEXT NOT NULL, unit TEXT, pcs TEXT,
                                              price TEXT, bc TEXT);
            CREATE INDEX IF NOT EXISTS ix_units_item ON units(item);
            CREATE TABLE IF NOT EXISTS taxes (id TEXT PRIMARY KEY, ar TEXT, en TEXT, pct TEXT);
            CREATE TABLE IF NOT EXISTS categories (id TEXT PRIMARY KEY, ar TEXT, en TEXT);
            CREATE TABLE IF NOT EXISTS measures (id TEXT PRIMARY KEY, ar TEXT, en TEXT);
            CREATE TABLE IF NOT EXISTS kinds (id TEXT PRIMARY KEY, hasqty INTEGER);
            CREATE TABLE IF NOT EXISTS stock (warehouse TEXT NOT NULL, item TEXT NOT NULL, qty TEXT,
                                              PRIMARY KEY (warehouse, item));
            """);
        var s = Get("schema");
        if (s is null)
        {
            Set("schema", SchemaVersion.ToString());
            return true;
        }
        return s == SchemaVersion.ToString();
    }

    public string? Get(string key) =>
        Scalar("SELECT value FROM meta WHERE key = $k", ("$k", key)) as string;

    public void Set(string key, string value) =>
        Exec("INSERT INTO meta(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key), ("$v", value));

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    public ulong Version(string key) => ulong.TryParse(Get(key), out var v) ? v : 0;
    public void SetVersion(string key, ulong v) => Set(key, v.ToString());

    /// <summary>
    /// True once any unit batch was stored with a nonzero version.
    /// </summary>
    public bool HasCatalog => Version("v.units") != 0;

    /// <summary>
    /// Clears and refills all four lookup tables in one transaction, so readers never see a
    /// half-replaced set.
    /// </summary>
    public void ReplaceLookups(SyncLookupsDto l)
    {
        using var tx = Begin();
        Exec("DELETE FROM taxes; DELETE FROM categories; DELETE FROM measures; DELETE FROM kinds;");
        foreach (var t in l.TaxTypes) Exec("INSERT INTO taxes VALUES ($i,$a,$e,$p)",
            ("$i", t.Id), ("$a", t.Ar), ("$e", t.En), ("$p", Dec(t.Pct)));
        foreach (var c in l.Categories) Exec("INSERT INTO categories VALUES ($i,$a,$e)",
            ("$i", c.Id), ("$a", c.Ar), ("$e", c.En));
        foreach (var u in l.Units) Exec("INSERT INTO measures VALUES ($i,$a,$e)",
            ("$i", u.Id), ("$a", u.Ar), ("$e", u.En));
        foreach (var k in l.Kinds) Exec("INSERT INTO kinds VALUES ($i,$h)",
            ("$i", k.Id), ("$h", k.HasQty ? 1 : 0));
        tx.Commit();
    }

    /// <summary>
    /// Rows and the "v.items" version commit together; if any insert throws, Tx.Dispose rolls back
    /// both.
    /// </summary>
    public void UpsertItems(IEnumerable<SyncItemDto> rows, ulong version)
    {
        using var tx = Begin();
        foreach (var r in rows)
            Exec("""
                INSERT INTO items VALUES ($i,$a,$e,$c,$cat,$k,$t,$inc,$q,$img)
                ON CONFLICT(id) DO UPDATE SET ar=excluded.ar, en=excluded.en, code=excluded.code, cat=excluded.cat, kind=excluded.kind,
                  tax=excluded.tax, inc=excluded.inc, quick=excluded.quick, img=excluded.img
                """,
                ("$i", r.Id), ("$a", r.Ar), ("$e", r.En), ("$c", r.Code), ("$cat", r.Cat), ("$k", r.Kind),
                ("$t", r.Tax), ("$inc", r.Inc ? 1 : 0), ("$q", r.Quick ? 1 : 0), ("$img", r.Img));
        SetVersion("v.items", version);
        tx.Commit();
    }

    public void UpsertUnits(IEnumerable<SyncUnitDto> rows, ulong version)
    {
        using var tx = Begin();
        foreach (var r in rows)
            Exec("""
                INSERT INTO units VALUES ($i,$it,$u,$p,$pr,$b)
                ON CONFLICT(id) DO UPDATE SET item=excluded.item, unit=excluded.unit, pcs=excluded.pcs, price=excluded.price, bc=excluded.bc
                """,
                ("$i", r.Id), ("$it", r.Item), ("$u", r.Unit), ("$p", Dec(r.Pcs)), ("$pr", Dec(r.Price)), ("$b", r.Bc));
        SetVersion("v.units", version);
        tx.Commit();
    }

    /// <summary>
    /// Ids are read before the transaction and compared case-insensitively. After unit deletion,
    /// any item left with no unit rows is removed as well. Returns the number of units deleted.
    /// </summary>
    public int KeepOnlyUnits(IReadOnlyCollection<Guid> ids)
    {
        var keep = ids.Select(i => i.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = Query(
            "SELECT id FROM units",
            r => r.GetString(0)).Where(id => !keep.Contains(id)).ToList();
        using var tx = Begin();
        foreach (var id in removed) Exec("DELETE FROM units WHERE id = $i", ("$i", id));
        Exec("DELETE FROM items WHERE id NOT IN (SELECT item FROM units)");
        tx.Commit();
        return removed.Count;
    }

    public void UpsertStock(Guid warehouseId, IEnumerable<SyncStockDto> rows, ulong version)
    {
        using var tx = Begin();
        foreach (var r in rows)
            Exec("INSERT INTO stock VALUES ($w,$i,$q) ON CONFLICT(warehouse, item) DO UPDATE SET qty=excluded.qty",
                ("$w", warehouseId), ("$i", r.Item), ("$q", Dec(r.Qty)));
        // The stock version key is per warehouse, for example "v.stock." followed by the 32-digit
        // Guid.
        SetVersion("v.stock." + warehouseId.ToString("N"), version);
        tx.Commit();
    }

    /// <summary>
    /// Runs without a transaction but under _lock, so the read and write cannot interleave with
    /// other calls. A missing row counts as 0: a delta of -2 on an unknown item stores "-2".
    /// </summary>
    public void AdjustStock(Guid warehouseId, Guid itemId, decimal delta)
    {
        lock (_lock)
        {
            var current = Query("SELECT qty FROM stock WHERE warehouse = $w AND item = $i",
                r => DecOf(r, 0), ("$w", warehouseId), ("$i", itemId)).FirstOrDefault();
            Exec("INSERT INTO stock VALUES ($w,$i,$q) ON CONFLICT(warehouse, item) DO UPDATE SET qty=excluded.qty",
                ("$w", warehouseId), ("$i", itemId), ("$q", Dec(current + delta)));
        }
    }

    /// <summary>
    /// Ids are sorted by Guid order and each is fed as 16 bytes, so the digest does not depend on
    /// row order. An empty table gives count 0 and the digest of empty input.
    /// </summary>
    public (int Count, string Hash) UnitIdsHash()
    {
        var ids = Query("SELECT id FROM units", r => Guid.Parse(r.GetString(0))).OrderBy(x => x).ToList();
        using var sha = SHA256.Create();
        foreach (var id in ids)
        {
            var bytes = id.ToByteArray();
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return (ids.Count, Convert.ToBase64String(sha.Hash!));
    }

    public List<ItemUnitDto> LoadUnits(bool arabic)
    {
        lock (_lock) return LoadUnitsLocked(arabic);
    }

    /// <summary>
    /// Builds tax, measure and item dictionaries first, then maps units onto them. An unparsable
    /// tax or unit id becomes Guid.Empty, which finds no lookup and yields null. Units whose item
    /// row is missing are dropped from the result.
    /// </summary>
    private List<ItemUnitDto> LoadUnitsLocked(bool arabic)
    {
        var taxes = Query("SELECT id, ar, en, pct FROM taxes", r => new TaxTypeDto
        {
            Id = Guid.Parse(r.GetString(0)), Title = Pick(r, 1, 2, arabic), Percentage = DecOf(r, 3),
        }).ToDictionary(t => t.Id);
        var measures = Query("SELECT id, ar, en FROM measures", r => (Id: Guid.Parse(r.GetString(0)), Title: Pick(r, 1, 2, arabic)))
            .ToDictionary(m => m.Id, m => m.Title);
        var items = Query("SELECT id, ar, en, code, cat, kind, tax, inc, quick, img FROM items", r =>
        {
            var taxId = Guid.TryParse(Str(r, 6), out var g) ? g : Guid.Empty;
            return new ItemDto
            {
                Id = Guid.Parse(r.GetString(0)),
                TitleAr = Str(r, 1), TitleEn = Str(r, 2), Title = Pick(r, 1, 2, arabic),
                Code = Str(r, 3),
                ItemCategoryId = Guid.TryParse(Str(r, 4), out var c) ? c : null,
                ItemKindId = Guid.TryParse(Str(r, 5), out var k) ? k : null,
                TaxTypeId = taxId,
                TaxType = taxes.GetValueOrDefault(taxId),
                PriceIncludeTax = r.GetInt64(7) == 1,
                QuickList = r.GetInt64(8) == 1,
                Image = Str(r, 9),
            };
        }).ToDictionary(i => i.Id);
        return Query("SELECT id, item, unit, pcs, price, bc FROM units", r =>
        {
            var itemId = Guid.Parse(r.GetString(1));
            var unitId = Guid.TryParse(Str(r, 2), out var u) ? u : Guid.Empty;
            return new ItemUnitDto
            {
                Id = Guid.Parse(r.GetString(0)),
                ItemId = itemId,
                Item = items.GetValueOrDefault(itemId),
                Unit = new UnitDto { Id = unitId, Title = measures.GetValueOrDefault(unitId) },
                Pieces = DecOf(r, 3),
                PriceOfRetailsale = DecOf(r, 4),
                Barcode = Str(r, 5),
            };
        }).Where(u => u.Item is not null).ToList();
    }

    public List<CategoryDto> LoadCategories(bool arabic) =>
        Query("SELECT id, ar, en FROM categories", r => new CategoryDto
        {
            Id = Guid.Parse(r.GetString(0)), Title = Pick(r, 1, 2, arabic),
        });

    public List<ItemKindDto> LoadKinds() =>
        Query("SELECT id, hasqty FROM kinds", r => new ItemKindDto
        {
            Id = Guid.Parse(r.GetString(0)), HasQty = r.GetInt64(1) == 1,
        });

    /// <summary>
    /// Returns null when the warehouse has no stock version and no rows, so callers can tell "never
    /// synced" from an empty list.
    /// </summary>
    public List<WarehouseItemDto>? LoadStock(Guid warehouseId)
    {
        if (Version("v.stock." + warehouseId.ToString("N")) == 0 &&
            !Query("SELECT 1 FROM stock WHERE warehouse = $w LIMIT 1", _ => 1, ("$w", warehouseId)).Any())
            return null;
        return Query("SELECT item, qty FROM stock WHERE warehouse = $w", r => new WarehouseItemDto
        {
            ItemId = Guid.Parse(r.GetString(0)), Qty = DecOf(r, 1),
        }, ("$w", warehouseId));
    }

    /// <summary>
    /// Invariant culture keeps '.' as the separator whatever the machine locale.
    /// </summary>
    private static string? Dec(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL column reads as 0. NumberStyles.Float accepts exponent forms such as "1E-3".
    /// </summary>
    private static decimal DecOf(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? 0m : decimal.Parse(r.GetString(i), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Prefers the requested language and falls back to the other when it is null or whitespace:
    /// with arabic true, a blank ar and an en of "Tea" yield "Tea".
    /// </summary>
    private static string? Pick(SqliteDataReader r, int ar, int en, bool arabic)
    {
        var a = Str(r, ar);
        var e = Str(r, en);
        return arabic ? (string.IsNullOrWhiteSpace(a) ? e : a) : (string.IsNullOrWhiteSpace(e) ? a : e);
    }

    /// <summary>
    /// Enters the monitor before opening the transaction and leaves it only in Tx.Dispose, so the
    /// returned Tx must be disposed on the same thread.
    /// </summary>
    private Tx Begin()
    {
        Monitor.Enter(_lock);
        _tx = _db.BeginTransaction();
        return new Tx(this);
    }

    private SqliteCommand Command(string sql, params (string, object?)[] args)
    {
        var c = _db.CreateCommand();
        c.CommandText = sql;
        c.Transaction = _tx;
        foreach (var (name, value) in args)
            c.Parameters.AddWithValue(name, value is Guid g ? g.ToString() : value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_lock) { using var c = Command(sql, args); c.ExecuteNonQuery(); }
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        lock (_lock) { using var c = Command(sql, args); return c.ExecuteScalar(); }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_lock) return QueryLocked(sql, map, args);
    }

    /// <summary>
    /// Reads every row into a list before the reader is disposed, so callers never hold an open
    /// reader.
    /// </summary>
    private List<T> QueryLocked<T>(string sql, Func<SqliteDataReader, T> map, (string, object?)[] args)
    {
        using var c = Command(sql, args);
        using var r = c.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Disposal rolls back unless Commit ran, clears _tx so later commands run outside a
    /// transaction, and always releases the monitor taken in Begin.
    /// </summary>
    private sealed class Tx : IDisposable
    {
        private readonly CatalogStore _s;
        private bool _done;
        public Tx(CatalogStore s) => _s = s;
        public void Commit() { _s._tx!.Commit(); _done = true; }
        public void Dispose()
        {
            try
            {
                if (!_done) _s._tx?.Rollback();
                _s._tx?.Dispose();
                _s._tx = null;
            }
            finally { Monitor.Exit(_s._lock); }
        }
    }
}

public sealed class SyncResult
{
    public int Items { get; init; }
    public int Units { get; init; }
    public int Removed { get; init; }
    public int Stock { get; init; }
    public bool LookupsChanged { get; init; }

    /// <summary>
    /// Stock counts are left out, so a stock-only sync does not mark the catalog as changed.
    /// </summary>
    public bool CatalogChanged => Items > 0 || Units > 0 || Removed > 0 || LookupsChanged;
}
