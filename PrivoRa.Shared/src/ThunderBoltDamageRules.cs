/*
 * Returns a thunder bolt damage percentage that differs from 100 only for undead targets: a level
 * parameter for the Mir2 variant, or a fixed 150 for Mir3.
 */
namespace PrivoRa.Shared;

public static class ThunderBoltDamageRules
{
    public static int GetDamagePercent(
        MagicDefinition definition,
        int level,
        MonsterFlags? flags)
    {
        if (flags is not { } monsterFlags
            || !monsterFlags.HasFlag(MonsterFlags.Undead))
        {
            return 100;
        }

        return definition.Type is MagicType.Mir2ThunderBolt
            ? definition.GetParameter(
                MagicParameterType.DamagePercent,
                level)
            : definition.Type is MagicType.Mir3ThunderBolt
                ? 150
                : 100;
    }
}
