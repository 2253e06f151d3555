using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using System.Reflection;
using HizliFTP.App.ViewModels;
using HizliFTP.Core.Models;
using HizliFTP.Core.Services;

[assembly: AvaloniaTestApplication(typeof(HizliFTP.Tests.TestUygulamasi))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HizliFTP.Tests;

/// <summary>Başsız Avalonia uygulaması ve testlerin ortak yardımcıları.</summary>
public static class TestUygulamasi
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HizliFTP.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With(SabitDosyaSecici.Fabrika());

    public static string GeciciKlasor()
    {
        var yol = Path.Combine(Path.GetTempPath(), "hftp-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(yol);
        return yol;
    }

    /// <summary>Ayrı (ya da verilen) bir profil dosyasıyla çalışan ana ViewModel.</summary>
    public static MainWindowViewModel AnaViewModel(string? dosya = null) =>
        new(new LocalizationService(), new SifreliProfileStore(dosyaYolu: dosya ?? Path.Combine(GeciciKlasor(), "profiller.json")));

    /// <summary>
    /// Sunucu rayından bir profil ekleyip kartı bağlar; uzak panel ev dizininde yeni ve boş bir klasörde açılır.
    /// </summary>
    public static async Task<MainWindowViewModel> BagliViewModelAsync(Protocol tur, MainWindowViewModel? vm = null, bool ikinci = false)
    {
        vm ??= AnaViewModel();
        var ray = vm.SunucuRay;
        ray.SunucuEkleDiyaloguAcCommand.Execute(null);
        ray.YeniProtokolSecim = tur.ToString().ToUpperInvariant();
        (ray.YeniHost, ray.YeniPort, ray.YeniKullaniciAdi, ray.YeniSifre, ray.YeniUzakDizin) =
            (Sunucu.Host, Sunucu.Port(tur, ikinci), Sunucu.Kullanici, Sunucu.Sifre, Sunucu.EvDizini);
        await ray.SunucuKaydetCommand.ExecuteAsync(null);
        var kart = ray.Sunucular[^1];
        await kart.BaglanCommand.ExecuteAsync(null);
        Assert.True(kart.BagliMi, kart.HataMesaji);
        await BekleAsync(() => vm.UzakPane.MevcutDizin == Sunucu.EvDizini && !vm.UzakPane.Yukleniyor);
        var uzak = Sunucu.UzakYol("vm");
        await kart.AktifProtokol!.DizinOlusturAsync(uzak);
        await vm.UzakPane.DizineGitAsync(uzak);
        return vm;
    }

    /// <summary>Paneldeki adı verilen öğeyi seçer.</summary>
    public static DosyaOgesiViewModel Sec(FilePaneViewModel pane, string ad) =>
        pane.SeciliOge = pane.Ogeler.Single(o => o.Ad == ad);

    /// <summary>Koşul sağlanana ya da süre dolana kadar UI iş parçacığını döndürür.</summary>
    public static async Task BekleAsync(Func<bool> kosul, int saniye = 20)
    {
        var son = DateTime.Now.AddSeconds(saniye);
        while (!kosul() && DateTime.Now < son)
            await Task.Delay(50);
        Assert.True(kosul(), "Beklenen durum oluşmadı.");
    }
}

/// <summary>
/// Başsız pencerelerde işletim sisteminin dosya seçicisinin yerine geçer: açma ve kaydetme seçimi
/// <see cref="Yol"/> döndürür. Avalonia'nın depolama arayüzleri kullanıcı koduna kapalı olduğundan
/// DispatchProxy ile üretilir.
/// </summary>
public class SabitDosyaSecici : DispatchProxy
{
    public static string Yol { get; set; } = string.Empty;

    public static IStorageProviderFactory Fabrika() => Create<IStorageProviderFactory, SabitDosyaSecici>();

    protected override object? Invoke(MethodInfo? yontem, object?[]? argumanlar) => yontem!.Name switch
    {
        nameof(IStorageProviderFactory.CreateProvider) => Create<IStorageProvider, SabitDosyaSecici>(),
        nameof(IStorageProvider.OpenFilePickerAsync) =>
            Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, SabitDosyaSecici>()]),
        nameof(IStorageProvider.SaveFilePickerAsync) => Task.FromResult<IStorageFile?>(Create<IStorageFile, SabitDosyaSecici>()),
        "get_Path" => new Uri(Yol),
        _ => throw new NotSupportedException(yontem.Name),
    };
}
