/*
 * Tests for OfflineStore, the SQLite file of sales kept while offline, and OfflineUploader, which
 * sends one user's pending sales. A refused sale becomes failed and can be retried, and a lost
 * connection or session stops the upload with sales still pending. Payloads changed in the file
 * read as damaged, and cached customers are found by name or phone.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.Tests;

public class OfflineStoreTests
{
    /// <summary>
    /// A new guid per call gives each test its own file.
    /// </summary>
    static string NewPath() => OfflineStore.PathFor("pos.test:443", Guid.NewGuid());

    /// <summary>
    /// Two units at a net price of 10, with a total of 23 on both the sale and its receipt.
    /// </summary>
    static OfflineSale Sale(Guid user, string reference, Guid unitId) => new()
    {
        Reference = reference, UserId = user, SoldAtUtc = DateTime.UtcNow, Total = 23m,
        Request = new SaleRequest { Reference = reference, Lines = [new SaleLine { ItemUnitId = unitId, Qty = 2, NetPrice = 10 }] },
        Receipt = new ReceiptData { Reference = reference, Total = 23m },
    };

    [Fact]
    public async Task Kept_sale_refused_then_retried_is_uploaded_with_the_server_number()
    {
        var demo = new DemoBackend();
        var unit = (await demo.GetAllUnitsAsync())[0].Id;
        var (user, other) = (Guid.NewGuid(), Guid.NewGuid());
        using var store = OfflineStore.Open(NewPath());
        store.Add(Sale(user, "R1", unit));
        // The second sale belongs to another user, and UploadAsync(user) is expected to leave it
        // alone.
        store.Add(Sale(other, "R2", unit));
        var uploader = new OfflineUploader(demo, store);

        // The demo has no open period, so the sale is refused. It becomes failed, carries the
        // backend's message, and leaves the pending list.
        var r = await uploader.UploadAsync(user);
        var failed = store.All().Single(s => s.Reference == "R1");
        Assert.Equal((0, 1, true, "افتح فترة عمل قبل البيع."), (r.Sent, r.Refused, failed.IsFailed, failed.LastError));
        Assert.Empty(store.Pending(user));

        // Retry returns R1 to pending, and opening a period lets the second upload succeed.
        store.Retry("R1");
        await demo.OpenPeriodAsync(0, null, null);
        Assert.Equal(1, (await uploader.UploadAsync(user)).Sent);
        var sent = store.All().Single(s => s.Reference == "R1");
        // 1001 is the number the demo gives its first invoice. Attempts counts both uploads, and
        // the receipt and request are kept.
        Assert.Equal(("uploaded", "1001", 2, 23m), (sent.Status, sent.ServerNum, sent.Attempts, sent.Receipt!.Total));
        Assert.Equal(unit, Assert.Single(sent.Request.Lines).ItemUnitId);
        // The one pending sale left is the other user's R2.
        Assert.Equal((1, 0), (store.Summary().pending, store.Summary().failed));
    }

    /// <summary>
    /// Proxy backend whose every call returns a Task&lt;SaleResult&gt; faulted with Error.
    /// </summary>
    public class Unreachable : DispatchProxy
    {
        public Exception Error = null!;
        protected override object? Invoke(MethodInfo? m, object?[]? args) => Task.FromException<SaleResult>(Error);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Lost_connection_or_session_stops_the_upload_and_keeps_sales_pending(bool network)
    {
        // DispatchProxy.Create returns an instance of a type derived from Unreachable, which is
        // why the cast goes through object.
        var backend = DispatchProxy.Create<IPosBackend, Unreachable>();
        ((Unreachable)(object)backend).Error = network ? new NetworkException("x") : new SessionExpiredException();
        var user = Guid.NewGuid();
        using var store = OfflineStore.Open(NewPath());
        store.Add(Sale(user, "N1", Guid.NewGuid()));
        store.Add(Sale(user, "N2", Guid.NewGuid()));

        var r = await new OfflineUploader(backend, store).UploadAsync(user);
        // A network error sets NoConnection and a session error sets SignInNeeded. Neither case
        // sends or refuses a sale.
        Assert.Equal((0, 0, network, !network), (r.Sent, r.Refused, r.NoConnection, r.SignInNeeded));
        // Both sales stay pending rather than being marked failed.
        Assert.Equal(2, store.Pending(user).Count);
    }

    [Fact]
    public void A_payload_altered_in_the_file_reads_as_damaged_and_failed()
    {
        var path = NewPath();
        var user = Guid.NewGuid();
        using var store = OfflineStore.Open(path);
        foreach (var reference in new[] { "A", "B", "C" }) store.Add(Sale(user, reference, Guid.NewGuid()));
        // Pooling=False makes disposing this connection close it fully, before the store reads
        // again.
        using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // A's payload becomes C's, valid JSON but from another row, and B's becomes a bare
            // list. Both are expected to read as damaged, so the check ties each payload to its
            // own row.
            cmd.CommandText = """
                UPDATE sales SET request = (SELECT request FROM sales WHERE reference = 'C') WHERE reference = 'A';
                UPDATE sales SET request = '{"Lines":[]}' WHERE reference = 'B';
                """;
            cmd.ExecuteNonQuery();
        }

        var damaged = store.All().Where(s => s.Reference != "C").ToList();
        Assert.All(damaged, s => Assert.Equal((true, OfflineStore.DamagedMessage), (s.IsFailed, s.LastError)));
        Assert.Equal("C", Assert.Single(store.Pending(user)).Reference);
        // Summary counts the two damaged sales as failed.
        Assert.Equal((1, 2), (store.Summary().pending, store.Summary().failed));
    }

    [Fact]
    public void Remembered_customers_are_found_again_by_name_or_phone()
    {
        using var store = OfflineStore.Open(NewPath());
        var sara = Guid.NewGuid();
        store.RememberCustomers([new AccountDto { Id = sara, Title = "Sara Ali", Phone = "0551" }, new AccountDto { Id = Guid.NewGuid(), Title = "محمد" }]);
        // Remembering Sara again replaces her phone and balance rather than adding a second entry.
        store.RememberCustomers([new AccountDto { Id = sara, Title = "Sara Ali", Phone = "0559", Balance = 40 }]);

        var found = Assert.Single(store.SearchCustomers("sara"));
        Assert.Equal(("0559", 40m), (found.Phone, found.Balance));
        // A phone search ignores surrounding spaces. An empty search returns every remembered
        // customer.
        Assert.Equal(sara, Assert.Single(store.SearchCustomers(" 0559 ")).Id);
        Assert.Equal("محمد", Assert.Single(store.SearchCustomers("مح")).Title);
        Assert.Equal(2, store.SearchCustomers("").Count);
    }
}
