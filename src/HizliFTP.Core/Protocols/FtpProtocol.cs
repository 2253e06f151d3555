using FluentFTP;

namespace HizliFTP.Core.Protocols;

/// <summary>
/// FTP protokolü — şifresiz FTP
/// </summary>
public sealed class FtpProtocol : FtpProtocolBase
{
    /// <summary>
    /// FTP sends credentials and data unencrypted; subclasses select TLS through this mode.
    /// </summary>
    protected override FtpEncryptionMode SifrelemeModu => FtpEncryptionMode.None;
}
