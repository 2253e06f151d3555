/*
 * Wraps SSH.NET's blocking SftpClient behind the ITransferProtocol operations, and runs most
 * client calls through Task.Run so callers can await them. One client is held in _istemci and
 * shared by every operation. BaglanAsync must succeed first, because each transfer method begins
 * with IstemciKontrol and throws if no live connection exists. During connect, host keys are
 * checked against a persisted known-hosts list. Folder transfers recurse depth-first and pass one
 * KlasorTransferDurumu through every level, so the progress counters and the user's overwrite or
 * skip decision carry across the whole tree.
 */
using HizliFTP.Core.Models;
using HizliFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace HizliFTP.Core.Protocols;

/// <summary>
/// SSH.NET tabanlı SFTP protokol uygulaması.
/// </summary>
public sealed class SftpProtocol : ITransferProtocol, IAsyncDisposable
{
    /// <summary>
    /// The single SSH.NET client. It is null until BaglanAsync runs, is replaced on each reconnect,
    /// and is disposed and nulled again in DisposeAsync.
    /// </summary>
    private SftpClient? _istemci;

    /// <summary>
    /// Reports false when no client exists, as well as when the client has lost its session.
    /// </summary>
    public bool BagliMi => _istemci?.IsConnected ?? false;

    /// <summary>
    /// The cancellation token only stops Connect from starting; once Task.Run has begun the
    /// blocking Connect call, the token is no longer observed.
    /// </summary>
    public Task BaglanAsync(ServerProfile profil, CancellationToken iptal = default)
    {
        // Any earlier client is disconnected and disposed first, so a reconnect does not leave an
        // old SSH session open behind the new one.
        if (_istemci is not null)
        {
            _istemci.Disconnect();
            _istemci.Dispose();
            _istemci = null;
        }

        var baglanti = YapilandirBaglanti(profil);
        _istemci = new SftpClient(baglanti);
        // The host key is looked up under "[host]:port", for example "[h]:2222", and stored as the
        // key name plus its SHA-256 fingerprint; if CanTrust is left false, SSH.NET aborts the
        // connection.
        _istemci.HostKeyReceived += (_, e) => e.CanTrust =
            SunucuAnahtariTanidikMi($"[{baglanti.Host}]:{baglanti.Port}", e.HostKeyName + " " + e.FingerPrintSHA256);

        return Task.Run(() => _istemci.Connect(), iptal);
    }

