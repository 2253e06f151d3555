using Avalonia.Headless.XUnit;

namespace HizliFTP.Tests;

public class UygulamaTestleri
{
    [AvaloniaFact]
    public async Task Dil_secimi_basligi_degistirir()
    {
        var vm = TestUygulamasi.AnaViewModel();
        Assert.Equal("⚡ Hızlı FTP", vm.Baslik);

        await vm.DilSecAsync("en");
        Assert.Equal("⚡ Fast FTP", vm.Baslik);
        Assert.Equal("en", vm.SeciliDil);
        await vm.DilSecAsync("de");
        Assert.Equal("⚡ Schnelles FTP", vm.Baslik);
    }

    [AvaloniaFact]
    public void Log_satiri_panele_ulasir_ve_temizlenir()
    {
        var vm = TestUygulamasi.AnaViewModel();
        var eklendi = 0;
        vm.LogPanel.SatirEklendi += (_, _) => eklendi++;

        vm.Log.Hata("HATA: deneme");
        Assert.EndsWith("HATA: deneme", vm.LogPanel.Satirlar[^1]);
        Assert.Equal(1, eklendi);

        vm.LogPanel.TemizleCommand.Execute(null);
        Assert.Empty(vm.LogPanel.Satirlar);
    }
}
