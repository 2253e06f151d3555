/*
 * Keeps the rail's list of server cards in step with a profile store: saved profiles are loaded
 * into Sunucular, and one set of dialog fields serves both adding and editing. A non-null
 * _duzenlenenKart puts that dialog in edit mode. Deletion is split into a request that remembers
 * the card and a confirm step that removes it, first from the store and then from the list. Every
 * card is built by KartOlustur, which passes its connection events up to this view model's own
 * events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Sol sunucu rayını temsil eder. Sunucu ekle/düzenle/sil/bağlan işlemlerini yönetir.
/// </summary>
public partial class SunucuRayViewModel : ViewModelBase
{
    /// <summary>
    /// Sunucular is changed only after the matching store call returns.
    /// </summary>
    private readonly IProfileStore _profileStore;

    /// <summary>Kart ViewModel'lerinden üst ViewModel'e bağlantı bildirimi.</summary>
    public event EventHandler<(SunucuKartViewModel Kart, ITransferProtocol? Protokol)>? BaglantiKuruldu;
    /// <summary>
    /// Raised with this view model as sender and carries the card whose connection ended.
    /// </summary>
    public event EventHandler<SunucuKartViewModel>? BaglantiKesildi;

    /// <summary>
    /// Holds one card per profile, in the store's order at load; cards added later are appended at
    /// the end.
    /// </summary>
    public ObservableCollection<SunucuKartViewModel> Sunucular { get; } = new();

    // ----------------------------------------------------------------
    // Sunucu ekle/düzenle diyaloğu alanları
    // ----------------------------------------------------------------

    [ObservableProperty] private bool _sunucuEkleDiyaloguAcik;
    /// <summary>
    /// Set to the add or edit title by the two commands that open the dialog.
    /// </summary>
    [ObservableProperty] private string _diyalogBaslik = "Sunucu Ekle";

    /// <summary>
    /// On save, a blank name falls back to the host, so a blank name with host "srv1" is stored as
    /// "srv1".
    /// </summary>
    [ObservableProperty] private string _yeniAd = string.Empty;
    [ObservableProperty] private string _yeniHost = string.Empty;
    [ObservableProperty] private int _yeniPort = 21;
    [ObservableProperty] private string _yeniKullaniciAdi = string.Empty;
    [ObservableProperty] private string _yeniSifre = string.Empty;
    /// <summary>
    /// Compared against the exact strings in ProtokolSecenekleri, and any other value is treated as
    /// FTP.
    /// </summary>
    [ObservableProperty] private string _yeniProtokolSecim = "FTP";
    [ObservableProperty] private string _yeniUzakDizin = "/";
    /// <summary>
    /// Null means no key file was chosen; a new dialog resets it to null.
    /// </summary>
    [ObservableProperty] private string? _yeniOzelAnahtar;

    /// <summary>
    /// These three strings are the keys matched by the switches in OnYeniProtokolSecimChanged,
    /// SunucuDuzenle and SunucuKaydetAsync.
    /// </summary>
    public IReadOnlyList<string> ProtokolSecenekleri { get; } = ["FTP", "FTPS", "SFTP"];

    /// <summary>
    /// CommunityToolkit calls this hook after the property's value changes, so choosing "FTPS" sets
    /// the port to 990 and any unmatched choice gives 21.
    /// </summary>
    partial void OnYeniProtokolSecimChanged(string value)
    {
        // Protokole göre varsayılan port
        YeniPort = value switch
        {
            "SFTP" => 22,
            "FTPS" => 990,
            _ => 21
        };
    }

    // ----------------------------------------------------------------
    // Sil diyalog alanları
    // ----------------------------------------------------------------

    [ObservableProperty] private bool _silOnayDiyaloguAcik;
    /// <summary>
    /// Set by SunucuSilOnayIste and read by SilOnaylaAsync; null means no deletion is pending.
    /// </summary>
    private SunucuKartViewModel? _silinecekKart;
    /// <summary>
    /// When non-null, SunucuKaydetAsync updates this card instead of creating a new profile.
    /// </summary>
    private SunucuKartViewModel? _duzenlenenKart;

    public SunucuRayViewModel(IProfileStore profileStore)
    {
        _profileStore = profileStore;
    }

    /// <summary>Uygulama açılışında kaydedilmiş profilleri yükler.</summary>
    public async Task ProfillerYukleAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the bound collection is changed
        // there.
        var profilList = await _profileStore.TumunuGetirAsync().ConfigureAwait(true);
        // Clearing first means a second call replaces the cards instead of duplicating them.
        Sunucular.Clear();
        foreach (var profil in profilList)
        {
            var kart = KartOlustur(profil);
            Sunucular.Add(kart);
        }
    }

    // ----------------------------------------------------------------
    // Komutlar — ekleme/düzenleme
    // ----------------------------------------------------------------

    [RelayCommand]
    private void SunucuEkleDiyaloguAc()
    {
        // Clearing the edit target makes the next save create a new profile.
        _duzenlenenKart = null;
        DiyalogBaslik = "Sunucu Ekle";
        YeniAd = string.Empty;
        YeniHost = string.Empty;
        YeniPort = 21;
        YeniKullaniciAdi = string.Empty;
        YeniSifre = string.Empty;
        YeniProtokolSecim = "FTP";
        YeniUzakDizin = "/";
        YeniOzelAnahtar = null;
        SunucuEkleDiyaloguAcik = true;
    }

    [RelayCommand]
    private void SunucuDuzenle(SunucuKartViewModel kart)
    {
        // The reference is kept so that saving writes into this card's own profile.
        _duzenlenenKart = kart;
        DiyalogBaslik = "Sunucu Düzenle";

        var p = kart.Profil;
        YeniAd = p.Ad;
        YeniHost = p.Host;
        YeniKullaniciAdi = p.KullaniciAdi;
        YeniSifre = p.Sifre;
        // Any enum value other than Sftp or Ftps is shown as FTP.
        YeniProtokolSecim = p.Protokol switch
        {
            Protocol.Sftp => "SFTP",
            Protocol.Ftps => "FTPS",
            _ => "FTP"
        };
        // Assigned after YeniProtokolSecim: setting the protocol fires OnYeniProtokolSecimChanged,
        // which writes the protocol default (22, 990 or 21), so the saved port must come last.
        YeniPort = p.Port;
        YeniUzakDizin = p.UzakBaslangicDizini;
        YeniOzelAnahtar = p.OzelAnahtarDosyasi;
        SunucuEkleDiyaloguAcik = true;
    }

    [RelayCommand]
    private void SunucuEkleDiyaloguKapat()
    {
        // The field values are not cleared here; the next opening command overwrites them.
        SunucuEkleDiyaloguAcik = false;
        _duzenlenenKart = null;
    }

    [RelayCommand]
    private async Task SunucuKaydetAsync()
    {
        // A host that is empty or only whitespace makes save do nothing and leaves the dialog
        // open.
        if (string.IsNullOrWhiteSpace(YeniHost))
            return;

        // For example, "SFTP" maps to Protocol.Sftp and any unmatched string maps to Protocol.Ftp.
        Protocol protokol = YeniProtokolSecim switch
        {
            "SFTP" => Protocol.Sftp,
            "FTPS" => Protocol.Ftps,
            _ => Protocol.Ftp
        };

        // Düzenleme modu
        if (_duzenlenenKart is not null)
        {
            // The card's own profile object is mutated in place; the card is put back into its
            // own slot below so that the rail redraws it with the new values.
            var profil = _duzenlenenKart.Profil;
            profil.Ad = string.IsNullOrWhiteSpace(YeniAd) ? YeniHost : YeniAd;
            profil.Host = YeniHost;
            profil.Port = YeniPort;
            profil.KullaniciAdi = YeniKullaniciAdi;
            profil.Sifre = YeniSifre;
            profil.Protokol = protokol;
            profil.UzakBaslangicDizini = YeniUzakDizin;
            profil.OzelAnahtarDosyasi = YeniOzelAnahtar;

            await _profileStore.KaydetAsync(profil).ConfigureAwait(true);
            // Called after the store write, so the card is only told about the change once the
            // save has succeeded.
            _duzenlenenKart.ProfilGuncel();
            Sunucular[Sunucular.IndexOf(_duzenlenenKart)] = _duzenlenenKart;
            // Leaving edit mode here keeps a later save from editing this card again.
            _duzenlenenKart = null;
        }
        else
        {
            // Yeni profil
            var profil = new ServerProfile
            {
                Ad = string.IsNullOrWhiteSpace(YeniAd) ? YeniHost : YeniAd,
                Host = YeniHost,
                Port = YeniPort,
                KullaniciAdi = YeniKullaniciAdi,
                Sifre = YeniSifre,
                Protokol = protokol,
                UzakBaslangicDizini = YeniUzakDizin,
                OzelAnahtarDosyasi = YeniOzelAnahtar
            };

            // The card is created only after the store accepts the profile.
            await _profileStore.KaydetAsync(profil).ConfigureAwait(true);

            var kart = KartOlustur(profil);
            Sunucular.Add(kart);
        }

        // Reached only after a successful save in either branch.
        SunucuEkleDiyaloguAcik = false;
    }

    // ----------------------------------------------------------------
    // Komutlar — silme
    // ----------------------------------------------------------------

    [RelayCommand]
    private void SunucuSilOnayIste(SunucuKartViewModel kart)
    {
        // Nothing is deleted yet; SilOnaylaAsync does the removal.
        _silinecekKart = kart;
        SilOnayDiyaloguAcik = true;
    }

    [RelayCommand]
    private void SilOnayIptal()
    {
        _silinecekKart = null;
        SilOnayDiyaloguAcik = false;
    }

    [RelayCommand]
    private async Task SilOnaylaAsync()
    {
        // Guards against a confirm with no pending card, for example after a cancel.
        if (_silinecekKart is null)
            return;

        // The profile is deleted from the store by its Id before the card leaves the list.
        await _profileStore.SilAsync(_silinecekKart.Profil.Id).ConfigureAwait(true);
        Sunucular.Remove(_silinecekKart);
        _silinecekKart = null;
        SilOnayDiyaloguAcik = false;
    }

    // ----------------------------------------------------------------
    // Yardımcı
    // ----------------------------------------------------------------

    private SunucuKartViewModel KartOlustur(ServerProfile profil)
    {
        // Loaded and newly added cards both pass through here, so each of them gets the event
        // forwarding.
        var kart = new SunucuKartViewModel(profil);
        // Re-raises each card's connection events with this view model as sender, so the parent
        // subscribes once here instead of to every card.
        kart.BaglantiKuruldu += (_, args) => BaglantiKuruldu?.Invoke(this, args);
        kart.BaglantiKesildi += (_, k) => BaglantiKesildi?.Invoke(this, k);
        return kart;
    }
}
