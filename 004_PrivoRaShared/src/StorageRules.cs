namespace PrivoRa.Shared;

public static class StorageRules {
    public const int Capacity = 80;
    /// <summary>
    /// Both chest kinds count as storage.
    /// </summary>
    public static bool IsStored(ItemOwnerType ownerType) => ownerType is ItemOwnerType.ChestStorage or ItemOwnerType.HuntChestStorage;
}
