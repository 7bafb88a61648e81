/*
 * Byte ids 0 to 7 for character sprite sets, one for each Mir2/Mir3, common/assassin and
 * male/female combination.
 */
namespace PrivoRa.AssetLibrary.Runtime;

public enum CharacterSpriteGroup : byte
{
    Mir2CommonMale = 0,
    Mir2CommonFemale = 1,
    Mir2AssassinMale = 2,
    Mir2AssassinFemale = 3,
    Mir3CommonMale = 4,
    Mir3CommonFemale = 5,
    Mir3AssassinMale = 6,
    Mir3AssassinFemale = 7
}
