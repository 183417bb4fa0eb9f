using System.Windows;
using PosDesk.Services;
using PosDesk.ViewModels;
using PosDesk.Views;

namespace PosDesk;

/// <summary>
/// The start: <c>PosDesk.exe [--demo] [--api URL]</c>. Demo mode sells on DemoBackend with no
/// server; otherwise the ERP's API at URL, by default ApiClient.ProductionBaseUrl.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var demo = e.Args.Contains("--demo");
        var api = Array.IndexOf(e.Args, "--api");
        IPosBackend backend = demo
            ? new DemoBackend()
            : new ApiBackend(new ApiClient(api >= 0 && api + 1 < e.Args.Length ? e.Args[api + 1] : ApiClient.ProductionBaseUrl));
        var shell = new ShellViewModel(backend, LocalSettings.Load(demo), demo);
        new MainWindow { DataContext = shell }.Show();
    }
}
