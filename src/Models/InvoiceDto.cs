/*
 * Holds one invoice header with its account link, warehouse, general discount percentage, totals
 * for tax, paid and remaining, creation time, lines and optional account details.
 */
using System;
using System.Collections.Generic;

namespace PosDesk.Models
{
    public sealed class InvoiceDto
    {
        public Guid Id { get; set; }
        public string? Kind { get; set; }
        public string? Num { get; set; }
        /// <summary>
        /// Nullable, so an invoice can exist without an account; Account may then also be null.
        /// </summary>
        public Guid? AccountId { get; set; }
        public Guid WarehouseId { get; set; }
        public decimal GeneralDiscountPer { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Tax { get; set; }
        public decimal PaidTotal { get; set; }
        public decimal Remaining { get; set; }
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add lines without a null check.
        /// </summary>
        public List<InvoiceItemDto> InvoiceItems { get; set; } = new();
        public AccountDto? Account { get; set; }
    }
}
