namespace HizliFTP.Core.Services;

/// <summary>
/// Uygulama ve aktarim logunu arayuze yonlendirir.
/// </summary>
public interface ILogServisi
{
    /// <summary>
    /// Raised with the added line so the interface can append it without rereading Satirlar.
    /// </summary>
    event EventHandler<string>? LogEklendi;
    IReadOnlyList<string> Satirlar { get; }
    void Ekle(string mesaj);
    void Hata(string mesaj);
}
