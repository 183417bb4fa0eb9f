/*
 * Models web-store orders for display: the customer, the order lines and the order itself. Each
 * line exposes its item's title, unit title and barcode through null-safe chains over ItemUnit.
 * The order derives its stage, a delivery flag, a piece count and a total from its stored fields,
 * so views can bind to these without computing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PosDesk.Models
{
    public sealed class StoreCustomerDto
    {
        public string? Name { get; set; }
        public string? Phone { get; set; }
    }

    public sealed class StoreOrderItemDto
    {
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Total { get; set; }
        public ItemUnitDto? ItemUnit { get; set; }
        /// <summary>
        /// Falls back from Title to TitleAr and then to a fixed Arabic literal; a null anywhere in
        /// the ItemUnit to Item chain also yields the literal, so this never returns null.
        /// </summary>
        public string Title => ItemUnit?.Item?.Title ?? ItemUnit?.Item?.TitleAr ?? "صنف";
        public string? UnitTitle => ItemUnit?.Unit?.Title;
        public string? Barcode => ItemUnit?.Barcode;
    }

    public sealed class StoreOrderDto
    {
        public Guid Id { get; set; }
        public string Num { get; set; } = null!;
        public string Status { get; set; } = null!;
        public string? FulfillmentStatus { get; set; }
        public DateTime? FulfillmentUpdatedDate { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal ShippingFees { get; set; }
        public decimal PaidUp { get; set; }
        public string? Note { get; set; }
        public string? DeliveryAddress { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public WarehouseDto? Warehouse { get; set; }
        public StoreCustomerDto? WebStoreUser { get; set; }

        public List<StoreOrderItemDto> OrderItems { get; set; } = new();

        /// <summary>
        /// A null FulfillmentStatus is reported as "New".
        /// </summary>
        public string Stage => FulfillmentStatus ?? "New";
        /// <summary>
        /// True when the address has non-whitespace text or the shipping fees are positive; for
        /// example, an empty address with fees of 5 still counts as delivery.
        /// </summary>
        public bool IsDelivery => !string.IsNullOrWhiteSpace(DeliveryAddress) || ShippingFees > 0;
        /// <summary>
        /// Sums the line quantities: lines of 3 and 2 give 5, and an empty list gives 0.
        /// </summary>
        public int PiecesCount => OrderItems.Sum(i => i.Quantity);
        /// <summary>
        /// Adds shipping on top of GrandTotal, e.g. 100 + 15 = 115.
        /// </summary>
        public decimal Total => GrandTotal + ShippingFees;
    }
}
