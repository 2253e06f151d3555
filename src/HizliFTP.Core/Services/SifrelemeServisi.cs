using System.Security.Cryptography;
using System.Text;

namespace HizliFTP.Core.Services;

/// <summary>
/// AES-256-GCM tabanlı şifreleme/çözme servisi.
/// Anahtar türetme: PBKDF2; ana parola yoksa veri klasöründeki rastgele anahtar dosyası.
/// Bağımlılık yok: yalnızca .NET kütüphaneleri.
/// </summary>
public static class SifrelemeServisi
{
    /// <summary>
    /// PBKDF2 output length; 32 bytes selects AES-256.
    /// </summary>
    private const int AnahtarBoyutu = 32;  // 256-bit
    private const int TuzBoyutu = 16;
    private const int NonceBoyutu = 12;    // AES-GCM standart nonce
    private const int EtiketBoyutu = 16;
    /// <summary>
    /// Every encrypt and decrypt call pays for this many SHA-256 rounds.
    /// </summary>
    private const int PbkdfIterasyon = 100_000;

    // Eski sürümlerin ana parolasız değerleri bu makine + kullanıcı adından türetilen kaynakla
    // şifrelenmişti; yalnız çözerken, rastgele anahtar açamazsa denenir.
    private static readonly string _makineTuzKaynak =
        $"{Environment.MachineName}|{Environment.UserName}|HizliFTP-v1";

    /// <summary>
    /// Düz metni AES-256-GCM ile şifreler.
    /// Çıktı formatı: Base64( tuz[16] + nonce[12] + etiket[16] + sifreli[n] )
    /// </summary>
    /// <param name="duzMetin">Şifrelenecek düz metin.</param>
    /// <param name="anaParola">
    /// İsteğe bağlı ek parola. Null/boş ise veri klasöründe ilk kullanımda üretilen, yalnız
    /// kullanıcının okuyabildiği rastgele anahtar dosyası kullanılır.
    /// </param>
    public static string Sifrele(string duzMetin, string? anaParola = null)
    {
        // Empty input yields an empty string rather than a ciphertext, and Coz maps it back to
        // empty.
        if (string.IsNullOrEmpty(duzMetin)) return string.Empty;

        // A fresh random salt per call gives each value its own key, so reusing a random 12-byte
        // nonce across values does not repeat a key-nonce pair.
        var tuz = RandomNumberGenerator.GetBytes(TuzBoyutu);
        var anahtar = AnahtarTuret(anaParola, tuz);
        var nonce = RandomNumberGenerator.GetBytes(NonceBoyutu);

        var duzBayt = Encoding.UTF8.GetBytes(duzMetin);
        var sifreliBayt = new byte[duzBayt.Length];
        var etiket = new byte[EtiketBoyutu];

        using var gcm = new AesGcm(anahtar, EtiketBoyutu);
        gcm.Encrypt(nonce, duzBayt, sifreliBayt, etiket);

        // [tuz(16)][nonce(12)][etiket(16)][sifreliBayt(n)]
        var sonuc = new byte[TuzBoyutu + NonceBoyutu + EtiketBoyutu + sifreliBayt.Length];
        // Layout offsets: salt 0, nonce 16, tag 28, ciphertext 44; a 5-byte UTF-8 text gives 49
        // bytes.
        Buffer.BlockCopy(tuz, 0, sonuc, 0, TuzBoyutu);
        Buffer.BlockCopy(nonce, 0, sonuc, TuzBoyutu, NonceBoyutu);
        Buffer.BlockCopy(etiket, 0, sonuc, TuzBoyutu + NonceBoyutu, EtiketBoyutu);
        Buffer.BlockCopy(sifreliBayt, 0, sonuc, TuzBoyutu + NonceBoyutu + EtiketBoyutu, sifreliBayt.Length);

        return Convert.ToBase64String(sonuc);
    }

    /// <summary>
    /// <see cref="Sifrele"/> ile üretilmiş Base64 şifreli değeri çözer.
    /// Çözme başarısız olursa (kurcalama veya yanlış anahtar) null döner.
    /// </summary>
    public static string? Coz(string sifreliBayt64, string? anaParola = null)
    {
        if (string.IsNullOrEmpty(sifreliBayt64)) return string.Empty;

        try
        {
            var bytes = Convert.FromBase64String(sifreliBayt64);
            // Shorter than the 44-byte header cannot be valid; exactly 44 decrypts to an empty
            // string.
            if (bytes.Length < TuzBoyutu + NonceBoyutu + EtiketBoyutu)
                return null;

            var tuz = bytes[..TuzBoyutu];
            var nonce = bytes[TuzBoyutu..(TuzBoyutu + NonceBoyutu)];
            var etiket = bytes[(TuzBoyutu + NonceBoyutu)..(TuzBoyutu + NonceBoyutu + EtiketBoyutu)];
            var sifreli = bytes[(TuzBoyutu + NonceBoyutu + EtiketBoyutu)..];

            var anahtar = AnahtarTuret(anaParola, tuz);
            var duzBayt = new byte[sifreli.Length];

            using var gcm = new AesGcm(anahtar, EtiketBoyutu);
            // Throws on a wrong key or altered data, which the catch turns into null.
            gcm.Decrypt(nonce, sifreli, etiket, duzBayt);

            return Encoding.UTF8.GetString(duzBayt);
        }
        catch
        {
            // Ana parolasız eski değerler makine + kullanıcı adından türetilen anahtarla yazılmıştı.
            return string.IsNullOrEmpty(anaParola) ? Coz(sifreliBayt64, _makineTuzKaynak) : null;
        }
    }

    /// <summary>
    /// Verilen değerin AES-GCM formatında şifreli olup olmadığını tahminsel olarak kontrol eder.
    /// </summary>
    public static bool SifreliMi(string? deger)
    {
        if (string.IsNullOrEmpty(deger)) return false;
        try
        {
            var bytes = Convert.FromBase64String(deger);
            // Requires at least one ciphertext byte beyond the 44-byte header; any Base64 of 45 or
            // more bytes passes, so this is only a guess.
            return bytes.Length >= TuzBoyutu + NonceBoyutu + EtiketBoyutu + 1;
        }
        catch { return false; }
    }

    private static byte[] AnahtarTuret(string? anaParola, byte[] tuz)
    {
        var parola = string.IsNullOrEmpty(anaParola) ? AnahtarDosyasi() : anaParola;
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(parola),
            tuz,
            PbkdfIterasyon,
            HashAlgorithmName.SHA256,
            AnahtarBoyutu);
    }

    /// <summary>
    /// Ana parola yokken kullanılan gizli değer: veri klasöründeki anahtar dosyası, yoksa rastgele
    /// üretilip yalnız kullanıcının okuyup yazabileceği izinlerle oluşturulur.
    /// </summary>
    private static string AnahtarDosyasi()
    {
        var dosya = PortableModServisi.DosyaYolu("anahtar");
        if (!File.Exists(dosya))
        {
            Directory.CreateDirectory(PortableModServisi.VeriDizini);
            var secenekler = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                secenekler.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var akis = new FileStream(dosya, secenekler);
            akis.Write(Encoding.UTF8.GetBytes(Convert.ToBase64String(RandomNumberGenerator.GetBytes(AnahtarBoyutu))));
        }
        return File.ReadAllText(dosya);
    }
}
