/*
 * Compares the top-level files of a local folder with a remote folder listing, then uploads or
 * downloads the entries that differ. KarsilastirAsync matches files by name, ignoring case, and
 * emits one SenkronFarki per file that is changed, local-only or remote-only. Files that agree
 * produce no record. SenkronizeEtAsync takes those records and a direction, transfers only the
 * statuses that direction needs, and gathers per-file failures. KlasorIcindeMi drops remote names
 * whose local path would fall outside the local folder.
 */
using HizliFTP.Core.Protocols;

namespace HizliFTP.Core.Services;

/// <summary>
/// Yerel ve uzak dizinler arasında senkronizasyon farklarını hesaplayan yardımcı servis.
/// </summary>
public sealed class SenkronizasyonServisi
{
    /// <summary>
    /// Yerel klasörü uzak klasörle karşılaştırıp farklı dosyaları döndürür.
    /// </summary>
    public async Task<IReadOnlyList<SenkronFarki>> KarsilastirAsync(
        string yerelKlasor,
        string uzakKlasor,
        ITransferProtocol protokol,
        CancellationToken iptal = default)
    {
        var sonuclar = new List<SenkronFarki>();

        // A missing local folder counts as empty, so every remote file that passes the path check
        // becomes remote-only; subfolders are never scanned.
        var yerelDosyalar = Directory.Exists(yerelKlasor)
            ? Directory.GetFiles(yerelKlasor, "*", SearchOption.TopDirectoryOnly)
            : Array.Empty<string>();

        // A failed remote listing ends the comparison with its error, rather than reporting every
        // local file as local-only.
        var uzakDosyalar = await protokol.ListeleAsync(uzakKlasor, iptal);

        // Names are matched case-insensitively; of two remote files differing only by case, the
        // first one listed is matched.
        var uzakMap = uzakDosyalar
            .Where(x => !x.KlasorMu)
            .DistinctBy(x => x.Ad, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Ad, x => x, StringComparer.OrdinalIgnoreCase);

        foreach (var yerel in yerelDosyalar)
        {
            iptal.ThrowIfCancellationRequested();

            var dosyaAdi = Path.GetFileName(yerel);
            var yerelInfo = new FileInfo(yerel);
            // Trimming first avoids a double slash: "/pub/" and "a.txt" give "/pub/a.txt", and "/"
            // gives "/a.txt".
            var uzakYol = uzakKlasor.TrimEnd('/') + "/" + dosyaAdi;

            if (uzakMap.TryGetValue(dosyaAdi, out var uzak))
            {
                // Size alone decides when the remote time is missing; otherwise a same-size file 3
                // seconds apart is equal, while one 6 seconds apart is changed.
                var farkli = yerelInfo.Length != uzak.Boyut ||
                             (uzak.SonDegistirme.HasValue &&
                              Math.Abs((yerelInfo.LastWriteTimeUtc - uzak.SonDegistirme.Value).TotalSeconds) > 5);

                if (farkli)
                    sonuclar.Add(new SenkronFarki(dosyaAdi, yerel, uzakYol,
                        SenkronDurum.Degisik,
                        yerelInfo.Length, uzak.Boyut,
                        yerelInfo.LastWriteTimeUtc, uzak.SonDegistirme));
            }
            else
            {
                // A local-only entry records remote size 0 and no remote time.
                sonuclar.Add(new SenkronFarki(dosyaAdi, yerel, uzakYol,
                    SenkronDurum.SadaceYerelde,
                    yerelInfo.Length, 0,
                    yerelInfo.LastWriteTimeUtc, null));
            }
        }

        // Uzakta olan ama yerelde olmayan dosyalar
        var yerelAdlar = new HashSet<string>(
            yerelDosyalar.Select(Path.GetFileName),
            StringComparer.OrdinalIgnoreCase);

        // This walks the raw listing, not the de-duplicated map, so two remote names differing
        // only by case, with neither present locally, are both added.
        foreach (var uzak in uzakDosyalar.Where(x => !x.KlasorMu))
        {
            if (!yerelAdlar.Contains(uzak.Ad))
            {
                // Path.Combine returns a rooted name unchanged, and a name such as "../x" points
                // above the folder; the check below skips both.
                var yerelYol = Path.Combine(yerelKlasor, uzak.Ad);
                if (!KlasorIcindeMi(yerelKlasor, yerelYol))
                    continue;
                // The remote path is taken from the listing's own full path rather than rebuilt
                // from the folder and name.
                sonuclar.Add(new SenkronFarki(
                    uzak.Ad, yerelYol, uzak.TamYol,
                    SenkronDurum.SadaceUzakta,
                    0, uzak.Boyut,
                    null, uzak.SonDegistirme));
            }
        }

        return sonuclar;
    }

