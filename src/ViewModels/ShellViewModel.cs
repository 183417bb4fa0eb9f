using System.Media;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Services;

namespace PosDesk.ViewModels;

/// <summary>Transient notification shown in the shell.</summary>
public sealed class Toast
{
    public required string Message { get; init; }
    public ToastKind Kind { get; init; }
    public bool IsError => Kind == ToastKind.Error;
    public bool IsSuccess => Kind == ToastKind.Success;
}

/// <summary>Top-level view model: holds the current page and app services.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    public ShellViewModel(IPosBackend backend, LocalSettings settings, bool isDemo)
    {
        Backend = backend;
        Settings = settings;
        IsDemo = isDemo;
        // The shell always starts on the sign-in screen.
        _current = new LoginViewModel(this);
        Backend.RefreshTokenChanged += token =>
        {
            // A null token never clears the last known one, so LastRefreshToken keeps the most
            // recent issued value.
            LastRefreshToken = token ?? LastRefreshToken;
            // Fold rotations into the offline bundle's refresh token.
            if (token != null && OfflineSession != null) { OfflineSession.RefreshToken = token; OfflineSession.Save(); }
        };
    }

    public IPosBackend Backend { get; }
    public LocalSettings Settings { get; }
    public bool IsDemo { get; }
    /// <summary>Active cached offline session on the login screen (null when signed in online).</summary>
    public OfflineSession? OfflineSession { get; set; }
    /// <summary>Latest refresh token issued to this signed-in session — used to fold it into the
    /// offline bundle so a later offline sign-in uses a current (non-revoked) token.</summary>
    public string? LastRefreshToken { get; private set; }
    /// <summary>True while running on a cached (read-only) offline session.</summary>
    public bool SignedInOffline { get; set; }

    [ObservableProperty]
    private object _current;

    // ---- toasts ----
    public System.Collections.ObjectModel.ObservableCollection<Toast> Toasts { get; } = new();

    public void Notify(string message, ToastKind kind = ToastKind.Info)
    {
        var t = new Toast { Message = message, Kind = kind };
        Toasts.Add(t);
        while (Toasts.Count > 3) Toasts.RemoveAt(0);
        if (kind == ToastKind.Error) SystemSounds.Hand.Play();
        // Errors stay 6 seconds and other kinds 3.5 seconds, so an error is read before it fades.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.5) };
        // Each toast has its own one-shot timer that stops itself, so closing one toast early
        // leaves the others' timing unchanged.
        timer.Tick += (_, _) => { timer.Stop(); Toasts.Remove(t); };
        timer.Start();
    }

    [RelayCommand]
    private void DismissToast(Toast t) => Toasts.Remove(t);

    public async Task OpenSaleAsync(Session session)
    {
        var vm = new SaleViewModel(this, session);
        // The sale screen is shown before its data loads, so the page appears at once and fills in
        // when LoadAsync finishes.
        Current = vm;
        await vm.LoadAsync();
    }

    public async Task SignOutAsync()
    {
        // The page switches only after the backend sign-out completes; if that call throws, the
        // sale screen stays.
        await Backend.SignOutAsync();
        OfflineSession = null;
        Current = new LoginViewModel(this);
    }
}
