/*
 * Shows the held carts it is given and lets the cashier resume or delete one; the sale view model
 * does the resuming, deleting and closing. The carts are copied into a collection of its own, so a
 * delete removes the cart here and also asks the sale to drop it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Services;

namespace PosDesk.ViewModels;

/// <summary>The held carts: resume one into the sale, or delete it.</summary>
public sealed partial class HeldListViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;

    [ObservableProperty] private HeldCart? _selected;

    public HeldListViewModel(SaleViewModel sale, List<HeldCart> held)
    {
        _sale = sale;
        Carts = new(held);
        _selected = Carts.FirstOrDefault();
    }

    public ObservableCollection<HeldCart> Carts { get; }
    public string Currency => _sale.Currency;

    [RelayCommand]
    private void Resume(HeldCart cart) => _sale.ResumeHeld(cart);

    [RelayCommand]
    private void Delete(HeldCart cart)
    {
        Carts.Remove(cart);
        // Selection falls back to the first cart, or null when none remain, so Enter then does
        // nothing.
        Selected = Carts.FirstOrDefault();
        _sale.DeleteHeld(cart);
    }

    [RelayCommand]
    private void Cancel() => _sale.CloseDialog();

    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { Cancel(); return true; }
        if (key == Key.Enter && Selected is not null) { Resume(Selected); return true; }
        return false;
    }
}
