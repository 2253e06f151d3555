namespace HizliFTP.Core.Services;

/// <summary>
/// Yükleme ve indirme sınırlarını (kB/sn, 0 = sınırsız) tutar ve aktarımı bu hızlara göre bekletir.
/// </summary>
public class BantGenisligiServisi : IBantGenisligiServisi
{
    public int YuklemeLimitiKbs { get; set; }
    public int IndirmeLimitiKbs { get; set; }

    public Task ThrottleAsync(long aktarilanBayt, bool yuklemeMi, CancellationToken iptal = default)
    {
        var limit = yuklemeMi ? YuklemeLimitiKbs : IndirmeLimitiKbs;
        if (limit <= 0 || aktarilanBayt <= 0) return Task.CompletedTask;
        // Bu kadar baytın sınır hızında süreceği zaman kadar beklenir.
        return Task.Delay(TimeSpan.FromSeconds(aktarilanBayt / (limit * 1024.0)), iptal);
    }
}
