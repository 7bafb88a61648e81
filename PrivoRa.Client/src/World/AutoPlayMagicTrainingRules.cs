/*
 * Picks the level at which a learned spell is judged: its current level, or the next level once
 * the character meets that level's requirement.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal static class AutoPlayMagicTrainingRules
{
    public static int GetEvaluationLevel(MagicWindowEntry entry, int characterLevel)
    {
        if (entry.Learned is not { } learned)
            throw new InvalidOperationException("Auto Play cannot evaluate unlearned Magic.");

        // Level 3 or above has no further requirement and is used as it is.
        if (learned.Level >= 3)
            return learned.Level;

        var nextLevelRequirement = learned.Level switch
        {
            0 => entry.Definition.RequiredLevel1,
            1 => entry.Definition.RequiredLevel2,
            2 => entry.Definition.RequiredLevel3,
            _ => throw new InvalidOperationException("Learned Magic has an invalid level.")
        };
        // For example, a spell at level 1 with RequiredLevel2 of 20 gives 1 for a level 19
        // character and 2 for a level 20 character, and then CanTrain is true.
        return characterLevel < nextLevelRequirement
            ? learned.Level
            : learned.Level + 1;
    }

    public static bool CanTrain(MagicWindowEntry entry, int characterLevel)
        => GetEvaluationLevel(entry, characterLevel) > entry.Learned!.Value.Level;
}
