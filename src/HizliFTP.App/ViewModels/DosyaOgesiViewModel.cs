/*
 * Builds one display row for a file listing, either from a remote listing item or from local
 * values. The name, path, folder flag, size, modification time and permissions are stored once;
 * the icon, color, size text and date text are worked out from them on each read. Folders get a
 * fixed icon, color and size label, while files are grouped by their lower-cased extension, and an
 * unknown extension falls back to a default.
 */
namespace HizliFTP.App.ViewModels;

/// <summary>
/// Hem yerel hem uzak dosya tablosundaki her satır için ViewModel.
/// </summary>
public class DosyaOgesiViewModel : ViewModelBase
{
    public string Ad { get; }
    public string TamYol { get; }
    public bool KlasorMu { get; }
    public long Boyut { get; }
    public DateTime? SonDegistirme { get; }
    public string Izinler { get; }

    // Dosya türüne göre ikon emoji'si
    public string Ikon
    {
        get
        {
            if (KlasorMu) return "📁";
            return DosyaIkonuAl(Ad);
        }
    }

    public string IkonRengi
    {
        get
        {
            if (KlasorMu) return "#F9A825";
            return DosyaTuruRengiAl(Ad);
        }
    }

    public string BoyutMetni => KlasorMu ? "<KLASÖR>" : BoyutBicimle(Boyut);

    /// <summary>
    /// A missing time shows "-"; otherwise the time is converted to local time before it is
    /// formatted.
    /// </summary>
    public string TarihMetni => SonDegistirme is { } d
        ? d.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : "-";

    public DosyaOgesiViewModel(Core.Models.RemoteItem item)
    {
        Ad = item.Ad;
        TamYol = item.TamYol;
        KlasorMu = item.KlasorMu;
        Boyut = item.Boyut;
        SonDegistirme = item.SonDegistirme;
        Izinler = item.Izinler;
    }

    // Yerel dosya için basit constructor
    public DosyaOgesiViewModel(string ad, string tamYol, bool klasorMu, long boyut = -1, DateTime? sonDegistirme = null)
    {
        // This constructor leaves Izinler at null, and the default boyut of -1 is shown as "-" by
        // BoyutBicimle.
        Ad = ad;
        TamYol = tamYol;
        KlasorMu = klasorMu;
        Boyut = boyut;
        SonDegistirme = sonDegistirme;
    }

    private static string DosyaIkonuAl(string ad)
    {
        // GetExtension keeps only the last dot and what follows, so "arsiv.tar.gz" is matched as
        // ".gz"; a name with no extension falls to the default.
        var uzanti = Path.GetExtension(ad).ToLowerInvariant();
        return uzanti switch
        {
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "🗜️",
            ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" => "🖼️",
            ".mp4" or ".mkv" or ".mov" or ".avi" or ".wmv" => "🎬",
            ".mp3" or ".wav" or ".ogg" or ".flac" => "🎵",
            ".pdf" => "📄",
            ".doc" or ".docx" => "📝",
            ".xls" or ".xlsx" => "📊",
            ".ppt" or ".pptx" => "📊",
            ".txt" or ".log" => "📄",
            ".php" or ".css" or ".cs" or ".py" or ".js" or ".ts" or ".html" => "⚙️",
            ".msi" or ".dll" or ".exe" => "⚙️",
            ".xml" or ".yml" or ".json" or ".yaml" or ".toml" => "📋",
            ".sql" or ".db" or ".sqlite" => "🗄️",
            _ => "📄"
        };
    }

    private static string DosyaTuruRengiAl(string ad)
    {
        // The groups here are not the same as in DosyaIkonuAl, so ".wmv" gets the video icon but
        // the default color.
        var uzanti = Path.GetExtension(ad).ToLowerInvariant();
        return uzanti switch
        {
            ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "#F59E0B",
            ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" => "#10B981",
            ".mp4" or ".mkv" or ".mov" or ".avi" => "#8B5CF6",
            ".mp3" or ".wav" or ".ogg" or ".flac" => "#EC4899",
            ".pdf" => "#EF4444",
            ".cs" or ".py" or ".js" or ".ts" => "#3B82F6",
            ".php" or ".css" or ".html" => "#F97316",
            ".xml" or ".yml" or ".json" or ".yaml" => "#06B6D4",
            ".sql" or ".db" or ".sqlite" => "#84CC16",
            _ => "#94A3B8"
        };
    }

    /// <summary>
    /// Example: 1536 gives 1536 / 1024.0 = 1.5, shown as "1.5 KB", with the decimal separator taken
    /// from the current culture.
    /// </summary>
    private static string BoyutBicimle(long bayt)
    {
        if (bayt < 0) return "-";
        if (bayt < 1024) return $"{bayt} B";
        if (bayt < 1024 * 1024) return $"{bayt / 1024.0:F1} KB";
        if (bayt < 1024L * 1024 * 1024) return $"{bayt / (1024.0 * 1024):F1} MB";
        return $"{bayt / (1024.0 * 1024 * 1024):F2} GB";
    }
}
