/*
 * Pairs an item id with its decimal quantity in a warehouse.
 */
using System;

namespace PosDesk.Models
{
    public sealed class WarehouseItemDto
    {
        public Guid ItemId { get; set; }
        public decimal Qty { get; set; }
    }
}
