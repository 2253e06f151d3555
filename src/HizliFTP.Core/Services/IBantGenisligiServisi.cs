namespace HizliFTP.Core.Services;

/// <summary>
/// Yuklem/indirme bant genisligi sinirlarini (kB/sn) uygular.
/// </summary>
public interface IBantGenisligiServisi
{
    /// <summary>
    /// Limits are in kB per second.
    /// </summary>
    int YuklemeLimitiKbs { get; set; }
    int IndirmeLimitiKbs { get; set; }

    /// <summary>
    /// Aktarilan bayt sayisina gore gerekli bekleme suresini uygular.
    /// </summary>
    Task ThrottleAsync(long aktarilanBayt, bool yuklemeMi, CancellationToken iptal = default);
}
