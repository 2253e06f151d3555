/*
 * Models one queued transfer with its direction, source and target paths, byte counters, status,
 * error text and start and end times. The completion percentage is derived from the byte counters
 * each time it is read and is not stored.
 */
namespace HizliFTP.Core.Models;

public enum TransferYonu
{
    Yukleme,
    Indirme,
}

public enum TransferStatus
{
    Bekliyor,
    Devam,
    Tamamlandi,
    Hata,
    Iptal,
    Durakladi,
}

/// <summary>
/// Aktarim kuyruguna eklenen ve ilerlemesi izlenen is.
/// </summary>
public class TransferJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TransferYonu Yon { get; set; }
    public string KaynakYol { get; set; } = string.Empty;
    public string HedefYol { get; set; } = string.Empty;
    public long ToplamBoyut { get; set; }
    public long AktarilanBayt { get; set; }
    public double IlerlemeYuzdesi
    {
        get
        {
            // A zero or negative total returns 0, which avoids dividing by zero.
            if (ToplamBoyut <= 0) return 0;
            // For example, 150 bytes of a 100-byte total gives 150, which is clamped to 100.
            return Math.Min(100, AktarilanBayt * 100.0 / ToplamBoyut);
        }
    }

    public TransferStatus Durum { get; set; }
    public string? HataMesaji { get; set; }
    public DateTime? BaslamaZamani { get; set; }
    public DateTime? BitisZamani { get; set; }
}
