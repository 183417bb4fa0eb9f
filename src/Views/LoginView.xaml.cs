namespace PosDesk.Views;

using System.Windows;
using System.Windows.Controls;
using PosDesk.ViewModels;

/// <summary>Sign-in page; the password box is not bindable, so it is filled and read here.</summary>
public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm) Password.Password = vm.SavedPassword() ?? "";
    }

    /// <summary>The sign-in button and Enter (default button).</summary>
    private void OnSignIn(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm && vm.SignInCommand.CanExecute(Password.Password))
            vm.SignInCommand.Execute(Password.Password);
    }
}
