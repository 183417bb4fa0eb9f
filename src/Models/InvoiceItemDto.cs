/*
 * Describes one invoice line, with separate out and in quantity, price and total fields, plus
 * discount and tax percentages.
 */
using System;

namespace PosDesk.Models
{
    public sealed class InvoiceItemDto
    {
        public Guid Id { get; set; }
        public Guid ItemUnitId { get; set; }
        public Guid TaxTypeId { get; set; }
        public decimal QtyOut { get; set; }
        public decimal PriceOut { get; set; }
        public decimal QtyIn { get; set; }
        public decimal PriceIn { get; set; }
        public decimal DiscountPer { get; set; }
        public decimal TaxPer { get; set; }
        public decimal TotalOut { get; set; }
        public decimal TotalIn { get; set; }
        /// <summary>
        /// Nullable details; ItemUnitId is a non-nullable Guid and always holds a value even when
        /// this is null.
        /// </summary>
        public ItemUnitDto? ItemUnit { get; set; }
    }
}
