using Avalonia.Controls;

namespace HizliFTP.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
