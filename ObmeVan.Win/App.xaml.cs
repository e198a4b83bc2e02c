using System.Windows;
using ObmeVan.Win.ViewModels;

namespace ObmeVan.Win;

public partial class App : Application
{
    /// <summary>"--clean" starts with no folders; any other argument is a package to open.</summary>
    protected override async void OnStartup (StartupEventArgs e)
    {
        base.OnStartup(e);
        var model = new MainViewModel();
        new MainWindow(model).Show();
        await model.InitializeAsync(e.Args.Contains("--clean"));
        string? package = e.Args.FirstOrDefault(a => a != "--clean");
        if (package is not null)
        {
            await model.SelectPackageAsync(package);
        }
    }
}
