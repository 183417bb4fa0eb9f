namespace PosDesk.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PosDesk.ViewModels;

/// <summary>The one window: shows the shell's current page and its toasts, and hands the keys to the sale screen.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ShellViewModel { Current: SaleViewModel sale }) return;
        // F10 arrives as a system key; the other Alt keys (Alt+F4) stay with the window.
        if (e.Key == Key.System && e.SystemKey != Key.F10) return;
        var key = e.Key == Key.System ? Key.F10 : e.Key;
        var inSearch = Keyboard.FocusedElement is TextBox { Name: "SearchBox" };
        // A dialog's own text field keeps what is typed; Escape, Enter, the arrows and F-keys still reach the dialog.
        if (sale.Dialog is not null && Keyboard.FocusedElement is TextBox && !inSearch
            && key is not (Key.Escape or Key.Enter or Key.Up or Key.Down or (>= Key.F1 and <= Key.F24))) return;
        // Behind an open dialog the search box takes no typing.
        if (sale.HandleKey(key, Keyboard.Modifiers, inSearch) || (inSearch && sale.Dialog is not null)) e.Handled = true;
    }
}
