using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Sunucu kartlarındaki tekil sunucunun ViewModel'i.
/// </summary>
public partial class SunucuKartViewModel : ViewModelBase
{
    private ITransferProtocol? _protokol;

    public ServerProfile Profil { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DurumRengi))]
    private bool _bagliMi;

    [ObservableProperty]
    private bool _islemYapiliyorMu;

    [ObservableProperty]
    private string _hataMesaji = string.Empty;

    public event EventHandler<(SunucuKartViewModel Kart, ITransferProtocol? Protokol)>? BaglantiKuruldu;
    public event EventHandler<SunucuKartViewModel>? BaglantiKesildi;

    public SunucuKartViewModel(ServerProfile profil)
    { Profil = profil; }

    /// <summary>Profil güncellenince kart etiketlerini yenile.</summary>
    public void ProfilGuncel()
    {
        // Profil is a fixed reference, so a view does not re-read Profil.Ad/Host/Port on this
        // notice alone; the rail also puts the card back into its slot of the list.
        OnPropertyChanged(nameof(Profil));
        OnPropertyChanged(nameof(ProtokolEtiketi));
    }

    public string ProtokolEtiketi => Profil.Protokol switch
    {
        Protocol.Ftps => "FTPS",
        Protocol.Sftp => "SFTP",
        _             => "FTP"
    };

    public string DurumRengi => BagliMi ? "#A6E3A1" : "#6C7086";

    [RelayCommand]
    private async Task BaglanAsync()
    {
        // Ignores repeated clicks while a connect is running and when already connected.
        if (IslemYapiliyorMu || BagliMi) return;
        IslemYapiliyorMu = true;
        HataMesaji = string.Empty;

        try
        {
            // Any protocol value other than FTPS or SFTP connects over plain FTP, matching the
            // label below.
            _protokol = Profil.Protokol switch
            {
                Protocol.Ftps => new FtpsProtocol(),
                Protocol.Sftp => new SftpProtocol(),
                _             => new FtpProtocol()
            };
            await _protokol.BaglanAsync(Profil);

            BagliMi = true;
            // Raised only after a successful connect, passing the live protocol to listeners.
            BaglantiKuruldu?.Invoke(this, (this, _protokol));
        }
        catch (Exception ex)
        {
            HataMesaji = ex.Message;
            // A protocol created before a failed connect is disposed and dropped, so AktifProtokol
            // is null after a failure.
            if (_protokol != null)
            {
                await _protokol.DisposeAsync();
                _protokol = null;
            }
        }
        finally
        {
            IslemYapiliyorMu = false;
        }
    }

    [RelayCommand]
    private async Task BaglantiKesAsync()
    {
        if (!BagliMi || _protokol == null) return;
        // Errors while disconnecting are swallowed; the protocol is always disposed, the card is
        // marked disconnected and listeners are notified regardless.
        try { await _protokol.BaglantiKesAsync(); }
        catch { /* sessiz */ }
        finally
        {
            await _protokol.DisposeAsync();
            _protokol = null;
            BagliMi = false;
            BaglantiKesildi?.Invoke(this, this);
        }
    }

    public ITransferProtocol? AktifProtokol => _protokol;
}
