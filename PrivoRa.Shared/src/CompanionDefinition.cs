namespace PrivoRa.Shared;

/// <summary>One acquirable companion flower and its progression bonuses.</summary>
public readonly record struct CompanionDefinition(long Id, MirProfile Profile, string Name, string Description,
    long PreviousCompanionId, long Price, int ImageOffset, int MoveDelayMilliseconds, int ViewRange,
    Stats UnlockStats, Stats EquippedStats, Stats BonusStats);
