/*
 * Lets the user copy a file directly between two connected servers chosen from a shared list,
 * through the source protocol's FxpTransferAsync. SunucuEkle and SunucuKaldir keep that list with
 * one entry per name. FxpBaslatAsync checks the selection and paths, then runs the transfer with a
 * fresh cancellation source that Iptal and Kapat cancel. The status text and busy flag report the
 * outcome, and the percentage moves from 0 to 100 only at completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Protocols;

namespace HizliFTP.App.ViewModels;

public partial class FxpTransferViewModel : ViewModelBase
{
    [ObservableProperty] private bool _acik;
    [ObservableProperty] private bool _transferEdiliyor;
    [ObservableProperty] private string _durumMetni = "Hazır";
    [ObservableProperty] private double _ilerlemeYuzdesi;
    [ObservableProperty] private BagliSunucuViewModel? _kaynakSunucu;
    [ObservableProperty] private BagliSunucuViewModel? _hedefSunucu;
    [ObservableProperty] private string _kaynakDosyaYolu = string.Empty;
    [ObservableProperty] private string _hedefDosyaYolu = string.Empty;

    private readonly ObservableCollection<BagliSunucuViewModel> _bagliSunucular = new();
    public ObservableCollection<BagliSunucuViewModel> BagliSunucular => _bagliSunucular;

    private CancellationTokenSource? _iptalKaynagi;

    [RelayCommand]
    private void Ac() => Acik = true;

    [RelayCommand]
    private void Kapat()
    {
        // Closing the panel also cancels a running transfer. Before any transfer has started, the
        // null-conditional makes this a no-op.
        _iptalKaynagi?.Cancel();
        Acik = false;
    }

    /// <summary>
    /// Names act as keys. Adding an existing name replaces its protocol in place instead of adding
    /// a duplicate, so a selected entry keeps its identity.
    /// </summary>
    public void SunucuEkle(string ad, FtpProtocolBase protokol)
    {
        var mevcut = _bagliSunucular.FirstOrDefault(x => x.Ad == ad);
        if (mevcut != null)
            mevcut.Protokol = protokol;
        else
            _bagliSunucular.Add(new BagliSunucuViewModel { Ad = ad, Protokol = protokol });
    }

    public void SunucuKaldir(string ad)
    {
        var kaldirilacak = _bagliSunucular.FirstOrDefault(x => x.Ad == ad);
        if (kaldirilacak != null)
            _bagliSunucular.Remove(kaldirilacak);
    }

    [RelayCommand]
    private async Task FxpBaslatAsync()
    {
        if (KaynakSunucu?.Protokol == null || HedefSunucu?.Protokol == null)
        {
            DurumMetni = "Kaynak ve hedef sunucu seçilmelidir.";
            return;
        }
        if (string.IsNullOrWhiteSpace(KaynakDosyaYolu) || string.IsNullOrWhiteSpace(HedefDosyaYolu))
        {
            DurumMetni = "Kaynak ve hedef dosya yolları boş bırakılamaz.";
            return;
        }
        // This compares the two view-model instances, not their protocols.
        if (KaynakSunucu == HedefSunucu)
        {
            DurumMetni = "Kaynak ve hedef aynı sunucu olamaz.";
            return;
        }

        TransferEdiliyor = true;
        IlerlemeYuzdesi = 0;
        DurumMetni = "FXP transferi başlatılıyor...";
        // Iptal and Kapat cancel whatever source is stored here, so only the latest run can be
        // cancelled.
        _iptalKaynagi = new CancellationTokenSource();

        try
        {
            await KaynakSunucu.Protokol.FxpTransferAsync(
                HedefSunucu.Protokol,
                KaynakDosyaYolu,
                HedefDosyaYolu,
                _iptalKaynagi.Token);

            // No intermediate progress is reported; the value jumps from 0 straight to 100 when
            // the call returns.
            IlerlemeYuzdesi = 100;
            DurumMetni = $"FXP tamamlandı: {Path.GetFileName(KaynakDosyaYolu)}";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler so it gets its own message instead
            // of the error text.
            DurumMetni = "FXP transferi iptal edildi.";
        }
        catch (Exception ex)
        {
            DurumMetni = $"FXP hatası: {ex.Message}";
        }
        finally
        {
            // This runs after success, cancellation and error alike, so the busy flag is always
            // cleared.
            TransferEdiliyor = false;
        }
    }

    [RelayCommand]
    private void Iptal()
    {
        _iptalKaynagi?.Cancel();
        // This only requests cancellation. The final status is set by FxpBaslatAsync once the
        // transfer call reacts to the token.
        DurumMetni = "İptal ediliyor...";
    }
}

public partial class BagliSunucuViewModel : ViewModelBase
{
    [ObservableProperty] private string _ad = string.Empty;
    public FtpProtocolBase? Protokol { get; set; }
    /// <summary>
    /// Returning the name lets list controls without a template display the server.
    /// </summary>
    public override string ToString() => Ad;
}
