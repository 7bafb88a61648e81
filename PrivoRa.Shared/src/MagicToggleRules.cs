/*
 * Reports whether a magic type is a persistent toggle: the seven types in
 * MagicTypeRules.IsRetainedAttackMagic plus Mir3FlameSplash, kept as its own list.
 */
namespace PrivoRa.Shared;

public static class MagicToggleRules
{
    public static bool IsPersistent(MagicType type) => type is
        MagicType.Mir2Thrusting or
        MagicType.Mir2HalfMoon or
        MagicType.Mir2CrossHalfMoon or
        MagicType.Mir2DoubleSlash or
        MagicType.Mir3Thrusting or
        MagicType.Mir3HalfMoon or
        MagicType.Mir3DestructiveSurge or
        MagicType.Mir3FlameSplash;
}
