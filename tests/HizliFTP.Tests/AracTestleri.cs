/*
 * Headless Avalonia tests that drive the main view model, connected through the TestUygulamasi
 * helper, across bandwidth limits, the master password, profile export and import, folder
 * synchronization, the scheduler and FXP copies. Most checks compare the exact status texts the
 * view models produce, so a change to those Turkish messages must be mirrored here.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using HizliFTP.App.Views;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.Tests;

public class AracTestleri
{
    [AvaloniaFact]
    public async Task Bant_genisligi_siniri_ftp_yuklemesini_yavaslatir()
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(Protocol.Ftp);
        var bant = vm.BantGenisligi;
        bant.AcCommand.Execute(null);
        (bant.YuklemeLimitiKbs, bant.IndirmeLimitiKbs) = (20, 0);
        bant.UygulaCommand.Execute(null);
        // A zero download limit is shown as ∞, and applying the limits closes the panel.
        Assert.Equal("↑ 20 KB/s  ↓ ∞", bant.Bilgisi);
        Assert.False(bant.Acik);

        var yerel = Path.Combine(TestUygulamasi.GeciciKlasor(), "buyuk.bin");
        await File.WriteAllBytesAsync(yerel, new byte[60 * 1024]);
        // Uploads through the protocol directly, outside the transfer queue, so the limit is the
        // only thing slowing it down.
        var protokol = vm.SunucuRay.Sunucular[0].AktifProtokol!;
        var sure = System.Diagnostics.Stopwatch.StartNew();
        await protokol.YukleAsync(yerel, vm.UzakPane.MevcutDizin + "/buyuk.bin");
        Assert.True(sure.Elapsed.TotalSeconds > 1.5, sure.Elapsed.ToString());

        // Resetting and applying again must lift the limit, bringing the same upload under 1.5
        // seconds.
        bant.SifirlaCommand.Execute(null);
        bant.UygulaCommand.Execute(null);
        Assert.Equal("Sınırsız", bant.Bilgisi);
        sure.Restart();
        await protokol.YukleAsync(yerel, vm.UzakPane.MevcutDizin + "/buyuk.bin");
        Assert.True(sure.Elapsed.TotalSeconds < 1.5, sure.Elapsed.ToString());
    }

    [AvaloniaFact]
    public async Task Ana_parola_ayarlanir_kaldirilir_ve_hatalari_soyler()
    {
        // A separate profile file lets a second view model reopen the same saved data later.
        var dosya = Path.Combine(TestUygulamasi.GeciciKlasor(), "profiller.json");
        var vm = await TestUygulamasi.BagliViewModelAsync(Protocol.Ftp, TestUygulamasi.AnaViewModel(dosya));
        var ayarlar = vm.Ayarlar;
        Assert.False(ayarlar.AnaParolaSorAcik);
        ayarlar.AcCommand.Execute(null);
        ayarlar.AnaParolaAktif = true;
        // Empty input is rejected first and mismatched input next; success is reported only when
        // both fields match.
        await ayarlar.AnaParolaKaydetCommand.ExecuteAsync(null);
        Assert.Equal("Ana parola boş olamaz.", ayarlar.DurumMesaji);
        (ayarlar.AnaParola, ayarlar.AnaParolaTekrar) = ("bir", "iki");
        await ayarlar.AnaParolaKaydetCommand.ExecuteAsync(null);
        Assert.Equal("Parolalar eşleşmiyor.", ayarlar.DurumMesaji);

        ayarlar.AnaParolaTekrar = "bir";
        await ayarlar.AnaParolaKaydetCommand.ExecuteAsync(null);
        Assert.StartsWith("Ana parola ayarlandı.", ayarlar.DurumMesaji);
        // After saving, the entered password is cleared from the view model.
        Assert.Empty(ayarlar.AnaParola);

        // Aynı veriyle sonraki açılış ana parolayı sorar; yanlışı reddeder, doğrusuyla kayıtlı parola açılır.
        var sonraki = TestUygulamasi.AnaViewModel(dosya);
        // Waits until the new view model has read the data and opened the password prompt.
        await TestUygulamasi.BekleAsync(() => sonraki.Ayarlar.AnaParolaSorAcik);
        sonraki.Ayarlar.AnaParola = "iki";
        await sonraki.Ayarlar.AnaParolaAcCommand.ExecuteAsync(null);
        Assert.Equal("Ana parola yanlış.", sonraki.Ayarlar.DurumMesaji);
        // A wrong password leaves the prompt open.
        Assert.True(sonraki.Ayarlar.AnaParolaSorAcik);
        sonraki.Ayarlar.AnaParola = "bir";
        await sonraki.Ayarlar.AnaParolaAcCommand.ExecuteAsync(null);
        Assert.False(sonraki.Ayarlar.AnaParolaSorAcik);
        // Unlocking must restore the stored server password, which the successful connection below
        // confirms.
        await TestUygulamasi.BekleAsync(() => sonraki.SunucuRay.Sunucular.Count == 1 && sonraki.SunucuRay.Sunucular[0].Profil.Sifre == Sunucu.Sifre);
        await sonraki.SunucuRay.Sunucular[0].BaglanCommand.ExecuteAsync(null);
        Assert.True(sonraki.SunucuRay.Sunucular[0].BagliMi, sonraki.SunucuRay.Sunucular[0].HataMesaji);

        // Turning the option off on the first view model removes the master password; the test
        // also expects portable mode to be off.
        ayarlar.AnaParolaAktif = false;
        await ayarlar.AnaParolaKaydetCommand.ExecuteAsync(null);
        Assert.StartsWith("Ana parola kaldırıldı.", ayarlar.DurumMesaji);
        Assert.False(ayarlar.PortableMod);
    }

    [AvaloniaFact]
    public async Task Profiller_disa_aktarilir_ve_ice_aktarilanlar_rayda_hemen_gorunur()
    {
        // Export and import below both use this path, as the status text naming profiller.hftp
        // shows.
        SabitDosyaSecici.Yol = Path.Combine(TestUygulamasi.GeciciKlasor(), "profiller.hftp");
        var kaynak = TestUygulamasi.AnaViewModel();
        kaynak.SunucuRay.SunucuEkleDiyaloguAcCommand.Execute(null);
        kaynak.SunucuRay.YeniHost = Sunucu.Host;
        await kaynak.SunucuRay.SunucuKaydetCommand.ExecuteAsync(null);
        // Assigning the view model to a MainWindow runs OnDataContextChanged, which gives Ayarlar
        // its window reference before export.
        new MainWindow { DataContext = kaynak };
        (kaynak.Ayarlar.AnaParolaAktif, kaynak.Ayarlar.AnaParola) = (true, "aktarim");
        await kaynak.Ayarlar.DisaAktarCommand.ExecuteAsync(null);
        Assert.Equal("Profiller dışa aktarıldı: profiller.hftp", kaynak.Ayarlar.DurumMesaji);

        var hedef = TestUygulamasi.AnaViewModel();
        new MainWindow { DataContext = hedef };
        // Importing before the target has the same password set must fail with a wrong file
        // password.
        await hedef.Ayarlar.IceAktarCommand.ExecuteAsync(null);
        Assert.Equal("Hata: Dosya parolası yanlış.", hedef.Ayarlar.DurumMesaji);
        (hedef.Ayarlar.AnaParolaAktif, hedef.Ayarlar.AnaParola) = (true, "aktarim");
        await hedef.Ayarlar.IceAktarCommand.ExecuteAsync(null);
        Assert.Equal("1 profil içe aktarıldı.", hedef.Ayarlar.DurumMesaji);
        // The imported profile must appear in the server rail without a reload.
        await TestUygulamasi.BekleAsync(() => hedef.SunucuRay.Sunucular.Count == 1);
    }

    [AvaloniaFact]
    public async Task Senkronizasyon_farklari_listeler_ve_iki_yone_kopyalar()
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(Protocol.Sftp);
        var yerel = TestUygulamasi.GeciciKlasor();
        await File.WriteAllTextAsync(Path.Combine(yerel, "yerel.txt"), "y");
        await File.WriteAllTextAsync(Path.Combine(yerel, "uzak.txt"), "u");
        // Uploading uzak.txt and then deleting its local copy leaves one file only on the remote
        // side and one only on the local side.
        await vm.SunucuRay.Sunucular[0].AktifProtokol!.YukleAsync(Path.Combine(yerel, "uzak.txt"), vm.UzakPane.MevcutDizin + "/uzak.txt");
        File.Delete(Path.Combine(yerel, "uzak.txt"));
        await vm.YerelPane.DizineGitAsync(yerel);

        vm.SenkronizasyonAcCommand.Execute(null);
        var senk = vm.Senkronizasyon;
        Assert.True(senk.Acik);
        await senk.KarsilastirCommand.ExecuteAsync(null);
        // Order() sorts the labels so the check does not depend on the list's order.
        Assert.Equal(new[] { "Sadece Uzakta", "Sadece Yerelde" }, senk.Farklar.Select(f => f.DurumMetni).Order());

        // With nothing selected, syncing must refuse with a message.
        senk.SecimiKaldirCommand.Execute(null);
        await senk.SenkronizeEtCommand.ExecuteAsync("uzaga");
        Assert.Equal("Senkronize edilecek dosya seçilmedi.", senk.Durum);

        senk.TumunuSecCommand.Execute(null);
        await senk.SenkronizeEtCommand.ExecuteAsync("uzaga");
        // RunJobs processes work queued on the UI thread, such as progress updates, before the
        // percentage and status are checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((100, "Senkronizasyon tamamlandı (2 dosya)."), (senk.IlerlemeYuzdesi, senk.Durum));
        // Syncing toward the local side brings uzak.txt back with its content, after which a new
        // comparison finds no differences.
        await senk.SenkronizeEtCommand.ExecuteAsync("yerele");
        Assert.Equal("u", await File.ReadAllTextAsync(Path.Combine(yerel, "uzak.txt")));
        await senk.KarsilastirCommand.ExecuteAsync(null);
        Assert.Equal("Klasörler aynı — fark yok.", senk.Durum);
    }

    [AvaloniaFact]
    public async Task Zamanlayici_gorevi_zamaninda_sunucuya_gonderir()
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(Protocol.Ftp);
        var zaman = vm.Zamanlayici;
        var yerel = TestUygulamasi.GeciciKlasor();
        await File.WriteAllTextAsync(Path.Combine(yerel, "plan.txt"), "p");
        zaman.AcCommand.Execute(null);
        // Adding a task before folders and a time are set must not create one.
        zaman.GorevEkleCommand.Execute(null);
        Assert.Empty(zaman.Gorevler);

        (zaman.YerelKlasor, zaman.UzakKlasor) = (yerel, vm.UzakPane.MevcutDizin);
        // One minute ahead in HH:mm form is at most a minute away: at 12:00:30 it gives "12:01",
        // 30 seconds later.
        zaman.ZamanDegeri = DateTime.Now.AddMinutes(1).ToString("HH:mm");
        zaman.GorevEkleCommand.Execute(null);
        var gorev = Assert.Single(zaman.Gorevler);
        Assert.Equal("1 görev tanımlı", zaman.DurumMetni);
        Assert.True(zaman.GorevAktif);

        // The second argument lengthens the wait so the scheduled minute can arrive.
        await TestUygulamasi.BekleAsync(() => gorev.SonDurum.StartsWith("OK"), 75);
        Assert.Equal("OK — 1 dosya işlendi", gorev.SonDurum);
        await vm.UzakPane.YenileAsync();
        // Refreshes the remote pane and selects plan.txt by name, the file the task was set to
        // send.
        TestUygulamasi.Sec(vm.UzakPane, "plan.txt");

        zaman.GorevSilCommand.Execute(gorev);
        Assert.Equal("Görev yok", zaman.DurumMetni);
    }

    [AvaloniaFact]
    public async Task Fxp_iki_bagli_sunucu_arasinda_kopyalar()
    {
        var vm = await TestUygulamasi.BagliViewModelAsync(Protocol.Ftp);
        var kaynakDizin = vm.UzakPane.MevcutDizin;
        // With only one connected server, FXP must refuse because it needs two.
        vm.FxpTransferBaslatCommand.Execute(null);
        Assert.StartsWith("FXP: En az iki", vm.DurumMesaji);

        var yerel = Path.Combine(TestUygulamasi.GeciciKlasor(), "fxp.txt");
        await File.WriteAllTextAsync(yerel, "fxp");
        await vm.SunucuRay.Sunucular[0].AktifProtokol!.YukleAsync(yerel, kaynakDizin + "/fxp.txt");
        // Connects a second FTP server into the same view model; the remote pane's directory read
        // next becomes the target folder.
        await TestUygulamasi.BagliViewModelAsync(Protocol.Ftp, vm, ikinci: true);
        var hedefDizin = vm.UzakPane.MevcutDizin;
        // Returns the pane to the source folder and selects the file so the FXP dialog takes it as
        // the source path.
        await vm.UzakPane.DizineGitAsync(kaynakDizin);
        TestUygulamasi.Sec(vm.UzakPane, "fxp.txt");

        vm.FxpTransferBaslatCommand.Execute(null);
        var fxp = vm.FxpTransfer;
        Assert.True(fxp.Acik);
        Assert.Equal(kaynakDizin + "/fxp.txt", fxp.KaynakDosyaYolu);
        (fxp.KaynakSunucu, fxp.HedefSunucu) = (fxp.BagliSunucular[0], fxp.BagliSunucular[0]);
        await fxp.FxpBaslatCommand.ExecuteAsync(null);
        Assert.Equal("Kaynak ve hedef aynı sunucu olamaz.", fxp.DurumMetni);

        fxp.HedefSunucu = fxp.BagliSunucular[1];
        fxp.HedefDosyaYolu = hedefDizin + "/fxp.txt";
        await fxp.FxpBaslatCommand.ExecuteAsync(null);
        Assert.Equal("FXP tamamlandı: fxp.txt", fxp.DurumMetni);
        // The copy is confirmed by checking that the file exists on the second server.
        Assert.True(await vm.SunucuRay.Sunucular[1].AktifProtokol!.UzaktaVarMiAsync(hedefDizin + "/fxp.txt"));
    }
}
