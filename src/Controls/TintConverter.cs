using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PosDesk.Controls
{
    /// <summary>
    /// Maps a string (an item's title) to a pastel background brush — a stable accent for the
    /// item's tile glyph / label, so each product is easy to tell apart at a glance instead of
    /// every tile looking identical. Pass "fg" as ConverterParameter for the saturated
    /// foreground colour of the pair. Deterministic: same string -> same colour, across runs.
    /// </summary>
    public sealed class TintConverter : IValueConverter
    {
        // (background, foreground) pairs - soft fills with a clearly-saturated swatch of the
        // same hue, so a one-letter tile glyph always reads against its own background.
        // Hue-spread, enough to tell neighbouring tiles apart.
        private static readonly (string Bg, string Fg)[] Palette =
        [
            ("#E6F4F8", "#0E6F8C"), // teal
            ("#EAF7EE", "#167A3E"), // green
            ("#FFF3E3", "#A2560B"), // amber
            ("#F1ECFB", "#5B3BA8"), // violet
            ("#FDEBEF", "#B4234A"), // rose
            ("#E8F0FE", "#2554B0"), // blue
            ("#FFF8DB", "#8A6A00"), // mustard
            ("#E9F6F5", "#18766F"), // mint-teal
        ];

        /// <summary>
        /// A null or non-string value hashes as an empty string and gets the first palette entry.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var s = value as string ?? "";
            int hash = 0;
            // Simple, deterministic, culture-free string hash.
            foreach (var ch in s)
                unchecked { hash = hash * 31 + ch; }
            // The remainder can be negative after wrapping; Abs keeps the index between 0 and 7.
            var (bg, fg) = Palette[Math.Abs(hash % Palette.Length)];
            var color = (Color)ColorConverter.ConvertFromString(parameter as string == "fg" ? fg : bg);
            var brush = new SolidColorBrush(color);
            // Frozen brushes are read-only and can be shared across threads and render cheaper.
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
