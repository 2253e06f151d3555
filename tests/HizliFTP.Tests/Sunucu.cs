/*
 * Provides connection settings for the local test servers, each read from an environment variable
 * with a built-in default, and builds profiles and connected protocol objects from them.
 */
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;

namespace HizliFTP.Tests;

/// <summary>tests/sunucular.sh ile başlatılan yerel sunucuların bilgileri (ortam değişkenleriyle değiştirilebilir).</summary>
public static class Sunucu
{
    /// <summary>
    /// Only an unset variable falls back to the default; a variable set to an empty string yields
    /// an empty value.
    /// </summary>
    private static string Ortam(string ad, string varsayilan) => Environment.GetEnvironmentVariable(ad) ?? varsayilan;

    public static string Host => Ortam("HFTP_HOST", "127.0.0.1");
    public static string Kullanici => Ortam("HFTP_KULLANICI", "hftptest");
    public static string Sifre => Ortam("HFTP_SIFRE", "hftp123");
    public static string Anahtar => Ortam("HFTP_ANAHTAR", "/etc/hizliftp-test/istemci_ed25519");
    public static string EvDizini => "/home/" + Kullanici;

    /// <summary>
    /// The second-server flag only matters for plain FTP; FTPS and SFTP always use their single
    /// port. A non-numeric port variable makes int.Parse throw.
    /// </summary>
    public static int Port(Protocol protokol, bool ikinci = false) => protokol switch
    {
        Protocol.Ftps => int.Parse(Ortam("HFTP_FTPS_PORT", "2990")),
        Protocol.Sftp => int.Parse(Ortam("HFTP_SFTP_PORT", "2222")),
        _ => ikinci ? int.Parse(Ortam("HFTP_FTP2_PORT", "2122")) : int.Parse(Ortam("HFTP_FTP_PORT", "2121")),
    };

    public static ServerProfile Profil(Protocol protokol, bool ikinci = false) => new()
    {
        Ad = protokol.ToString(), Host = Host, Port = Port(protokol, ikinci), KullaniciAdi = Kullanici,
        Sifre = Sifre, Protokol = protokol, UzakBaslangicDizini = EvDizini,
    };

    public static async Task<ITransferProtocol> BaglanAsync(Protocol protokol, bool ikinci = false)
    {
        // Any protocol other than FTPS or SFTP gets a plain FTP client.
        ITransferProtocol p = protokol switch
        {
            Protocol.Ftps => new FtpsProtocol(),
            Protocol.Sftp => new SftpProtocol(),
            _ => new FtpProtocol(),
        };
        // The returned object is already connected, and the caller owns its disposal.
        await p.BaglanAsync(Profil(protokol, ikinci));
        return p;
    }

    /// <summary>Her test için ev dizininde yeni ve benzersiz bir uzak yol adı.</summary>
    public static string UzakYol(string ad) => $"{EvDizini}/{ad}-{Guid.NewGuid().ToString("N")[..8]}";
}
