/*
 * The sale payload that OfflineStore stores sealed and the uploader passes to AddInvoiceAsync. It
 * holds the warehouse, kind, optional customer account and refund, a general discount, lines with
 * item unit, tax type, quantity, net price and discount, and journal payments. SaleResult wraps
 * the invoice the server saved.
 */
using PosDesk.Models;

namespace PosDesk.Services;

/// <summary>
/// ما يرسله واجهة البيع لتخزين الفاتورة: سطور مختصرة (صنف + وحدة + كمية + سعر + ضريبة) ودفعات بالسجلات.
/// </summary>
public sealed class SaleLine
{
    public Guid    ItemUnitId      { get; init; }
    public Guid    TaxTypeId       { get; init; }
    public decimal Qty             { get; init; }
    public decimal NetPrice        { get; init; }
    public decimal DiscountPer     { get; init; }
}

public sealed class SaleRequest
{
    public Guid     WarehouseId        { get; init; }
    public string   Kind               { get; init; } = "Sale";
    public Guid?    AccountId          { get; init; }
    public Guid?    RefundId           { get; init; }
    public decimal  GeneralDiscountPer { get; init; }
    public string?  Note               { get; init; }
    /// <summary>
    /// OfflineStore.Read builds a placeholder request carrying only this value when a row's payload
    /// is damaged.
    /// </summary>
    public string?  Reference          { get; init; }
    public DateTime? OfflineCreatedAt  { get; init; }

    public List<SaleLine>           Lines    { get; init; } = [];
    public List<JournalAmountDto>   Payments { get; init; } = [];
}

public sealed class SaleResult
{
    public required SavedInvoiceDto Saved { get; init; }
    public bool AlreadySaved { get; init; }
}
