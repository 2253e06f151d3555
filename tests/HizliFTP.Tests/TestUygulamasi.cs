using Avalonia;
using Avalonia.Headless;
using HizliFTP.App.ViewModels;
using HizliFTP.Core.Services;

[assembly: AvaloniaTestApplication(typeof(HizliFTP.Tests.TestUygulamasi))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HizliFTP.Tests;

/// <summary>Başsız Avalonia uygulaması ve testlerin ortak yardımcıları.</summary>
public static class TestUygulamasi
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HizliFTP.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string GeciciKlasor()
    {
        var yol = Path.Combine(Path.GetTempPath(), "hftp-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(yol);
        return yol;
    }

    /// <summary>Ayrı bir profil dosyasıyla çalışan ana ViewModel.</summary>
    public static MainWindowViewModel AnaViewModel() =>
        new(new LocalizationService(), new SifreliProfileStore(dosyaYolu: Path.Combine(GeciciKlasor(), "profiller.json")));

    /// <summary>Koşul sağlanana ya da süre dolana kadar UI iş parçacığını döndürür.</summary>
    public static async Task BekleAsync(Func<bool> kosul, int saniye = 20)
    {
        var son = DateTime.Now.AddSeconds(saniye);
        while (!kosul() && DateTime.Now < son)
            await Task.Delay(50);
        Assert.True(kosul(), "Beklenen durum oluşmadı.");
    }
}
