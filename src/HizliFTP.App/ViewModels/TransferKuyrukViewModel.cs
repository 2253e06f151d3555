/*
 * Queues file and folder transfers as TransferJob rows and runs them one after another by chaining
 * each new job's task onto the previous one kept in _sonIs. Each enqueue method wraps a protocol
 * call in a delegate that returns false when the user chose to skip a conflict and true when the
 * transfer ran. CalistirAsync turns that result into a status, logs it and refreshes the row. The
 * protocol and log are set through ProtokolAyarla and LogAyarla, and a missing protocol marks the
 * job as Hata instead of reaching the caller. A pending counter decides when the queue has drained
 * and TransferBitti is raised.
 */
using System.Collections.ObjectModel;
using HizliFTP.Core.Models;
using HizliFTP.Core.Protocols;
using HizliFTP.Core.Services;

namespace HizliFTP.App.ViewModels;

/// <summary>
/// Aktarım kuyruğu: eklenen işler eklenme sırasıyla, birer birer çalışır.
/// </summary>
public partial class TransferKuyrukViewModel : ViewModelBase
{
    private LogServisi? _log;
    private ITransferProtocol? _protokol;
    /// <summary>
    /// Tail of the chain that the next job awaits; it starts as a completed task so the first job
    /// runs at once.
    /// </summary>
    private Task _sonIs = Task.CompletedTask;
    /// <summary>
    /// Jobs added but not yet finished: incremented in Kuyrukla and decremented at the end of
    /// CalistirAsync.
    /// </summary>
    private int _bekleyenIs;

    public ObservableCollection<TransferJob> Isler { get; } = new();

    /// <summary>
    /// Called with a file name and a flag (false for single-file jobs here) and returns the user's
    /// choice; when no handler is attached, single-file jobs go ahead without asking.
    /// </summary>
    public event Func<string, bool, Task<CakismaKarari>>? CakismaKarariIstendi;
    /// <summary>
    /// Kuyruk boşalınca son işin yönüyle yayınlanır; panel yenilemesi sonraki işle aynı bağlantıyı paylaşmaz.
    /// </summary>
    public event Action<TransferYonu>? TransferBitti;

    public void LogAyarla(LogServisi log) => _log = log;

    public void ProtokolAyarla(ITransferProtocol protokol) => _protokol = protokol;

    /// <summary>
    /// The size is read when the job is enqueued, so a missing local file throws here before any
    /// row is added; the job is skipped only if the remote target exists and the user picks Atla or
    /// HepsiniAtla.
    /// </summary>
    public Task YuklemeEkleAsync(string yerelDosya, string uzakHedef) =>
        Kuyrukla(TransferYonu.Yukleme, yerelDosya, uzakHedef, new FileInfo(yerelDosya).Length, async (p, islem) =>
        {
            if (await p.UzaktaVarMiAsync(uzakHedef) && await AtlansinMiAsync(yerelDosya)) return false;
            await p.YukleAsync(yerelDosya, uzakHedef, DosyaIlerlemesi(islem));
            return true;
        });

    /// <summary>
    /// Skips only when the local target already exists and the user chooses to skip; the caller's
    /// size is used to turn percentages into bytes.
    /// </summary>
    public Task IndirmeEkleAsync(string uzakKaynak, string yerelHedef, long boyut) =>
        Kuyrukla(TransferYonu.Indirme, uzakKaynak, yerelHedef, boyut, async (p, islem) =>
        {
            if (File.Exists(yerelHedef) && await AtlansinMiAsync(uzakKaynak)) return false;
            await p.IndirAsync(uzakKaynak, yerelHedef, DosyaIlerlemesi(islem));
            return true;
        });

    /// <summary>
    /// Size starts at 0 and is replaced by the totals in the protocol's progress reports; conflict
    /// questions are left to the protocol, starting from SorSorulmadi with the same handler.
    /// </summary>
    public Task KlasorYuklemeEkleAsync(string yerelKlasor, string uzakHedef) =>
        Kuyrukla(TransferYonu.Yukleme, yerelKlasor, uzakHedef, 0, async (p, islem) =>
        {
            await p.YukleKlasorAsync(yerelKlasor, uzakHedef, CakismaKarari.SorSorulmadi, CakismaKarariIstendi, KlasorIlerlemesi(islem));
            return true;
        });

