namespace PosDesk.Services;

public sealed class UploadResult
{
    public int  Sent         { get; init; }
    public int  Refused      { get; init; }
    public bool NoConnection { get; init; }   // انقطع الاتصال: تبقى الباقية معلّقة وتُحاول لاحقاً
    public bool SignInNeeded { get; init; }   // انتهت الجلسة وتعذر تجديدها
}

/// <summary>
/// يرفع الفواتير المعلّقة للكاشير الحالي بالترتيب. الفاتورة التي يرفضها السيرفر تُعلَّم فاشلة ولا تُعاد تلقائياً؛
/// انقطاع الشبكة أو انتهاء الجلسة يوقف الرفع وتبقى الباقية معلّقة.
/// </summary>
public sealed class OfflineUploader(IPosBackend backend, OfflineStore store)
{
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    public async Task<UploadResult> UploadAsync(Guid userId)
    {
        // WaitAsync(0) does not queue. A concurrent call returns an empty result at once, with
        // zero sent and no flags set.
        if (!await _gate.WaitAsync(0)) return new(); // رفع آخر قيد التنفيذ: لا نرفع مرتين فتتسابق فاتورة واحدة على رقمين
        int sent = 0, refused = 0;
        try
        {
            // The pending list is a snapshot taken once, in sold_at order. Sales added during the
            // upload wait for the next call.
            foreach (var sale in store.Pending(userId))
            {
                try
                {
                    // The stored request is sent unchanged, so its Reference goes to the server on
                    // every retry.
                    var saved = await backend.AddInvoiceAsync(sale.Request);
                    store.MarkUploaded(sale.Reference, saved.Saved.Invoice?.Num);
                    sent++;
                }
                catch (NetworkException) { return new UploadResult { Sent = sent, Refused = refused, NoConnection = true }; }
                catch (SessionExpiredException) { return new UploadResult { Sent = sent, Refused = refused, SignInNeeded = true }; }
                catch (ApiException ex) { store.MarkFailed(sale.Reference, ex.Message); refused++; }
            }
            return new UploadResult { Sent = sent, Refused = refused };
        }
        finally { _gate.Release(); }
    }
}
