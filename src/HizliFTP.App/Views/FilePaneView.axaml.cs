/*
 * Code-behind for the pane used for both local and remote files: it forwards double-taps, history
 * picks and button clicks to the FilePaneViewModel in its DataContext and does nothing when the
 * context is of another type.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using HizliFTP.App.ViewModels;
using HizliFTP.Core.Models;

namespace HizliFTP.App.Views;

/// <summary>Yerel ve uzak panelin ortak görünümü.</summary>
public partial class FilePaneView : UserControl
{
    public FilePaneView()
    {
        InitializeComponent();
    }

    private FilePaneViewModel? Pane => DataContext as FilePaneViewModel;

    private void Liste_DoubleTapped(object? sender, TappedEventArgs e) =>
        Pane?.OgeAcCommand.Execute(Pane.SeciliOge);

    private void Gecmis_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { SelectedItem: string yol } kutu)
        {
            // Clearing the selection lets the same history entry be picked again; the resulting
            // null selection does not match the pattern and is ignored.
            kutu.SelectedItem = null;
            Pane?.GecmisTenGitCommand.Execute(yol);
        }
    }

    private void Indir_Click(object? sender, RoutedEventArgs e)
    {
        if (Pane?.SeciliOge is { } oge) Pane.DirekIndirBaslat(oge);
    }

    private void KuyrugaEkle_Click(object? sender, RoutedEventArgs e) =>
        Pane?.TransferBaslat(Pane.YerelMi ? TransferYonu.Yukleme : TransferYonu.Indirme);
}
