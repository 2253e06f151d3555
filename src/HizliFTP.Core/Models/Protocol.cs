/*
 * Enumerates the three supported transfer protocols: FTP, FTPS and SFTP.
 */
namespace HizliFTP.Core.Models;

public enum Protocol
{
    Ftp,
    Ftps,
    Sftp,
}
