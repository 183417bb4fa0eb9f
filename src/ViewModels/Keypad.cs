using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PosDesk.ViewModels;

/// <summary>A decimal amount typed digit by digit. Text holds exactly what the screen shows.</summary>
public sealed partial class Keypad : ObservableObject
{
    public int MaxDecimals { get; set; } = 2;

    // Built as "97." we should show "97.", not "97" — the dot is what tells
    // the cashier another decimal digit is coming.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Value), nameof(IsEmpty))]
    private string _text = "";

    public bool IsEmpty => Text.Length == 0;

    /// <summary>Invariant-culture value, or null while empty or not a number.</summary>
    public decimal? Value => decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
        ? v
        : null;

    // A freshly opened dialog shows the current price selected; the first key
    // the cashier presses replaces it instead of appending ("5" would otherwise
    // turn a price of 25 into 255). Backspace and clear only drop this flag.
    public bool ReplaceOnNext { get; set; }

    [RelayCommand]
    public void Press(string key)
    {
        // Back and clear keep the prefilled text so they can edit it; any other key clears it
        // first.
        if (ReplaceOnNext && key is not ("back" or "clear")) { Text = ""; ReplaceOnNext = false; }
        switch (key)
        {
            case "back": ReplaceOnNext = false; if (Text.Length > 0) Text = Text[..^1]; return;
            case "clear": ReplaceOnNext = false; Text = ""; return;
            case ".":
                if (MaxDecimals == 0 || Text.Contains('.')) return;
                // A dot on empty input becomes "0.".
                Text = Text.Length == 0 ? "0." : Text + ".";
                return;
            case "00":
                // Reject "005", but accept "0.05" — a leading 0 only stands in
                // the way of another integer digit, not of a decimal one.
                if (Text.Length == 0) return;
                // Sent as two zeros so both pass the decimal and length limits; on "0" it stays
                // "0".
                Press("0"); Press("0"); return;
        }
        if (key.Length != 1 || !char.IsDigit(key[0])) return;
        var dot = Text.IndexOf('.');
        // With MaxDecimals 2, "1.25" has 4 chars and the dot at 1, 4 - 1 = 3 > 2, so the digit is
        // refused.
        if (dot >= 0 && Text.Length - dot > MaxDecimals) return;
        // At most 10 characters, counting the dot.
        if (Text.Length >= 10) return;
        // A lone leading 0 is replaced: "0" then "5" gives "5", never "05".
        Text = Text == "0" ? key : Text + key;
    }

    public void Set(decimal value)
    {
        // Up to three decimals, trailing zeros dropped: 25.50 shows "25.5".
        Text = value.ToString("0.###", CultureInfo.InvariantCulture);
        ReplaceOnNext = true;
    }

    public bool HandleKey(Key key)
    {
        string? digit;
        switch (key)
        {
            // Relies on D0..D9 and NumPad0..NumPad9 being consecutive, so the offset is the digit
            // 0 to 9.
            case >= Key.D0 and <= Key.D9: digit = (key - Key.D0).ToString(); break;
            case >= Key.NumPad0 and <= Key.NumPad9: digit = (key - Key.NumPad0).ToString(); break;
            case Key.Decimal:
            case Key.OemPeriod: digit = "."; break;
            case Key.Back: digit = "back"; break;
            case Key.Delete: digit = "clear"; break;
            default: digit = null; break;
        }
        if (digit is null) return false;
        Press(digit);
        return true;
    }
}
