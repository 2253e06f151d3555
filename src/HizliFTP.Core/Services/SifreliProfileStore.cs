/*
 * Keeps server profiles in a JSON file, with each password encrypted under a master password, and
 * moves them in and out of password-protected export files. Every public operation reads the whole
 * file through DepoModelleriAsync, which first waits for a one-time legacy migration, and turns
 * the entries into ServerProfile objects. Changes are made to that list in memory, and the full
 * list is written back through TumunuKaydetAsync, which re-encrypts every password with the
 * current master password. The master password is the only state that changes after construction.
 * Exports hold plain passwords inside one payload encrypted with a separate transfer password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HizliFTP.Core.Models;

namespace HizliFTP.Core.Services;

/// <summary>
/// Profilleri parolaları şifreli olarak dosyaya kaydeden ve okuyan servis.
/// Ayrıca bilgisayardan bağımsız transferler için şifreli .hftp dışa/içe aktarma sağlar.
/// </summary>
public class SifreliProfileStore : IProfileStore
{
    private readonly string _dosyaYolu;
    /// <summary>
    /// The key passed to SifrelemeServisi for every encrypt and decrypt; only
    /// AnaParolaDegistirAsync and AnaParolaVerAsync change it after construction.
    /// </summary>
    private string? _anaParola;
    /// <summary>
    /// The path-taking constructor leaves this completed, so reads through that constructor never
    /// wait on a migration.
    /// </summary>
    private readonly Task _migrasyon = Task.CompletedTask;
    /// <summary>
    /// These options are shared by the store file, the export wrapper and the encrypted export
    /// payload, so all three use camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonAyarlari = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public SifreliProfileStore(string? anaParola = null)
    {
        // The key is assigned before the migration starts because the migration writes through
        // TumunuKaydetAsync, which encrypts with it.
        _anaParola = anaParola;
        _dosyaYolu = PortableModServisi.DosyaYolu("profiller.json");
        // The migration is not awaited here, and any failure is swallowed inside it, so the
        // constructor never throws because of it; every read waits for it first.
        _migrasyon = MigrasyonYapAsync();
    }

    public SifreliProfileStore(string dosyaYolu, string? anaParola = null)
    {
        _dosyaYolu = dosyaYolu;
        _anaParola = anaParola;
    }

    /// <summary>
    /// The order of steps matters: profiles are decrypted with the old key, then the key is
    /// swapped, then everything is re-encrypted. A password the old key cannot open falls back as
    /// in DepodanProfil and is saved under the new key in that form.
    /// </summary>
    public async Task AnaParolaDegistirAsync(string yeniParola)
    {
        var mevcut = (await TumunuGetirAsync()).ToList();
        _anaParola = yeniParola;
        await TumunuKaydetAsync(mevcut);
    }

    public async Task<IReadOnlyList<ServerProfile>> TumunuGetirAsync()
        => (await DepoModelleriAsync()).Select(DepodanProfil).ToList();

    /// <summary>
    /// Kayıtlı şifreli parolalardan biri mevcut anahtarla açılmıyorsa true: ana parola verilmelidir.
    /// </summary>
    public Task<bool> AnaParolaGerekliMiAsync() => AcilmayanParolaVarMiAsync(_anaParola);

    /// <summary>
    /// Ana parolayı hiçbir şeyi yeniden şifrelemeden kullanmaya başlar; kayıtlı parolalar
    /// onunla açılmıyorsa false döner ve eski anahtar kalır.
    /// </summary>
    public async Task<bool> AnaParolaVerAsync(string anaParola)
    {
        // An empty store, or one holding only plain or unencrypted passwords, has nothing to fail,
        // so any candidate is accepted.
        if (await AcilmayanParolaVarMiAsync(anaParola))
            return false;

        _anaParola = anaParola;
        return true;
    }

    public async Task<ServerProfile?> GetirAsync(Guid id)
    {
        var tum = await TumunuGetirAsync();
        return tum.FirstOrDefault(p => p.Id == id);
    }

    public async Task KaydetAsync(ServerProfile profil)
    {
        // Profiles are matched by Id: an existing Id is replaced in place and a new one is
        // appended, then the whole file is rewritten.
        var mevcut = (await TumunuGetirAsync()).ToList();
        var indeks = mevcut.FindIndex(p => p.Id == profil.Id);
        if (indeks >= 0)
            mevcut[indeks] = profil;
        else
            mevcut.Add(profil);

        await TumunuKaydetAsync(mevcut);
    }

    public async Task SilAsync(Guid id)
    {
        // Removing an Id that is not stored still rewrites the file, with the same profiles
        // re-encrypted.
        var mevcut = (await TumunuGetirAsync()).ToList();
        mevcut.RemoveAll(p => p.Id == id);
        await TumunuKaydetAsync(mevcut);
    }

    public async Task DisaAktarAsync(string hedefDosya, string? aktarimParolasi = null)
    {
        var tumProfiller = await TumunuGetirAsync();
        // Passwords go into the export as plain text, and the whole JSON is encrypted with the
        // transfer password, so a store with another master password can still read them.
        var jsonVeri = JsonSerializer.Serialize(tumProfiller.Select(p =>
        {
            // The model is built with the store's key first; the tuple assignment then drops that
            // ciphertext so only the plain password goes into the payload.
            var model = ProfildenDepo(p);
            (model.SifreliSifre, model.DuzSifre) = (null, p.Sifre);
            return model;
        }).ToList(), _jsonAyarlari);

        var sifreliIcerik = SifrelemeServisi.Sifrele(jsonVeri, aktarimParolasi);
        var disaAktarimModeli = new DisaAktarimModeli
        {
            SifreliIcerik = sifreliIcerik
        };

        // Only SifreliIcerik is read back on import; Surum and OlusturmaTarihi are written but not
        // checked there.
        var disaAktarimJson = JsonSerializer.Serialize(disaAktarimModeli, _jsonAyarlari);
        await File.WriteAllTextAsync(hedefDosya, disaAktarimJson, Encoding.UTF8);
    }

    public async Task<int> IceAktarAsync(string kaynakDosya, string? aktarimParolasi = null)
    {
        if (!File.Exists(kaynakDosya))
            throw new FileNotFoundException("İçe aktarılacak dosya bulunamadı.", kaynakDosya);

        var disaAktarimJson = await File.ReadAllTextAsync(kaynakDosya, Encoding.UTF8);
        // A file whose JSON is the literal null ends up here; malformed JSON throws from the
        // deserializer instead.
        var disaAktarimModeli = JsonSerializer.Deserialize<DisaAktarimModeli>(disaAktarimJson, _jsonAyarlari)
                                ?? throw new InvalidDataException("Geçersiz .hftp dosyası.");

        // A null result from Coz is treated as a wrong transfer password or a damaged payload.
        var cozulmusJson = SifrelemeServisi.Coz(disaAktarimModeli.SifreliIcerik, aktarimParolasi)
                           ?? throw new UnauthorizedAccessException("Dosya parolası yanlış veya dosya bozuk.");

        var gelenModeller = JsonSerializer.Deserialize<List<ProfilDepoModeli>>(cozulmusJson, _jsonAyarlari)
                            ?? new List<ProfilDepoModeli>();

        var mevcutProfiller = (await TumunuGetirAsync()).ToList();
        // The Id set is built once from the stored profiles before the loop, so the count covers
        // only profiles whose Id was not stored before the import.
        var mevcutIdler = mevcutProfiller.Select(p => p.Id).ToHashSet();

        var eklenenSayisi = 0;
        foreach (var model in gelenModeller)
        {
            // Passwords arrive as plain text (DuzSifre); older exports carry them encrypted under the
            // exporting store's master password, which this store's key may not open.
            var profil = DepodanProfil(model);
            // Zaten mevcut olan profiller atlanır; yeniler dosyadaki Id'leriyle eklenir, böylece
            // aynı dosya ikinci kez içe aktarılınca profiller yinelenmez.
            if (!mevcutIdler.Contains(profil.Id))
            {
                mevcutProfiller.Add(profil);
                eklenenSayisi++;
            }
        }

        // The file is rewritten even when nothing was added. For example, 3 stored profiles and an
        // import file holding 2 of them plus 1 new one gives 4 saved profiles and a return value
        // of 1.
        await TumunuKaydetAsync(mevcutProfiller);
        return eklenenSayisi;
    }

    // --- YARDIMCI METOTLAR ---

    private async Task<List<ProfilDepoModeli>> DepoModelleriAsync()
    {
        // Reads wait for the constructor's migration so they never see the file before the legacy
        // profiles are moved into it.
        await _migrasyon;
        if (!File.Exists(_dosyaYolu))
            return new List<ProfilDepoModeli>();

        try
        {
            var jsonMetin = await File.ReadAllTextAsync(_dosyaYolu, Encoding.UTF8);
            return JsonSerializer.Deserialize<List<ProfilDepoModeli>>(jsonMetin, _jsonAyarlari)
                   ?? new List<ProfilDepoModeli>();
        }
        catch
        {
            // Dosya bozulmuşsa boş dön
            return new List<ProfilDepoModeli>();
        }
    }

    /// <summary>
    /// Returns true only if at least one stored value is recognised as encrypted and Coz returns
    /// null for it with the given key; entries not recognised as encrypted are skipped.
    /// </summary>
    private async Task<bool> AcilmayanParolaVarMiAsync(string? anahtar)
        => (await DepoModelleriAsync()).Any(m =>
            SifrelemeServisi.SifreliMi(m.SifreliSifre) && SifrelemeServisi.Coz(m.SifreliSifre!, anahtar) is null);

    private async Task TumunuKaydetAsync(IEnumerable<ServerProfile> profiller)
    {
        // Every save encrypts each password with the current _anaParola, so a single save leaves
        // the whole file under one key.
        var depolanmisProfiller = profiller.Select(ProfildenDepo).ToList();
        var jsonMetin = JsonSerializer.Serialize(depolanmisProfiller, _jsonAyarlari);

        var dizin = Path.GetDirectoryName(_dosyaYolu);
        // GetDirectoryName returns an empty string for a bare file name, and creating a directory
        // is then skipped.
        if (!string.IsNullOrEmpty(dizin))
            Directory.CreateDirectory(dizin);

        await File.WriteAllTextAsync(_dosyaYolu, jsonMetin, Encoding.UTF8);
    }

    private ProfilDepoModeli ProfildenDepo(ServerProfile profil) => new()
    {
        Id = profil.Id,
        Ad = profil.Ad,
        Host = profil.Host,
        Port = profil.Port,
        KullaniciAdi = profil.KullaniciAdi,
        SifreliSifre = SifrelemeServisi.Sifrele(profil.Sifre, _anaParola),
        Protokol = profil.Protokol,
        UzakBaslangicDizini = profil.UzakBaslangicDizini,
        YerelBaslangicDizini = profil.YerelBaslangicDizini,
        OzelAnahtarDosyasi = profil.OzelAnahtarDosyasi,
        PasifMod = profil.PasifMod,
        OlusturulmaTarihi = profil.OlusturulmaTarihi
    };

    /// <summary>
    /// The password is chosen in three cases: an empty stored value uses DuzSifre or "", a value
    /// recognised as encrypted is decrypted and falls back to DuzSifre or "" if the key fails, and
    /// any other value is used as it stands. For example, a SifreliSifre of "abc" that SifreliMi
    /// rejects gives the password "abc".
    /// </summary>
    private ServerProfile DepodanProfil(ProfilDepoModeli model)
    {
        string cozulmusSifre;
        if (string.IsNullOrEmpty(model.SifreliSifre))
        {
            cozulmusSifre = model.DuzSifre ?? string.Empty;
        }
        else if (SifrelemeServisi.SifreliMi(model.SifreliSifre))
        {
            // Şifreli olarak kaydedildiyse çöz
            cozulmusSifre = SifrelemeServisi.Coz(model.SifreliSifre, _anaParola) ?? model.DuzSifre ?? string.Empty;
        }
        else
        {
            // Bazı uç durumlarda düz metin kalmış olabilir
            cozulmusSifre = model.SifreliSifre;
        }

        return new ServerProfile
        {
            Id = model.Id,
            Ad = model.Ad,
            Host = model.Host,
            Port = model.Port,
            KullaniciAdi = model.KullaniciAdi,
            Sifre = cozulmusSifre,
            Protokol = model.Protokol,
            UzakBaslangicDizini = model.UzakBaslangicDizini,
            YerelBaslangicDizini = model.YerelBaslangicDizini,
            OzelAnahtarDosyasi = model.OzelAnahtarDosyasi,
            PasifMod = model.PasifMod,
            OlusturulmaTarihi = model.OlusturulmaTarihi
        };
    }

    /// <summary>
    /// Eski kurulumlarda kök dizinde duran düz metin profiller.json dosyasını
    /// şifreli formatla taşır.
    /// </summary>
    private async Task MigrasyonYapAsync()
    {
        // The legacy file sits next to the application binaries. Migration is skipped when no
        // legacy file exists, when it is the current store itself, or when the store file already
        // exists, so existing data is never overwritten.
        var eskiYol = Path.Combine(AppContext.BaseDirectory, "profiller.json");
        if (!File.Exists(eskiYol) || eskiYol == _dosyaYolu) return;
        if (File.Exists(_dosyaYolu)) return;

        try
        {
            var json = await File.ReadAllTextAsync(eskiYol, Encoding.UTF8);
            // The backup is taken after a successful parse, so a legacy file that cannot be parsed
            // is left untouched and gets no .bak copy.
            var depoList = JsonSerializer.Deserialize<List<ProfilDepoModeli>>(json, _jsonAyarlari)
                           ?? new List<ProfilDepoModeli>();

            // Yedek al
            File.Copy(eskiYol, eskiYol + ".bak", overwrite: true);

            // Yeni formata taşı
            var profiller = depoList.Select(m => new ServerProfile
            {
                Id = m.Id,
                Ad = m.Ad,
                Host = m.Host,
                Port = m.Port,
                KullaniciAdi = m.KullaniciAdi,
                Sifre = m.DuzSifre ?? (SifrelemeServisi.SifreliMi(m.SifreliSifre ?? "") ? "" : (m.SifreliSifre ?? "")),
                Protokol = m.Protokol,
                UzakBaslangicDizini = m.UzakBaslangicDizini,
                YerelBaslangicDizini = m.YerelBaslangicDizini,
                OzelAnahtarDosyasi = m.OzelAnahtarDosyasi,
                PasifMod = m.PasifMod,
                OlusturulmaTarihi = m.OlusturulmaTarihi
            }).ToList();

            // TumunuKaydetAsync does not wait on _migrasyon, so the migration can write the new
            // file without waiting on itself. The legacy file is deleted only after that write
            // succeeds.
            await TumunuKaydetAsync(profiller);
            File.Delete(eskiYol);
        }
        catch
        {
            // Sessizce yut, sonraki açılışta tekrar deneriz
        }
    }

    // --- İÇ MODELLER ---

    private class ProfilDepoModeli
    {
        /// <summary>
        /// These defaults fill in properties that are missing from stored JSON. An entry without an
        /// Id gets a new Guid on every read, so it cannot be matched across reads.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 21;
        public string KullaniciAdi { get; set; } = string.Empty;
        /// <summary>Şifrelenmiş parola</summary>
        public string? SifreliSifre { get; set; }
        /// <summary>
        /// This is filled only in export payloads and legacy files. Store writes leave it null, and
        /// it is read back only as a fallback.
        /// </summary>
        public string? DuzSifre { get; set; }
        public Protocol Protokol { get; set; }
        public string UzakBaslangicDizini { get; set; } = "/";
        public string YerelBaslangicDizini { get; set; } = string.Empty;
        public string? OzelAnahtarDosyasi { get; set; }
        public bool PasifMod { get; set; } = true;
        public DateTime OlusturulmaTarihi { get; set; } = DateTime.UtcNow;
    }

    private class DisaAktarimModeli
    {
        /// <summary>
        /// The version is always written as "1.0", and the import path never reads it.
        /// </summary>
        public string Surum { get; set; } = "1.0";
        public DateTime OlusturmaTarihi { get; set; } = DateTime.UtcNow;
        public string SifreliIcerik { get; set; } = string.Empty;
    }
}
