namespace PrivoRa.Shared;

/// <summary>
/// Game edition of a character, item, map or monster. Sent as one byte, so the values follow
/// declaration order.
/// </summary>
public enum MirProfile : byte
{
    Mir2,
    Mir3
}

/// <summary>
/// Item profiles that rules single out by name.
/// </summary>
public static class ItemProfile
{
    /// <summary>
    /// Gems and the items they upgrade belong to the Mir2 edition.
    /// </summary>
    public const MirProfile Standard = MirProfile.Mir2;
}
