/*
 * Drives a sync preview modal. Ac stores the protocol and both folders and resets state;
 * KarsilastirAsync asks SenkronizasyonServisi for the differences and wraps each one in a
 * SenkronSatirViewModel row; SenkronizeEtAsync sends the checked rows in one direction and reports
 * progress. Ac must run first, because both async commands return early while _protokol is null.
 * Rows start checked, so a fresh comparison syncs every listed file unless the user unchecks some.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Senkronizasyon önizleme modalının ViewModel'i.
/// Yerel ↔ Uzak karşılaştırma sonucu SenkronSatirViewModel'lere dönüştürülür.
/// </summary>
public partial class SenkronizasyonViewModel : ViewModelBase
{
    /// <summary>
    /// One service instance serves every comparison and sync this view model runs.
    /// </summary>
    private readonly SenkronizasyonServisi _servis = new();
    private ITransferProtocol? _protokol;

    public ObservableCollection<SenkronSatirViewModel> Farklar { get; } = new();

    [ObservableProperty] private bool _acik;
    [ObservableProperty] private string _yerelKlasor = string.Empty;
    [ObservableProperty] private string _uzakKlasor = string.Empty;
    [ObservableProperty] private bool _yukleniyor;
    [ObservableProperty] private bool _senkronizeEdiliyor;
    [ObservableProperty] private string _durum = string.Empty;
    [ObservableProperty] private int _ilerlemeYuzdesi;

    public void Ac(ITransferProtocol protokol, string yerelKlasor, string uzakKlasor)
    {
        _protokol = protokol;
        YerelKlasor = yerelKlasor;
        UzakKlasor = uzakKlasor;
        // Clearing the rows and status here keeps a reopened modal from showing results for the
        // previous folder pair.
        Farklar.Clear();
        Durum = string.Empty;
        IlerlemeYuzdesi = 0;
        Acik = true;
    }

    [RelayCommand]
    private void Kapat() => Acik = false;

    /// <summary>Karşılaştırmayı başlat, farklı dosyaları listeye doldur.</summary>
    [RelayCommand]
    private async Task KarsilastirAsync()
    {
        // Only the local folder is required, so an empty UzakKlasor is still passed to the
        // service.
        if (_protokol == null || string.IsNullOrEmpty(YerelKlasor)) return;

        Yukleniyor = true;
        // The rows are cleared before the await, so stale differences are not shown while the
        // comparison runs.
        Farklar.Clear();
        Durum = "Karşılaştırılıyor...";

        try
        {
            var farklar = await _servis.KarsilastirAsync(YerelKlasor, UzakKlasor, _protokol);
            foreach (var fark in farklar)
                Farklar.Add(new SenkronSatirViewModel(fark));

            // For example, three differences give "3 farklı/yeni dosya bulundu."
            Durum = farklar.Count == 0 ? "Klasörler aynı — fark yok."
                                       : $"{farklar.Count} farklı/yeni dosya bulundu.";
        }
        catch (Exception ex)
        {
            Durum = "Hata: " + ex.Message;
        }
        finally
        {
            Yukleniyor = false;
        }
    }

    /// <summary>Seçili farkları senkronize et.</summary>
    [RelayCommand]
    private async Task SenkronizeEtAsync(string yon)
    {
        if (_protokol == null) return;
        // Any value other than "uzaga", including null, selects remote-to-local.
        var hedefYon = yon == "uzaga" ? SenkronYon.YereldenUzaga : SenkronYon.UzaktanYerele;
        // The checked rows are copied to a list before the await, so toggling checkboxes mid-run
        // does not change what is synced.
        var seciliFarklar = Farklar.Where(x => x.Secili).Select(x => x.Fark).ToList();

        if (seciliFarklar.Count == 0)
        {
            Durum = "Senkronize edilecek dosya seçilmedi.";
            return;
        }

        SenkronizeEdiliyor = true;
        IlerlemeYuzdesi = 0;
        Durum = "Senkronize ediliyor...";

        var cts = new CancellationTokenSource();
        var progress = new Progress<(int Tamamlanan, int Toplam, string Dosya)>(p =>
            Dispatcher.UIThread.Invoke(() =>
            {
                // Progress<T> posts its reports, so the last one can arrive after the run ended;
                // it must not overwrite the final status or error.
                if (!SenkronizeEdiliyor) return;
                // Integer truncation applies: 3 of 8 gives 37.5, shown as 37.
                IlerlemeYuzdesi = p.Toplam > 0 ? (int)(p.Tamamlanan * 100.0 / p.Toplam) : 0;
                // A report with Toplam 0 shows "Tamamlandı" instead of a count.
                Durum = p.Toplam > 0 ? $"{p.Tamamlanan}/{p.Toplam} · {p.Dosya}" : "Tamamlandı";
            }));

        try
        {
            await _servis.SenkronizeEtAsync(seciliFarklar, hedefYon, _protokol, progress, cts.Token);
            // The count is the number of selected rows, not a figure returned by the service.
            Durum = $"Senkronizasyon tamamlandı ({seciliFarklar.Count} dosya).";
            IlerlemeYuzdesi = 100;
        }
        catch (OperationCanceledException)
        {
            Durum = "Senkronizasyon iptal edildi.";
        }
        catch (Exception ex)
        {
            Durum = "Hata: " + ex.Message;
        }
        finally
        {
            // The flag is cleared in finally, so progress reports that arrive late are dropped
            // even after an error or a cancellation.
            SenkronizeEdiliyor = false;
        }
    }

    [RelayCommand]
    private void TumunuSec()
    {
        foreach (var f in Farklar) f.Secili = true;
    }

    [RelayCommand]
    private void SecimiKaldir()
    {
        foreach (var f in Farklar) f.Secili = false;
    }
}

/// <summary>Tek bir senkronizasyon farkını temsil eden satır.</summary>
public partial class SenkronSatirViewModel : ViewModelBase
{
    public SenkronizasyonServisi.SenkronFarki Fark { get; }

    /// <summary>
    /// Each new row starts checked.
    /// </summary>
    [ObservableProperty] private bool _secili = true;

    public string DosyaAdi => Fark.DosyaAdi;

    public string DurumMetni => Fark.Durum switch
    {
        SenkronDurum.SadaceYerelde => "Sadece Yerelde",
        SenkronDurum.SadaceUzakta  => "Sadece Uzakta",
        SenkronDurum.Degisik       => "Değişik",
        _                        => "-"
    };

    public string DurumRengi => Fark.Durum switch
    {
        SenkronDurum.SadaceYerelde => "#A6E3A1",  // yeşil — sunucuya gidecek
        SenkronDurum.SadaceUzakta  => "#89B4FA",  // mavi — yereline gelecek
        SenkronDurum.Degisik       => "#F9E2AF",  // sarı — farklı içerik
        _                        => "#6C7086"
    };

    /// <summary>
    /// A size of zero shows "-", the same text as a missing file.
    /// </summary>
    public string YerelBoyutMetni => Fark.YerelBoyut > 0 ? BoyutBicimle(Fark.YerelBoyut) : "-";
    public string UzakBoyutMetni  => Fark.UzakBoyut  > 0 ? BoyutBicimle(Fark.UzakBoyut)  : "-";

    public SenkronSatirViewModel(SenkronizasyonServisi.SenkronFarki fark) { Fark = fark; }

    /// <summary>
    /// Thresholds are binary. 1536 bytes gives "1.5 KB", and 1048576 bytes gives "1.0 MB"; anything
    /// larger stays in MB.
    /// </summary>
    private static string BoyutBicimle(long bayt) => bayt switch
    {
        < 1_024L           => $"{bayt} B",
        < 1_048_576L       => $"{bayt / 1024.0:F1} KB",
        _                  => $"{bayt / 1_048_576.0:F1} MB"
    };
}
