/*
 * Drives file transfers through the headless app's main view model against a live server: remote
 * file operations through dialogs, direct uploads and downloads with conflict questions, queue
 * ordering, skipping and completion events, and error logging. Each test starts from HazirlaAsync.
 * It connects, opens a fresh remote folder, and opens a temporary local folder containing a.txt
 * and klasor/b.txt.
 */
using Avalonia.Headless.XUnit;
using HizliFTP.App.ViewModels;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.Tests;

public class TransferTestleri
{
    private static async Task<(MainWindowViewModel vm, string yerel)> HazirlaAsync(Protocol tur = Protocol.Ftp)
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(tur);
        var yerel = TestUygulamasi.GeciciKlasor();
        Directory.CreateDirectory(Path.Combine(yerel, "klasor"));
        await File.WriteAllTextAsync(Path.Combine(yerel, "a.txt"), "yerel a");
        await File.WriteAllTextAsync(Path.Combine(yerel, "klasor", "b.txt"), "yerel b");
        // The local pane is moved into the prepared folder so selections by name find a.txt and
        // klasor.
        await vm.YerelPane.DizineGitAsync(yerel);
        return (vm, yerel);
    }

    /// <summary>
    /// This checks only the pane's current listing, so it becomes true only after the remote pane
    /// has refreshed.
    /// </summary>
    private static bool Uzakta(MainWindowViewModel vm, string ad) => vm.UzakPane.Ogeler.Any(o => o.Ad == ad);

    [AvaloniaTheory]
    [InlineData(Protocol.Ftp)]
    [InlineData(Protocol.Sftp)]
    public async Task Uzak_dosya_islemleri_diyaloglarla_calisir(Protocol tur)
    {
        var (vm, _) = await HazirlaAsync(tur);
        var uzak = vm.UzakPane;

        // The test depends on the default name "yeni-klasor" that the new folder receives.
        await uzak.YeniKlasorCommand.ExecuteAsync(null);
        await uzak.OgeAcCommand.ExecuteAsync(TestUygulamasi.Sec(uzak, "yeni-klasor"));
        Assert.EndsWith("/yeni-klasor", uzak.MevcutDizin);
        await uzak.UstKlasoraGitCommand.ExecuteAsync(null);

        // Renaming opens a dialog on the main view model; saving it must close the dialog and
        // refresh the list.
        uzak.YenidenAdlandirCommand.Execute(TestUygulamasi.Sec(uzak, "yeni-klasor"));
        Assert.True(vm.YenidenAdlandirDiyaloguAcik);
        vm.YenidenAdlandirYeniAd = "arsiv";
        await vm.YenidenAdlandirKaydetCommand.ExecuteAsync(null);
        Assert.False(vm.YenidenAdlandirDiyaloguAcik);
        Assert.True(Uzakta(vm, "arsiv"));

        // The first toggle creates app_offline.htm and the second, later on, removes it.
        await uzak.AppOfflineAcKapatCommand.ExecuteAsync(null);
        uzak.ChmodAcCommand.Execute(TestUygulamasi.Sec(uzak, "app_offline.htm"));
        vm.ChmodDeger = "640";
        await vm.ChmodUygulaCommand.ExecuteAsync(null);
        // The permission column may show octal or symbolic form depending on the protocol, so
        // either value is accepted.
        Assert.Contains(uzak.Ogeler.Single(o => o.Ad == "app_offline.htm").Izinler, new[] { "640", "rw-r-----" });
        await uzak.AppOfflineAcKapatCommand.ExecuteAsync(null);
        Assert.False(Uzakta(vm, "app_offline.htm"));

        await uzak.SilCommand.ExecuteAsync(TestUygulamasi.Sec(uzak, "arsiv"));
        Assert.False(Uzakta(vm, "arsiv"));
        Assert.Empty(uzak.Hata);
    }

    [AvaloniaFact]
    public async Task Dogrudan_yukleme_ve_indirme_cakismayi_sorar()
    {
        var (vm, yerel) = await HazirlaAsync();

        TestUygulamasi.Sec(vm.YerelPane, "a.txt");
        // The two uploads go through different entry points: the toolbar command uses the current
        // selection, and the pane command takes the item directly.
        vm.YuklemeBaslatCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => Uzakta(vm, "a.txt"));
        vm.YerelPane.SunucuyaYukleCommand.Execute(TestUygulamasi.Sec(vm.YerelPane, "klasor"));
        await TestUygulamasi.BekleAsync(() => Uzakta(vm, "klasor"));

        // Sunucudaki dosya yerelde de var: indirme sorar, "Atla" yerel dosyaya dokunmaz.
        await File.WriteAllTextAsync(Path.Combine(yerel, "a.txt"), "değişti");
        // The local a.txt now differs, so downloading it must raise the conflict dialog.
        vm.UzakPane.DirekIndirBaslat(TestUygulamasi.Sec(vm.UzakPane, "a.txt"));
        await TestUygulamasi.BekleAsync(() => vm.CakismaDiyalogu.Acik);
        Assert.Equal("a.txt", vm.CakismaDiyalogu.DosyaAdi);
        vm.CakismaDiyalogu.AtlaCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => vm.Log.Satirlar[^1].EndsWith("Atlandı: a.txt"));
        Assert.Equal("değişti", await File.ReadAllTextAsync(Path.Combine(yerel, "a.txt")));

        // Klasör indirmede "Hepsini yaz" yerel dosyanın üzerine yazar.
        await File.WriteAllTextAsync(Path.Combine(yerel, "klasor", "b.txt"), "değişti");
        TestUygulamasi.Sec(vm.UzakPane, "klasor");
        vm.IndirmeBaslatCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => vm.CakismaDiyalogu.Acik);
        vm.CakismaDiyalogu.HepsiniYazCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => vm.Log.Satirlar[^1].EndsWith("Tamamlandı: klasor"));
        // "Hepsini yaz" replaced the edited b.txt with the server copy, which still holds the
        // originally uploaded text.
        Assert.Equal("yerel b", await File.ReadAllTextAsync(Path.Combine(yerel, "klasor", "b.txt")));

        // Çift tıklanan yerel dosya yüklenir; sunucuda varsa "Üzerine yaz" ile değişir.
        await vm.YerelPane.OgeAcCommand.ExecuteAsync(TestUygulamasi.Sec(vm.YerelPane, "a.txt"));
        await TestUygulamasi.BekleAsync(() => vm.CakismaDiyalogu.Acik);
        vm.CakismaDiyalogu.UzerineYazCommand.Execute(null);
        // Size 9 is the UTF-8 length of "değişti": seven characters, of which ğ and ş take two
        // bytes each.
        await TestUygulamasi.BekleAsync(() => vm.UzakPane.Ogeler.Any(o => o.Ad == "a.txt" && o.Boyut == 9));

        // Cevap verilir verilmez aynı iş parçacığında sorulan sonraki soru da cevabını alır.
        Task<CakismaKarari>? sonraki = null;
        // The continuation runs synchronously inside the Atla answer and asks about d.txt before
        // the next command. The UzerineYaz answer must therefore reach a question opened during
        // the previous answer.
        _ = vm.CakismaDiyalogu.SorAsync("c.txt", false).ContinueWith(
            _ => sonraki = vm.CakismaDiyalogu.SorAsync("d.txt", false), TaskContinuationOptions.ExecuteSynchronously);
        vm.CakismaDiyalogu.AtlaCommand.Execute(null);
        vm.CakismaDiyalogu.UzerineYazCommand.Execute(null);
        Assert.Equal(TaskStatus.RanToCompletion, sonraki!.Status);
        Assert.Equal(CakismaKarari.UzerineYaz, sonraki.Result);
    }

    [AvaloniaFact]
    public async Task Kuyruk_isleri_sirayla_bitirir_ve_cakismada_atlar()
    {
        var (vm, yerel) = await HazirlaAsync();
        var kuyruk = vm.TransferKuyruk;
        var bitenler = new List<TransferYonu>();
        kuyruk.TransferBitti += bitenler.Add;

        TestUygulamasi.Sec(vm.YerelPane, "a.txt");
        vm.YerelPane.TransferBaslat(TransferYonu.Yukleme);
        // The missing yok.txt is logged and not queued, so only two jobs are expected.
        await vm.SurukleBirakYukleAsync(new[] { Path.Combine(yerel, "klasor"), Path.Combine(yerel, "yok.txt") });
        await TestUygulamasi.BekleAsync(() => kuyruk.Isler.Count == 2 && kuyruk.Isler.All(i => i.Durum == TransferStatus.Tamamlandi));
        Assert.Equal(100, kuyruk.Isler[0].IlerlemeYuzdesi);
        Assert.Contains(vm.Log.Satirlar, s => s.EndsWith("Dosya/klasör bulunamadı — " + Path.Combine(yerel, "yok.txt")));
        await TestUygulamasi.BekleAsync(() => Uzakta(vm, "klasor") && Uzakta(vm, "a.txt"));

        // With the local klasor gone, its download has no conflict, while a.txt does. HepsiniAtla
        // cancels that fourth job and leaves the third complete.
        Directory.Delete(Path.Combine(yerel, "klasor"), true);
        TestUygulamasi.Sec(vm.UzakPane, "klasor");
        vm.UzakPane.TransferBaslat(TransferYonu.Indirme);
        TestUygulamasi.Sec(vm.UzakPane, "a.txt");
        vm.UzakPane.TransferBaslat(TransferYonu.Indirme);
        await TestUygulamasi.BekleAsync(() => vm.CakismaDiyalogu.Acik);
        vm.CakismaDiyalogu.HepsiniAtlaCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => kuyruk.Isler.Count == 4 && kuyruk.Isler[3].Durum == TransferStatus.Iptal);
        Assert.Equal(TransferStatus.Tamamlandi, kuyruk.Isler[2].Durum);
        // The recreated b.txt holds the server's copy of the file.
        Assert.Equal("yerel b", await File.ReadAllTextAsync(Path.Combine(yerel, "klasor", "b.txt")));
        // Her toplu aktarım kuyruk boşalınca bir kez bildirilir.
        Assert.Equal(new[] { TransferYonu.Yukleme, TransferYonu.Indirme }, bitenler);
    }

    [AvaloniaFact]
    public async Task Kuyruk_hatayi_isler_ve_loglar()
    {
        var (vm, yerel) = await HazirlaAsync();
        // A missing remote file ends the job in the error state with a finish time set, already by
        // the time the await returns.
        await vm.TransferKuyruk.IndirmeEkleAsync(vm.UzakPane.MevcutDizin + "/olmayan.txt", Path.Combine(yerel, "olmayan.txt"), 5);
        var isl = vm.TransferKuyruk.Isler[^1];
        Assert.Equal(TransferStatus.Hata, isl.Durum);
        Assert.NotNull(isl.BitisZamani);
        // The first 11 characters of the log line are skipped so the check starts at the message
        // text.
        Assert.StartsWith("HATA: olmayan.txt — ", vm.Log.Satirlar[^1][11..]);
    }
}
