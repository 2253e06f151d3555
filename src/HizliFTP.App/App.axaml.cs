/*
 * Loads the application's XAML and, under a classic desktop lifetime, creates the main window with
 * a new MainWindowViewModel as its data context before finishing framework initialization.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HizliFTP.App.ViewModels;
using HizliFTP.App.Views;

namespace HizliFTP.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime masaustu)
        {
            masaustu.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
