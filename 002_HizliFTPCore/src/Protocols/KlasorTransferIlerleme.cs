using HizliFTP.Core.Models;

namespace HizliFTP.Core.Protocols;

/// <summary>Klasör aktarımı sırasında bildirilen ilerleme durumu.</summary>
public record KlasorTransferIlerleme(
    int ToplamDosya,
    int TamamlananDosya,
    string MevcutDosya,
    long ToplamBayt,
    long AktarilanBayt);
