namespace HizliFTP.Core.Services;

/// <summary>
/// Program klasöründe portable.txt varsa veriler program yanındaki "Veri" klasöründe,
/// yoksa kullanıcının uygulama verisi klasöründe tutulur.
/// </summary>
public static class PortableModServisi
{
    public static bool PortableMod => File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"));

    public static string VeriDizini => PortableMod
        ? Path.Combine(AppContext.BaseDirectory, "Veri")
        // Create: klasör henüz yoksa (ör. ~/.config) boş dize yerine oluşturulup yolu döner.
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "HizliFTP");

    public static string DosyaYolu(string ad) => Path.Combine(VeriDizini, ad);
}
