/*
 * Settable data for one saved server connection. Defaults are port 21, remote start directory "/",
 * passive mode on, a new Guid and a UTC creation time; the password and the optional private key
 * path are stored as strings.
 */
namespace HizliFTP.Core.Models;

/// <summary>
/// Kayıtlı bir sunucu bağlantısının bilgileri.
/// </summary>
public class ServerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Ad { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 21;
    public string KullaniciAdi { get; set; } = string.Empty;
    public string Sifre { get; set; } = string.Empty;
    public Protocol Protokol { get; set; }
    public string UzakBaslangicDizini { get; set; } = "/";
    public string YerelBaslangicDizini { get; set; } = string.Empty;
    public string? OzelAnahtarDosyasi { get; set; }
    public bool PasifMod { get; set; } = true;
    public DateTime OlusturulmaTarihi { get; set; } = DateTime.UtcNow;
}
