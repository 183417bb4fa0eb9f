/*
 * Drives the sign-in screen. It validates the entered name and password and signs in through the
 * shell's backend. When the network call fails outside demo mode, it falls back to a locally saved
 * offline session. Either path ends by storing or clearing the remembered password and opening the
 * sale screen. All state lives on the shared ShellViewModel, whose Settings, OfflineSession and
 * SignedInOffline fields are read here and written for the rest of the app.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PosDesk.Services;

namespace PosDesk.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;

    /// <summary>
    /// Starts as true when a protected password is already stored. Turning it off erases the stored
    /// password at once, before any sign-in.
    /// </summary>
    [ObservableProperty] private bool _rememberPassword;

    public LoginViewModel(ShellViewModel shell)
    {
        _shell = shell;
        // The last user name pre-fills the box. The password itself is never held in this view
        // model and arrives only as the command parameter.
        _userName = shell.Settings.LastUserName ?? "";
        _rememberPassword = shell.Settings.ProtectedPassword != null;
    }

    public bool IsDemo => _shell.IsDemo;
    /// <summary>
    /// Looks up a remembered password for whatever name is currently typed, so the view can fill
    /// the password box after the user name changes.
    /// </summary>
    public string SavedPassword() => _shell.Settings.RememberedPassword(UserName);

    [ObservableProperty] private string _userName;
    [ObservableProperty] private string? _error;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))] private bool _isBusy;

    partial void OnRememberPasswordChanged(bool value)
    {
        // Only unchecking acts here. Checking the box stores nothing until a successful sign-in
        // passes the password to RememberPassword.
        if (!value && _shell.Settings.ProtectedPassword != null)
            _shell.Settings.RememberPassword(_shell.Settings.LastUserName ?? "", null);
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync(string password)
    {
        Error = null;
        // A blank or whitespace name, or an empty password, is rejected before IsBusy is set. This
        // means the command never locks for bad input.
        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrEmpty(password))
        {
            Error = "أدخل اسم المستخدم وكلمة المرور";
            return;
        }
        IsBusy = true;
        try
        {
            // Cleared on every attempt, so an offline flag from a previous sign-in cannot carry
            // over into an online one.
            _shell.SignedInOffline = false;
            Session session;
            try
            {
                session = await _shell.Backend.SignInAsync(UserName.Trim(), password);
                if (!_shell.IsDemo)
                {
                    // An offline session is created only after a real online success outside demo
                    // mode. It captures the credentials, the session and the refresh token, so the
                    // same cashier can later sign in without a network.
                    var os = OfflineSession.Create(UserName.Trim(), password, session, _shell.LastRefreshToken);
                    os.Save();
                    _shell.OfflineSession = os;
                }
            }
            catch (NetworkException) when (!_shell.IsDemo)
            {
                // لا يوجد اتصال بالسحابة — نفس الكاشير يكمل البيع بدون إنترنت
                var (os, offlineError) = OfflineSession.TrySignIn(UserName.Trim(), password);
                // A null session means the local credentials did not match or no offline session
                // exists. The error text comes from TrySignIn and the attempt stops here.
                if (os == null)
                {
                    Error = offlineError;
                    return;
                }
                session = os.ToSession();
                // Hands the cached session and refresh token back to the backend, so later calls
                // can use them once the connection returns.
                _shell.Backend.ResumeOffline(session, os.RefreshToken);
                _shell.OfflineSession = os;
                _shell.SignedInOffline = true;
            }

            // Runs after either path. Passing null when the box is unchecked removes any
            // previously remembered password for this name.
            _shell.Settings.RememberPassword(UserName.Trim(), RememberPassword ? password : null);
            await _shell.OpenSaleAsync(session);
        }
        catch (ApiException ex) { Error = ex.Message; }
        catch (Exception ex) { Error = "حدث خطأ غير متوقع: " + ex.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Bound through NotifyCanExecuteChangedFor on IsBusy, so the sign-in button disables while a
    /// request is in flight.
    /// </summary>
    private bool CanSignIn() => !IsBusy;
}
