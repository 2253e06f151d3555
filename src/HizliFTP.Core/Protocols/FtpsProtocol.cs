using FluentFTP;

namespace HizliFTP.Core.Protocols;

/// <summary>
/// FTPS protokolü (TLS/SSL üzeri FTP).
/// Explicit modu kullanılır: önce standart FTP bağlantısı açılır,
/// ardından AUTH TLS komutu ile şifreleme başlatılır.
/// </summary>
public sealed class FtpsProtocol : FtpProtocolBase
{
    protected override FtpEncryptionMode SifrelemeModu => FtpEncryptionMode.Explicit;
}
