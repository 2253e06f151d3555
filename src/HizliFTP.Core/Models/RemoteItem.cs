namespace HizliFTP.Core.Models;

/// <summary>
/// FluentFTP ve SSH.NET icin ortak dizin ve dosya gorunumu.
/// </summary>
public class RemoteItem
{
    public string Ad { get; set; } = string.Empty;
    public string TamYol { get; set; } = string.Empty;
    /// <summary>
    /// -1 marks a size that is unknown or not reported by the listing; callers must not treat it as
    /// a byte count.
    /// </summary>
    public long Boyut { get; set; } = -1;
    public bool KlasorMu { get; set; }
    public DateTime? SonDegistirme { get; set; }
    public string? Izinler { get; set; }
    public bool SembolikBag { get; set; }
    public string? BagHedefi { get; set; }
}
