/*
 * Edits the upload and download speed limits in KB/s, where 0 means unlimited. The values are
 * loaded from BantGenisligiServisi at construction and edited through the dialog fields. Uygula
 * writes them back, passes them to the active protocol when it is FTP-based and rebuilds the
 * Bilgisi summary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

public partial class BantGenisligiViewModel : ViewModelBase
{
    private readonly BantGenisligiServisi _servis;

    [ObservableProperty] private bool _acik;
    [ObservableProperty] private decimal _yuklemeLimitiKbs;
    [ObservableProperty] private decimal _indirmeLimitiKbs;
    [ObservableProperty] private string _bilgisi = "0 = Sınırsız";

    public BantGenisligiViewModel(BantGenisligiServisi servis)
    {
        _servis = servis;
        YuklemeLimitiKbs = _servis.YuklemeLimitiKbs;
        IndirmeLimitiKbs = _servis.IndirmeLimitiKbs;
    }

    [RelayCommand]
    private void Ac()
    {
        Acik = true;
    }

    [RelayCommand]
    private void Kapat()
    {
        Acik = false;
    }

    public ITransferProtocol? AktifProtokol { get; set; }

    [RelayCommand]
    private void Uygula()
    {
        // Negative input is clamped to 0 (unlimited), and the cast drops the fraction, so 12.7
        // becomes 12.
        var up = (int)Math.Max(0, YuklemeLimitiKbs);
        var down = (int)Math.Max(0, IndirmeLimitiKbs);

        _servis.YuklemeLimitiKbs = up;
        _servis.IndirmeLimitiKbs = down;

        // Only a protocol derived from FtpProtocolBase gets the new limits at once. For any other
        // protocol they are only stored in the service.
        if (AktifProtokol is FtpProtocolBase fp)
        {
            fp.BantGenisligiAyarla(up, down);
        }

        // For example, up = 100 and down = 0 gives "↑ 100 KB/s  ↓ ∞".
        Bilgisi = (up == 0 && down == 0)
            ? "Sınırsız"
            : $"↑ {(up == 0 ? "∞" : up + " KB/s")}  ↓ {(down == 0 ? "∞" : down + " KB/s")}";

        Acik = false;
    }

    [RelayCommand]
    private void Sifirla()
    {
        // Only the edit fields are reset. Nothing takes effect until Uygula runs.
        YuklemeLimitiKbs = 0;
        IndirmeLimitiKbs = 0;
    }
}
