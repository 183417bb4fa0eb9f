namespace PosDesk.Views;

using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PosDesk.ViewModels;

/// <summary>Sale page; puts the keyboard back on the search box whenever the view-model asks.</summary>
public partial class SaleView : UserControl
{
    public SaleView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SaleViewModel old) old.FocusSearchRequested -= FocusSearch;
            if (e.NewValue is SaleViewModel vm) vm.FocusSearchRequested += FocusSearch;
        };
    }

    private void FocusSearch() => SearchBox.Focus();

    /// <summary>A click on a chip or a line takes the keyboard; it goes back to the search box once the click has selected.</summary>
    private void OnListFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is SaleViewModel { Dialog: null }) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusSearch));
    }

    /// <summary>Keeps the line chosen with the arrow keys in sight.</summary>
    private void OnLineSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
    }
}
