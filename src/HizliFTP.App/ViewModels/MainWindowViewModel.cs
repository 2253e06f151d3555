/*
 * Acts as the main window's view model, wiring the server list, two file panes, the transfer
 * queue, the log and the dialogs into one screen. A server card that connects hands over its
 * protocol in SunucuBaglandi, which becomes the shared active protocol used by the queue,
 * scheduler, bandwidth panel, FXP list and remote pane until that card disconnects. Pane events go
 * one of two ways: queued transfers through TransferKuyruk, or direct transfers that call the
 * protocol themselves and ask the clash dialog on the UI thread. Rename and CHMOD dialogs are
 * plain properties plus commands that act on the active protocol. At startup, profiles load first,
 * then the master password is asked for, and only then does the local pane open its first
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	private readonly ILocalizationService _lokalizasyon;
	/// <summary>
	/// One bandwidth service instance is shared with the BantGenisligi view model, and its current
	/// limits are pushed into every FTP-based protocol when it connects.
	/// </summary>
	private readonly BantGenisligiServisi _bantGenisligiServisi = new();
	/// <summary>
	/// Null means not connected, and every transfer, rename, CHMOD and sync path checks it first.
	/// It is set in SunucuBaglandi and cleared only when the card that owns it disconnects.
	/// </summary>
	private ITransferProtocol? _aktifProtokol;
	/// <summary>
	/// The card that owns the active protocol; disconnects from any other card leave the panes
	/// alone.
	/// </summary>
	private SunucuKartViewModel? _aktifKart;

	[ObservableProperty]
	private string _baslik = "⚡ Torsaren Hızlı FTP";

	[ObservableProperty]
	private string _seciliDil = "tr";

	[ObservableProperty]
	private bool _koyuTema = true;

	[ObservableProperty]
	private string _durumMesaji = "Hazır";

	public SunucuRayViewModel SunucuRay { get; }
	public FilePaneViewModel YerelPane { get; }
	public FilePaneViewModel UzakPane { get; }
	public TransferKuyrukViewModel TransferKuyruk { get; }
	public BantGenisligiViewModel BantGenisligi { get; }
	public LogPanelViewModel LogPanel { get; }
	public CakismaDiyaloguViewModel CakismaDiyalogu { get; } = new();
	public IReadOnlyList<string> Diller { get; } = new[] { "tr", "en", "de" };
	public LogServisi Log { get; } = new();

	/// <summary>
	/// Uses the default localization service and an encrypted profile store.
	/// </summary>
	public MainWindowViewModel() : this(new LocalizationService(), new SifreliProfileStore())
	{
	}

	public AyarlarViewModel Ayarlar { get; }

	public MainWindowViewModel(ILocalizationService lokalizasyon, IProfileStore profileStore)
	{
		_lokalizasyon = lokalizasyon;
		BantGenisligi = new BantGenisligiViewModel(_bantGenisligiServisi);
		LogPanel = new LogPanelViewModel(Log);
		// Settings need the concrete encrypted store, so any other store type gives settings a
		// separate new SifreliProfileStore, and settings and the server list then work on
		// different stores.
		Ayarlar = profileStore is SifreliProfileStore sifreliStore
			? new AyarlarViewModel(sifreliStore)
			: new AyarlarViewModel(new SifreliProfileStore());

		_lokalizasyon.DilDegisti += (_, dilKodu) => DilGuncelle(dilKodu);

		SunucuRay = new SunucuRayViewModel(profileStore);
		// Saving profiles in settings reloads the server list so new or edited cards appear.
		Ayarlar.ProfillerDegisti += async (_, _) => await SunucuRay.ProfillerYukleAsync();
		YerelPane = new FilePaneViewModel(true);
		UzakPane = new FilePaneViewModel(false);
		TransferKuyruk = new TransferKuyrukViewModel();
		TransferKuyruk.LogAyarla(Log);

		SunucuRay.BaglantiKuruldu += async (_, args) => await SunucuBaglandi(args.Kart, args.Protokol);
		SunucuRay.BaglantiKesildi += (_, kart) =>
		{
			// FXP removal runs for every disconnected card, before the active-card check, using
			// the same "host:port" key that SunucuBaglandi registers.
			FxpTransfer.SunucuKaldir(kart.Profil.Host + ":" + kart.Profil.Port);
			// Only the card whose connection is active empties the remote pane.
			if (kart != _aktifKart) return;
			_aktifKart = null;
			_aktifProtokol = null;
			UzakPane.ProtokolBaglantiKes();
			Log.Ekle("Bağlantı kesildi: " + kart.Profil.Host);
		};
		YerelPane.TransferIstendi += async (_, istek) => await YuklemeYap(istek);
		UzakPane.TransferIstendi += async (_, istek) => await IndirmeYap(istek);

		// Sağ tık yükle/indir — doğrudan protokol üzerinden
		YerelPane.DirekTransferIstendi += (_, istek) => DirekYuklemeYap(istek);
		UzakPane.DirekTransferIstendi += (_, istek) => DirekIndirmeYap(istek);
		YerelPane.SunucuyaYukleIstendi += (_, oge) =>
		{
			if (_aktifProtokol is null)
			{
				Log.Ekle("Sağ tık yükle: Önce bağlanın.");
				return;
			}

			var uzakHedef = UzakPane.MevcutDizin.TrimEnd('/') + "/" + oge.Ad;
			_ = DirektTransferYukleAsync(oge.TamYol, uzakHedef, oge.Ad, oge.KlasorMu);
		};
		// The queue may raise this from a worker thread, so the dialog is shown through the UI
		// dispatcher and its decision is returned to the queue.
		TransferKuyruk.CakismaKarariIstendi += async (dosyaAdi, klasorMu) =>
			await Dispatcher.UIThread.InvokeAsync(() => CakismaDiyalogu.SorAsync(dosyaAdi, klasorMu));
		// An upload changes the remote side and a download the local side, so only the pane that
		// received files is refreshed.
		TransferKuyruk.TransferBitti += yon => Dispatcher.UIThread.InvokeAsync(async () =>
		{
			// Klasör düzeyi veya toplu transfer bitince ilgili paneli yenile
			if (yon == TransferYonu.Yukleme)
				await UzakPane.YenileAsync();
			else
				await YerelPane.YenileAsync();
		});
		UzakPane.DirekIndirIstendi += (_, oge) =>
		{
			if (_aktifProtokol is null)
			{
				Log.Ekle("Sağ tık indir: Önce bağlanın.");
				return;
			}

			// "\" is the start value BaslangicYukleAsync uses on Windows, so it counts as no
			// folder chosen, the same as an empty path.
			if (string.IsNullOrEmpty(YerelPane.MevcutDizin) || YerelPane.MevcutDizin == "\\")
			{
				Log.Ekle("Sağ tık indir: Yerel panelde bir klasör seçin.");
				return;
			}

			// A null result means the remote name would land outside the chosen folder, so nothing
			// is downloaded.
			var yerelHedef = YerelHedefOlustur(YerelPane.MevcutDizin, oge.Ad);
			if (yerelHedef is null)
			{
				Log.Ekle("Sağ tık indir: Geçersiz dosya adı — " + oge.Ad);
				return;
			}

			_ = DirektTransferIndirAsync(oge.TamYol, yerelHedef, oge.Ad, oge.KlasorMu);
		};
		UzakPane.YenidenAdlandirIstendi += (_, oge) => YenidenAdlandirDiyaloguAc(oge);
		UzakPane.ChmodIstendi += (_, oge) => ChmodDiyaloguAc(oge);

		// The event fires only on later changes, so the current language is applied once here.
		DilGuncelle(_lokalizasyon.AktifDil);

		// Started without awaiting so the constructor returns at once; the steps inside still run
		// in order.
		_ = BaslangicYukleAsync();
	}

	public async Task DilSecAsync(string dilKodu)
	{
		// An empty code or the language already in use returns early, so no change event fires.
		if (string.IsNullOrWhiteSpace(dilKodu) || dilKodu == _lokalizasyon.AktifDil)
		{
			return;
		}

		await _lokalizasyon.DilDegistirAsync(dilKodu);
	}

	[RelayCommand]
	private void TemaToggle()
	{
		KoyuTema = !KoyuTema;
		// Subscribers get the new value, after the property has changed.
		TemaToggleIstendi?.Invoke(this, KoyuTema);
	}

	public event EventHandler<bool>? TemaToggleIstendi;

	private void DilGuncelle(string dilKodu)
	{
		SeciliDil = dilKodu;
		// Takes the translated "AppTitle" text and puts the lightning sign in front of it.
		Baslik = "⚡ " + _lokalizasyon.Cevir("AppTitle");
	}

	[RelayCommand]
	private void YuklemeBaslat()
	{
		YerelPane.DirekTransferBaslat(TransferYonu.Yukleme);
	}

	[RelayCommand]
	private void IndirmeBaslat()
	{
		UzakPane.DirekTransferBaslat(TransferYonu.Indirme);
	}

	// Direkt yükleme: seçili dosyayı mevcut uzak dizine yükle (varsayılan ad ile)
	private void DirekYuklemeYap(TransferIstegi istek)
	{
		if (_aktifProtokol is null)
		{
			Log.Ekle("Direkt yükleme: Önce bir sunucuya bağlanın.");
			DurumMesaji = "Önce bir sunucuya bağlanın.";
			return;
		}

		// "__YUKARI__" marks the go-up entry of a pane, which is treated like having no selection.
		if (istek.Oge is null || istek.Oge.TamYol == "__YUKARI__")
		{
			Log.Ekle("Direkt yükleme: Seçili öğe yok.");
			return;
		}

		var uzakHedef = UzakPane.MevcutDizin.TrimEnd('/') + "/" + istek.Oge.Ad;
		_ = DirektTransferYukleAsync(istek.Oge.TamYol, uzakHedef, istek.Oge.Ad, istek.Oge.KlasorMu);
	}

	// Direkt indirme: seçili uzak dosyayı yerel panelin mevcut dizinine indir
	private void DirekIndirmeYap(TransferIstegi istek)
	{
		if (_aktifProtokol is null)
		{
			Log.Ekle("Direkt indirme: Önce bir sunucuya bağlanın.");
			DurumMesaji = "Önce bir sunucuya bağlanın.";
			return;
		}

		if (istek.Oge is null || istek.Oge.TamYol == "__YUKARI__")
		{
			Log.Ekle("Direkt indirme: Seçili öğe yok.");
			return;
		}

		if (string.IsNullOrEmpty(YerelPane.MevcutDizin) || YerelPane.MevcutDizin == "\\")
		{
			Log.Ekle("Direkt indirme: İndirmek için yerel panelde bir klasör seçin.");
			DurumMesaji = "İndirmek için yerel panelde bir klasör seçin.";
			return;
		}

		var yerelHedef = YerelHedefOlustur(YerelPane.MevcutDizin, istek.Oge.Ad);
		if (yerelHedef is null)
		{
			Log.Ekle("Direkt indirme: Geçersiz dosya adı — " + istek.Oge.Ad);
			return;
		}

		_ = DirektTransferIndirAsync(istek.Oge.TamYol, yerelHedef, istek.Oge.Ad, istek.Oge.KlasorMu);
	}

	// Uzak öğe adını yerel dizinle birleştirir; sonuç dizinin dışına çıkıyorsa null döner
	private static string? YerelHedefOlustur(string dizin, string ad)
	{
		// Example: dizin "C:\dl" and ad "a.txt" give full path "C:\dl\a.txt", which starts with
		// "C:\dl\" and is longer, so the combined path is returned. Ad ".." gives "C:\", which is
		// shorter, and "..\x" gives "C:\x", which has a different prefix, so both return null. A
		// rooted ad replaces dizin in Path.Combine and fails the same way.
		var birlesik = Path.Combine(dizin, ad);
		var tabanYol = Path.GetFullPath(dizin);
		// The trailing separator stops a sibling such as "C:\dl2" from passing the prefix test for
		// "C:\dl".
		var taban = Path.EndsInDirectorySeparator(tabanYol) ? tabanYol : tabanYol + Path.DirectorySeparatorChar;
		var hedef = Path.GetFullPath(birlesik);
		// The comparison is ordinal, so a difference in letter case alone makes the path count as
		// outside. The unnormalized combined path is what gets returned.
		return hedef.Length > taban.Length && hedef.StartsWith(taban, StringComparison.Ordinal) ? birlesik : null;
	}

	public async Task DirektTransferYukleAsync(string yerelDosya, string uzakHedef, string ad, bool klasorMu = false)
	{
		// The protocol is taken once: a server connected while the clash dialog is open must not
		// receive this file.
		var protokol = _aktifProtokol;
		if (protokol is null)
		{
			Log.Ekle("Direkt yükleme: Bağlı değil.");
			return;
		}

		Log.Ekle("Yükleme başladı: " + ad + " → " + uzakHedef);
		try
		{
			if (klasorMu)
			{
				// For folders the protocol handles clashes itself. It starts with the "not yet
				// asked" decision and calls back per file, with the dialog shown on the UI thread.
				await protokol.YukleKlasorAsync(
					yerelDosya, uzakHedef,
					cakismaKarari: CakismaKarari.SorSorulmadi,
					cakismaSorCallback: async (dosyaAdi, kl) =>
						await Dispatcher.UIThread.InvokeAsync(() =>
							CakismaDiyalogu.SorAsync(dosyaAdi, kl)));
			}
			else
			{
				// Tek dosya çakışma kontrolü
				bool hedefVarMi = false;
				// A failed existence check counts as "not there", so the upload goes ahead with no
				// prompt.
				try { hedefVarMi = await protokol.UzaktaVarMiAsync(uzakHedef); } catch { }
				if (hedefVarMi)
				{
					var karar = await Dispatcher.UIThread.InvokeAsync(() =>
						CakismaDiyalogu.SorAsync(ad, false));
					// Only the two skip decisions stop the upload; any other answer falls through
					// to YukleAsync.
					if (karar is CakismaKarari.Atla or CakismaKarari.HepsiniAtla)
					{
						Log.Ekle("Atlandı: " + ad);
						return;
					}
				}
				await protokol.YukleAsync(yerelDosya, uzakHedef);
			}

			Log.Ekle("Tamamlandı: " + ad);
			// The refresh runs through the dispatcher because this method can continue off the UI
			// thread after the awaits.
			await Dispatcher.UIThread.InvokeAsync(async () =>
				await UzakPane.YenileAsync());
		}
		catch (Exception ex)
		{
			// Callers drop the returned task, so this catch is where transfer failures show up;
			// nothing is rethrown.
			Log.Hata("HATA: " + ad + " — " + ex.Message);
		}
	}

	public async Task DirektTransferIndirAsync(string uzakDosya, string yerelHedef, string ad, bool klasorMu = false)
	{
		// The protocol is taken once here, for the same reason as in the upload method.
		var protokol = _aktifProtokol;
		if (protokol is null)
		{
			Log.Ekle("Direkt indirme: Bağlı değil.");
			return;
		}

		Log.Ekle("İndirme başladı: " + ad + " → " + yerelHedef);
		try
		{
			if (klasorMu)
			{
				await protokol.IndirKlasorAsync(
					uzakDosya, yerelHedef,
					cakismaKarari: CakismaKarari.SorSorulmadi,
					cakismaSorCallback: async (dosyaAdi, kl) =>
						await Dispatcher.UIThread.InvokeAsync(() =>
							CakismaDiyalogu.SorAsync(dosyaAdi, kl)));
			}
			else
			{
				// The clash check for a single file only looks at the local disk; folder clashes
				// are left to IndirKlasorAsync.
				if (File.Exists(yerelHedef))
				{
					var karar = await Dispatcher.UIThread.InvokeAsync(() =>
						CakismaDiyalogu.SorAsync(ad, false));
					if (karar is CakismaKarari.Atla or CakismaKarari.HepsiniAtla)
					{
						Log.Ekle("Atlandı: " + ad);
						return;
					}
				}
				await protokol.IndirAsync(uzakDosya, yerelHedef);
			}

			Log.Ekle("Tamamlandı: " + ad);
			await Dispatcher.UIThread.InvokeAsync(async () =>
				await YerelPane.YenileAsync());
		}
		catch (Exception ex)
		{
			Log.Hata("HATA: " + ad + " — " + ex.Message);
		}
	}

	private void YenidenAdlandirDiyaloguAc(DosyaOgesiViewModel oge)
	{
		// The old full path is kept for the save step, and the old name is used as the editable
		// starting text.
		YenidenAdlandirEskiYol = oge.TamYol;
		YenidenAdlandirYeniAd  = oge.Ad;
		YenidenAdlandirDiyaloguAcik = true;
	}

	[ObservableProperty]
	private bool _yenidenAdlandirDiyaloguAcik = false;

	[ObservableProperty]
	private string _yenidenAdlandirEskiYol = string.Empty;

	[ObservableProperty]
	private string _yenidenAdlandirYeniAd = string.Empty;

	[RelayCommand]
	private void YenidenAdlandirIptal() => YenidenAdlandirDiyaloguAcik = false;

	[RelayCommand]
	private async Task YenidenAdlandirKaydetAsync()
	{
		if (_aktifProtokol is null || string.IsNullOrWhiteSpace(YenidenAdlandirYeniAd))
		{
			return;
		}

		// The parent is everything before the last '/': "/pub/a.txt" gives "/pub", so the new name
		// "b.txt" becomes "/pub/b.txt", and "/a.txt" gives "" and then "/b.txt".
		var eskiDizin    = YenidenAdlandirEskiYol[..YenidenAdlandirEskiYol.LastIndexOf('/')];
		var yeniYol      = eskiDizin + "/" + YenidenAdlandirYeniAd;

		try
		{
			await _aktifProtokol.YenidenAdlandir(YenidenAdlandirEskiYol, yeniYol);
			await UzakPane.YenileAsync();
		}
		catch (Exception ex)
		{
			DurumMesaji = ex.Message;
		}
		finally
		{
			// The dialog closes whether the rename worked or not; a failure is shown in
			// DurumMesaji only.
			YenidenAdlandirDiyaloguAcik = false;
		}
	}

	private void ChmodDiyaloguAc(DosyaOgesiViewModel oge)
	{
		ChmodYolu         = oge.TamYol;
		// Items with no known permissions start at "755".
		ChmodDeger        = oge.Izinler ?? "755";
		ChmodDiyaloguAcik = true;
	}

	[ObservableProperty]
	private bool _chmodDiyaloguAcik = false;

	[ObservableProperty]
	private string _chmodYolu = string.Empty;

	[ObservableProperty]
	private string _chmodDeger = "755";

	[RelayCommand]
	private void ChmodIptal() => ChmodDiyaloguAcik = false;

	[RelayCommand]
	private async Task ChmodUygulaAsync()
	{
		if (_aktifProtokol is null)
		{
			return;
		}

		// The text is parsed as a decimal integer, so "755" becomes the number 755 and goes to
		// ChmodAsync unchanged; no octal conversion happens here.
		if (!int.TryParse(ChmodDeger, out var mod))
		{
			DurumMesaji = "Geçersiz CHMOD değeri.";
			return;
		}

		try
		{
			await _aktifProtokol.ChmodAsync(ChmodYolu, mod);
			await UzakPane.YenileAsync();
		}
		catch (Exception ex)
		{
			DurumMesaji = ex.Message;
		}
		finally
		{
			ChmodDiyaloguAcik = false;
		}
	}

	private async Task BaslangicYukleAsync()
	{
		// The order matters: profiles load first, then the master password is asked for, then the
		// local pane opens.
		await SunucuRay.ProfillerYukleAsync();
		await Ayarlar.AnaParolaGerekirseSorAsync();
		// Windows starts at "\", which the download paths treat as no folder; other systems start
		// in the user's home folder.
		var baslangic = Environment.OSVersion.Platform == PlatformID.Win32NT
			? @"\"
			: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		await YerelPane.DizineGitAsync(baslangic);
	}

	private async Task SunucuBaglandi(SunucuKartViewModel kart, ITransferProtocol protokol)
	{
		// The active protocol and card are set before anything awaits, so transfers started during
		// the remote listing already see the connection.
		_aktifProtokol = protokol;
		_aktifKart = kart;
		TransferKuyruk.ProtokolAyarla(protokol);
		Zamanlayici.ProtokolAyarla(protokol);

		// Bant genişliği limitlerini uygula
		BantGenisligi.AktifProtokol = protokol;
		// Bandwidth limits and FXP registration only apply to FtpProtocolBase protocols. Other
		// protocols are only given to the queue, the scheduler and the bandwidth panel.
		if (protokol is FtpProtocolBase ftpBase)
		{
			ftpBase.BantGenisligiAyarla(
				_bantGenisligiServisi.YuklemeLimitiKbs,
				_bantGenisligiServisi.IndirmeLimitiKbs);

			// FXP diyaloğuna bu bağlantıyı ekle
			FxpTransfer.SunucuEkle(kart.Profil.Host + ":" + kart.Profil.Port, ftpBase);
		}
		var baslangicDizini = kart.Profil.UzakBaslangicDizini;

		Log.Ekle($"Bağlanılıyor: {kart.Profil.Host}:{kart.Profil.Port} ({kart.ProtokolEtiketi})");

		// The "connected" log and status appear only after the remote pane has opened the
		// profile's start directory; if that fails, they never appear.
		await UzakPane.ProtokolBaglaAsync(protokol, baslangicDizini);

		Log.Ekle("Bağlandı: " + kart.Profil.Host + " → " + baslangicDizini);
		DurumMesaji = $"Bağlandı: {kart.Profil.Host} ({kart.ProtokolEtiketi})";
	}

	private async Task YuklemeYap(TransferIstegi istek)
	{
		if (_aktifProtokol is null)
		{
			DurumMesaji = "Önce bir sunucuya bağlanın.";
			return;
		}

		var uzakHedef = UzakPane.MevcutDizin.TrimEnd('/') + "/" + istek.Oge.Ad;
		Log.Ekle("Yükleme başladı: " + istek.Oge.Ad + " → " + uzakHedef);

		// The queue calls are not awaited, so this returns once the items are handed to the queue.
		if (istek.Oge.KlasorMu)
			TransferKuyruk.KlasorYuklemeEkleAsync(istek.Oge.TamYol, uzakHedef);
		else
			TransferKuyruk.YuklemeEkleAsync(istek.Oge.TamYol, uzakHedef);
	}

	private async Task IndirmeYap(TransferIstegi istek)
	{
		if (string.IsNullOrEmpty(YerelPane.MevcutDizin) || YerelPane.MevcutDizin == "\\")
		{
			DurumMesaji = "İndirmek için yerel panelde bir klasör seçin.";
			return;
		}

		// The same escape check as direct downloads; a rejected name is logged and nothing is
		// queued.
		var yerelHedef = YerelHedefOlustur(YerelPane.MevcutDizin, istek.Oge.Ad);
		if (yerelHedef is null)
		{
			Log.Ekle("İndirme: Geçersiz dosya adı — " + istek.Oge.Ad);
			return;
		}

		Log.Ekle("İndirme başladı: " + istek.Oge.TamYol + " → " + yerelHedef);

		if (istek.Oge.KlasorMu)
			TransferKuyruk.KlasorIndirmeEkleAsync(istek.Oge.TamYol, yerelHedef);
		else
			TransferKuyruk.IndirmeEkleAsync(istek.Oge.TamYol, yerelHedef, istek.Oge.Boyut);
	}

	public async Task SurukleBirakYukleAsync(IEnumerable<string> yerelYollar)
	{
		if (_aktifProtokol is null)
		{
			DurumMesaji = "Yüklemek için önce bir sunucuya bağlanın.";
			Log.Ekle("Sürükle-Bırak: Protokol bağlı değil, yükleme iptal edildi.");
			return;
		}

		// An empty remote directory falls back to "/". A trailing slash is trimmed so the joined
		// path gets exactly one, for example "/pub/" + "a.txt" becomes "/pub/a.txt" and "/" +
		// "a.txt" becomes "/a.txt".
		var hedefDizin = (string.IsNullOrWhiteSpace(UzakPane.MevcutDizin) ? "/" : UzakPane.MevcutDizin).TrimEnd('/');
		// The input is turned into a list once, so the count in the log and the loop see the same
		// items.
		var liste = yerelYollar.ToList();

		Log.Ekle($"Sürükle-Bırak: {liste.Count} öğe → {hedefDizin}");

		foreach (var yol in liste)
		{
			var ad = Path.GetFileName(yol);
			var uzakYol = hedefDizin + "/" + ad;

			// Folders are checked before files. A path that is neither is logged and skipped, but
			// it is still counted in the status message below.
			if (Directory.Exists(yol))
			{
				TransferKuyruk.KlasorYuklemeEkleAsync(yol, uzakYol);
			}
			else if (File.Exists(yol))
			{
				TransferKuyruk.YuklemeEkleAsync(yol, uzakYol);
			}
			else
			{
				Log.Ekle("Sürükle-Bırak: Dosya/klasör bulunamadı — " + yol);
			}
		}

		DurumMesaji = $"{liste.Count} öğe yükleme kuyruğuna eklendi.";
	}

	// ── FXP Transfer ─────────────────────────────────────────────────────

	[RelayCommand]
	private void FxpTransferBaslat()
	{
		// Servers are only added to this list in SunucuBaglandi for FTP-based protocols, so two
		// such connections are needed.
		if (FxpTransfer.BagliSunucular.Count < 2)
		{
			DurumMesaji = "FXP: En az iki FTP/FTPS sunucuya bağlanın, ardından FXP diyaloğunu açın.";
			return;
		}

		// Uzak panel seçili dosyası varsa kaynak olarak doldur
		var seciliUzak = UzakPane.SeciliOge;
		if (seciliUzak is not null)
		{
			FxpTransfer.KaynakDosyaYolu = seciliUzak.TamYol;
			// The target is prefilled with the bare name only, and the user picks its folder in
			// the dialog.
			FxpTransfer.HedefDosyaYolu  = seciliUzak.Ad;
		}

		FxpTransfer.Acik = true;
	}

	// ── Senkronizasyon ───────────────────────────────────────────────────

	[RelayCommand]
	private void SenkronizasyonAc()
	{
		if (_aktifProtokol is null)
		{
			DurumMesaji = "Senkronizasyon için önce bir sunucuya bağlanın.";
			return;
		}
		// Sync is given the active protocol and both panes' current directories at the moment it
		// opens.
		Senkronizasyon.Ac(_aktifProtokol, YerelPane.MevcutDizin, UzakPane.MevcutDizin);
	}

	/// <summary>
	/// These are property initializers, so they run before the constructor body, and FxpTransfer
	/// and Zamanlayici already exist when the constructor's handlers use them.
	/// </summary>
	public SenkronizasyonViewModel Senkronizasyon { get; } = new();
	public ZamanlayiciViewModel    Zamanlayici    { get; } = new();
	public FxpTransferViewModel    FxpTransfer    { get; } = new();
}
