using HizliFTP.Core.Models;

namespace HizliFTP.Core.Protocols;

/// <summary>Klasör aktarımı sırasında bildirilen ilerleme durumu.</summary>
public record KlasorTransferIlerleme(
    int ToplamDosyaSayisi,
    int TamamlananDosya,
    string GuncelDosyaAdi,
    long ToplamBoyutBayt,
    long AktarilmisBayt);
