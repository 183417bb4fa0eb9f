namespace PosDesk.Services;

/// <summary>
/// دفعة في الواصل: اسم اليومية والمبلغ.
/// </summary>
public sealed class ReceiptPayment
{
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
}