    public Task KlasorIndirmeEkleAsync(string uzakKlasor, string yerelHedef) =>
        Kuyrukla(TransferYonu.Indirme, uzakKlasor, yerelHedef, 0, async (p, islem) =>
        {
            await p.IndirKlasorAsync(uzakKlasor, yerelHedef, CakismaKarari.SorSorulmadi, CakismaKarariIstendi, KlasorIlerlemesi(islem));
            return true;
        });

    private Task Kuyrukla(TransferYonu yon, string kaynak, string hedef, long boyut,
        Func<ITransferProtocol, TransferJob, Task<bool>> aktar)
    {
        var islem = new TransferJob { Yon = yon, KaynakYol = kaynak, HedefYol = hedef, ToplamBoyut = boyut };
        Isler.Add(islem);
        _bekleyenIs++;
        // Her iş bir öncekinin bitmesini bekler; böylece işler eklenme sırasıyla çalışır.
        _sonIs = CalistirAsync(_sonIs, islem, aktar);
        // Returning the chained task lets a caller await this job, which also means every earlier
        // job has finished.
        return _sonIs;
    }

    private async Task CalistirAsync(Task onceki, TransferJob islem, Func<ITransferProtocol, TransferJob, Task<bool>> aktar)
    {
        // Exceptions from the transfer are caught inside the previous job's own try block, so a
        // failed job does not stop the ones queued after it.
        await onceki;
        // TrimEnd lets a folder path such as "up/dir/" give "dir" instead of an empty name in log
        // lines.
        var ad = Path.GetFileName(islem.KaynakYol.TrimEnd('/', '\\'));
        islem.Durum = TransferStatus.Devam;
        islem.BaslamaZamani = DateTime.Now;
        Yenile(islem);
        try
        {
            // Read when the job starts, not when it was queued, so a protocol set in between is
            // still used; without one the job ends as Hata with this message.
            var protokol = _protokol ?? throw new InvalidOperationException("Sunucu bağlantısı yok.");
            if (await aktar(protokol, islem))
            {
                islem.Durum = TransferStatus.Tamamlandi;
                _log?.Ekle("Tamamlandı: " + ad);
            }
            else
            {
                islem.Durum = TransferStatus.Iptal;
                _log?.Ekle("Atlandı: " + ad);
            }
        }
        catch (Exception ex)
        {
            islem.Durum = TransferStatus.Hata;
            islem.HataMesaji = ex.Message;
            _log?.Hata("HATA: " + ad + " — " + ex.Message);
        }
        islem.BitisZamani = DateTime.Now;
        Yenile(islem);
        // Raised only when no job is left pending, with the direction of the job that finished
        // last; three queued jobs raise it once, after the third.
        if (--_bekleyenIs == 0) TransferBitti?.Invoke(islem.Yon);
    }

    /// <summary>
    /// Each single-file job asks again: nothing stores a HepsiniAtla answer, so it skips only the
    /// current file.
    /// </summary>
    private async Task<bool> AtlansinMiAsync(string yol)
    {
        if (CakismaKarariIstendi is null) return false;
        var karar = await CakismaKarariIstendi(Path.GetFileName(yol), false);
        return karar is CakismaKarari.Atla or CakismaKarari.HepsiniAtla;
    }

    /// <summary>
    /// Turns a percentage into bytes: ToplamBoyut 2000 with 25 reported gives AktarilanBayt 500.
    /// </summary>
    private IProgress<double> DosyaIlerlemesi(TransferJob islem) => new Progress<double>(yuzde =>
    {
        islem.AktarilanBayt = (long)(islem.ToplamBoyut * yuzde / 100);
        Yenile(islem);
    });

    /// <summary>
    /// Each report overwrites both totals, replacing the zero size that folder jobs start with.
    /// </summary>
    private IProgress<KlasorTransferIlerleme> KlasorIlerlemesi(TransferJob islem) => new Progress<KlasorTransferIlerleme>(p =>
    {
        islem.ToplamBoyut = p.ToplamBoyutBayt;
        islem.AktarilanBayt = p.AktarilmisBayt;
        Yenile(islem);
    });

    // TransferJob değişiklik bildirmez; satırı kendisiyle değiştirmek listenin onu yeniden çizmesini sağlar.
    private void Yenile(TransferJob islem)
    {
        // IndexOf gives -1 once the job is no longer in Isler, and then nothing is refreshed.
        var indeks = Isler.IndexOf(islem);
        if (indeks >= 0) Isler[indeks] = islem;
    }
}
