/*
 * Drives one file list, either the local file system or a remote server reached through an
 * ITransferProtocol, along with the address bar, breadcrumbs, history, drop-down and, on the local
 * side, a folder tree. Every navigation goes through DizineGitAsync: it lists the folder, then
 * refreshes the items, breadcrumbs, history and drop-down. Actions that change the server, such as
 * delete, new folder and the app_offline toggle, call the protocol and then re-list the current
 * folder. Transfer, rename and chmod are only raised as events for a subscriber to carry out. A
 * row whose path is "__YUKARI__" stands for the parent folder, and each action ignores that row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Tek bir dosya paneli: ya Windows dosya sistemi (yerel) ya da ITransferProtocol (uzak).
/// </summary>
public partial class FilePaneViewModel : ViewModelBase
{
    /// <summary>
    /// Null while the remote pane is disconnected; the remote listing and every server-changing
    /// command check it first.
    /// </summary>
    private ITransferProtocol? _protokol;

    public bool YerelMi { get; }
    public bool YerelDegil => !YerelMi;

    public string Baslik => YerelMi ? "💻 Bilgisayar" : "🌐 Sunucu";

    // Ağaçta bir düğüm seçildiğinde panelin o dizine gitmesini sağlayan callback.
    public Action<string>? AgacSecimCallback => (yol) => _ = DizineGitAsync(yol);

    /// <summary>
    /// Yerel panelde her zaman liste görünür. Uzak panelde yalnız bir sunucuya
    /// bağlı olduğumuzda liste görünür; değilse çerçeve "Sunucuya bağlanın"
    /// çağrısı taşır.
    /// </summary>
    public bool ListeGorulur => YerelMi || BagliMi;
    /// <summary>
    /// True only for a remote pane with no connection, so the local pane never shows the connect
    /// prompt.
    /// </summary>
    public bool BagliDegil => !YerelMi && !BagliMi;

    public ObservableCollection<DosyaOgesiViewModel> Ogeler { get; } = new();

    private string _mevcutDizin = string.Empty;
    public string MevcutDizin
    {
        get => _mevcutDizin;
        set => SetProperty(ref _mevcutDizin, value);
    }

    [ObservableProperty]
    private DosyaOgesiViewModel? _seciliOge;

    [ObservableProperty]
    private bool _yukleniyor;

    private string _hata = string.Empty;
    public string Hata
    {
        get => _hata;
        set => SetProperty(ref _hata, value);
    }

    [ObservableProperty]
    private bool _bagliMi;
    /// <summary>
    /// ListeGorulur and BagliDegil are computed from BagliMi and raise no change notice of their
    /// own, so this raises both whenever BagliMi changes.
    /// </summary>
    partial void OnBagliMiChanged(bool value)
    {
        OnPropertyChanged(nameof(ListeGorulur));
        OnPropertyChanged(nameof(BagliDegil));
    }

    /// <summary>Üstteki adres çubuğunda o an görüntülenen dizinin tam yolu (string olarak düzenlenebilir).</summary>
    private string _yolMetni = string.Empty;
    public string YolMetni
    {
        get => _yolMetni;
        set => SetProperty(ref _yolMetni, value);
    }

    /// <summary>Son gidilen dizinlerin liste geçmişi (en yenisi başta, yinelemesiz, en fazla 30 öğe).</summary>
    public ObservableCollection<string> YolGecmisi { get; } = new();

    /// <summary>
    /// Adres çubuğundaki ▼ açılır listesinin doldurulduğu kaynak — yerel sürücüler ve
    /// masaüstü/belgeler/indirilenler gibi özel klasörler (veya uzak sunucu için "/"),
    /// mevcut dizinin hiyerarşisi ve son gidilen yollar. Her dizine gidildiğinde yeniden hesaplanır.
    /// </summary>
    public ObservableCollection<string> YolDropdownListesi { get; } = new();

    /// <summary>Üstteki breadcrumb çubuğu — "C:\a\b" → [ "C:", "a", "b" ] gibi parçalar.</summary>
    public ObservableCollection<string> BreadcrumbParcalari { get; } = new();

    /// <summary>Solda gösterilen hiyerarşi ağacının kök düğümleri.</summary>
    public ObservableCollection<KlasorAgaciOgesiViewModel> AgacKokleri { get; } = new();

    public event EventHandler<TransferIstegi>? TransferIstendi;
    public event EventHandler<DosyaOgesiViewModel>? SunucuyaYukleIstendi;
    public event EventHandler<DosyaOgesiViewModel>? YenidenAdlandirIstendi;
    public event EventHandler<DosyaOgesiViewModel>? ChmodIstendi;

    /// <summary>
    /// The local pane counts as connected from the start and opens on the Desktop, or on the user
    /// profile when Desktop is empty or missing. The local listing has no await, so this
    /// fire-and-forget call has finished before the constructor returns. A remote pane only seeds
    /// the drop-down with "/".
    /// </summary>
    public FilePaneViewModel(bool yerelMi)
    {
        YerelMi = yerelMi;
        if (yerelMi)
        {
            BagliMi = true;
            AgacKokleriniDoldur();
            var baslangic = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (string.IsNullOrEmpty(baslangic) || !Directory.Exists(baslangic))
                baslangic = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _ = DizineGitAsync(baslangic);
        }
        else
        {
            YolDropdownListesiniGuncelle("/");
        }
    }

    /// <summary>
    /// The protocol must be stored and BagliMi set before navigating, because UzakDizinListeleAsync
    /// throws while _protokol is null.
    /// </summary>
    public async Task ProtokolBaglaAsync(ITransferProtocol protokol, string baslangicDizini = "/")
    {
        _protokol = protokol;
        BagliMi = true;
        await DizineGitAsync(baslangicDizini);
    }

    /// <summary>
    /// Clears the listing, current folder and breadcrumbs; the history and drop-down entries are
    /// left as they are.
    /// </summary>
    public void ProtokolBaglantiKes()
    {
        _protokol = null;
        BagliMi = false;
        Ogeler.Clear();
        MevcutDizin = string.Empty;
        BreadcrumbParcalari.Clear();
    }

    [RelayCommand]
    public async Task DizineGitAsync(string dizin)
    {
        // A navigation that starts while another is still listing is dropped, not queued; for
        // example, a click made during a slow remote listing has no effect.
        if (Yukleniyor) return;
        Yukleniyor = true;
        Hata = string.Empty;
        try
        {
            IReadOnlyList<DosyaOgesiViewModel> liste;
            if (YerelMi)
                liste = YerelDizinListele(dizin);
            else
                liste = await UzakDizinListeleAsync(dizin);

            // The pane changes only after the listing succeeded, so a failed path leaves the
            // current folder, its list and breadcrumbs as they were.
            Ogeler.Clear();
            MevcutDizin = dizin;
            YolMetni = dizin;
            BreadcrumbGuncelle(dizin);

            // Üst klasör ("..") öğesi yalnız kök dizinde değilken eklenir.
            bool kokMu = YerelMi ? new DirectoryInfo(dizin).Parent == null : (dizin.TrimEnd('/') == "" || dizin == "/");
            if (!kokMu)
                Ogeler.Add(new DosyaOgesiViewModel("[..] Üst Klasör", "__YUKARI__", true, -1, null));

            foreach (var oge in liste)
                Ogeler.Add(oge);

            YolGecmisiEkle(dizin);
            YolDropdownListesiniGuncelle(dizin);
        }
        catch (Exception ex)
        {
            Hata = ex.Message;
            // The address bar is put back to MevcutDizin, the last folder that listed.
            YolMetni = MevcutDizin;
        }
        finally
        {
            Yukleniyor = false;
        }
    }

    [RelayCommand]
    public async Task UstKlasoraGitAsync()
    {
        if (string.IsNullOrEmpty(MevcutDizin)) return;
        string ust;
        if (YerelMi)
        {
            var di = new DirectoryInfo(MevcutDizin);
            // At a local root Parent is null, so the same folder is listed again.
            ust = di.Parent?.FullName ?? MevcutDizin;
        }
        else
        {
            // Remote example: "/a/b/" trims to "/a/b", the last '/' is at index 2, so the parent
            // is "/a". For "/a" the index is 0, which gives "/".
            var temiz = MevcutDizin.TrimEnd('/');
            var son = temiz.LastIndexOf('/');
            ust = son <= 0 ? "/" : temiz[..son];
        }
        await DizineGitAsync(ust);
    }

    [RelayCommand]
    public async Task OgeAcAsync(DosyaOgesiViewModel? oge)
    {
        if (oge is null) return;
        if (oge.TamYol == "__YUKARI__")
        {
            await UstKlasoraGitAsync();
            return;
        }
        if (oge.KlasorMu)
        {
            await DizineGitAsync(oge.TamYol);
            return;
        }
        // Dosya açılınca doğrudan transfer istenir (yerel panelde yükle, uzak panelde indir).
        var yon = YerelMi ? TransferYonu.Yukleme : TransferYonu.Indirme;
        // Opening a file raises DirekTransferIstendi, not TransferIstendi, with upload direction
        // on the local pane and download on the remote one.
        DirekTransferIstendi?.Invoke(this, new TransferIstegi(oge, yon, MevcutDizin));
    }

    [RelayCommand]
    private void YenidenAdlandir(DosyaOgesiViewModel? oge)
    {
        if (oge is null || oge.TamYol == "__YUKARI__") return;
        YenidenAdlandirIstendi?.Invoke(this, oge);
    }

    [RelayCommand]
    private async Task SilAsync(DosyaOgesiViewModel? oge)
    {
        // Does nothing while no protocol is attached. The folder flag is passed so the protocol
        // can tell a folder from a file.
        if (oge is null || oge.TamYol == "__YUKARI__" || _protokol is null) return;
        try
        {
            await _protokol.SilAsync(oge.TamYol, oge.KlasorMu);
            await DizineGitAsync(MevcutDizin);
        }
        catch (Exception ex)
        {
            Hata = ex.Message;
        }
    }

    [RelayCommand]
    private async Task YeniKlasorAsync()
    {
        if (_protokol is null) return;
        // The name is always "yeni-klasor", appended to the current folder after trailing slashes
        // are trimmed, so "/" gives "/yeni-klasor".
        var yol = MevcutDizin.TrimEnd('/') + "/yeni-klasor";
        try
        {
            await _protokol.DizinOlusturAsync(yol);
            await DizineGitAsync(MevcutDizin);
        }
        catch (Exception ex)
        {
            Hata = ex.Message;
        }
    }

    [RelayCommand]
    private void SunucuyaYukle(DosyaOgesiViewModel? oge)
    {
        if (oge is null || oge.TamYol == "__YUKARI__") return;
        SunucuyaYukleIstendi?.Invoke(this, oge);
    }

    [RelayCommand]
    private void ChmodAc(DosyaOgesiViewModel? oge)
    {
        if (oge is null || oge.TamYol == "__YUKARI__") return;
        ChmodIstendi?.Invoke(this, oge);
    }

    [RelayCommand]
    private async Task AppOfflineAcKapatAsync()
    {
        if (_protokol is null) return;
        var appOfflineYolu = MevcutDizin.TrimEnd('/') + "/app_offline.htm";
        // Works as a toggle decided by the listing now shown, with a case-insensitive match on the
        // name: delete the file if it is listed, upload it if not.
        var mevcut = Ogeler.FirstOrDefault(o => o.Ad.Equals("app_offline.htm", StringComparison.OrdinalIgnoreCase));
        try
        {
            if (mevcut is not null)
            {
                await _protokol.SilAsync(appOfflineYolu, false);
            }
            else
            {
                // The page is written to a temp file because YukleAsync takes a local source path;
                // the temp file is deleted whether or not the upload succeeds.
                var gecici = Path.GetTempFileName();
                try
                {
                    await File.WriteAllTextAsync(gecici, "<!DOCTYPE html><html><body><h1>Bakım modunda, lütfen bekleyin...</h1></body></html>");
                    await _protokol.YukleAsync(gecici, appOfflineYolu, null);
                }
                finally
                {
                    File.Delete(gecici);
                }
            }
            await DizineGitAsync(MevcutDizin);
        }
        catch (Exception ex)
        {
            Hata = ex.Message;
        }
    }

    private IReadOnlyList<DosyaOgesiViewModel> YerelDizinListele(string dizin)
    {
        // An empty path or "\" lists drive roots as folder rows instead of reading a directory.
        if (string.IsNullOrEmpty(dizin) || dizin == "\\")
            return DriveInfo.GetDrives().Select(d => new DosyaOgesiViewModel(d.Name, d.RootDirectory.FullName, true, -1, null)).ToList();

        if (!Directory.Exists(dizin))
            throw new DirectoryNotFoundException($"Dizin bulunamadı: {dizin}");

        var liste = new List<DosyaOgesiViewModel>();
        // Folders are added before files. An entry whose info throws is skipped, so one unreadable
        // item does not fail the whole listing. Folders carry -1 as their size.
        foreach (var d in Directory.GetDirectories(dizin))
        {
            try
            {
                var info = new DirectoryInfo(d);
                liste.Add(new DosyaOgesiViewModel(info.Name, info.FullName, true, -1, info.LastWriteTime));
            }
            catch { /* erişim yok - atla */ }
        }
        foreach (var f in Directory.GetFiles(dizin))
        {
            try
            {
                var info = new FileInfo(f);
                liste.Add(new DosyaOgesiViewModel(info.Name, info.FullName, false, info.Length, info.LastWriteTime));
            }
            catch { /* erişim yok - atla */ }
        }
        return liste;
    }

    private async Task<IReadOnlyList<DosyaOgesiViewModel>> UzakDizinListeleAsync(string dizin)
    {
        if (_protokol is null) throw new InvalidOperationException("Sunucu bağlantısı yok.");
        var ogeler = await _protokol.ListeleAsync(dizin);
        return ogeler.Select(i => new DosyaOgesiViewModel(i)).ToList();
    }

    private void BreadcrumbGuncelle(string dizin)
    {
        BreadcrumbParcalari.Clear();
        if (string.IsNullOrEmpty(dizin)) return;
        if (YerelMi)
        {
            // Both separators are split, so "C:\a\b" becomes "C:", "a", "b".
            var parcalar = dizin.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parcalar)
                BreadcrumbParcalari.Add(p);
        }
        else
        {
            // Remote crumbs always start with "/"; "/a/b/" becomes "/", "a", "b".
            BreadcrumbParcalari.Add("/");
            var parcalar = dizin.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parcalar)
                BreadcrumbParcalari.Add(p);
        }
    }

    /// <summary>Seçili öğe için transfer isteği yayınlar.</summary>
    public void TransferBaslat(TransferYonu yon)
    {
        // TransferIstendi and DirekTransferIstendi carry the same payload but go to separate
        // subscribers; both need a real, non-parent selection.
        if (SeciliOge is null || SeciliOge.TamYol == "__YUKARI__") return;
        TransferIstendi?.Invoke(this, new TransferIstegi(SeciliOge, yon, MevcutDizin));
    }

    /// <summary>Seçili öğe için doğrudan transfer isteği yayınlar.</summary>
    public void DirekTransferBaslat(TransferYonu yon)
    {
        if (SeciliOge is null || SeciliOge.TamYol == "__YUKARI__") return;
        DirekTransferIstendi?.Invoke(this, new TransferIstegi(SeciliOge, yon, MevcutDizin));
    }

    public event EventHandler<TransferIstegi>? DirekTransferIstendi;
    public event EventHandler<DosyaOgesiViewModel>? DirekIndirIstendi;

    /// <summary>Verilen öğe için doğrudan indirme isteği yayınlar.</summary>
    public void DirekIndirBaslat(DosyaOgesiViewModel oge)
    {
        if (oge.TamYol == "__YUKARI__") return;
        DirekIndirIstendi?.Invoke(this, oge);
    }

    [RelayCommand]
    public async Task YenileAsync()
    {
        await DizineGitAsync(MevcutDizin);
    }

    [RelayCommand]
    public async Task YolMetnindenGitAsync()
    {
        // Surrounding spaces typed into the address bar are removed; a blank entry is ignored.
        var yol = YolMetni?.Trim();
        if (!string.IsNullOrEmpty(yol))
            await DizineGitAsync(yol);
    }

    [RelayCommand]
    public async Task GecmisTenGitAsync(string? yol)
    {
        if (!string.IsNullOrEmpty(yol))
            await DizineGitAsync(yol);
    }

    /// <summary>
    /// Açılır listeyi yeniden kurar: sabit klasörler (yerelde sürücüler ve özel klasörler, uzakta "/"),
    /// mevcut dizinin kökten yaprağa hiyerarşisi ve son gidilenler — yinelenenler büyük/küçük harf
    /// duyarsız olarak ayıklanır.
    /// </summary>
    private void YolDropdownListesiniGuncelle(string dizin)
    {
        YolDropdownListesi.Clear();
        // The drop-down drops duplicates case-insensitively, and the first occurrence keeps its
        // place. Fixed entries therefore come first, then the hierarchy, then history.
        var eklenenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Ekle(string? yol)
        {
            if (string.IsNullOrEmpty(yol)) return;
            if (eklenenler.Add(yol)) YolDropdownListesi.Add(yol);
        }

        if (YerelMi)
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // A drive whose root cannot be read is left out.
                try { Ekle(d.RootDirectory.FullName); } catch { }
            }
            foreach (var ozel in OzelKlasorler())
                Ekle(ozel);
        }
        else
        {
            Ekle("/");
        }

        // Hiyerarşiyi kökten yaprağa doğru ekle (açılır listede kökten aşağı sırayla da gözüksün).
        var hiyerarsi = new List<string>();
        if (YerelMi)
        {
            // Walks up with Path.GetDirectoryName until it returns null or the same string.
            // "C:\a\b" gives "C:\a\b", "C:\a", "C:\", and the list is then reversed so the root
            // comes first.
            string? x = dizin;
            while (!string.IsNullOrEmpty(x))
            {
                hiyerarsi.Add(x);
                var ust = Path.GetDirectoryName(x);
                if (ust is null || ust == x) break;
                x = ust;
            }
            hiyerarsi.Reverse();
        }
        else
        {
            // Remote example: "/a/b" adds "/a/b", then "/a", then "/"; after reversal the order is
            // "/", "/a", "/a/b". An empty or all-slash path gives only "/".
            var temiz = dizin.TrimEnd('/');
            if (string.IsNullOrEmpty(temiz)) temiz = "/";
            while (true)
            {
                hiyerarsi.Add(temiz == "" ? "/" : temiz);
                if (temiz == "/" || temiz == "") break;
                var son = temiz.LastIndexOf('/');
                temiz = son <= 0 ? "/" : temiz[..son];
            }
            hiyerarsi.Reverse();
        }
        foreach (var h in hiyerarsi) Ekle(h);

        foreach (var y in YolGecmisi) Ekle(y);
    }

    /// <summary>Masaüstü, belgeler, indirilenler ve resimler gibi var olan özel klasörler.</summary>
    private static IEnumerable<string> OzelKlasorler() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "İndirilenler"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
    }.Where(ozel => !string.IsNullOrEmpty(ozel) && Directory.Exists(ozel));

    /// <summary>Yerel ağacın köklerini sürücüler ve özel klasörlerle doldurur.</summary>
    private void AgacKokleriniDoldur()
    {
        // Drive roots come before special folders, and each node gets the selection callback so
        // clicking it navigates this pane.
        foreach (var d in DriveInfo.GetDrives())
        {
            try { AgacKokleri.Add(new KlasorAgaciOgesiViewModel(d.Name, d.RootDirectory.FullName, AgacDugumTuru.Surucu) { SecildiCallback = AgacSecimCallback }); }
            catch { }
        }
        foreach (var ozel in OzelKlasorler())
            AgacKokleri.Add(new KlasorAgaciOgesiViewModel(Path.GetFileName(ozel), ozel, AgacDugumTuru.Ozel) { SecildiCallback = AgacSecimCallback });
    }

    private void YolGecmisiEkle(string dizin)
    {
        if (string.IsNullOrEmpty(dizin)) return;
        // Revisiting the newest entry changes nothing. Any other visit moves that path to the
        // front, so [x, y, z] plus z becomes [z, x, y]. Removal here is case-sensitive, unlike the
        // drop-down.
        if (YolGecmisi.Count > 0 && YolGecmisi[0] == dizin) return;
        YolGecmisi.Remove(dizin);
        YolGecmisi.Insert(0, dizin);
        while (YolGecmisi.Count > 30) YolGecmisi.RemoveAt(YolGecmisi.Count - 1);
    }
}
