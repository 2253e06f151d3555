/*
 * Integration tests that connect straight to servers through the Sunucu helper and exercise the
 * FTP, FTPS and SFTP implementations. They cover file round trips, folder transfers with conflict
 * answers, resumed FTP transfers, server identity checks, SFTP key login and FXP between two FTP
 * connections. SyncIlerleme at the end reports progress synchronously, so values can be read right
 * after an awaited call, unlike Progress<T>, which posts its callbacks to a context.
 */
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.Tests;

public class ProtokolTestleri
{
    /// <summary>
    /// FTP listings give permissions as octal text and SFTP as a symbolic string, so mode 640 is
    /// expected as "640" or "rw-r-----".
    /// </summary>
    [Theory]
    [InlineData(Protocol.Ftp, "640")]
    [InlineData(Protocol.Ftps, "640")]
    [InlineData(Protocol.Sftp, "rw-r-----")]
    public async Task Dosya_islemleri_gidis_donus(Protocol tur, string beklenenIzin)
    {
        await using var p = await Sunucu.BaglanAsync(tur);
        Assert.True(p.BagliMi);
        var yerel = Path.Combine(TestUygulamasi.GeciciKlasor(), "a.txt");
        await File.WriteAllTextAsync(yerel, "merhaba dünya");
        var klasor = Sunucu.UzakYol("gd");
        await p.DizinOlusturAsync(klasor);

        await p.YukleAsync(yerel, klasor + "/a.txt");
        var liste = await p.ListeleAsync(klasor);
        Assert.Equal(14, Assert.Single(liste).Boyut); // "ü" iki bayt

        // The rename and the chmod to 640 must both show up in a fresh listing.
        await p.YenidenAdlandir(klasor + "/a.txt", klasor + "/b.txt");
        await p.ChmodAsync(klasor + "/b.txt", 640);
        var oge = Assert.Single(await p.ListeleAsync(klasor));
        Assert.Equal(("b.txt", beklenenIzin), (oge.Ad, oge.Izinler));

        var indirilen = yerel + ".indi";
        await p.IndirAsync(klasor + "/b.txt", indirilen);
        Assert.Equal("merhaba dünya", await File.ReadAllTextAsync(indirilen));

        Assert.True(await p.UzaktaVarMiAsync(klasor + "/b.txt"));
        // The second argument is false for the file and true for the folder, which still held
        // nothing once the file was gone.
        await p.SilAsync(klasor + "/b.txt", false);
        Assert.False(await p.UzaktaVarMiAsync(klasor + "/b.txt"));
        await p.SilAsync(klasor, true);
        Assert.False(await p.UzaktaVarMiAsync(klasor));
    }

