using CommunityToolkit.Mvvm.ComponentModel;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>اختيار يومية في الفاتورة مع رقمها.</summary>
public sealed partial class JournalOption : ObservableObject
{
    public required JournalDto Journal { get; init; }
    /// <summary>
    /// The number shown beside the journal in the sale.
    /// </summary>
    public required int Number { get; init; }
    [ObservableProperty] private bool _isSelected;
}

/// <summary>صف طريقة دفع في الفاتورة — المبلغ المُدفع منها.</summary>
public sealed partial class PaymentRow : ObservableObject
{
    public required JournalDto Journal { get; init; }
    /// <summary>
    /// The amount paid through this row's journal.
    /// </summary>
    [ObservableProperty] private decimal _amount;
}
