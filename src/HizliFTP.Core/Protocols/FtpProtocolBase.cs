/*
 * Implements FTP and FTPS transfers on top of one FluentFTP asynchronous client, leaving only the
 * encryption mode to subclasses. BaglanAsync builds and connects the client from a server profile.
 * Every file, listing and folder operation then checks the connection and works through that
 * client. Listing, delete and the single-file transfers catch a connection-type failure, reconnect
 * the same client once and repeat the call; rejected commands and cancellation go straight to the
 * caller. Folder transfers walk the tree recursively and share one state object holding the
 * running counts and the current conflict decision across all levels.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using HizliFTP.Core.Models;

namespace HizliFTP.Core.Protocols;

/// <summary>
/// FluentFTP tabanlı FTP/FTPS protokol implementasyonu.
/// FTP ve FTPS yalnızca şifreleme modunda farklıdır;
/// bu sınıf o soyutlamayı yapar, alt sınıflar FtpEncryptionMode belirler.
/// </summary>
public abstract class FtpProtocolBase : ITransferProtocol, IAsyncDisposable
{
    /// <summary>
    /// The one client this instance owns. BaglanAsync replaces it and DisposeAsync disposes and
    /// clears it. FxpTransferAsync also reads it on another instance and hands it to FluentFTP as
    /// the transfer target.
    /// </summary>
    protected AsyncFtpClient? _istemci;

    /// <summary>FTP := None, FTPS := Explicit</summary>
    protected abstract FtpEncryptionMode SifrelemeModu { get; }

    /// <summary>
    /// False when no client exists yet or after DisposeAsync cleared it. Otherwise it reflects the
    /// client's own connection state, which also turns false after BaglantiKesAsync.
    /// </summary>
    public bool BagliMi => _istemci?.IsConnected ?? false;

    public async Task BaglanAsync(ServerProfile profil, CancellationToken iptal = default)
    {
        // Connecting again tears down the previous client first, so the new connection starts with
        // a fresh client and a fresh Config. Bandwidth limits set on the old client are not
        // carried over.
        if (_istemci is not null)
        {
            await _istemci.Disconnect(iptal);
            _istemci.Dispose();
            _istemci = null;
        }

        // Timeouts are in milliseconds: 15 seconds to open the control or data connection and 30
        // seconds for reads. A passive profile uses PASVEX, which opens the data connection to the
        // control connection's host rather than the address in the server's reply. Otherwise
        // AutoActive lets FluentFTP choose an active mode.
        _istemci = new AsyncFtpClient(
            host:       profil.Host,
            user:       profil.KullaniciAdi,
            pass:       profil.Sifre,
            port:       profil.Port
        )
        {
            Config =
            {
                EncryptionMode                 = SifrelemeModu,
                // TLS sertifikası doğrulanır: sistemin güvendiği bir zincir ve sunucu adıyla eşleşme gerekir
                // (kendinden imzalı sertifika sistemin sertifika deposuna eklenerek kullanılır)
                ValidateAnyCertificate         = false,
                DataConnectionType             = profil.PasifMod
                                                    ? FtpDataConnectionType.PASVEX
                                                    : FtpDataConnectionType.AutoActive,
                RetryAttempts                  = 3,
                SocketKeepAlive                = true,
                StaleDataCheck                 = true,
                // Zaman aşımları
                ReadTimeout                    = 30_000,
                ConnectTimeout                 = 15_000,
                DataConnectionConnectTimeout   = 15_000,
                DataConnectionReadTimeout      = 30_000,
            }
        };

        // Failures here, including certificate rejection on FTPS, propagate to the caller. The
        // client is already stored, so IstemciKontrol rejects later operations because it is not
        // connected.
        await _istemci.Connect(iptal);
    }

    public async Task BaglantiKesAsync(CancellationToken iptal = default)
    {
        // The client object is kept, not disposed. Operations after this fail in IstemciKontrol
        // until BaglanAsync replaces the client.
        if (_istemci is not null)
        {
            await _istemci.Disconnect(iptal);
        }
    }

    public async Task<IReadOnlyList<RemoteItem>> ListeleAsync(
        string uzakDizin,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        FtpListItem[] liste;
        try
        {
            // If the listing fails for a reason BaglantiHatasiMi treats as a dropped connection,
            // the client reconnects once and repeats the same listing. A second failure, or a
            // failed reconnect wrapped as IOException, reaches the caller.
            liste = await _istemci!.GetListing(uzakDizin, iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            liste = await _istemci!.GetListing(uzakDizin, iptal);
        }

        // Non-file entries get size -1 and a default timestamp becomes null. Permissions are kept
        // only when Chmod is positive, as its integer text, so 755 becomes "755". Sorting on
        // !KlasorMu puts directories first because false sorts before true, then by name. For
        // example, with folder a and files b.txt and c.txt, the order is a, b.txt, c.txt.
        return liste
            .Select(i => new RemoteItem
            {
                Ad             = i.Name,
                TamYol         = i.FullName,
                Boyut          = i.Type == FtpObjectType.File ? i.Size : -1,
                SonDegistirme  = i.Modified == default ? null : i.Modified.ToUniversalTime(),
                KlasorMu       = i.Type == FtpObjectType.Directory,
                Izinler        = i.Chmod > 0 ? i.Chmod.ToString() : null,
                SembolikBag    = i.Type == FtpObjectType.Link,
                BagHedefi      = i.LinkTarget,
            })
            .OrderBy(x => !x.KlasorMu)   // önce klasörler
            .ThenBy(x => x.Ad)
            .ToList();
    }

    public async Task YukleAsync(
        string yerelDosya,
        string uzakHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal     = default)
    {
        // The adapter forwards FluentFTP's percentage clamped to 0..100, so -1 becomes 0. The
        // Progress<T> is created here, before any await, so its reports are posted to the
        // synchronization context current when the caller invoked this method.
        IstemciKontrol();

        // IProgress<double> → IProgress<FtpProgress>
        IProgress<FtpProgress>? ftpRapor = ilerleme is not null
            ? new Progress<FtpProgress>(p => ilerleme.Report(Math.Clamp(p.Progress, 0, 100)))
            : null;

        try
        {
            // Overwrite replaces an existing remote file and createRemoteDir creates missing
            // parent folders. The retry after a reconnect reuses the same reporter and uploads the
            // whole file again.
            await _istemci!.UploadFile(yerelDosya, uzakHedef,
                existsMode: FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            await _istemci!.UploadFile(yerelDosya, uzakHedef,
                existsMode: FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
    }

    public async Task IndirAsync(
        string uzakKaynak,
        string yerelHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal     = default)
    {
        IstemciKontrol();

        IProgress<FtpProgress>? ftpRapor = ilerleme is not null
            ? new Progress<FtpProgress>(p => ilerleme.Report(Math.Clamp(p.Progress, 0, 100)))
            : null;

        try
        {
            // DownloadFile takes the local path first and the remote path second, the reverse of
            // UploadFile's order. An existing local file is overwritten, and a reconnect retry
            // repeats the whole download.
            await _istemci!.DownloadFile(yerelHedef, uzakKaynak,
                existsMode:  FtpLocalExists.Overwrite,
                verifyOptions: FtpVerify.None,
                progress:    ftpRapor,
                token:       iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            await _istemci!.DownloadFile(yerelHedef, uzakKaynak,
                existsMode:  FtpLocalExists.Overwrite,
                verifyOptions: FtpVerify.None,
                progress:    ftpRapor,
                token:       iptal);
        }
    }

    public async Task SilAsync(string uzakYol, bool klasorMu, CancellationToken iptal = default)
    {
        IstemciKontrol();
        try
        {
            // The caller's klasorMu flag alone decides which delete command is sent; the server is
            // not asked what the path is. On a connection-type failure, the same delete is sent
            // once more after reconnecting.
            if (klasorMu)
                await _istemci!.DeleteDirectory(uzakYol, iptal);
            else
                await _istemci!.DeleteFile(uzakYol, iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            if (klasorMu)
                await _istemci!.DeleteDirectory(uzakYol, iptal);
            else
                await _istemci!.DeleteFile(uzakYol, iptal);
        }
    }

    public async Task DizinOlusturAsync(string uzakYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        // Errors here, whether from a dropped connection or a rejection, go to the caller without
        // a reconnect attempt.
        await _istemci!.CreateDirectory(uzakYol, iptal);
    }

    public async Task YenidenAdlandir(string eskiYol, string yeniYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        // A null result, or any type other than Directory such as a link, is moved as a file. Both
        // moves overwrite an existing target.
        var bilgi = await _istemci!.GetObjectInfo(eskiYol, false, iptal);
        if (bilgi is not null && bilgi.Type == FtpObjectType.Directory)
            await _istemci!.MoveDirectory(eskiYol, yeniYol, FtpRemoteExists.Overwrite, iptal);
        else
            await _istemci!.MoveFile(eskiYol, yeniYol, FtpRemoteExists.Overwrite, iptal);
    }

    // ── CHMOD ────────────────────────────────────────────────────────────

    /// <summary>
    /// Uzak dosya veya dizinin Unix izinlerini ayarlar.
    /// Sunucu SITE CHMOD komutunu desteklemiyorsa <see cref="NotSupportedException"/> fırlatır.
    /// </summary>
    /// <param name="uzakYol">Uzak dosya veya dizin yolu</param>
    /// <param name="mod">Unix izin değeri</param>
    public async Task ChmodAsync(string uzakYol, int mod, CancellationToken iptal = default)
    {
        IstemciKontrol();
        try
        {
            // Any command rejection is reported as NotSupportedException carrying the server's
            // reply text, whatever the server's reason. Other exceptions, such as a dropped
            // connection, pass through unchanged.
            await _istemci!.Chmod(uzakYol, mod, iptal);
        }
        catch (FtpCommandException ex)
        {
            throw new NotSupportedException(
                "Bu FTP sunucusu CHMOD komutunu desteklemiyor. Sunucu yanıtı: " + ex.Message, ex);
        }
    }

    // ── VARLIK KONTROLÜ ──────────────────────────────────────────────────

    /// <summary>
    /// Belirtilen uzak dosya veya dizin yolunun sunucuda var olup olmadığını kontrol eder.
    /// Çakışma tespitinde kullanılır.
    /// </summary>
    public async Task<bool> UzaktaVarMiAsync(string uzakYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        // The file test runs first and the directory test only when it returns false. A missing
        // path therefore costs two round trips and an existing file one.
        var varMi = await _istemci!.FileExists(uzakYol, iptal);
        if (!varMi)
            varMi = await _istemci!.DirectoryExists(uzakYol, iptal);
        return varMi;
    }

    // ── BANT GENİŞLİĞİ SINIRLAMASI ──────────────────────────────────────

    /// <summary>
    /// Aktarım hızını sınırlar. 0 = sınırsız.
    /// </summary>
    public void BantGenisligiAyarla(int yuklemeLimitKbs, int indirmeLimitKbs)
    {
        // With no client the limits are dropped without notice, and because BaglanAsync builds a
        // new client they must be set again after each connect. Negative inputs are clamped to 0
        // before the cast to uint, so -5 becomes 0, which the summary defines as unlimited.
        if (_istemci is null) return;
        _istemci.Config.UploadRateLimit   = (uint)Math.Max(0, yuklemeLimitKbs);
        _istemci.Config.DownloadRateLimit = (uint)Math.Max(0, indirmeLimitKbs);
    }

    // ── RESUME DESTEKLİ TRANSFER ─────────────────────────────────────────

    /// <summary>
    /// Yarım kalmış uzak dosyayı kaldığı yerden (eksik kısmını ekleyerek) sürdürür.
    /// </summary>
    public async Task YukleResumeAsync(
        string yerelDosya,
        string uzakHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        IProgress<FtpProgress>? ftpRapor = ilerleme is not null
            ? new Progress<FtpProgress>(p => ilerleme.Report(Math.Clamp(p.Progress, 0, 100)))
            : null;

        try
        {
            // Resume mode appends the missing tail to an existing remote file instead of replacing
            // it. A retry after reconnecting therefore continues from what already reached the
            // server.
            await _istemci!.UploadFile(yerelDosya, uzakHedef,
                existsMode: FtpRemoteExists.Resume,
                createRemoteDir: true,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            await _istemci!.UploadFile(yerelDosya, uzakHedef,
                existsMode: FtpRemoteExists.Resume,
                createRemoteDir: true,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
    }

    /// <summary>
    /// Kısmen indirilmiş dosyayı kaldığı yerden sürdürür.
    /// </summary>
    public async Task IndirResumeAsync(
        string uzakKaynak,
        string yerelHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        IProgress<FtpProgress>? ftpRapor = ilerleme is not null
            ? new Progress<FtpProgress>(p => ilerleme.Report(Math.Clamp(p.Progress, 0, 100)))
            : null;

        try
        {
            // Resume on the local side continues an existing partial local file. A reconnect retry
            // likewise picks up from whatever the first attempt wrote.
            await _istemci!.DownloadFile(yerelHedef, uzakKaynak,
                existsMode: FtpLocalExists.Resume,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
        catch (Exception ex) when (BaglantiHatasiMi(ex))
        {
            await YenidenBaglanAsync(iptal);
            await _istemci!.DownloadFile(yerelHedef, uzakKaynak,
                existsMode: FtpLocalExists.Resume,
                verifyOptions: FtpVerify.None,
                progress: ftpRapor,
                token: iptal);
        }
    }

    // ── FXP TRANSFER ──────────────────────────────────────────────────────

    /// <summary>
    /// İki FTP sunucusu arasında sunucu-sunucu (Server-to-Server / FXP) transfer yapar.
    /// Dosya içeriği uygulamadan geçmez.
    /// </summary>
    /// <param name="hedefProtokol">Transferi alan sunucunun bağlı olduğu protokol</param>
    /// <param name="kaynakDosya">Kaynak sunucudaki dosyanın uzak yolu</param>
    /// <param name="hedefDosya">Hedef sunucuda oluşturulacak dosyanın uzak yolu</param>
    public async Task FxpTransferAsync(
        FtpProtocolBase hedefProtokol,
        string kaynakDosya,
        string hedefDosya,
        CancellationToken iptal = default)
    {
        IstemciKontrol();
        // IstemciKontrol only checks this instance, so the target's client must be confirmed
        // present and connected here.
        if (hedefProtokol._istemci is null || !hedefProtokol._istemci.IsConnected)
            throw new InvalidOperationException("Hedef FTP sunucusu bağlı değil.");

        // This instance is the source and the target instance's client receives the file. The
        // target is overwritten, no progress is reported and there is no reconnect retry. Only a
        // Failed status raises IOException; any other status returns normally.
        var sonuc = await _istemci!.TransferFile(
            kaynakDosya,
            hedefProtokol._istemci,
            hedefDosya,
            true,
            FtpRemoteExists.Overwrite,
            FtpVerify.None,
            null,
            null,
            iptal);

        // FtpStatus.Failed → transfer başarısız
        if (sonuc == FtpStatus.Failed)
            throw new IOException($"FXP transferi başarısız: {kaynakDosya} → {hedefDosya}");
    }

    // ── KLASÖR TRANSFERİ ─────────────────────────────────────────────────

    // Klasör transferi boyunca paylaşılan durum
    private sealed class KlasorTransferDurumu
    {
        /// <summary>
        /// Starts as the caller's rule and is rewritten when a conflict answer is HepsiniAtla or
        /// HepsiniYaz. That answer then applies to every later file at every folder level.
        /// </summary>
        public CakismaKarari GuncelKarar { get; set; }
        /// <summary>
        /// Fixed before the walk starts. The totals include files later skipped by a conflict
        /// decision, so the final progress can stay below them.
        /// </summary>
        public readonly int  ToplamDosya;
        public readonly long ToplamBayt;
        /// <summary>
        /// Advanced only after a file transfers fully; skipped files add nothing to either count.
        /// </summary>
        public int  Tamamlanan  { get; set; }
        public long Aktarilmis  { get; set; }

        public KlasorTransferDurumu(CakismaKarari baslangicKarar, int toplamDosya, long toplamBayt)
        {
            GuncelKarar  = baslangicKarar;
            ToplamDosya  = toplamDosya;
            ToplamBayt   = toplamBayt;
        }
    }

    /// <summary>
    /// Yerel bir klasörü (alt klasörleriyle birlikte) uzak FTP sunucusuna yükler.
    /// </summary>
    /// <param name="yerelKlasor">Mutlak yerel klasör yolu</param>
    /// <param name="uzakHedef">Uzak hedef klasör yolu (yoksa oluşturulur)</param>
    /// <param name="cakismaKarari">
    ///   Başlangıç karar kuralı.
    ///   <see cref="CakismaKarari.SorSorulmadi"/> → her çakışmada <paramref name="cakismaSorCallback"/> çağrılır.
    /// </param>
    /// <param name="cakismaSorCallback">
    ///   Dosya zaten varsa çağrılır; dönen karara göre eylem yapılır.
    ///   Parametreler: (dosyaAdi, false).
    ///   null geçilirse dosyanın üzerine yazılır.
    /// </param>
    public async Task YukleKlasorAsync(
        string yerelKlasor,
        string uzakHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        // Toplam dosya sayısı ve boyutu hesapla (progress için)
        var tumDosyalar  = Directory.GetFiles(yerelKlasor, "*", SearchOption.AllDirectories);
        // The totals cover every file in the whole tree and are read once, before anything is
        // sent. An empty tree gives totals of 0, and the recursion still creates the remote folder
        // if it is missing.
        var toplamDosya  = tumDosyalar.Length;
        var toplamBayt   = tumDosyalar.Sum(f => new FileInfo(f).Length);
        var durum        = new KlasorTransferDurumu(cakismaKarari, toplamDosya, toplamBayt);

        await YukleKlasorRekursifAsync(
            yerelKlasor, uzakHedef, durum,
            cakismaSorCallback, ilerleme, iptal);
    }

    /// <summary>
    /// Uploads this folder's files first, then recurses depth first into each subfolder, all
    /// against the same shared state. Cancellation is checked on entry, before each file and before
    /// each subfolder.
    /// </summary>
    private async Task YukleKlasorRekursifAsync(
        string yerelKlasor,
        string uzakHedef,
        KlasorTransferDurumu durum,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback,
        IProgress<KlasorTransferIlerleme>? ilerleme,
        CancellationToken iptal)
    {
        iptal.ThrowIfCancellationRequested();

        // Uzak hedef dizini yoksa oluştur
        if (!await _istemci!.DirectoryExists(uzakHedef, iptal))
            await _istemci.CreateDirectory(uzakHedef, iptal);

        // Bu klasördeki dosyalar
        foreach (var yerelDosya in Directory.GetFiles(yerelKlasor))
        {
            iptal.ThrowIfCancellationRequested();

            var dosyaAdi  = Path.GetFileName(yerelDosya);
            // Trimming a trailing slash before joining avoids a doubled separator: "/site/" and
            // "x.txt" give "/site/x.txt", and the root "/" gives "/x.txt".
            var uzakDosya = uzakHedef.TrimEnd('/') + "/" + dosyaAdi;

            // Çakışma kontrolü
            if (durum.GuncelKarar != CakismaKarari.HepsiniYaz)
            {
                // Only reached when the decision is not HepsiniYaz, so once everything is to be
                // overwritten this round trip is saved for each file.
                var uzakVarmi = await _istemci.FileExists(uzakDosya, iptal);
                if (uzakVarmi)
                {
                    if (durum.GuncelKarar == CakismaKarari.HepsiniAtla) continue;

                    // With SorSorulmadi and a callback, the callback is asked for each conflicting
                    // file. HepsiniAtla and HepsiniYaz also become the shared decision, Atla skips
                    // only this file, and any other answer uploads it. With SorSorulmadi and no
                    // callback, the code falls through and overwrites.
                    if (durum.GuncelKarar == CakismaKarari.SorSorulmadi && cakismaSorCallback is not null)
                    {
                        var karar = await cakismaSorCallback(dosyaAdi, false);
                        if (karar == CakismaKarari.HepsiniAtla) { durum.GuncelKarar = CakismaKarari.HepsiniAtla; continue; }
                        if (karar == CakismaKarari.HepsiniYaz)  { durum.GuncelKarar = CakismaKarari.HepsiniYaz; }
                        else if (karar == CakismaKarari.Atla)   { continue; }
                    }
                    else if (durum.GuncelKarar == CakismaKarari.Atla)
                    {
                        // A starting decision of Atla skips every file that already exists,
                        // without asking, for the whole tree.
                        continue;
                    }
                }
            }

            var dosyaBoyutu = new FileInfo(yerelDosya).Length;
            // The counters are snapshotted before the upload so per-file reports measure from the
            // start of this file. Example: with 1000 bytes done and a 200-byte file at 50 percent,
            // AktarilmisBayt is 1000 + 100 = 1100.
            var snapTamamlanan = durum.Tamamlanan;
            var snapAktarilmis = durum.Aktarilmis;

            IProgress<FtpProgress>? tekDosyaRapor = ilerleme is not null
                ? new Progress<FtpProgress>(p =>
                {
                    // Bu dosyanın ilerlemesini önceki dosyaların toplamına ekle
                    ilerleme.Report(new KlasorTransferIlerleme(
                        ToplamDosyaSayisi:   durum.ToplamDosya,
                        TamamlananDosya:     snapTamamlanan,
                        GuncelDosyaAdi:      dosyaAdi,
                        ToplamBoyutBayt:     durum.ToplamBayt,
                        AktarilmisBayt:      snapAktarilmis + (long)(dosyaBoyutu * p.Progress / 100.0)));
                })
                : null;

            await _istemci.UploadFile(
                yerelDosya, uzakDosya,
                existsMode: FtpRemoteExists.Overwrite,
                createRemoteDir: true,
                verifyOptions: FtpVerify.None,
                progress: tekDosyaRapor,
                token: iptal);

            // The shared totals advance only after UploadFile completes. One more report then
            // counts the file as done.
            durum.Aktarilmis += dosyaBoyutu;
            durum.Tamamlanan++;

            ilerleme?.Report(new KlasorTransferIlerleme(
                ToplamDosyaSayisi: durum.ToplamDosya,
                TamamlananDosya:   durum.Tamamlanan,
                GuncelDosyaAdi:    dosyaAdi,
                ToplamBoyutBayt:   durum.ToplamBayt,
                AktarilmisBayt:    durum.Aktarilmis));
        }

        // Alt klasörleri özyinele
        foreach (var altKlasor in Directory.GetDirectories(yerelKlasor))
        {
            iptal.ThrowIfCancellationRequested();

            var klasorAdi    = Path.GetFileName(altKlasor);
            // Remote subfolder paths are always joined with '/', whatever separator the local
            // system uses.
            var uzakAltHedef = uzakHedef.TrimEnd('/') + "/" + klasorAdi;

            await YukleKlasorRekursifAsync(
                altKlasor, uzakAltHedef, durum, cakismaSorCallback, ilerleme, iptal);
        }
    }

    /// <summary>
    /// Uzak bir FTP klasörünü (alt klasörleriyle birlikte) yerel diske indirir.
    /// </summary>
    /// <param name="uzakKlasor">İndirilecek uzak klasörün tam yolu</param>
    /// <param name="yerelHedef">Yerel hedef klasör (yoksa oluşturulur)</param>
    /// <param name="cakismaKarari">Başlangıç çakışma kuralı</param>
    /// <param name="cakismaSorCallback">Çakışma olduğunda sorulacak callback</param>
    public async Task IndirKlasorAsync(
        string uzakKlasor,
        string yerelHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        // Toplam dosya sayısını önceden say
        var tumOgeler = await _istemci!.GetListing(uzakKlasor, FtpListOption.Recursive, iptal);
        // Only File entries count toward the totals, so links and other types add nothing. This
        // recursive listing serves only the totals; the walk lists each level again.
        var dosyalar  = tumOgeler.Where(x => x.Type == FtpObjectType.File).ToArray();
        var toplamDosya = dosyalar.Length;
        var toplamBayt  = dosyalar.Sum(x => x.Size);
        var durum = new KlasorTransferDurumu(cakismaKarari, toplamDosya, toplamBayt);

        await IndirKlasorRekursifAsync(
            uzakKlasor, yerelHedef, durum,
            cakismaSorCallback, ilerleme, iptal);
    }

    /// <summary>
    /// Creates the local folder, which is a no-op if it exists, and lists one remote level. It
    /// downloads that level's files in listing order and recurses into each directory as it is
    /// reached, sharing the same state object throughout.
    /// </summary>
    private async Task IndirKlasorRekursifAsync(
        string uzakKlasor,
        string yerelHedef,
        KlasorTransferDurumu durum,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback,
        IProgress<KlasorTransferIlerleme>? ilerleme,
        CancellationToken iptal)
    {
        iptal.ThrowIfCancellationRequested();

        // Yerel hedef dizini oluştur
        Directory.CreateDirectory(yerelHedef);

        var liste = await _istemci!.GetListing(uzakKlasor, iptal);

        foreach (var oge in liste)
        {
            iptal.ThrowIfCancellationRequested();
            if (oge.Type == FtpObjectType.File)
            {
                var yerelDosya = Path.Combine(yerelHedef, oge.Name);
                // "../x" ya da kök yol gibi adlar hedef klasörün dışına yazamaz
                if (!SftpProtocol.KlasorIcindeMi(yerelHedef, yerelDosya)) continue;
                // Only an existing local file at this path counts as a conflict. The decision
                // rules match the upload walk, including overwriting when no callback is given.
                var yerelVarmi = File.Exists(yerelDosya);

                if (durum.GuncelKarar != CakismaKarari.HepsiniYaz && yerelVarmi)
                {
                    if (durum.GuncelKarar == CakismaKarari.HepsiniAtla) continue;

                    if (durum.GuncelKarar == CakismaKarari.SorSorulmadi && cakismaSorCallback is not null)
                    {
                        var karar = await cakismaSorCallback(oge.Name, false);
                        if (karar == CakismaKarari.HepsiniAtla) { durum.GuncelKarar = CakismaKarari.HepsiniAtla; continue; }
                        if (karar == CakismaKarari.HepsiniYaz)  { durum.GuncelKarar = CakismaKarari.HepsiniYaz;  }
                        else if (karar == CakismaKarari.Atla)   { continue; }
                    }
                    else if (durum.GuncelKarar == CakismaKarari.Atla)
                    {
                        continue;
                    }
                }

                // The listed remote size drives progress with the same formula as uploads: the
                // snapshot plus the size times the percentage over 100.
                var dosyaBoyutu    = oge.Size;
                var snapTamamlanan = durum.Tamamlanan;
                var snapAktarilmis = durum.Aktarilmis;

                IProgress<FtpProgress>? tekDosyaRapor = ilerleme is not null
                    ? new Progress<FtpProgress>(p =>
                    {
                        ilerleme.Report(new KlasorTransferIlerleme(
                            ToplamDosyaSayisi: durum.ToplamDosya,
                            TamamlananDosya:   snapTamamlanan,
                            GuncelDosyaAdi:    oge.Name,
                            ToplamBoyutBayt:   durum.ToplamBayt,
                            AktarilmisBayt:    snapAktarilmis + (long)(dosyaBoyutu * p.Progress / 100.0)));
                    })
                    : null;

                // The local path is built from the entry's name, while the source is the entry's
                // full remote path as the listing reported it.
                await _istemci.DownloadFile(
                    yerelDosya, oge.FullName,
                    existsMode: FtpLocalExists.Overwrite,
                    verifyOptions: FtpVerify.None,
                    progress: tekDosyaRapor,
                    token: iptal);

                durum.Aktarilmis += dosyaBoyutu;
                durum.Tamamlanan++;

                ilerleme?.Report(new KlasorTransferIlerleme(
                    ToplamDosyaSayisi: durum.ToplamDosya,
                    TamamlananDosya:   durum.Tamamlanan,
                    GuncelDosyaAdi:    oge.Name,
                    ToplamBoyutBayt:   durum.ToplamBayt,
                    AktarilmisBayt:    durum.Aktarilmis));
            }
            else if (oge.Type == FtpObjectType.Directory)
            {
                var altYerel = Path.Combine(yerelHedef, oge.Name);
                // A subfolder whose path fails this check is skipped with its whole subtree, but
                // its files stay counted in the totals.
                if (!SftpProtocol.KlasorIcindeMi(yerelHedef, altYerel)) continue;
                await IndirKlasorRekursifAsync(
                    oge.FullName, altYerel, durum, cakismaSorCallback, ilerleme, iptal);
            }
            // Link nesneleri atlanıyor
        }
    }

    // ── Yardımcılar ──────────────────────────────────────────────────────

    protected void IstemciKontrol()
    {
        // Every file and folder operation calls this first. A connection already found dropped
        // here throws InvalidOperationException; the reconnect path only handles failures that
        // happen during a call.
        if (_istemci is null || !_istemci.IsConnected)
            throw new InvalidOperationException(
                "FTP bağlantısı yok. Önce BaglanAsync() çağırın.");
    }

    /// <summary>
    /// Yeniden bağlanıp denemeye değer mi: iptal ve sunucunun reddettiği komut (doğrudan ya da
    /// FluentFTP'nin sardığı iç hata olarak) bağlantı kopması sayılmaz, olduğu gibi iletilir.
    /// </summary>
    private static bool BaglantiHatasiMi(Exception ex) =>
        ex is not OperationCanceledException && (ex as FtpCommandException ?? ex.InnerException as FtpCommandException) is null;

    /// <summary>Bağlantı koptuysa bir kez yeniden bağlanmaya çalışır.</summary>
    protected async Task YenidenBaglanAsync(CancellationToken iptal)
    {
        // The same client and Config are reconnected rather than rebuilt, so settings such as
        // bandwidth limits survive. Any connect failure, including cancellation, is wrapped as
        // IOException with the original as the inner exception.
        if (_istemci is null) return;

        try
        {
            await _istemci.Connect(iptal);
        }
        catch (Exception ex)
        {
            throw new IOException("FTP bağlantısı koptu ve yeniden bağlanılamadı.", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_istemci is not null)
        {
            // Disconnect errors are ignored so disposal still releases the client. Clearing the
            // field makes a second DisposeAsync do nothing.
            try { await _istemci.Disconnect(); } catch { /* bağlantı zaten düşmüş olabilir */ }
            _istemci.Dispose();
            _istemci = null;
        }
        GC.SuppressFinalize(this);
    }
}
