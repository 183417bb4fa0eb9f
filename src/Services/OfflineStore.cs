/*
 * Keeps sales made without a connection in a local SQLite file, one file per server host and
 * organization, until an uploader sends them. All reads and writes share one connection guarded by
 * _lock. Request, receipt and cached-customer JSON are sealed with DPAPI for the current Windows
 * user, using entropy that includes the row key, so a blob opens only under the row it was written
 * for. Rows start pending; MarkUploaded and MarkFailed move them on, Retry returns failed rows to
 * pending, and Read turns rows whose payload will not open into failed.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PosDesk.Models;

namespace PosDesk.Services;

/// <summary>
/// قاعدة الفواتير المعلّقة على الجهاز.
/// اتصال واحد مشترك مع قفل يدويّ.
/// </summary>
public sealed class OfflineStore : IDisposable
{
    /// <summary>
    /// Null properties are left out of the stored JSON, and on reading they fall back to their
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new() { NullValueHandling = NullValueHandling.Ignore };
    // صفوف قديمة غير مختومة لا يفكها هذا وتُعد تالفة واحدة واحدة.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BerryPOS.OfflineStore.v1");
    // JSON المخزن نص والواصل يحوي سعراً واسماً: مفتوح في الملف = تلاعب مباشر.
    // محمي=مختوم: ربط النص بمفتاح الصف يمنع نقل كتلة من صف إلى آخر أيضاً.
    private const string SealPrefix = "dp1:";
    /// <summary>
    /// Read writes this into last_error and LastError for a row whose sealed payload cannot be
    /// opened, so it is shown in place of a server error.
    /// </summary>
    public const string DamagedMessage = "بيانات هذه الفاتورة على الجهاز تالفة أو عُدّلت خارج البرنامج، لن تُرسل: راجع المدير";
    
    /// <summary>
    /// Opened once in the constructor with pooling off, and closed by Dispose.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Each data method locks this object, so only one command runs on the shared connection at a
    /// time.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Runs on every open. The schema script is idempotent, so opening an existing file keeps its
    /// rows.
    /// </summary>
    private OfflineStore(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        // If opening or setting up the schema throws, the connection is disposed before the
        // exception is rethrown.
        try
        {
            _db.Open();
            // WAL مع synchronous=FULL: كل فاتورة مكتوبة على القرص قبل الرجوع.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
            // Any table named customers is dropped on every open. The index on (status, sold_at)
            // matches the status filters that sort by sale time.
            Exec("""
                CREATE TABLE IF NOT EXISTS sales (
                  reference TEXT PRIMARY KEY, user_id TEXT NOT NULL, sold_at TEXT NOT NULL, total TEXT NOT NULL,
                  request TEXT NOT NULL, receipt TEXT, status TEXT NOT NULL DEFAULT 'pending', attempts INTEGER NOT NULL DEFAULT 0,
                  last_error TEXT, server_num TEXT, uploaded_at TEXT);
                CREATE INDEX IF NOT EXISTS ix_sales_status ON sales(status, sold_at);
                DROP TABLE IF EXISTS customers;
                CREATE TABLE IF NOT EXISTS customer_cache (id TEXT PRIMARY KEY, data TEXT NOT NULL, seen_at TEXT);
                """);
        }
        catch { _db.Dispose(); throw; }
    }

    /// <summary>
    /// The folder is created first, because ReadWriteCreate creates the file but not its missing
    /// directories.
    /// </summary>
    public static OfflineStore Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new OfflineStore(path);
    }

    /// <summary>مخزن مستقل لكل سيرفر ومؤسسة.</summary>
    public static string PathFor(string serverHost, Guid organizationId)
    {
        // Any character that is not a letter or digit becomes an underscore, so "srv.1" gives
        // "srv_1". The organization id in N format (32 hex digits, no hyphens) completes the name.
        var host = string.Concat(serverHost.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BerryPOS", "offline", $"{host}-{organizationId:N}.db");
    }

    /// <summary>يحفظ الفاتورة بحالة pending.</summary>
    public void Add(OfflineSale s) { lock (_lock) Exec("""
        INSERT INTO sales (reference, user_id, sold_at, total, request, receipt)
        VALUES ($r, $u, $s, $t, $q, $c)
        """, ("$r", s.Reference), ("$u", s.UserId.ToString()), ("$s", s.SoldAtUtc.ToString("o")), ("$t", Dec(s.Total)),
             ("$q", Seal(JsonConvert.SerializeObject(s.Request, Json), s.Reference)),
             ("$c", s.Receipt is { } r ? Seal(JsonConvert.SerializeObject(r, Json), s.Reference) : null)); }

    /// <summary>
    /// A successful send also counts as an attempt and clears last_error. uploaded_at is the time
    /// PurgeUploaded later compares against. An unknown reference updates nothing.
    /// </summary>
    public void MarkUploaded(string reference, string? serverNum)
    { lock (_lock) Exec("UPDATE sales SET status = 'uploaded', server_num = $n, uploaded_at = $a, attempts = attempts + 1, last_error = NULL WHERE reference = $r",
        ("$r", reference), ("$n", serverNum), ("$a", DateTime.UtcNow.ToString("o"))); }

    /// <summary>
    /// The row and the server's error text are kept. Pending skips the row until Retry moves it
    /// back.
    /// </summary>
    public void MarkFailed(string reference, string error)
    { lock (_lock) Exec("UPDATE sales SET status = 'failed', last_error = $e, attempts = attempts + 1 WHERE reference = $r",
        ("$r", reference), ("$e", error)); }

    /// <summary>
    /// Only failed rows change; pending or uploaded rows stay as they are. attempts and last_error
    /// are kept.
    /// </summary>
    public void Retry(string reference)
    { lock (_lock) Exec("UPDATE sales SET status = 'pending' WHERE reference = $r AND status = 'failed'", ("$r", reference)); }

    /// <summary>
    /// Read may find a row selected as pending damaged and return it as failed, so the IsPending
    /// filter drops it from the result.
    /// </summary>
    public List<OfflineSale> Pending(Guid userId)
    { lock (_lock) return Read("WHERE status = 'pending' AND user_id = $u ORDER BY sold_at", ("$u", userId.ToString())).Where(x => x.IsPending).ToList(); }

    /// <summary>
    /// Newest first, including damaged rows, which come back as failed and are also marked failed
    /// in the table.
    /// </summary>
    public List<OfflineSale> All()
    { lock (_lock) return Read("ORDER BY sold_at DESC"); }

    /// <summary>(معلّقة, مرفوضة, أقدم وقت بانتظار الرفع): ملخص شريط التنبيه.</summary>
    public (int pending, int failed, DateTime? oldestUnsynced) Summary()
    { lock (_lock) {
        // Each status comparison counts as 1 or 0, so SUM counts the matching rows. On an empty
        // table SUM gives NULL, which becomes 0 below. MIN compares the stored "o" strings as
        // text, skipping uploaded rows.
        using var cmd = Command("SELECT SUM(status = 'pending'), SUM(status = 'failed'), MIN(CASE WHEN status <> 'uploaded' THEN sold_at END) FROM sales", []);
        using var r = cmd.ExecuteReader(); r.Read();
        // A damaged row still counts as pending here until some Read has marked it failed.
        return (r.IsDBNull(0) ? 0 : (int)r.GetInt64(0), r.IsDBNull(1) ? 0 : (int)r.GetInt64(1),
            r.IsDBNull(2) ? null : DateTime.Parse(r.GetString(2), null, DateTimeStyles.RoundtripKind));
    } }

    /// <summary>الفواتير المرفوعة لا تبقى: القاعدة تبقى صغيرة طول سنوات الكاشير.</summary>
    public void PurgeUploaded(TimeSpan keep)
    { lock (_lock) Exec("DELETE FROM sales WHERE status = 'uploaded' AND uploaded_at < $t", ("$t", (DateTime.UtcNow - keep).ToString("o"))); }

    /// <summary>
    /// The upserts run in one transaction. Only Id, Title, Phone and Balance are copied into a
    /// fresh AccountDto before sealing, so other fields are not cached. seen_at is refreshed for
    /// each customer.
    /// </summary>
    public void RememberCustomers(IEnumerable<AccountDto> customers)
    { lock (_lock) {
        // If an insert throws before Commit, disposing the transaction rolls back every customer
        // in this call.
        using var tx = _db.BeginTransaction();
        foreach (var c in customers)
            Exec("INSERT INTO customer_cache VALUES ($i,$d,$s) ON CONFLICT(id) DO UPDATE SET data=excluded.data, seen_at=excluded.seen_at",
                tx, ("$i", c.Id.ToString()), ("$d", Seal(JsonConvert.SerializeObject(new AccountDto { Id=c.Id, Title=c.Title, Phone=c.Phone, Balance=c.Balance }, Json), c.Id.ToString())), ("$s", DateTime.UtcNow.ToString("o")));
        tx.Commit();
    } }

    /// <summary>
    /// Scans up to 5000 most recently seen customers and stops at 30 matches. The title match
    /// ignores case; the phone match is a plain substring. Null or blank text returns the first 30
    /// entries that open. Entries that cannot be unsealed are skipped.
    /// </summary>
    public List<AccountDto> SearchCustomers(string text)
    {
        var q = (text ?? "").Trim();
        var list = new List<AccountDto>();
        lock (_lock) {
            using var cmd = Command("SELECT id, data FROM customer_cache ORDER BY seen_at DESC LIMIT 5000", []);
            using var r = cmd.ExecuteReader();
            while (r.Read() && list.Count < 30) {
                var raw = Unseal(r.GetString(1), r.GetString(0)); var c = raw is null ? null : JsonConvert.DeserializeObject<AccountDto>(raw);
                if (c is not null && (q == "" || (c.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) || (c.Phone ?? "").Contains(q)))
                    list.Add(c);
            }
        }
        return list;
    }

    /// <summary>
    /// Shared by Pending and All, whose callers already hold the lock. Every row becomes an
    /// OfflineSale. A damaged row gets a placeholder request holding only the reference, status
    /// "failed" and DamagedMessage.
    /// </summary>
    private List<OfflineSale> Read(string where, params (string, object?)[] args)
    {
        using var cmd = Command("SELECT reference, user_id, sold_at, total, request, receipt, status, attempts, last_error, server_num, uploaded_at FROM sales " + where, args);
        using var r = cmd.ExecuteReader();
        var list = new List<OfflineSale>();
        var broken = new List<string>();
        while (r.Read())
        {
            var reference = r.GetString(0);
            // حمولة اُستبدلت أو نُقلت لا تفك إلا بمفتاح صفها: تُعرض تالفة فقط.
            var requestJson = Unseal(r.GetString(4), reference);
            var receiptJson = r.IsDBNull(5) ? null : Unseal(r.GetString(5), reference);
            // Intact means the request opened and the receipt is either absent or opened too. A
            // good request with a receipt sealed under another reference is not intact.
            var intact = requestJson is not null && (r.IsDBNull(5) || receiptJson is not null);
            // Only damaged rows not yet failed are queued for the update, so one already failed is
            // not rewritten on each read.
            if (!intact && r.GetString(6) != "failed") broken.Add(reference);
            list.Add(new OfflineSale
            {
                Reference = reference,
                UserId = Guid.Parse(r.GetString(1)),
                SoldAtUtc = DateTime.Parse(r.GetString(2), null, DateTimeStyles.RoundtripKind),
                Total = decimal.Parse(r.GetString(3), CultureInfo.InvariantCulture),
                Request = intact ? JsonConvert.DeserializeObject<SaleRequest>(requestJson!)! : new SaleRequest { Reference = reference },
                Receipt = intact && receiptJson is not null ? JsonConvert.DeserializeObject<ReceiptData>(receiptJson) : null,
                Status = intact ? r.GetString(6) : "failed",
                Attempts = (int)r.GetInt64(7),
                LastError = intact ? (r.IsDBNull(8) ? null : r.GetString(8)) : DamagedMessage,
                ServerNum = r.IsDBNull(9) ? null : r.GetString(9),
                UploadedAtUtc = r.IsDBNull(10) ? null : DateTime.Parse(r.GetString(10), null, DateTimeStyles.RoundtripKind),
            });
        }
        r.Close(); // لا يُنفذ أمر آخر على الاتصال ما دام قارئ مفتوحاً
        // This update persists the damage, so Summary and later queries count the row as failed.
        foreach (var reference in broken)
            Exec("UPDATE sales SET status = 'failed', last_error = $e WHERE reference = $r",
                ("$r", reference), ("$e", DamagedMessage));
        return list;
    }

    /// <summary>
    /// The prefix marks the sealed format that Unseal requires.
    /// </summary>
    private static string Seal(string text, string rowKey) => SealPrefix +
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), RowEntropy(rowKey), DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns null for a missing prefix, bad base64 or a failed unprotect. A blob copied from row
    /// "A" to row "B" fails because the entropy differs.
    /// </summary>
    private static string? Unseal(string stored, string rowKey)
    {
        if (!stored.StartsWith(SealPrefix, StringComparison.Ordinal)) return null;            // صف قديم لم يُختم بعد
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(stored[SealPrefix.Length..]), RowEntropy(rowKey), DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }   // مُعدّل أو فك تشفير خاطئ
    }

    /// <summary>
    /// The fixed entropy bytes, then "|" and the row key in UTF-8.
    /// </summary>
    private static byte[] RowEntropy(string rowKey) => Entropy.Concat(Encoding.UTF8.GetBytes("|" + rowKey)).ToArray();

    /// <summary>
    /// Invariant culture writes 12.5 as "12.5", never "12,5", matching the invariant decimal.Parse
    /// in Read.
    /// </summary>
    private static string Dec(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null values are sent as DBNull.Value, so the column receives SQL NULL.
    /// </summary>
    private SqliteCommand Command(string sql, (string, object?)[] args, SqliteTransaction? tx = null)
    {
        var c = _db.CreateCommand(); c.CommandText = sql; c.Transaction = tx;
        foreach (var (key, value) in args) c.Parameters.AddWithValue(key, value ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] args) => Exec(sql, null, args);
    /// <summary>
    /// The transaction is attached only when the caller passes one, as RememberCustomers does.
    /// </summary>
    private void Exec(string sql, SqliteTransaction? tx, params (string, object?)[] args)
    { using var cmd = Command(sql, args, tx); cmd.ExecuteNonQuery(); }

    /// <summary>
    /// Takes no lock, so it should not overlap other calls.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
