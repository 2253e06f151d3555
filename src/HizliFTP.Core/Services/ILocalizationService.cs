namespace HizliFTP.Core.Services;

/// <summary>
/// Dil dosyalarini yukleyip cevirileri saglar.
/// </summary>
public interface ILocalizationService
{
    /// <summary>Aktif dil kodu (ornek: tr, en).</summary>
    string AktifDil { get; }

    /// <summary>Desteklenen dil kodlari.</summary>
    IReadOnlyList<string> DesteklenenDiller { get; }

    /// <summary>Anahtara gore ceviri doner.</summary>
    string Cevir(string anahtar);

    /// <summary>Aktif dili degistirir.</summary>
    Task DilDegistirAsync(string dilKodu);

    /// <summary>
    /// Raised with the new language code after the active language changes.
    /// </summary>
    event EventHandler<string>? DilDegisti;
}
