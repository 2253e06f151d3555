using HizliFTP.Core.Models;

namespace HizliFTP.Core.Services;

public interface IProfileStore
{
    Task<IReadOnlyList<ServerProfile>> TumunuGetirAsync();
    Task<ServerProfile?> GetirAsync(Guid id);
    Task KaydetAsync(ServerProfile profil);
    /// <summary>
    /// Import and export below move profiles through a file; the optional parameter is a password
    /// for that transfer.
    /// </summary>
    Task SilAsync(Guid id);

    /// <summary>
    /// Profilleri dosyaya aktarir; istege bagli aktarim parolasi alir.
    /// </summary>
    Task DisaAktarAsync(string hedefDosya, string? aktarimParolasi = null);

    /// <summary>
    /// Disariya aktarilmis dosyadan profilleri iceri alir.
    /// Dondurulen sayi: iceri alinan profil sayisi.
    /// </summary>
    Task<int> IceAktarAsync(string kaynakDosya, string? aktarimParolasi = null);
}
