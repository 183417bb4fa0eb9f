namespace PosDesk.ViewModels;

using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PosDesk.Models;
using PosDesk.Services;

/// <summary>
/// Represents a single line in the active invoice cart.
/// Holds a Product (item + its UoMs), the selected unit, quantity,
/// and recalculates shelf price / net price / totals on any change.
/// </summary>
public sealed partial class CartLine : ObservableObject
{
    private readonly Action _changed;

    public CartLine(Product product, ItemUnitDto unit, decimal qty, Action changed)
    {
        Product = product;
        _unit = unit;
        _qty = qty;
        // Assigning the backing fields skips the generated setters. That means no change
        // notifications and no _changed call during construction, before _changed has been
        // assigned.
        _shelfPrice = Pricing.ShelfPrice(unit, product.Item);
        _changed = changed;
    }

    public Product Product { get; }

    /// <summary>Item name shown in the grid (from Product.Title).</summary>
    public string Title => Product.Title;

    /// <summary>All uom choices for this item — populates the unit ComboBox.</summary>
    public IReadOnlyList<ItemUnitDto> Units => Product.Units;

    /// <summary>True when the item has more than one unit — shows the unit ComboBox.</summary>
    public bool HasUnits => Product.Units.Count > 1;

    /// <summary>Tax percentage of the item's tax type.</summary>
    public decimal TaxRate => Product.Item.TaxType?.Percentage ?? 0m;

    /// <summary>Tax type id of the item.</summary>
    public Guid TaxTypeId => Product.Item.TaxTypeId;

    /// <summary>Display title for the currently selected unit (e.g. "Box", "Piece").</summary>
    public string? UnitTitle => Unit.Unit?.Title;

    /// <summary>Net price (price before tax).</summary>
    public decimal NetPrice => Math.Round(Pricing.NetFromShelf(ShelfPrice, TaxRate), 4, MidpointRounding.AwayFromZero);

    /// <summary>Line total: qty × shelfPrice × (1 − discountPer/100).</summary>
    public decimal Total => Qty * ShelfPrice * (1m - DiscountPer / 100m);

    /// <summary>True when a discount has been applied.</summary>
    public bool HasDiscount => DiscountPer > 0m;

    /// <summary>Price is overridden (differs from the unit catalog price).</summary>
    public bool PriceChanged =>
        Pricing.Round(ShelfPrice, 2) != Pricing.Round(Pricing.ShelfPrice(Unit, Product.Item), 2);

    // ---------------------------------------------------------------
    // Observable state
    // ---------------------------------------------------------------

    [ObservableProperty]
    private int _index;

    /// <summary>Highlight flag for the row.</summary>
    [ObservableProperty]
    private bool _flash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnitTitle))]
    private ItemUnitDto _unit;

    /// <summary>Changes Qty (CommunityToolkit.Mvvm generates the property).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(HasDiscount))]
    private decimal _qty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(PriceChanged))]
    private decimal _shelfPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(HasDiscount))]
    private decimal _discountPer;

    /// <summary>
    /// Picking a unit resets ShelfPrice to the catalog price and drops any manual override. When
    /// that price differs, OnShelfPriceChanged also fires, so _changed runs twice.
    /// </summary>
    partial void OnUnitChanged(ItemUnitDto value)
    {
        ShelfPrice = Pricing.ShelfPrice(value, Product.Item);
        _changed();
    }

    /// <summary>
    /// Every edit to quantity, price or discount notifies the owner so it can recompute cart
    /// totals.
    /// </summary>
    partial void OnQtyChanged(decimal value) => _changed();
    partial void OnShelfPriceChanged(decimal value) => _changed();
    partial void OnDiscountPerChanged(decimal value) => _changed();
}
