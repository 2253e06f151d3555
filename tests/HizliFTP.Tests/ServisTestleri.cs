/*
 * Exercises the core services against a live FTP server and temporary folders: sync comparison
 * applied in both directions, the encrypted profile store (save, delete, export and import,
 * master-password change, migration of a legacy plain file into the portable data folder), data
 * folder resolution, string encryption, bandwidth throttling and translation fallback. Several
 * tests change HOME or write files next to the test binaries and restore them in finally blocks.
 * This is workable because the assembly attribute in TestUygulamasi.cs disables test
 * parallelization.
 */
using HizliFTP.Core.Models;
using HizliFTP.Core.Services;

namespace HizliFTP.Tests;

public class ServisTestleri
{
    [Fact]
    public async Task Senkronizasyon_farklari_bulur_ve_iki_yone_uygular()
    {
        // await using disposes the connection when the test ends, after the remote folder is
        // deleted at the end.
        await using var p = await Sunucu.BaglanAsync(Protocol.Ftp);
        var yerel = TestUygulamasi.GeciciKlasor();
        var uzak = Sunucu.UzakYol("senkron");
        await p.DizinOlusturAsync(uzak);
        await File.WriteAllTextAsync(Path.Combine(yerel, "ortak.txt"), "aynı");
        await p.YukleAsync(Path.Combine(yerel, "ortak.txt"), uzak + "/ortak.txt");
        // Only ortak.txt has been uploaded so far, so entry [0] is its listing. Copying the server
        // timestamp onto the local copy makes the two sides match, and the expected result of two
        // differences depends on ortak.txt counting as unchanged.
        File.SetLastWriteTimeUtc(Path.Combine(yerel, "ortak.txt"), (await p.ListeleAsync(uzak))[0].SonDegistirme!.Value);
        await File.WriteAllTextAsync(Path.Combine(yerel, "yerel.txt"), "yerelde");
        await File.WriteAllTextAsync(Path.Combine(yerel, "uzak.txt"), "uzakta");
        await p.YukleAsync(Path.Combine(yerel, "uzak.txt"), uzak + "/uzak.txt");
        // Uploading and then deleting uzak.txt locally leaves it only on the server, while
        // yerel.txt is never uploaded.
        File.Delete(Path.Combine(yerel, "uzak.txt"));
        var servis = new SenkronizasyonServisi();

        var farklar = await servis.KarsilastirAsync(yerel, uzak, p);
        // The pairs are sorted by name so the check does not depend on listing order.
        Assert.Equal(new[] { ("uzak.txt", SenkronDurum.SadaceUzakta), ("yerel.txt", SenkronDurum.SadaceYerelde) },
            farklar.Select(f => (f.DosyaAdi, f.Durum)).OrderBy(x => x.DosyaAdi));

        var raporlar = new List<(int, int, string)>();
        // Syncing local to remote uploads yerel.txt and leaves uzak.txt alone; the next two
        // asserts check both. Each progress report is collected, and the last one is expected to
        // be (2, 2, "") for the two differences.
        await servis.SenkronizeEtAsync(farklar, SenkronYon.YereldenUzaga, p, new SyncIlerleme<(int, int, string)>(raporlar.Add));
        Assert.True(await p.UzaktaVarMiAsync(uzak + "/yerel.txt"));
        Assert.False(File.Exists(Path.Combine(yerel, "uzak.txt")));
        Assert.Equal((2, 2, ""), raporlar[^1]);

        // The same difference list is reused in the opposite direction, which downloads uzak.txt;
        // no progress reporter is given.
        await servis.SenkronizeEtAsync(farklar, SenkronYon.UzaktanYerele, p);
        Assert.Equal("uzakta", await File.ReadAllTextAsync(Path.Combine(yerel, "uzak.txt")));
        await p.SilAsync(uzak, true);
    }

