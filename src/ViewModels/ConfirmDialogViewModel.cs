using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PosDesk.ViewModels;

/// <summary>
/// Confirm overlay used by the sale window: Yes closes the dialog and runs
/// the supplied action, No just closes it.
/// </summary>
public sealed partial class ConfirmDialogViewModel : ObservableObject, IKeyHandler
{
    private readonly SaleViewModel _sale;
    private readonly Func<Task> _onYes;

    public ConfirmDialogViewModel(SaleViewModel sale, string title, string message,
        string yesText, bool danger, Func<Task> onYes)
    {
        _sale = sale;
        Title = title;
        Message = message;
        YesText = yesText;
        Danger = danger;
        _onYes = onYes;
    }

    public string Title { get; }
    public string Message { get; }
    public string YesText { get; }
    /// <summary>True when the Yes action is destructive.</summary>
    public bool Danger { get; }

    [RelayCommand]
    private async Task YesAsync()
    {
        // The dialog is closed before the action runs, so it stays closed even if the action
        // throws.
        _sale.CloseDialog();
        await _onYes();
    }

    [RelayCommand]
    private void No() => _sale.CloseDialog();

    /// <summary>
    /// Returns true only for Escape and Enter; any other key returns false.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys mods)
    {
        if (key == Key.Escape) { No(); return true; }
        if (key == Key.Enter) { YesCommand.Execute(null); return true; }
        return false;
    }
}
