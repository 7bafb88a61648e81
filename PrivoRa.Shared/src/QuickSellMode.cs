namespace PrivoRa.Shared;

/// <summary>
/// Never is zero, so an item without a preference is kept.
/// </summary>
public enum QuickSellMode : byte
{
    Never,
    NormalOnly,
    Always
}
