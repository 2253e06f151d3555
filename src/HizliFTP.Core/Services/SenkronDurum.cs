/*
 * Defines enums for synchronization state and the two synchronization directions.
 */
namespace HizliFTP.Core.Services;

public enum SenkronDurum
{
    SadaceYerelde,
    SadaceUzakta,
    Degisik,
}

public enum SenkronYon
{
    YereldenUzaga,
    UzaktanYerele,
}
