using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PosDesk.Models;

namespace PosDesk.ViewModels;

/// <summary>One journal's counted amount when closing a work period.</summary>
public sealed partial class CountRow : ObservableObject
{
    public required WorkPeriodJournalDto Journal { get; init; }
    public string Title => Journal.TitleAr ?? Journal.TitleEn ?? "";
    public bool IsCash => string.Equals(Journal.Kind, "Cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>The amount as the cashier types it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Value))] private string _counted = "";

    public bool TryValue(out decimal value) =>
        decimal.TryParse(Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>0 while the text is not a number.</summary>
    public decimal Value => TryValue(out var value) ? value : 0;
}
