namespace PrivoRa.Shared.Networking;

/// <summary>
/// A monster definition known to appear on a map.
/// </summary>
public readonly record struct KnownMapMonster(long MapId, long MonsterId);

/// <summary>
/// One grade of the mount upgrade chain; PreviousMountId 0 marks the first grade.
/// </summary>
public readonly record struct MountWindowEntry(
    long Id,
    long PreviousMountId,
    long Price,
    Stats EquippedStats,
    MountPresentation Presentation);

/// <summary>
/// An owned mount; AssignedCharacterId 0 and an empty name mean it is not assigned.
/// </summary>
public readonly record struct MountInstanceEntry(
    long Id,
    long MountDefinitionId,
    long AssignedCharacterId,
    string AssignedCharacterName);

public enum MailOrigin : byte
{
    Player,
    System,
    Administrator
}

public enum MailMutationKind : byte
{
    Send,
    MarkRead,
    Collect,
    CollectAll,
    Delete,
    DeleteAll
}

public enum MailCollectionDestination : byte
{
    Inventory,
    Storage
}

public enum MarketplaceActivityType : byte
{
    Sale,
    Purchase,
    AdministrativeCancellation
}
