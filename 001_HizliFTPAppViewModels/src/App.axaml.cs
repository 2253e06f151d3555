using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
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
            var viewModel = new MainWindowViewModel();
            viewModel.TemaToggleIstendi += (_, koyu) =>
                RequestedThemeVariant = koyu ? ThemeVariant.Dark : ThemeVariant.Light;
            masaustu.MainWindow = new MainWindow { DataContext = viewModel };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