    private static bool KlasorIcindeMi(string klasor, string yol)
    {
        try
        {
            // An empty folder means the current directory.
            var kok = Path.GetFullPath(string.IsNullOrEmpty(klasor) ? "." : klasor);
            // The trailing separator stops "/data/foo" from accepting "/data/foobar/x".
            var onek = Path.EndsInDirectorySeparator(kok) ? kok : kok + Path.DirectorySeparatorChar;
            var tam = Path.GetFullPath(yol);
            // The comparison is ordinal, so it is case-sensitive.
            return tam.StartsWith(onek, StringComparison.Ordinal);
        }
        catch
        {
            // A path that cannot be resolved is treated as outside, so its entry is skipped.
            return false;
        }
    }

    /// <summary>
    /// Farkları uygular; yön: Yerele veya Uzak.
    /// </summary>
    public async Task SenkronizeEtAsync(
        IEnumerable<SenkronFarki> farklar,
        SenkronYon yon,
        ITransferProtocol protokol,
        IProgress<(int tamamlanan, int toplam, string aktifDosya)>? ilerleme = null,
        CancellationToken iptal = default)
    {
        // The list is built once, so the total stays fixed and the input is enumerated only once.
        var liste = farklar.ToList();
        var tamamlanan = 0;
        var hatalar = new List<Exception>();

        foreach (var f in liste)
        {
            iptal.ThrowIfCancellationRequested();
            // Reports are sent before each file, so three files report 0, 1 and 2, and the final
            // report gives 3.
            ilerleme?.Report((tamamlanan, liste.Count, f.DosyaAdi));

            try
            {
                if (yon == SenkronYon.YereldenUzaga)
                {
                    // Changed files are sent in both directions, so the target side is overwritten
                    // whichever way the sync runs.
                    if (f.Durum is SenkronDurum.SadaceYerelde or SenkronDurum.Degisik)
                        await protokol.YukleAsync(f.YerelYol, f.UzakYol, null, iptal);
                }
                else
                {
                    if (f.Durum is SenkronDurum.SadaceUzakta or SenkronDurum.Degisik)
                    {
                        // A remote-only file may belong in a local folder that does not exist yet,
                        // so the parent directory is created first.
                        var dir = Path.GetDirectoryName(f.YerelYol);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        await protokol.IndirAsync(f.UzakYol, f.YerelYol, null, iptal);
                    }
                }
            }
            catch (Exception ex) { hatalar.Add(ex); /* Dosya bazlı hata: kalan dosyalar yine aktarılır */ }

            // Failed files still count as processed, so the final report reaches the total; the
            // failures are then thrown together.
            tamamlanan++;
        }

        ilerleme?.Report((tamamlanan, liste.Count, string.Empty));
        if (hatalar.Count > 0)
            throw new AggregateException("Aktarılamayan dosyalar var.", hatalar);
    }

    /// <summary>
    /// Size 0 and a null time mark the side where the file is absent.
    /// </summary>
    public record SenkronFarki(
        string DosyaAdi,
        string YerelYol,
        string UzakYol,
        SenkronDurum Durum,
        long YerelBoyut,
        long UzakBoyut,
        DateTime? YerelTarih,
        DateTime? UzakTarih
    );
}
