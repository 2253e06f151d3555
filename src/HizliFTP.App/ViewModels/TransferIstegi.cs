/*
 * Carries a transfer request: the item, its direction and source directory.
 */
using HizliFTP.Core.Models;

namespace HizliFTP.App.ViewModels;

public record TransferIstegi(DosyaOgesiViewModel Oge, TransferYonu Yon, string KaynakDizin);