    [Fact]
    public async Task Profil_deposu_kaydeder_siler_ve_sifreli_tutar()
    {
        var dosya = Path.Combine(TestUygulamasi.GeciciKlasor(), "profiller.json");
        var depo = new SifreliProfileStore(dosyaYolu: dosya);
        var profil = Sunucu.Profil(Protocol.Sftp);
        await depo.KaydetAsync(profil);
        profil.Ad = "yeni ad";
        // Saving the same profile again after renaming must replace the entry rather than add one,
        // because the next check expects a single profile.
        await depo.KaydetAsync(profil);

        var tumu = await depo.TumunuGetirAsync();
        Assert.Equal(("yeni ad", Sunucu.Sifre), (Assert.Single(tumu).Ad, tumu[0].Sifre));
        // The password must not appear in plain text anywhere in the file.
        Assert.DoesNotContain(Sunucu.Sifre, await File.ReadAllTextAsync(dosya));
        Assert.Equal(Protocol.Sftp, (await depo.GetirAsync(profil.Id))!.Protokol);

        // Ana parolasız anahtar kullanıcının veri klasöründedir: dosya başka bir veri klasörüyle açılmaz.
        var ev = Environment.GetEnvironmentVariable("HOME");
        // Pointing HOME at an empty folder hides the key from a second store. The profile still
        // loads, but its password comes back as an empty string instead of throwing. HOME is
        // restored in finally even when the assert fails.
        Environment.SetEnvironmentVariable("HOME", TestUygulamasi.GeciciKlasor());
        try { Assert.Equal(string.Empty, (await new SifreliProfileStore(dosyaYolu: dosya).GetirAsync(profil.Id))!.Sifre); }
        finally { Environment.SetEnvironmentVariable("HOME", ev); }

        await depo.SilAsync(profil.Id);
        Assert.Empty(await depo.TumunuGetirAsync());
    }

    [Fact]
    public async Task Disa_ve_ice_aktarma_aktarim_parolasini_ister()
    {
        var klasor = TestUygulamasi.GeciciKlasor();
        // Kaynağın ana parolası hedefte yoktur; parolalar yalnız aktarım parolasıyla açılmalı.
        var kaynak = new SifreliProfileStore(dosyaYolu: Path.Combine(klasor, "a.json"), "kaynak-ana");
        await kaynak.KaydetAsync(Sunucu.Profil(Protocol.Ftp));
        var hftp = Path.Combine(klasor, "profiller.hftp");
        // The export is protected only by the transfer password "aktarim".
        await kaynak.DisaAktarAsync(hftp, "aktarim");

        var hedef = new SifreliProfileStore(dosyaYolu: Path.Combine(klasor, "b.json"));
        // A wrong transfer password throws. The later Single check also shows that this failed
        // attempt added no profile.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => hedef.IceAktarAsync(hftp, "yanlis"));
        // The return value is the number of imported profiles.
        Assert.Equal(1, await hedef.IceAktarAsync(hftp, "aktarim"));
        Assert.Equal(Sunucu.Sifre, Assert.Single(await hedef.TumunuGetirAsync()).Sifre);
    }

    [Fact]
    public async Task Ana_parola_degisince_profiller_yeni_parolayla_acilir()
    {
        var dosya = Path.Combine(TestUygulamasi.GeciciKlasor(), "profiller.json");
        var depo = new SifreliProfileStore(dosyaYolu: dosya);
        await depo.KaydetAsync(Sunucu.Profil(Protocol.Ftp));

        // After re-encryption, a store opened with the new master password reads the password,
        // while one opened without it gets an empty string.
        await depo.AnaParolaDegistirAsync("ana-parola");
        Assert.Equal(Sunucu.Sifre, (await new SifreliProfileStore(dosyaYolu: dosya, "ana-parola").TumunuGetirAsync())[0].Sifre);
        Assert.Equal(string.Empty, (await new SifreliProfileStore(dosyaYolu: dosya).TumunuGetirAsync())[0].Sifre);
    }

