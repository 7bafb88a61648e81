/*
 * An immutable learned-magic record whose shortcut defaults to unassigned and whose auto-use
 * trigger defaults to the shared default percentage.
 */
namespace PrivoRa.Shared;

public readonly record struct LearnedMagic(
    long Id,
    long CharacterId,
    long MagicDefinitionId,
    int Level,
    long Experience,
    int ShortcutId = MagicShortcutRules.Unassigned,
    bool AutoUse = false,
    int AutoUseTriggerPercent = MagicAutoUseRules.DefaultTriggerPercent)
{
    public bool AttackEnabled { get; init; }
}
