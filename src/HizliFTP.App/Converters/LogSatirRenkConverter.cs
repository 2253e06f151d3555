using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace HizliFTP.App.Converters;

/// <summary>
/// Günlük satırının içeriğine göre renk döndürür:
/// - Başarı → #2E9E5B (yeşil)
/// - HATA → #D64560 (kırmızı)
/// - Sistem mesajları (→ ve ⇒) → #3A3A38
/// </summary>
public class LogSatirRenkConverter : IValueConverter
{
    /// <summary>
    /// The converter keeps no state, so one shared instance can serve every binding.
    /// </summary>
    public static readonly LogSatirRenkConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or non-string values fall back to the same grey as ordinary lines.
        if (value is not string metin)
            return new SolidColorBrush(Color.Parse("#3A3A38"));

        // The error check runs first, so a line containing both "HATA" and a success word is
        // coloured red.
        if (metin.Contains("HATA", StringComparison.OrdinalIgnoreCase))
            return new SolidColorBrush(Color.Parse("#D64560")); // Kırmızı hata

        // The stem "Tamamland" matches any ending of the word. All matches ignore case.
        if (metin.Contains("Tamamland", StringComparison.OrdinalIgnoreCase) ||
            metin.Contains("Bağlandı", StringComparison.OrdinalIgnoreCase) ||
            metin.Contains("başarı", StringComparison.OrdinalIgnoreCase))
            return new SolidColorBrush(Color.Parse("#2E9E5B")); // Yeşil başarı

        return new SolidColorBrush(Color.Parse("#3A3A38")); // Normal = Ağır gri
    }

    /// <summary>
    /// One-way only: colours are never converted back to text.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