    [Theory]
    [InlineData(Protocol.Ftp)]
    [InlineData(Protocol.Ftps)]
    [InlineData(Protocol.Sftp)]
    public async Task Klasor_aktarimi_cakismada_cevabi_uygular(Protocol tur)
    {
        await using var p = await Sunucu.BaglanAsync(tur);
        var yerel = TestUygulamasi.GeciciKlasor();
        // Three files, one inside a subfolder, so that the transfer's recursion is covered too.
        Directory.CreateDirectory(Path.Combine(yerel, "alt"));
        foreach (var ad in new[] { "a.txt", "b.txt", "alt/c.txt" })
            await File.WriteAllTextAsync(Path.Combine(yerel, ad), "ilk " + ad);
        var uzak = Sunucu.UzakYol("klasor");

        // SFTP'nin parça bildirimleri son bildirimden sonra da gelebilir; en yüksek tamamlanan sayılır.
        var (toplam, tamamlanan) = (0, 0);
        await p.YukleKlasorAsync(yerel, uzak, ilerleme: new SyncIlerleme<KlasorTransferIlerleme>(i =>
            (toplam, tamamlanan) = (i.ToplamDosyaSayisi, Math.Max(tamamlanan, i.TamamlananDosya))));
        Assert.Equal((3, 3), (toplam, tamamlanan));

        // Yerel dosyalar değişir; ikinci yüklemede ilk çakışmada "hepsini atla" denir.
        foreach (var ad in new[] { "a.txt", "b.txt", "alt/c.txt" })
            await File.WriteAllTextAsync(Path.Combine(yerel, ad), "yeni " + ad);
        var sorular = new List<string>();
        // Starting from SorSorulmadi, the handler must be called only once, since HepsiniAtla
        // covers the remaining conflicts.
        await p.YukleKlasorAsync(yerel, uzak, CakismaKarari.SorSorulmadi, (ad, _) =>
        {
            sorular.Add(ad);
            return Task.FromResult(CakismaKarari.HepsiniAtla);
        });
        Assert.Single(sorular);

        // İndirmede ilk çakışmada "hepsini yaz": yerel dosyalar sunucudaki ilk hallerine döner.
        sorular.Clear();
        await p.IndirKlasorAsync(uzak, yerel, CakismaKarari.SorSorulmadi, (ad, _) =>
        {
            sorular.Add(ad);
            return Task.FromResult(CakismaKarari.HepsiniYaz);
        });
        // Three conflicts but one question, and the files return to their "ilk" contents from the
        // server.
        Assert.Single(sorular);
        Assert.Equal("ilk alt/c.txt", await File.ReadAllTextAsync(Path.Combine(yerel, "alt", "c.txt")));
        Assert.Equal("ilk b.txt", await File.ReadAllTextAsync(Path.Combine(yerel, "b.txt")));

        // "Atla" yalnız o dosyayı atlar, sonraki çakışma yine sorulur.
        sorular.Clear();
        var yeniYerel = TestUygulamasi.GeciciKlasor();
        // Downloading into a fresh folder creates all three files without conflicts; then only
        // a.txt is changed locally.
        await p.IndirKlasorAsync(uzak, yeniYerel);
        await File.WriteAllTextAsync(Path.Combine(yeniYerel, "a.txt"), "yerel");
        await p.IndirKlasorAsync(uzak, yeniYerel, CakismaKarari.SorSorulmadi, (ad, _) =>
        {
            sorular.Add(ad);
            return Task.FromResult(CakismaKarari.Atla);
        });
        // Atla is asked for each conflicting file: three questions for three files.
        Assert.Equal(3, sorular.Count);
        // a.txt keeps its local content because it was skipped.
        Assert.Equal("yerel", await File.ReadAllTextAsync(Path.Combine(yeniYerel, "a.txt")));
        await p.SilAsync(uzak, true);
    }

    [Fact]
    public async Task Ftp_yarim_kalan_aktarimi_surdurur()
    {
        await using var p = await Sunucu.BaglanAsync(Protocol.Ftp);
        var klasor = TestUygulamasi.GeciciKlasor();
        // 200,000 bytes cycling through 0–250, so any wrong offset changes the content; the half
        // file is the first 80,000 bytes.
        var tam = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();
        await File.WriteAllBytesAsync(Path.Combine(klasor, "tam.bin"), tam);
        await File.WriteAllBytesAsync(Path.Combine(klasor, "yarim.bin"), tam[..80_000]);
        var uzak = Sunucu.UzakYol("resume") + ".bin";

        // The server first gets only the first 80,000 bytes, and resuming must add the remaining
        // 120,000.
        await p.YukleAsync(Path.Combine(klasor, "yarim.bin"), uzak);
        await p.YukleResumeAsync(Path.Combine(klasor, "tam.bin"), uzak);
        await p.IndirAsync(uzak, Path.Combine(klasor, "geri.bin"));
        Assert.Equal(tam, await File.ReadAllBytesAsync(Path.Combine(klasor, "geri.bin")));

        // The local half file is completed from the server in the same way.
        await p.IndirResumeAsync(uzak, Path.Combine(klasor, "yarim.bin"));
        Assert.Equal(tam, await File.ReadAllBytesAsync(Path.Combine(klasor, "yarim.bin")));

        // İptal edilen aktarım bağlantı kopması sayılıp yeniden denenmez, iptal olarak döner.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            p.YukleAsync(Path.Combine(klasor, "tam.bin"), uzak, null, new CancellationToken(true)));
        // Removes the uploaded file from the server at the end of the test.
        await p.SilAsync(uzak, false);
    }

