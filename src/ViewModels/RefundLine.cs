using CommunityToolkit.Mvvm.ComponentModel;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>A line of the invoice being refunded, with the quantity to return (0 up to what was sold).</summary>
public sealed partial class RefundLine : ObservableObject
{
    public required InvoiceItemDto Item { get; init; }
    public string Title => Item.ItemUnit?.Item?.Title ?? Item.ItemUnit?.Item?.TitleAr ?? "";
    public string? UnitTitle => Item.ItemUnit?.Unit?.Title;
    public decimal Sold => Item.QtyOut;

    [ObservableProperty] private decimal _qty;

    partial void OnQtyChanged(decimal value) => Qty = Math.Clamp(value, 0, Sold);
}
