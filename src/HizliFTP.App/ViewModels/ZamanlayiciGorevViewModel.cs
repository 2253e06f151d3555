using CommunityToolkit.Mvvm.ComponentModel;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Zamanlayıcı sayfasındaki bir günlük otomasyon görevi.
/// </summary>
public partial class ZamanlayiciGorevViewModel : ViewModelBase
{
    /// <summary>Her gün bu saatte tetiklenir.</summary>
    public TimeOnly HedefZaman { get; set; }

    /// <summary>
    /// KisaAd shows only the last folder name: trailing slashes are trimmed first, so "C:\data\"
    /// gives "data" rather than an empty name.
    /// </summary>
    [ObservableProperty]
    private string _yerelKlasor = string.Empty;

    [ObservableProperty]
    private string _uzakKlasor = string.Empty;

    /// <summary>
    /// New jobs start enabled.
    /// </summary>
    [ObservableProperty]
    private bool _aktif = true;

    /// <summary>
    /// Calisiyor starts false. It is separate from Aktif, so a job can be enabled but not running.
    /// </summary>
    [ObservableProperty]
    private bool _calisiyor;

    [ObservableProperty]
    private string _sonDurum = "Bekliyor";

    /// <summary>Saatin görsel gösterimi.</summary>
    public string HedefZamanMetni => HedefZaman.ToString("HH:mm");

    /// <summary>Liste satırı için kompakt özet.</summary>
    public string KisaAd
        => $"{Path.GetFileName(YerelKlasor.TrimEnd('/', '\\'))} → {UzakKlasor}  @ {HedefZamanMetni}";

    /// <summary>Çalışmış mı? (bugün).</summary>
    public DateTime? SonCalisma { get; set; }
}
