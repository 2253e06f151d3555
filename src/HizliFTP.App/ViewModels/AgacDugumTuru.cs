namespace HizliFTP.App.ViewModels;

/// <summary>
/// Klasör ağacındaki düğümün türü.
/// </summary>
public enum AgacDugumTuru
{
    Surucu,
    Ozel,
    Klasor,
    Dosya,
    YukleniuorYer,
}
