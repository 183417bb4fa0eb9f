namespace PosDesk.Services;

/// <summary>
/// سطر في الواصل: الكمية والصنف والوحدة وإجمالي السطر.
/// </summary>
public sealed class ReceiptLine
{
    public string Title { get; set; } = "";
    public string? Unit { get; set; }
    public decimal Qty { get; set; }
    public decimal Total { get; set; }
}
