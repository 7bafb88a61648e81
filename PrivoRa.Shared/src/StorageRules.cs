namespace PrivoRa.Shared;

public static class StorageRules {
    public const int Capacity = 80;
    /// <summary>
    /// Both storage kinds, the account's and the guild's, count as storage.
    /// </summary>
    public static bool IsStored(ItemOwnerType ownerType) => ownerType is ItemOwnerType.AccountStorage or ItemOwnerType.GuildStorage;
}
