using System;
using System.Globalization;
using System.Windows.Data;

namespace PosDesk.Controls
{
    /// <summary>
    /// Shows an amount with two decimals and Latin digits whatever the UI culture; Format is the
    /// same text for code that builds slips.
    /// </summary>
    public sealed class MoneyConverter : IValueConverter
    {
        public static string Format(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is decimal d ? Format(d) : value?.ToString() ?? "";

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
