/*
 * Records for the experience each level requires and for item rewards gated by level.
 */
namespace PrivoRa.Shared;

public readonly record struct LevelExperienceDefinition(
    long Id,
    int Level,
    long RequiredExperience);

public readonly record struct LevelRewardDefinition(
    long Id,
    long ItemId,
    int Amount,
    int RequiredLevel);