    [Fact]
    public async Task Eski_duz_profil_dosyasi_tasinabilir_veri_klasorune_sifreli_tasinir()
    {
        var program = AppContext.BaseDirectory;
        var eski = Path.Combine(program, "profiller.json");
        // An empty portable.txt beside the binaries is what the next assert expects to switch on
        // portable mode. The legacy file keeps its password unencrypted under "duzSifre".
        await File.WriteAllTextAsync(Path.Combine(program, "portable.txt"), "");
        await File.WriteAllTextAsync(eski, "[{\"ad\":\"eski\",\"host\":\"127.0.0.1\",\"duzSifre\":\"gizli\"}]");
        try
        {
            Assert.True(PortableModServisi.PortableMod);
            var depo = new SifreliProfileStore();
            // The old file disappears once migration has run, so the test polls for that instead
            // of assuming it is finished when the constructor returns.
            await TestUygulamasi.BekleAsync(() => !File.Exists(eski));

            Assert.Equal(Path.Combine(program, "Veri"), PortableModServisi.VeriDizini);
            Assert.Equal("gizli", Assert.Single(await depo.TumunuGetirAsync()).Sifre);
            // The migrated password is readable through the store but is encrypted in the new
            // file, and the original is kept as a .bak copy.
            Assert.DoesNotContain("gizli", await File.ReadAllTextAsync(PortableModServisi.DosyaYolu("profiller.json")));
            Assert.True(File.Exists(eski + ".bak"));
        }
        finally
        {
            // Cleanup removes the marker, the backup and the Veri folder so later tests are not
            // run in portable mode.
            File.Delete(Path.Combine(program, "portable.txt"));
            File.Delete(eski + ".bak");
            Directory.Delete(Path.Combine(program, "Veri"), true);
        }
    }

    [Fact]
    public void Veri_klasoru_config_klasoru_yokken_de_kullanici_verisindedir()
    {
        var ev = Environment.GetEnvironmentVariable("HOME");
        var yeniEv = TestUygulamasi.GeciciKlasor();
        Environment.SetEnvironmentVariable("HOME", yeniEv);
        try
        {
            // The fresh home has no .config folder, yet the data directory still resolves beneath
            // it.
            Assert.Equal(Path.Combine(yeniEv, ".config", "HizliFTP"), PortableModServisi.VeriDizini);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", ev);
        }
    }

    [Fact]
    public void Sifreleme_yanlis_anahtarda_null_doner()
    {
        var sifreli = SifrelemeServisi.Sifrele("parola", "anahtar");
        // Encrypting the same input twice gives different output, so equality of ciphertexts
        // cannot be used to compare passwords.
        Assert.NotEqual(sifreli, SifrelemeServisi.Sifrele("parola", "anahtar"));
        Assert.Equal("parola", SifrelemeServisi.Coz(sifreli, "anahtar"));
        // A wrong key, or no key at all, yields null rather than an exception.
        Assert.Null(SifrelemeServisi.Coz(sifreli, "baska"));
        Assert.Null(SifrelemeServisi.Coz(sifreli));
    }

    [Fact]
    public async Task Bant_genisligi_siniri_kadar_bekletir()
    {
        var servis = new BantGenisligiServisi { YuklemeLimitiKbs = 100 };
        var sure = System.Diagnostics.Stopwatch.StartNew();
        // Only the upload limit is set, so a 1,000,000-byte download must pass almost immediately.
        await servis.ThrottleAsync(1_000_000, yuklemeMi: false);
        Assert.True(sure.ElapsedMilliseconds < 100);
        // 51,200 bytes is 50 × 1024, so at a 100 KB/s limit the upload is held for about half a
        // second. The range 450–3000 ms allows for timer slack.
        await servis.ThrottleAsync(51_200, yuklemeMi: true);
        Assert.InRange(sure.ElapsedMilliseconds, 450, 3000);
    }

    [Fact]
    public void Ceviride_eksik_anahtar_kendisi_olarak_doner()
    {
        // An unknown key is returned unchanged instead of throwing or returning an empty string.
        Assert.Equal("YokBoyleAnahtar", new LocalizationService().Cevir("YokBoyleAnahtar"));
    }
}
