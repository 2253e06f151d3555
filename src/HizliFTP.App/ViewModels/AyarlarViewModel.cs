/*
 * Backs a settings dialog for the master password that guards saved profiles and for exporting and
 * importing those profiles as .hftp files. Each action hands its work to SifreliProfileStore and
 * shows the result in DurumMesaji. The view binds Acik and AnaParolaSorAcik to show or hide the
 * dialogs. The export and import commands need PencereReferansi to be set first, because their
 * file pickers come from that window's StorageProvider.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

public partial class AyarlarViewModel : ViewModelBase
{
    private readonly SifreliProfileStore _profileStore;

    [ObservableProperty] private bool _acik;
    [ObservableProperty] private bool _anaParolaAktif;
    [ObservableProperty] private string _anaParola = string.Empty;
    [ObservableProperty] private string _anaParolaTekrar = string.Empty;
    [ObservableProperty] private string _durumMesaji = string.Empty;
    [ObservableProperty] private bool _portableMod;
    [ObservableProperty] private string _veriDizini = string.Empty;
    [ObservableProperty] private bool _anaParolaSorAcik;

    public Window? PencereReferansi { get; set; }

    /// <summary>İçe aktarma ya da açılışta verilen ana parola kayıtlı profilleri değiştirdiğinde.</summary>
    public event EventHandler? ProfillerDegisti;

    public AyarlarViewModel(SifreliProfileStore profileStore)
    {
        _profileStore = profileStore;
        // Portable mode and the data directory are copied once here. Later changes in
        // PortableModServisi will not show in these properties.
        _portableMod = PortableModServisi.PortableMod;
        _veriDizini = PortableModServisi.VeriDizini;
    }

    [RelayCommand]
    private void Ac()
    {
        // The fields are cleared on each open so that a password typed in an earlier session is
        // not shown again.
        AnaParola = string.Empty;
        AnaParolaTekrar = string.Empty;
        DurumMesaji = string.Empty;
        Acik = true;
    }

    [RelayCommand]
    private void Kapat()
    {
        Acik = false;
    }

    /// <summary>Açılışta: kayıtlı parolalar mevcut anahtarla açılmıyorsa ana parolayı sorar.</summary>
    public async Task AnaParolaGerekirseSorAsync()
    {
        AnaParolaSorAcik = await _profileStore.AnaParolaGerekliMiAsync();
    }

    [RelayCommand]
    private async Task AnaParolaAcAsync()
    {
        // The store only takes the password when every saved password opens with it; nothing is
        // re-encrypted.
        if (!await _profileStore.AnaParolaVerAsync(AnaParola))
        {
            DurumMesaji = "Ana parola yanlış.";
            return;
        }

        AnaParolaAktif = true;
        // Only the typed text is cleared; AnaParolaAktif stays true. After this, export and import
        // pass a null password unless the user types the password again.
        AnaParola = string.Empty;
        AnaParolaSorAcik = false;
        ProfillerDegisti?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void AnaParolaSorKapat() => AnaParolaSorAcik = false;

    [RelayCommand]
    private async Task AnaParolaKaydetAsync()
    {
        // AnaParolaAktif follows the on/off choice in the dialog. When it is true, the password is
        // set or changed after validation. When it is false, null is passed, which removes the
        // master password.
        if (AnaParolaAktif)
        {
            if (string.IsNullOrWhiteSpace(AnaParola))
            {
                DurumMesaji = "Ana parola boş olamaz.";
                return;
            }

            // The comparison is ordinal and case-sensitive, so "Parola" and "parola" count as a
            // mismatch.
            if (AnaParola != AnaParolaTekrar)
            {
                DurumMesaji = "Parolalar eşleşmiyor.";
                return;
            }

            await _profileStore.AnaParolaDegistirAsync(AnaParola);
            DurumMesaji = "Ana parola ayarlandı. Profiller yeniden şifrelendi.";
        }
        else
        {
            await _profileStore.AnaParolaDegistirAsync(null);
            DurumMesaji = "Ana parola kaldırıldı. Makine bazlı şifreleme aktif.";
        }

        AnaParola = string.Empty;
        AnaParolaTekrar = string.Empty;
    }

    [RelayCommand]
    private async Task DisaAktarAsync()
    {
        // Without a window no file picker can open, so the command does nothing and shows no
        // message.
        if (PencereReferansi == null) return;

        var dosya = await PencereReferansi.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Profilleri Dışa Aktar",
            SuggestedFileName = "hizliftp_profiller.hftp",
            DefaultExtension = ".hftp",
            FileTypeChoices =
            [
                new FilePickerFileType("HızlıFTP Profil Dosyası") { Patterns = ["*.hftp"] }
            ]
        });

        if (dosya == null) return;

        try
        {
            // The typed password is passed only while the master password is enabled and the field
            // is not empty. Right after AnaParolaAcAsync clears the field, parola is null.
            var parola = AnaParolaAktif && !string.IsNullOrEmpty(AnaParola) ? AnaParola : null;
            await _profileStore.DisaAktarAsync(dosya.Path.LocalPath, parola);
            DurumMesaji = $"Profiller dışa aktarıldı: {Path.GetFileName(dosya.Path.LocalPath)}";
        }
        catch (Exception ex)
        {
            DurumMesaji = $"Dışa aktarma hatası: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task IceAktarAsync()
    {
        if (PencereReferansi == null) return;

        var dosya = await PencereReferansi.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Profilleri İçe Aktar",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("HızlıFTP Profil Dosyası") { Patterns = ["*.hftp"] }
            ]
        });

        // A cancelled picker returns an empty list. Because AllowMultiple is false, only the first
        // entry is used.
        if (dosya.Count == 0) return;

        try
        {
            var parola = AnaParolaAktif && !string.IsNullOrEmpty(AnaParola) ? AnaParola : null;
            var adet = await _profileStore.IceAktarAsync(dosya[0].Path.LocalPath, parola);
            DurumMesaji = $"{adet} profil içe aktarıldı.";
            ProfillerDegisti?.Invoke(this, EventArgs.Empty);
        }
        catch (UnauthorizedAccessException)
        {
            DurumMesaji = "Hata: Dosya parolası yanlış.";
        }
        catch (Exception ex)
        {
            DurumMesaji = $"İçe aktarma hatası: {ex.Message}";
        }
    }
}
