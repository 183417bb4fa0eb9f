using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PosDesk.Controls
{
    /// <summary>
    /// Hides an element unless the value "has content": a non-empty string, a non-zero number, a
    /// non-empty collection, or - anything else non-null. Pass "invert" as ConverterParameter to
    /// flip it (show when empty).
    /// </summary>
    public sealed class VisibleWhenConverter : IValueConverter
    {
        /// <summary>
        /// The order of the cases matters: bool must be matched before the catch-all, which shows
        /// any other non-null value.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool shown = value switch
            {
                null => false,
                bool b => b,
                string s => s.Length > 0,
                int i => i != 0,
                decimal d => d != 0,
                System.Collections.ICollection c => c.Count > 0,
                _ => true,
            };
            // Inversion is applied after the test, so null also becomes visible when inverted.
            if (parameter as string == "invert") shown = !shown;
            return shown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
