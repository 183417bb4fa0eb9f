// Sale-screen view-models: the qty/price/discount line editor and the
// general-discount dialog, with a number pad bound to whichever field has focus.
//
// Both expose Keypad plus a HandleKey(key, mods) the window routes key presses
// to. The currency string comes from the SaleViewModel.

using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Models;
using PosDesk.Services;

namespace PosDesk.ViewModels;

// Edits one cart line: qty/price/discount on a shared keypad, the unit the line
// is sold in, and removing the line.
public sealed partial class LineEditorViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;

    [ObservableProperty] private LineField _field;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private decimal _qty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private decimal _price;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private decimal _discount;
    [ObservableProperty] private ItemUnitDto _unit;

    public Keypad Keypad { get; } = new() { MaxDecimals = 3 };

    public LineEditorViewModel(SaleViewModel sale, CartLine line)
    {
        _sale = sale;
        Line = line;
        _unit = line.Unit;
        _qty = line.Qty;
        _price = line.ShelfPrice;
        _discount = line.DiscountPer;
        // Every keypad text change is written back into whichever field Field names. There is no
        // per-field subscription.
        Keypad.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Keypad.Text)) Push(); };
        Focus(LineField.Qty);
    }

    public CartLine Line { get; }
    // Price and discount are only editable with the price-change permission;
    // without it only the quantity can be focused.
    public bool CanChangePrice => _sale.CanChangePrice;
    public string Currency => _sale.Currency;
    // Per-line total: qty * price * (1 - discount).
    public decimal Total => Qty * Price * (1 - Discount / 100);

    // Sole entry point for putting the keypad on a field: sets the precision for
    // that field (3 decimals for qty, 2 otherwise) and loads its current value.
    [RelayCommand]
    private void Focus(LineField field)
    {
        // Field stays where it was, so the keypad keeps editing the previous field.
        if (field != LineField.Qty && !CanChangePrice)
        {
            _sale.Notify("تعديل السعر والخصم يحتاج صلاحية تعديل السعر", ToastKind.Error);
            return;
        }
        Field = field;
        Keypad.MaxDecimals = field == LineField.Qty ? 3 : 2;
        Keypad.Set(field switch
        {
            LineField.Qty => Qty,
            LineField.Price => Price,
            _ => Discount,
        });
    }

    // The keypad only ever drives the one field it's attached to, the others
    // stay put.
    private void Push()
    {
        // An empty keypad reads as 0. Clearing the qty field and pressing Apply therefore removes
        // the line.
        var value = Keypad.Value ?? 0;
        switch (Field)
        {
            case LineField.Qty: Qty = value; break;
            case LineField.Price: Price = value; break;
            // Discount is capped at 100 so Total can't go negative. For example, qty 2, price 10
            // and discount 15 gives 2 * 10 * 0.85 = 17.
            case LineField.Discount: Discount = Math.Min(100, value); break;
        }
    }

    [RelayCommand]
    private void SelectUnit(ItemUnitDto unit) => Unit = unit;

    [RelayCommand]
    private void Step(string delta)
    {
        // The step always changes Qty, floored at 0, whichever field has focus. The keypad is only
        // resynced when it is showing qty.
        Qty = Math.Max(0, Qty + decimal.Parse(delta, CultureInfo.InvariantCulture));
        if (Field == LineField.Qty)
            Keypad.Set(Qty);
    }

    [RelayCommand]
    private void Apply()
    {
        // A zero quantity removes the line and closes the dialog, skipping the stock check.
        if (Qty <= 0)
        {
            _sale.RemoveCommand.Execute(Line);
            _sale.CloseDialog();
            return;
        }
        // Stock cap check, so a unit/qty edit can't push a line over the product's
        // on-hand count.
        var problem = _sale.StockProblem(Line.Product, Line, Unit, Qty);
        if (problem is not null)
        {
            _sale.Notify(problem, ToastKind.Error);
            return;
        }
        // The line is only changed after the stock check passes. On a failure the dialog stays
        // open and nothing is written.
        Line.Unit = Unit;
        Line.Qty = Qty;
        // Without the price-change permission the stored price and discount are
        // left untouched.
        if (CanChangePrice)
        {
            Line.ShelfPrice = Price;
            Line.DiscountPer = Discount;
        }
        _sale.CloseDialog();
    }

    [RelayCommand]
    private void RemoveLine()
    {
        _sale.RemoveCommand.Execute(Line);
        _sale.CloseDialog();
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    partial void OnFieldChanged(LineField value)
    {
        OnPropertyChanged(nameof(IsQty));
        OnPropertyChanged(nameof(IsPrice));
        OnPropertyChanged(nameof(IsDiscount));
    }

    public bool IsQty => Field == LineField.Qty;
    public bool IsPrice => Field == LineField.Price;
    public bool IsDiscount => Field == LineField.Discount;

    partial void OnUnitChanged(ItemUnitDto value)
    {
        // Switching a line's unit refreshes its shelf price, so the line doesn't
        // keep the previous unit's price.
        Price = Pricing.ShelfPrice(value, Line.Product.Item);
        if (Field == LineField.Price)
            Keypad.Set(Price);
    }

    // Tab/shift+Tab moves the field focus; without the price-change permission
    // only the qty field is reachable, so tab just re-focuses it.
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        switch (key)
        {
            case Key.Escape: Cancel(); return true;
            case Key.Enter: Apply(); return true;
            case Key.Tab:
            {
                var line = CanChangePrice ? new[] { LineField.Qty, LineField.Price, LineField.Discount } : [LineField.Qty];
                // Shift steps back by adding Length - 1 rather than subtracting 1, so the index
                // never goes negative. With three fields, shift+Tab on Qty gives (0 + 2) % 3 = 2,
                // which is Discount. Only a bare Shift counts as backwards.
                var next = (Array.IndexOf(line, Field) + (mods == ModifierKeys.Shift ? line.Length - 1 : 1)) % line.Length;
                Focus(line[next]);
                return true;
            }
            case Key.Add:
            case Key.OemPlus:
                Step("1"); return true;
            case Key.Subtract:
            case Key.OemMinus:
                Step("-1"); return true;
            default:
                return Keypad.HandleKey(key);
        }
    }
}

