/*
 * A sale kept on the device until it is uploaded, as rebuilt from a row by OfflineStore.Read. It
 * carries the request to resend, optional receipt data, and the upload state: status, attempt
 * count, last error, server number and upload time.
 */
namespace PosDesk.Services;

/// <summary>فاتورة محفوظة على الجهاز بانتظار الرفع، مع حالتها.</summary>
public sealed class OfflineSale
{
    public required string      Reference     { get; init; }
    public Guid                 UserId        { get; init; }
    public DateTime             SoldAtUtc     { get; init; }
    public decimal              Total         { get; init; }
    public required SaleRequest Request       { get; init; }
    public ReceiptData?         Receipt       { get; init; }
    public string               Status        { get; init; } = "pending";
    public int                  Attempts      { get; init; }
    public string?              LastError     { get; init; }
    public string?              ServerNum     { get; init; }
    public DateTime?            UploadedAtUtc { get; init; }

    /// <summary>
    /// Both flags compare against exact lowercase strings, so any other status, such as "uploaded",
    /// makes both false.
    /// </summary>
    public bool     IsPending => Status == "pending";
    public bool     IsFailed  => Status == "failed";
    /// <summary>
    /// Age is recomputed from the current UTC clock on each read, so a sale sold two hours ago
    /// reports two hours.
    /// </summary>
    public TimeSpan Age       => DateTime.UtcNow - SoldAtUtc;
}