    public Task BaglantiKesAsync(CancellationToken iptal = default)
    {
        // The client is only disconnected here, not disposed, so a later BaglanAsync or
        // DisposeAsync still releases it.
        if (_istemci?.IsConnected == true)
        {
            _istemci.Disconnect();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops the "." and ".." entries and maps each remaining entry to a RemoteItem, using -1 as
    /// the size of a directory and null when the timestamp is DateTime.MinValue. Sorting on
    /// !KlasorMu puts directories first, since false orders before true; ties are then ordered by
    /// name.
    /// </summary>
    public async Task<IReadOnlyList<RemoteItem>> ListeleAsync(string uzakDizin, CancellationToken iptal = default)
    {
        IstemciKontrol();

        var dizin = await Task.Run(() => _istemci!.ListDirectory(uzakDizin), iptal);

        return dizin
            .Where(i => i.Name != "." && i.Name != "..")
            .Select(i => new RemoteItem
            {
                Ad = i.Name,
                TamYol = i.FullName,
                KlasorMu = i.IsDirectory,
                Boyut = i.IsDirectory ? -1 : i.Length,
                SonDegistirme = i.LastWriteTimeUtc == DateTime.MinValue ? null : i.LastWriteTimeUtc,
                Izinler = IzinMetni(i.Attributes),
                SembolikBag = i.IsSymbolicLink,
                BagHedefi = null,
            })
            .OrderBy(x => !x.KlasorMu) // dizinler önce
            .ThenBy(x => x.Ad)
            .ToList();
    }

    /// <summary>
    /// Progress is a percentage of the local file size, worked out from the byte count SSH.NET
    /// passes to the callback; a zero-byte file reports no progress at all.
    /// </summary>
    public async Task YukleAsync(
        string yerelDosya,
        string uzakHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        // The size is read before the stream is opened, and FileInfo.Length throws if the local
        // file does not exist.
        var dosyaBoyutu = new FileInfo(yerelDosya).Length;

        await using var akis = File.OpenRead(yerelDosya);

        await Task.Run(() =>
        {
            _istemci!.UploadFile(akis, uzakHedef, aktarildi =>
            {
                if (ilerleme is not null && dosyaBoyutu > 0)
                {
                    // For example, 512 bytes sent of 2048 gives 25; the clamp keeps the value
                    // within 0–100 even if the count overshoots.
                    var yuzde = Math.Clamp((double)aktarildi / dosyaBoyutu * 100, 0, 100);
                    ilerleme.Report(yuzde);
                }
            });
        }, iptal);
    }

    public async Task IndirAsync(
        string uzakKaynak,
        string yerelHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        long dosyaBoyutu = 0;
        // If reading the remote attributes fails, the error is swallowed and the size stays 0, so
        // the download still runs but no percentage is ever reported.
        try
        {
            var attr = await Task.Run(() => _istemci!.GetAttributes(uzakKaynak), iptal);
            dosyaBoyutu = attr.Size;
        }
        catch { /* boyut bilinmiyor — ilerleme göstersin ama yüzde hesaplamaz */ }

        // Üst dizinleri oluştur
        var hedefDizin = Path.GetDirectoryName(yerelHedef);
        // A bare file name has an empty directory part, and in that case no directory is created.
        if (!string.IsNullOrEmpty(hedefDizin))
            Directory.CreateDirectory(hedefDizin);

        // File.Create truncates any existing local file, so a plain download always starts from
        // byte zero.
        await using var akis = File.Create(yerelHedef);

        await Task.Run(() =>
        {
            _istemci!.DownloadFile(uzakKaynak, akis, aktarildi =>
            {
                if (ilerleme is not null && dosyaBoyutu > 0)
                {
                    var yuzde = Math.Clamp((double)aktarildi / dosyaBoyutu * 100, 0, 100);
                    ilerleme.Report(yuzde);
                }
            });
        }, iptal);
    }

    /// <summary>
    /// The flag decides between a recursive directory removal and a single-file delete; the caller
    /// must pass the correct kind for the path.
    /// </summary>
    public async Task SilAsync(string uzakYol, bool klasorMu, CancellationToken iptal = default)
    {
        IstemciKontrol();

        await Task.Run(() =>
        {
            if (klasorMu)
                SilKlasorRekursif(uzakYol);
            else
                _istemci!.DeleteFile(uzakYol);
        }, iptal);
    }

    public async Task DizinOlusturAsync(string uzakYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        await Task.Run(() => _istemci!.CreateDirectory(uzakYol), iptal);
    }

    public async Task YenidenAdlandir(string eskiYol, string yeniYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        await Task.Run(() => _istemci!.RenameFile(eskiYol, yeniYol), iptal);
    }

    public async Task ChmodAsync(string uzakYol, int mod, CancellationToken iptal = default)
    {
        IstemciKontrol();
        // mod örneğin 755: SSH.NET sayının ondalık basamaklarını octal basamak olarak okur, olduğu gibi verilir
        await Task.Run(() => _istemci!.ChangePermissions(uzakYol, (short)mod), iptal);
    }

    public async Task<bool> UzaktaVarMiAsync(string uzakYol, CancellationToken iptal = default)
    {
        IstemciKontrol();
        return await Task.Run(() => _istemci!.Exists(uzakYol), iptal);
    }

    /// <summary>
    /// Resumes only when the remote copy is non-empty and shorter than the local file. In that case
    /// the local stream is moved past the bytes already present and the remainder is appended. In
    /// every other case, including a failed size probe, which leaves uzakBoyut at 0, the whole file
    /// is uploaded with overwrite.
    /// </summary>
    public async Task YukleResumeAsync(
        string yerelDosya,
        string uzakHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        var dosyaBoyutu = new FileInfo(yerelDosya).Length;

        // Uzak dosya var mı, ne kadar?
        long uzakBoyut = 0;
        try
        {
            uzakBoyut = await Task.Run(() =>
                _istemci!.Exists(uzakHedef)
                    ? _istemci.GetAttributes(uzakHedef).Size
                    : 0L, iptal);
        }
        catch { }

        await using var akis = File.OpenRead(yerelDosya);

        // Example: a 1000-byte local file and a 400-byte remote copy means seeking to 400 and
        // appending the last 600 bytes. A remote copy of equal or greater size falls through to a
        // full overwrite.
        if (uzakBoyut > 0 && uzakBoyut < dosyaBoyutu)
        {
            akis.Seek(uzakBoyut, SeekOrigin.Begin);
        }

        await Task.Run(() =>
        {
            // Uzaktaki yarım kopyanın sonuna yalnız eksik kısım eklenir.
            if (akis.Position > 0)
            {
                // Opening in Append mode writes after the existing remote bytes; the copy uses the
                // stream's current position, which is already set by the seek.
                using var uzak = _istemci!.Open(uzakHedef, FileMode.Append, FileAccess.Write);
                akis.CopyTo(uzak);
                // The append path has no byte callback, so progress jumps straight to 100 when the
                // copy finishes.
                ilerleme?.Report(100);
                return;
            }
            // The true argument makes SSH.NET overwrite an existing remote file instead of
            // failing.
            _istemci!.UploadFile(akis, uzakHedef, true, aktarildi =>
            {
                if (ilerleme is not null && dosyaBoyutu > 0)
                    ilerleme.Report(Math.Clamp((double)aktarildi / dosyaBoyutu * 100, 0, 100));
            });
        }, iptal);
    }

    /// <summary>
    /// The mirror image of YukleResumeAsync: a local partial file shorter than the remote one is
    /// extended from the matching remote offset. When the remote size cannot be read it stays 0,
    /// devam becomes false, and the local file is recreated from scratch.
    /// </summary>
    public async Task IndirResumeAsync(
        string uzakKaynak,
        string yerelHedef,
        IProgress<double>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        long dosyaBoyutu = 0;
        try
        {
            var attr = await Task.Run(() => _istemci!.GetAttributes(uzakKaynak), iptal);
            dosyaBoyutu = attr.Size;
        }
        catch { }

        // Yerel dosya boyutu
        long yerelBoyut = File.Exists(yerelHedef) ? new FileInfo(yerelHedef).Length : 0;

        var hedefDizin = Path.GetDirectoryName(yerelHedef);
        if (!string.IsNullOrEmpty(hedefDizin))
            Directory.CreateDirectory(hedefDizin);

        // Yerelde yarım kopya varsa uzak dosyanın o noktasından devam edilip sona eklenir.
        var devam = yerelBoyut > 0 && yerelBoyut < dosyaBoyutu;
        // Example: remote 1000 bytes, local 400 means the local file is opened for Append, the
        // remote stream is moved to offset 400, and 600 bytes are copied.
        await using var akis = devam ? new FileStream(yerelHedef, FileMode.Append) : File.Create(yerelHedef);

        await Task.Run(() =>
        {
            if (devam)
            {
                using var uzak = _istemci!.OpenRead(uzakKaynak);
                uzak.Seek(yerelBoyut, SeekOrigin.Begin);
                uzak.CopyTo(akis);
                ilerleme?.Report(100);
                return;
            }
            _istemci!.DownloadFile(uzakKaynak, akis, aktarildi =>
            {
                if (ilerleme is not null && dosyaBoyutu > 0)
                    ilerleme.Report(Math.Clamp((double)aktarildi / dosyaBoyutu * 100, 0, 100));
            });
        }, iptal);
    }

    public void BantGenisligiAyarla(int yuklemeLimitKbs, int indirmeLimitKbs)
    {
        /* SSH.NET için client-side throttle yok; sunucu tarafında sshd config ile yapılır.
           Bu metod interface uyumu için no-op olarak bırakıldı. */
    }

    /// <summary>
    /// Every local file is enumerated up front, so the totals are fixed before any upload starts.
    /// Files skipped by the conflict decision stay in ToplamDosya and ToplamBayt but are never
    /// added to Aktarilmis.
    /// </summary>
    public async Task YukleKlasorAsync(
        string yerelKlasor,
        string uzakHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();

        var dosyalar = Directory.GetFiles(yerelKlasor, "*", SearchOption.AllDirectories);
        var durum = new KlasorTransferDurumu(cakismaKarari)
        {
            ToplamDosya = dosyalar.Length,
            ToplamBayt = dosyalar.Sum(f => new FileInfo(f).Length),
        };

        await YukleKlasorRekursifAsync(yerelKlasor, uzakHedef, durum, cakismaSorCallback, ilerleme, iptal);
    }

    /// <summary>
    /// At each level the remote directory is created if missing, the files at that level are
    /// uploaded, and then each subdirectory is handled by recursion. Remote paths are joined with
    /// "/" after trailing slashes are trimmed, so "/up/" plus "a.txt" becomes "/up/a.txt".
    /// </summary>
    private async Task YukleKlasorRekursifAsync(
        string yerelKlasor, string uzakHedef,
        KlasorTransferDurumu durum,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback,
        IProgress<KlasorTransferIlerleme>? ilerleme,
        CancellationToken iptal)
    {
        iptal.ThrowIfCancellationRequested();

        await Task.Run(() =>
        {
            if (!_istemci!.Exists(uzakHedef))
                _istemci.CreateDirectory(uzakHedef);
        }, iptal);

        foreach (var yerelDosya in Directory.GetFiles(yerelKlasor))
        {
            iptal.ThrowIfCancellationRequested();
            var dosyaAdi  = Path.GetFileName(yerelDosya);
            var uzakDosya = uzakHedef.TrimEnd('/') + "/" + dosyaAdi;

            // Çakışma kontrolü
            if (durum.GuncelKarar != CakismaKarari.HepsiniYaz)
            {
                // The existence check is skipped entirely under HepsiniYaz, which saves one round
                // trip per file.
                var varmi = await Task.Run(() => _istemci!.Exists(uzakDosya), iptal);
                if (varmi)
                {
                    if (durum.GuncelKarar == CakismaKarari.HepsiniAtla) continue;
                    // The callback is asked only while the state is still SorSorulmadi. A
                    // HepsiniAtla or HepsiniYaz answer is stored for the rest of the transfer,
                    // Atla skips only this file, and any other answer overwrites this file.
                    // Without a callback, the file is overwritten.
                    if (durum.GuncelKarar == CakismaKarari.SorSorulmadi && cakismaSorCallback is not null)
                    {
                        var karar = await cakismaSorCallback(dosyaAdi, false);
                        if (karar == CakismaKarari.HepsiniAtla) { durum.GuncelKarar = CakismaKarari.HepsiniAtla; continue; }
                        if (karar == CakismaKarari.HepsiniYaz)  { durum.GuncelKarar = CakismaKarari.HepsiniYaz; }
                        else if (karar == CakismaKarari.Atla)   continue;
                    }
                    else if (durum.GuncelKarar == CakismaKarari.Atla)
                        continue;
                }
            }

            var dosyaBoyutu     = new FileInfo(yerelDosya).Length;
            // The counters are captured before the upload, so each chunk reports the bytes of
            // earlier files plus the current file's progress. For example, 3000 bytes already done
            // and 200 sent now reports 3200.
            var snapTamamlanan  = durum.Tamamlanan;
            var snapAktarilmis  = durum.Aktarilmis;

            await using var akis = File.OpenRead(yerelDosya);
            await Task.Run(() =>
            {
                _istemci!.UploadFile(akis, uzakDosya, true, aktarildi =>
                {
                    ilerleme?.Report(new KlasorTransferIlerleme(
                        durum.ToplamDosya,
                        snapTamamlanan,
                        dosyaAdi,
                        durum.ToplamBayt,
                        snapAktarilmis + (long)aktarildi));
                });
            }, iptal);

            // The counters advance by the local file size once the upload returns, not by the last
            // callback value.
            durum.Aktarilmis += dosyaBoyutu;
            durum.Tamamlanan++;
            ilerleme?.Report(new KlasorTransferIlerleme(
                durum.ToplamDosya, durum.Tamamlanan, dosyaAdi,
                durum.ToplamBayt, durum.Aktarilmis));
        }

        // Subdirectories are handled only after all files at this level, so the transfer order is
        // depth-first with files before folders.
        foreach (var yerelAlt in Directory.GetDirectories(yerelKlasor))
        {
            iptal.ThrowIfCancellationRequested();
            var altAd   = Path.GetFileName(yerelAlt);
            var altUzak = uzakHedef.TrimEnd('/') + "/" + altAd;
            await YukleKlasorRekursifAsync(yerelAlt, altUzak, durum, cakismaSorCallback, ilerleme, iptal);
        }
    }

    /// <summary>
    /// No totals are computed ahead of time here; ToplamDosya and ToplamBayt grow as the remote
    /// tree is walked, so reported totals rise during the download.
    /// </summary>
    public async Task IndirKlasorAsync(
        string uzakKlasor,
        string yerelHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default)
    {
        IstemciKontrol();
        var durum = new KlasorTransferDurumu(cakismaKarari);
        await IndirKlasorRekursifAsync(uzakKlasor, yerelHedef, durum, cakismaSorCallback, ilerleme, iptal);
    }

    private async Task IndirKlasorRekursifAsync(
        string uzakKlasor, string yerelHedef,
        KlasorTransferDurumu durum,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback,
        IProgress<KlasorTransferIlerleme>? ilerleme,
        CancellationToken iptal)
    {
        iptal.ThrowIfCancellationRequested();
        // CreateDirectory does nothing if the folder already exists, so re-downloading into an
        // existing tree is allowed.
        Directory.CreateDirectory(yerelHedef);

        var ogeler = await Task.Run(() =>
            _istemci!.ListDirectory(uzakKlasor)
                .Where(x => x.Name != "." && x.Name != "..")
                .ToList(), iptal);

        foreach (var oge in ogeler)
        {
            iptal.ThrowIfCancellationRequested();
            // Entries that are neither regular files nor directories are not downloaded.
            if (oge.IsRegularFile)
            {
                var yerelDosya = Path.Combine(yerelHedef, oge.Name);
                // A remote name such as ".." or a rooted name would make Path.Combine point
                // outside yerelHedef, so such entries are skipped instead of written.
                if (!KlasorIcindeMi(yerelHedef, yerelDosya)) continue;
                // Totals are raised before the conflict check, so files that end up skipped still
                // count toward ToplamDosya and ToplamBayt.
                durum.ToplamDosya++;
                var dosyaBoyutu = oge.Length;
                durum.ToplamBayt += dosyaBoyutu;

                // Çakışma kontrolü
                if (durum.GuncelKarar != CakismaKarari.HepsiniYaz && File.Exists(yerelDosya))
                {
                    if (durum.GuncelKarar == CakismaKarari.HepsiniAtla) continue;
                    if (durum.GuncelKarar == CakismaKarari.SorSorulmadi && cakismaSorCallback is not null)
                    {
                        var karar = await cakismaSorCallback(oge.Name, false);
                        if (karar == CakismaKarari.HepsiniAtla) { durum.GuncelKarar = CakismaKarari.HepsiniAtla; continue; }
                        if (karar == CakismaKarari.HepsiniYaz)  { durum.GuncelKarar = CakismaKarari.HepsiniYaz; }
                        else if (karar == CakismaKarari.Atla)   continue;
                    }
                    else if (durum.GuncelKarar == CakismaKarari.Atla) continue;
                }

                var snapTamamlanan  = durum.Tamamlanan;
                var snapAktarilmis  = durum.Aktarilmis;

                // The local file is truncated or created before any remote bytes arrive, and only
                // after the conflict decision has allowed the overwrite.
                await using var akis = File.Create(yerelDosya);
                await Task.Run(() =>
                {
                    _istemci!.DownloadFile(oge.FullName, akis, aktarildi =>
                    {
                        ilerleme?.Report(new KlasorTransferIlerleme(
                            durum.ToplamDosya,
                            snapTamamlanan,
                            oge.Name,
                            durum.ToplamBayt,
                            snapAktarilmis + (long)aktarildi));
                    });
                }, iptal);

                durum.Aktarilmis += dosyaBoyutu;
                durum.Tamamlanan++;
                ilerleme?.Report(new KlasorTransferIlerleme(
                    durum.ToplamDosya, durum.Tamamlanan, oge.Name,
                    durum.ToplamBayt, durum.Aktarilmis));
            }
            else if (oge.IsDirectory)
            {
                var yerelAlt = Path.Combine(yerelHedef, oge.Name);
                if (!KlasorIcindeMi(yerelHedef, yerelAlt)) continue;
                await IndirKlasorRekursifAsync(oge.FullName, yerelAlt, durum, cakismaSorCallback, ilerleme, iptal);
            }
        }
    }

    /// <summary>
    /// Errors from Disconnect are ignored so disposal still completes; because the field is nulled,
    /// a second call does nothing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_istemci is not null)
        {
            try { _istemci.Disconnect(); } catch { /* zaten kopmuş olabilir */ }
            _istemci.Dispose();
            _istemci = null;
        }

        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    // ---- Yardımcı metodlar ----

    private void IstemciKontrol()
    {
        // This throws when the client was never connected, has been disposed, or has dropped its
        // session.
        if (_istemci is null || !_istemci.IsConnected)
            throw new InvalidOperationException("SFTP bağlantısı yok. Önce BaglanAsync() çağırın.");
    }

    /// <summary>
    /// ServerProfile → SSH.NET ConnectionInfo.
    /// Hem parola hem de key-based auth destekler.
    /// </summary>
    private static ConnectionInfo YapilandirBaglanti(ServerProfile profil)
    {
        // A port of 0 or below falls back to the standard SSH port 22.
        var port = profil.Port > 0 ? profil.Port : 22;

        // A key file takes precedence over password login, and Sifre is then used as the key's
        // passphrase; an empty Sifre loads the key without one.
        if (!string.IsNullOrWhiteSpace(profil.OzelAnahtarDosyasi))
        {
            // Key dosyası şifreli olabilir (passphrase)
            PrivateKeyFile anahtar;
            try
            {
                anahtar = string.IsNullOrEmpty(profil.Sifre)
                    ? new PrivateKeyFile(profil.OzelAnahtarDosyasi)
                    : new PrivateKeyFile(profil.OzelAnahtarDosyasi, profil.Sifre);
            }
            catch (Exception ex)
            {
                // Any failure to load the key is rethrown as an ArgumentException that includes
                // the path, with the original error kept as the inner exception.
                throw new ArgumentException(
                    $"Özel anahtar dosyası okunamadı: {profil.OzelAnahtarDosyasi} — {ex.Message}", ex);
            }

            return new ConnectionInfo(
                profil.Host, port, profil.KullaniciAdi,
                new PrivateKeyAuthenticationMethod(profil.KullaniciAdi, anahtar));
        }

        // Varsayılan: parola auth
        return new ConnectionInfo(
            profil.Host, port, profil.KullaniciAdi,
            new PasswordAuthenticationMethod(profil.KullaniciAdi, profil.Sifre));
    }

    /// <summary>
    /// Sunucu anahtarını veri klasöründeki bilinen_sunucular dosyasıyla karşılaştırır: ilk bağlantıda
    /// anahtar kaydedilir (OpenSSH'ın accept-new'i gibi), sonra yalnız aynı anahtar kabul edilir.
    /// </summary>
    private static bool SunucuAnahtariTanidikMi(string sunucu, string anahtar)
    {
        // Each line of the file has the form "sunucu anahtar". The first line whose prefix is the
        // server plus a space is the stored entry, and that trailing space stops "[h]:22" from
        // matching "[h]:222".
        var dosya = PortableModServisi.DosyaYolu("bilinen_sunucular");
        var kayitli = File.Exists(dosya)
            ? File.ReadLines(dosya).FirstOrDefault(s => s.StartsWith(sunucu + " ", StringComparison.Ordinal))
            : null;
        // A known server is trusted only if the whole stored line matches exactly; a changed key
        // returns false and the connection is refused.
        if (kayitli is not null)
            return kayitli == sunucu + " " + anahtar;

        // The data directory is created before the first append, so the very first connection can
        // record its key.
        Directory.CreateDirectory(PortableModServisi.VeriDizini);
        File.AppendAllLines(dosya, [sunucu + " " + anahtar]);
        return true;
    }

    /// <summary>
    /// Both paths are made absolute so ".." segments are resolved, and a trailing separator is
    /// added so "/d/a" does not accept "/d/ab". The length check rejects the base folder itself,
    /// and the ordinal comparison is case-sensitive. For example, base "/d" with "/d/../x" resolves
    /// to "/x" and returns false.
    /// </summary>
    internal static bool KlasorIcindeMi(string tabanKlasor, string yol)
    {
        var taban = Path.GetFullPath(tabanKlasor);
        if (!taban.EndsWith(Path.DirectorySeparatorChar))
            taban += Path.DirectorySeparatorChar;
        var tamYol = Path.GetFullPath(yol);
        return tamYol.Length > taban.Length && tamYol.StartsWith(taban, StringComparison.Ordinal);
    }

    /// <summary>
    /// The listing is materialized with ToList before anything is deleted. Children are removed
    /// depth-first so each directory is already empty when DeleteDirectory runs on it.
    /// </summary>
    private void SilKlasorRekursif(string uzakYol)
    {
        foreach (var item in _istemci!.ListDirectory(uzakYol).Where(x => x.Name != "." && x.Name != "..").ToList())
        {
            if (item.IsDirectory)
                SilKlasorRekursif(item.FullName);
            else
                _istemci.DeleteFile(item.FullName);
        }

        _istemci.DeleteDirectory(uzakYol);
    }

    /// <summary>
    /// Builds the nine-character owner, group and others rwx string from the attribute flags; mode
    /// 755 gives "rwxr-xr-x".
    /// </summary>
    private static string IzinMetni(SftpFileAttributes attr)
    {
        char Bit(bool v, char f) => v ? f : '-';

        return $"{Bit(attr.OwnerCanRead, 'r')}{Bit(attr.OwnerCanWrite, 'w')}{Bit(attr.OwnerCanExecute, 'x')}" +
               $"{Bit(attr.GroupCanRead, 'r')}{Bit(attr.GroupCanWrite, 'w')}{Bit(attr.GroupCanExecute, 'x')}" +
               $"{Bit(attr.OthersCanRead, 'r')}{Bit(attr.OthersCanWrite, 'w')}{Bit(attr.OthersCanExecute, 'x')}";
    }

    /// <summary>Klasör aktarımı boyunca paylaşılan sayaçlar ve çakışma kararı.</summary>
    private sealed class KlasorTransferDurumu
    {
        /// <summary>
        /// Starts as the caller's choice and changes only when the callback returns HepsiniAtla or
        /// HepsiniYaz.
        /// </summary>
        public CakismaKarari GuncelKarar { get; set; }
        public int Tamamlanan { get; set; }
        /// <summary>
        /// Counts bytes of completed files only; in-progress bytes are added on the fly in each
        /// progress report.
        /// </summary>
        public long Aktarilmis { get; set; }
        public int ToplamDosya { get; set; }
        /// <summary>
        /// Fixed up front for uploads, but built up during the tree walk for downloads.
        /// </summary>
        public long ToplamBayt { get; set; }

        public KlasorTransferDurumu(CakismaKarari baslangicKarar)
        {
            GuncelKarar = baslangicKarar;
        }
    }
}