// General discount dialog: a percent-or-amount toggle on one shared keypad and
// quick-preset buttons. In amount mode the typed figure is money, and Percent
// recalculates from it.
public sealed partial class DiscountViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    private readonly decimal _beforeDiscount;

    [ObservableProperty] private bool _byAmount;
    [ObservableProperty] private decimal _percent;     // resulting discount %
    [ObservableProperty] private decimal _after;       // payable after discount
    [ObservableProperty] private string? _error;

    public Keypad Keypad { get; } = new();

    public DiscountViewModel(SaleViewModel sale)
    {
        _sale = sale;
        // The total is taken once when the dialog opens, and later cart changes aren't seen here.
        _beforeDiscount = CartTotals.Of(sale.Lines).Payable;
        // The saved discount is always a percent, and the dialog opens in percent mode.
        if (sale.GeneralDiscountPer > 0)
            Keypad.Set(sale.GeneralDiscountPer);
        Keypad.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Keypad.Text)) Recalc(); };
        Recalc();
    }

    public string Currency => _sale.Currency;
    public decimal BeforeDiscount => _beforeDiscount;

    private void Recalc()
    {
        var typed = Keypad.Value ?? 0;
        // In amount mode, a 30 typed on a 200 total is 15%. A zero total yields 0 instead of
        // dividing by zero.
        Percent = ByAmount
            ? (_beforeDiscount == 0 ? 0 : typed / _beforeDiscount * 100)
            : typed;
        Error = Percent > 100 ? "الخصم أكبر من قيمة الفاتورة" : null;
        // The percent is clamped here so an over-100 entry shows 0 rather than a negative payable.
        // Apply stays blocked by Error.
        After = _beforeDiscount * (1 - Math.Min(100, Percent) / 100);
    }

    [RelayCommand]
    private void Mode(string mode) => ByAmount = mode == "amount";

    [RelayCommand]
    private void Preset(string percent)
    {
        // The mode must be switched before the value is set, because a mode change clears the
        // keypad and would wipe the preset.
        ByAmount = false;
        Keypad.Set(decimal.Parse(percent, CultureInfo.InvariantCulture));
    }

    [RelayCommand]
    private void Apply()
    {
        if (Error is not null)
            return;
        // Amount mode can produce long fractions, for example 10 / 30 * 100 = 33.333…, which is
        // stored as 33.333.
        _sale.GeneralDiscountPer = Math.Round(Percent, 3);
        _sale.CloseDialog();
    }

    // Sets the general discount back to 0 and closes, rather than leaving the
    // user to type 0 by hand.
    [RelayCommand]
    private void RemoveDiscount()
    {
        _sale.GeneralDiscountPer = 0;
        _sale.CloseDialog();
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    partial void OnByAmountChanged(bool value)
    {
        Keypad.Text = "";  // flipping modes discards what was typed in the other one
        Recalc();
    }

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Cancel(); return true; }
        if (key == Key.Enter) { Apply(); return true; }
        // Toggling the mode clears the typed figure.
        if (key == Key.Tab) { ByAmount = !ByAmount; return true; }
        return Keypad.HandleKey(key);
    }
}
