/*
 * The content a receipt shows for one sale: header names, amounts, lines and payments. It is
 * stored sealed with an offline sale in OfflineStore. Qr builds its payload locally through
 * ZatcaQr.Tlv from the organization, tax number, sale time, total and tax, with missing names
 * passed as empty text.
 */
namespace PosDesk.Services;

/// <summary>
/// بيانات الواصل، تُحفظ مع الفاتورة المعلّقة.
/// </summary>
public sealed class ReceiptData
{
    public string Reference { get; set; } = "";
    public string? Organization { get; set; }
    public string? TaxNumber { get; set; }
    public string? Branch { get; set; }
    public string? Cashier { get; set; }
    public string? Customer { get; set; }
    public DateTime SoldAtUtc { get; set; }
    public decimal BeforeTax { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public decimal Change { get; set; }
    public List<ReceiptLine> Lines { get; set; } = [];
    public List<ReceiptPayment> Payments { get; set; } = [];
    public string Currency { get; set; } = "ر.س";

    /// <summary>QR ZATCA من بيانات الفاتورة وحدها، بلا حاجة للسيرفر.</summary>
    public string Qr => ZatcaQr.Tlv(Organization ?? "", TaxNumber ?? "", SoldAtUtc, Total, Tax);
}
