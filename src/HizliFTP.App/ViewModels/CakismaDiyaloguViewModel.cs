using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Protocols;

namespace HizliFTP.App.ViewModels;

public partial class CakismaDiyaloguViewModel : ViewModelBase
{
    [ObservableProperty] private bool _acik;
    [ObservableProperty] private string _dosyaAdi = string.Empty;
    [ObservableProperty] private bool _klasorMu;

    private TaskCompletionSource<CakismaKarari>? _tcs;

    /// <summary>
    /// Overwrites any pending question: a caller still awaiting the earlier task is never
    /// completed.
    /// </summary>
    public Task<CakismaKarari> SorAsync(string dosyaAdi, bool klasorMu)
    {
        DosyaAdi = dosyaAdi;
        KlasorMu = klasorMu;
        _tcs = new TaskCompletionSource<CakismaKarari>();
        Acik = true;
        return _tcs.Task;
    }

    [RelayCommand]
    private void UzerineYaz() => KapatVeDondur(CakismaKarari.UzerineYaz);

    [RelayCommand]
    private void HepsiniYaz() => KapatVeDondur(CakismaKarari.HepsiniYaz);

    [RelayCommand]
    private void Atla() => KapatVeDondur(CakismaKarari.Atla);

    [RelayCommand]
    private void HepsiniAtla() => KapatVeDondur(CakismaKarari.HepsiniAtla);

    /// <summary>
    /// Every command ends here, so the first answer wins; a second click finds _tcs null and does
    /// nothing.
    /// </summary>
    private void KapatVeDondur(CakismaKarari karar)
    {
        Acik = false;
        // Acik and _tcs are cleared before the awaiting caller resumes: it may resume inside
        // SetResult and ask the next question with SorAsync, which then keeps its own source.
        var tcs = _tcs;
        _tcs = null;
        tcs?.SetResult(karar);
    }
}
