/*
 * Exercises the headless Avalonia UI through the main window and view models: pane binding and
 * theme toggling, language switching, the log panel, adding, editing and deleting server profiles
 * with encrypted storage, connecting and disconnecting cards for each protocol, a wrong password,
 * and local pane navigation including the folder tree. Tests that need the visual tree show a
 * MainWindow and close it at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HizliFTP.App.ViewModels;
using HizliFTP.App.Views;
using HizliFTP.Core.Models;
using HizliFTP.Core.Services;

namespace HizliFTP.Tests;

public class UygulamaTestleri
{
    [AvaloniaFact]
    public void Pencere_panelleri_baglar_ve_tema_degisir()
    {
        var vm = TestUygulamasi.AnaViewModel();
        var pencere = new MainWindow { DataContext = vm };
        // Showing the window builds the visual tree that the pane and TextBlock lookups search.
        pencere.Show();

        Assert.Equal("⚡ Hızlı FTP", pencere.Title);
        var paneller = pencere.GetVisualDescendants().OfType<FilePaneView>().Select(p => p.DataContext).ToList();
        // The panes appear in visual order, local first and then remote.
        Assert.Equal(new object[] { vm.YerelPane, vm.UzakPane }, paneller);
        Assert.Same(pencere, vm.Ayarlar.PencereReferansi);
        Assert.True(vm.UzakPane.BagliDegil);

        // The first toggle is expected to give Light and the second Dark again, so the app starts
        // in Dark.
        vm.TemaToggleCommand.Execute(null);
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        vm.TemaToggleCommand.Execute(null);
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        pencere.Close();
    }

    [AvaloniaFact]
    public async Task Dil_secimi_basligi_degistirir()
    {
        var vm = TestUygulamasi.AnaViewModel();
        Assert.Equal("⚡ Hızlı FTP", vm.Baslik);

        await vm.DilSecAsync("en");
        Assert.Equal("⚡ Fast FTP", vm.Baslik);
        Assert.Equal("en", vm.SeciliDil);
        await vm.DilSecAsync("de");
        Assert.Equal("⚡ Schnelles FTP", vm.Baslik);
    }

    [AvaloniaFact]
    public void Log_satiri_panele_ulasir_ve_temizlenir()
    {
        var vm = TestUygulamasi.AnaViewModel();
        var eklendi = 0;
        vm.LogPanel.SatirEklendi += (_, _) => eklendi++;

        // A log error reaches the log panel with a prefix before the message, and SatirEklendi
        // fires exactly once.
        vm.Log.Hata("HATA: deneme");
        Assert.EndsWith("HATA: deneme", vm.LogPanel.Satirlar[^1]);
        Assert.Equal(1, eklendi);

        vm.LogPanel.TemizleCommand.Execute(null);
        Assert.Empty(vm.LogPanel.Satirlar);
    }

    [AvaloniaFact]
    public async Task Sunucu_profili_eklenir_duzenlenir_silinir_ve_sifreli_saklanir()
    {
        var dosya = Path.Combine(TestUygulamasi.GeciciKlasor(), "profiller.json");
        var vm = new MainWindowViewModel(new LocalizationService(), new SifreliProfileStore(dosyaYolu: dosya));
        var ray = vm.SunucuRay;
        var pencere = new MainWindow { DataContext = vm };
        pencere.Show();

        ray.SunucuEkleDiyaloguAcCommand.Execute(null);
        // Choosing a protocol fills in its default port.
        ray.YeniProtokolSecim = "SFTP";
        Assert.Equal(22, ray.YeniPort);
        ray.YeniProtokolSecim = "FTPS";
        Assert.Equal(990, ray.YeniPort);
        // Saving without a host is rejected: the dialog stays open and no server is added.
        await ray.SunucuKaydetCommand.ExecuteAsync(null);
        Assert.True(ray.SunucuEkleDiyaloguAcik);
        Assert.Empty(ray.Sunucular);

        (ray.YeniHost, ray.YeniPort, ray.YeniSifre) = ("127.0.0.1", 2990, "gizli-parola");
        await ray.SunucuKaydetCommand.ExecuteAsync(null);
        var kart = Assert.Single(ray.Sunucular);
        Assert.Equal(("127.0.0.1", 2990, "FTPS"), (kart.Profil.Ad, kart.Profil.Port, kart.ProtokolEtiketi));
        Assert.DoesNotContain("gizli-parola", await File.ReadAllTextAsync(dosya));

        ray.SunucuDuzenleCommand.Execute(kart);
        Assert.Equal("Sunucu Düzenle", ray.DiyalogBaslik);
        ray.YeniAd = "Yerel";
        await ray.SunucuKaydetCommand.ExecuteAsync(null);
        // Running pending dispatcher jobs lets the binding show the new name before the TextBlock
        // search.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(pencere.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Yerel");
        // A second view model on the same file loads its profiles asynchronously, hence the wait,
        // and must decrypt the saved password.
        var yeniden = TestUygulamasi.AnaViewModel(dosya);
        await TestUygulamasi.BekleAsync(() => yeniden.SunucuRay.Sunucular.Count == 1);
        Assert.Equal(("Yerel", "gizli-parola"), (yeniden.SunucuRay.Sunucular[0].Profil.Ad, yeniden.SunucuRay.Sunucular[0].Profil.Sifre));
        // Yeni açılışta panel FTP'den başlar; düzenleme kayıtlı portu protokol varsayılanına çevirmez.
        yeniden.SunucuRay.SunucuDuzenleCommand.Execute(yeniden.SunucuRay.Sunucular[0]);
        Assert.Equal(2990, yeniden.SunucuRay.YeniPort);

        // Cancelling the delete confirmation keeps the server; confirming removes it and closes
        // the dialog.
        ray.SunucuSilOnayIsteCommand.Execute(kart);
        ray.SilOnayIptalCommand.Execute(null);
        Assert.Single(ray.Sunucular);
        ray.SunucuSilOnayIsteCommand.Execute(kart);
        await ray.SilOnaylaCommand.ExecuteAsync(null);
        Assert.Empty(ray.Sunucular);
        Assert.False(ray.SilOnayDiyaloguAcik);
        pencere.Close();
    }

    [AvaloniaTheory]
    [InlineData(Protocol.Ftp)]
    [InlineData(Protocol.Ftps)]
    [InlineData(Protocol.Sftp)]
    public async Task Kart_baglanir_ve_baglanti_kesilince_uzak_panel_bosalir(Protocol tur)
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(tur);
        var kart = vm.SunucuRay.Sunucular[0];
        Assert.True(vm.UzakPane.ListeGorulur);
        // The FXP list gains the connected server for FTP and FTPS but not for SFTP.
        Assert.Equal(tur != Protocol.Sftp, vm.FxpTransfer.BagliSunucular.Count == 1);

        await kart.BaglantiKesCommand.ExecuteAsync(null);
        Assert.True(vm.UzakPane.BagliDegil);
        Assert.Empty(vm.UzakPane.Ogeler);
        Assert.Empty(vm.FxpTransfer.BagliSunucular);
        await vm.YerelPane.DizineGitAsync(TestUygulamasi.GeciciKlasor());
        File.WriteAllText(Path.Combine(vm.YerelPane.MevcutDizin, "a.txt"), "a");
        await vm.YerelPane.YenileAsync();
        TestUygulamasi.Sec(vm.YerelPane, "a.txt");
        // After disconnecting, an upload is refused with a status message instead of being queued.
        vm.YuklemeBaslatCommand.Execute(null);
        Assert.Equal("Önce bir sunucuya bağlanın.", vm.DurumMesaji);
    }

    [AvaloniaFact]
    public async Task Kart_yanlis_parolada_hata_gosterir()
    {
        // The card is tested on its own, without a main view model.
        var kart = new SunucuKartViewModel(Sunucu.Profil(Protocol.Sftp));
        kart.Profil.Sifre = "yanlis";
        await kart.BaglanCommand.ExecuteAsync(null);
        Assert.False(kart.BagliMi);
        Assert.NotEmpty(kart.HataMesaji);
        // A failed login leaves no active protocol behind.
        Assert.Null(kart.AktifProtokol);
    }

    [AvaloniaFact]
    public async Task Yerel_panel_gezinir_ve_agac_klasor_acar()
    {
        var vm = TestUygulamasi.AnaViewModel();
        var pane = vm.YerelPane;
        // The local pane starts in the user profile folder, which is loaded asynchronously.
        await TestUygulamasi.BekleAsync(() => pane.MevcutDizin == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var kok = TestUygulamasi.GeciciKlasor();
        Directory.CreateDirectory(Path.Combine(kok, "alt"));

        pane.YolMetni = kok;
        await pane.YolMetnindenGitCommand.ExecuteAsync(null);
        // The first entry is the parent-folder item; opening it later returns to kok.
        Assert.Equal("[..] Üst Klasör", pane.Ogeler[0].Ad);
        await pane.OgeAcCommand.ExecuteAsync(TestUygulamasi.Sec(pane, "alt"));
        Assert.Equal(Path.Combine(kok, "alt"), pane.MevcutDizin);
        Assert.Contains(kok, pane.YolDropdownListesi);
        Assert.Equal("alt", pane.BreadcrumbParcalari[^1]);
        await pane.OgeAcCommand.ExecuteAsync(pane.Ogeler[0]);
        Assert.Equal(kok, pane.MevcutDizin);

        // The "-yok" suffix names a folder that does not exist.
        await pane.DizineGitAsync(kok + "-yok");
        Assert.Contains("bulunamadı", pane.Hata);
        // Açılamayan yol paneli değiştirmez: yol çubuğu ve liste son açılan klasörde kalır.
        Assert.Equal((kok, kok, "alt"), (pane.MevcutDizin, pane.YolMetni, pane.Ogeler[^1].Ad));
        // Navigating from history clears the earlier error.
        await pane.GecmisTenGitCommand.ExecuteAsync(kok);
        Assert.Empty(pane.Hata);

        // The root drive node "/" and the /tmp child assume a Unix-like file system.
        var kokDugum = pane.AgacKokleri.First(d => d.Tur == AgacDugumTuru.Surucu && d.TamYol == "/");
        await kokDugum.GenisletAsync(pane.AgacSecimCallback);
        var tmp = kokDugum.AltOgeler.Single(d => d.Ad == "tmp");
        // Calling the node's selection callback is what moves the pane to that folder.
        tmp.SecildiCallback!(tmp.TamYol);
        await TestUygulamasi.BekleAsync(() => pane.MevcutDizin == "/tmp");
    }
}
