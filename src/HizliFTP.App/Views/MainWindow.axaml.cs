/*
 * Wires routed events and view-model events for the main window. Expanding a tree node loads its
 * children, and selecting a node passes its full path to the node's callback. Files dropped on the
 * remote pane are uploaded, and theme and log events from the view model switch the application
 * theme and scroll the log list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using HizliFTP.App.ViewModels;

namespace HizliFTP.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Expanded is a routed event raised by each TreeViewItem, so a single handler on the tree
        // receives it for every node.
        Agac.AddHandler(TreeViewItem.ExpandedEvent, Agac_Expanded);
        UzakPanel.AddHandler(DragDrop.DropEvent, UzakPanel_Drop);
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Vm is not { } vm) return;
        // Gives the settings view model this window as its reference, before any command that
        // needs it can run.
        vm.Ayarlar.PencereReferansi = this;
        vm.TemaToggleIstendi += (_, koyu) =>
            Application.Current!.RequestedThemeVariant = koyu ? ThemeVariant.Dark : ThemeVariant.Light;
        // Scrolls to the last index after each added line so the newest log entry stays visible.
        vm.LogPanel.SatirEklendi += (_, _) => LogListesi.ScrollIntoView(vm.LogPanel.Satirlar.Count - 1);
    }

    private void Dil_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { SelectedItem: string kod }) _ = Vm?.DilSecAsync(kod);
    }

    private void Agac_Expanded(object? sender, RoutedEventArgs e)
    {
        // The expanded node receives the local pane's selection callback so that its child nodes
        // can report selections as well.
        if (e.Source is TreeViewItem { DataContext: KlasorAgaciOgesiViewModel dugum } && Vm is { } vm)
            _ = dugum.GenisletAsync(vm.YerelPane.AgacSecimCallback);
    }

    private void Agac_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Agac.SelectedItem is KlasorAgaciOgesiViewModel dugum)
            dugum.SecildiCallback?.Invoke(dugum.TamYol);
    }

    private async void UzakPanel_Drop(object? sender, DragEventArgs e)
    {
        // Only dropped items with a local path are kept: TryGetLocalPath gives null for the others
        // and OfType removes them.
        var yollar = e.Data.GetFiles()?.Select(d => d.TryGetLocalPath()).OfType<string>().ToList();
        if (yollar is { Count: > 0 } && Vm is { } vm) await vm.SurukleBirakYukleAsync(yollar);
    }
}
