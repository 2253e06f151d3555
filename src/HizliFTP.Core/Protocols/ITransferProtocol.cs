/*
 * Declares the asynchronous operations a transfer client exposes: connecting, listing, single-file
 * and folder transfers, deletion, directory creation, renaming, chmod, an existence check and
 * resumable transfers. Every method takes an optional cancellation token. Disposal is asynchronous
 * through IAsyncDisposable. Folder transfers resolve name clashes with a CakismaKarari value.
 */
using HizliFTP.Core.Models;

namespace HizliFTP.Core.Protocols;

/// <summary>
/// FTP, FTPS ve SFTP uzerinden ortak dosya islemleri icin sozlesme.
/// </summary>
public interface ITransferProtocol : IAsyncDisposable
{
    Task BaglanAsync(ServerProfile profil, CancellationToken iptal = default);
    Task BaglantiKesAsync(CancellationToken iptal = default);
    bool BagliMi { get; }

    Task<IReadOnlyList<RemoteItem>> ListeleAsync(string uzakDizin, CancellationToken iptal = default);
    Task YukleAsync(string yerelDosya, string uzakHedef, IProgress<double>? ilerleme = null, CancellationToken iptal = default);
    Task IndirAsync(string uzakKaynak, string yerelHedef, IProgress<double>? ilerleme = null, CancellationToken iptal = default);
    Task SilAsync(string uzakYol, bool klasorMu, CancellationToken iptal = default);
    Task DizinOlusturAsync(string uzakYol, CancellationToken iptal = default);
    Task YenidenAdlandir(string eskiYol, string yeniYol, CancellationToken iptal = default);
    Task ChmodAsync(string uzakYol, int mod, CancellationToken iptal = default);

    /// <summary>
    /// Both folder methods take a starting conflict decision, an optional async callback that
    /// receives a path string and a bool and returns a CakismaKarari, and folder-level progress
    /// reported as KlasorTransferIlerleme.
    /// </summary>
    Task YukleKlasorAsync(
        string yerelKlasor,
        string uzakHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default);

    Task IndirKlasorAsync(
        string uzakKlasor,
        string yerelHedef,
        CakismaKarari cakismaKarari = CakismaKarari.SorSorulmadi,
        Func<string, bool, Task<CakismaKarari>>? cakismaSorCallback = null,
        IProgress<KlasorTransferIlerleme>? ilerleme = null,
        CancellationToken iptal = default);

    Task<bool> UzaktaVarMiAsync(string uzakYol, CancellationToken iptal = default);

    /// <summary>
    /// The resume variants take the same parameters as YukleAsync and IndirAsync.
    /// </summary>
    Task YukleResumeAsync(string yerelDosya, string uzakHedef, IProgress<double>? ilerleme = null, CancellationToken iptal = default);
    Task IndirResumeAsync(string uzakKaynak, string yerelHedef, IProgress<double>? ilerleme = null, CancellationToken iptal = default);
}

/// <summary>
/// Both folder methods default to SorSorulmadi.
/// </summary>
public enum CakismaKarari
{
    SorSorulmadi,
    UzerineYaz,
    HepsiniYaz,
    Atla,
    HepsiniAtla,
}
