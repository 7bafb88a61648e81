namespace PrivoRa.Shared;

/// <summary>
/// An NPC placement as the world knowledge reports it. QuickBuyItemIds is ascending and empty
/// unless Service is Buy; record equality compares the array by reference.
/// </summary>
public sealed record KnownNpcPlacement(
    long PlacementId,
    long MapId,
    long TownSafeZoneId,
    int X,
    int Y,
    NpcService Service,
    string Name,
    long[] QuickBuyItemIds);
