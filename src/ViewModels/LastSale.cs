namespace PosDesk.ViewModels;

/// <summary>The last saved sale or refund, shown until the next item is added.</summary>
public sealed class LastSale
{
    /// <summary>The invoice number, or the device reference of a sale kept offline.</summary>
    public string? Num { get; init; }
    /// <summary>Empty for a sale kept on the device.</summary>
    public Guid InvoiceId { get; init; }
    public decimal Total { get; init; }
    public decimal Change { get; init; }
    public bool IsOffline { get; init; }
    public bool IsRefund { get; init; }
}
