/*
 * Describes one sellable unit of an item: a piece count, a retail price, an optional barcode, and
 * links to its item and unit.
 */
using System;

namespace PosDesk.Models
{
    public sealed class ItemUnitDto
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public decimal Pieces { get; set; }
        public decimal PriceOfRetailsale { get; set; }
        public string? Barcode { get; set; }
        public ItemDto? Item { get; set; }
        public UnitDto? Unit { get; set; }
    }
}
