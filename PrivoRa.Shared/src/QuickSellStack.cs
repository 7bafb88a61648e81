namespace PrivoRa.Shared;

/// <summary>
/// One inventory stack offered for quick sale, marked with whether it may be sold.
/// </summary>
public readonly record struct QuickSellStack(
    long ItemId,
    long ItemDefinitionId,
    int Amount,
    bool Eligible);
