/*
 * Loads a flat key-to-text JSON dictionary for each language from the Diller folder beside the
 * executable, reading Turkish in the constructor. Lookups fall back to the key itself when it is
 * missing. Switching language replaces the whole dictionary before it updates AktifDil and raises
 * DilDegisti, so a failed read leaves the previous language active.
 */
using System.Text.Json;

namespace HizliFTP.Core.Services;

/// <summary>
/// Program yanındaki Diller/{kod}.json dosyalarından (anahtar → metin) çevirileri yükler.
/// </summary>
public class LocalizationService : ILocalizationService
{
    private Dictionary<string, string> _metinler = new();

    public string AktifDil { get; private set; } = "tr";

    public IReadOnlyList<string> DesteklenenDiller { get; } = new[] { "tr", "en", "de" };

    public event EventHandler<string>? DilDegisti;

    public LocalizationService()
    {
        _metinler = DosyaOku(File.ReadAllText(DilDosyasi(AktifDil)));
    }

    public string Cevir(string anahtar) => _metinler.TryGetValue(anahtar, out var metin) ? metin : anahtar;

    public async Task DilDegistirAsync(string dilKodu)
    {
        _metinler = DosyaOku(await File.ReadAllTextAsync(DilDosyasi(dilKodu)));
        AktifDil = dilKodu;
        DilDegisti?.Invoke(this, dilKodu);
    }

    private static string DilDosyasi(string dilKodu) => Path.Combine(AppContext.BaseDirectory, "Diller", dilKodu + ".json");

    private static Dictionary<string, string> DosyaOku(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
}