    [Fact]
    public async Task Sunucu_kimligi_dogrulanmazsa_baglanmaz()
    {
        // Sertifika 127.0.0.1 için: başka bir adla bağlanınca doğrulanamaz.
        var ftps = Sunucu.Profil(Protocol.Ftps);
        ftps.Host = "localhost";
        // Connecting to the same server as "localhost" must fail, because the certificate name
        // does not match.
        await Assert.ThrowsAnyAsync<Exception>(() => new FtpsProtocol().BaglanAsync(ftps));

        // SFTP sunucu anahtarı ilk bağlantıda kaydedilir; kayıtlı anahtardan farklıysa bağlanılmaz.
        var ev = Environment.GetEnvironmentVariable("HOME");
        // On Unix, .NET derives ApplicationData from HOME when XDG_CONFIG_HOME is unset, so this
        // moves the known-hosts file into a temp folder.
        Environment.SetEnvironmentVariable("HOME", TestUygulamasi.GeciciKlasor());
        try
        {
            await using (await Sunucu.BaglanAsync(Protocol.Sftp)) { }
            var dosya = HizliFTP.Core.Services.PortableModServisi.DosyaYolu("bilinen_sunucular");
            var sunucu = $"[{Sunucu.Host}]:{Sunucu.Port(Protocol.Sftp)} ";
            Assert.StartsWith(sunucu, await File.ReadAllTextAsync(dosya));
            // Replaces the stored key with a different one, so the next connection must be
            // refused.
            await File.WriteAllTextAsync(dosya, sunucu + "ssh-ed25519 baskaAnahtar\n");
            await Assert.ThrowsAnyAsync<Exception>(() => Sunucu.BaglanAsync(Protocol.Sftp));
        }
        finally
        {
            // Restores HOME so later tests use the original data folder.
            Environment.SetEnvironmentVariable("HOME", ev);
        }
    }

    [Fact]
    public async Task Sftp_ozel_anahtar_dosyasiyla_baglanir()
    {
        var profil = Sunucu.Profil(Protocol.Sftp);
        // With no password, only the key file can authenticate.
        profil.Sifre = string.Empty;
        profil.OzelAnahtarDosyasi = Sunucu.Anahtar;
        await using var p = new SftpProtocol();
        await p.BaglanAsync(profil);
        Assert.True(await p.UzaktaVarMiAsync(Sunucu.EvDizini));

        profil.OzelAnahtarDosyasi = "/yok/boyle/anahtar";
        // A key path that does not exist must raise ArgumentException when connecting.
        await Assert.ThrowsAsync<ArgumentException>(() => new SftpProtocol().BaglanAsync(profil));
    }

    [Fact]
    public async Task Fxp_iki_ftp_sunucusu_arasinda_kopyalar()
    {
        // FxpTransferAsync is called on FtpProtocolBase, so both connections are cast to it.
        await using var kaynak = (FtpProtocolBase)await Sunucu.BaglanAsync(Protocol.Ftp);
        await using var hedef = (FtpProtocolBase)await Sunucu.BaglanAsync(Protocol.Ftp, ikinci: true);
        var yerel = Path.Combine(TestUygulamasi.GeciciKlasor(), "fxp.txt");
        await File.WriteAllTextAsync(yerel, "sunucudan sunucuya");
        var kaynakYol = Sunucu.UzakYol("fxp-kaynak");
        var hedefYol = Sunucu.UzakYol("fxp-hedef");
        await kaynak.YukleAsync(yerel, kaynakYol);

        // Aynı iki bağlantı üzerinden art arda iki kopya: yanıtlar kaymamalı.
        await kaynak.FxpTransferAsync(hedef, kaynakYol, hedefYol);
        await kaynak.FxpTransferAsync(hedef, kaynakYol, hedefYol + "-2");

        foreach (var yol in new[] { hedefYol, hedefYol + "-2" })
        {
            await hedef.IndirAsync(yol, yerel + ".geri");
            Assert.Equal("sunucudan sunucuya", await File.ReadAllTextAsync(yerel + ".geri"));
        }
        // Once the target is disconnected, FXP must fail with InvalidOperationException.
        await hedef.BaglantiKesAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => kaynak.FxpTransferAsync(hedef, kaynakYol, hedefYol));
        await kaynak.SilAsync(kaynakYol, false);
    }
}

/// <summary>Bildirimi aynı iş parçacığında hemen işleyen IProgress.</summary>
public sealed class SyncIlerleme<T>(Action<T> eylem) : IProgress<T>
{
    public void Report(T deger) => eylem(deger);
}
