/*
 * Item snapshots for storage and a companion bag carry an ItemProgress, which holds refine level,
 * cooldown, gem, binding and game-store state in a fixed binary layout. Write and Read must keep
 * the same field order and widths. ItemRefineSelection checks that a refine request names distinct
 * ids.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Shared;

public readonly record struct StorageItemSnapshot(long Id, long ItemDefinitionId,
    int Slot, int Amount, int CurrentDurability, int Colour, Stats AddedStats,
    Stats EnhancementStats, bool IsLocked, ItemProgress Progress = default);

public readonly record struct CompanionBagItemSnapshot(long Id, long ItemDefinitionId,
    int Slot, int Amount, int CurrentDurability, int Colour, Stats AddedStats,
    Stats EnhancementStats, bool IsLocked, ItemProgress Progress = default);

public readonly record struct ItemProgress(int Level,
    long RefineCooldownUtcTicks = 0, int GemUpgrades = 0, bool GemmingBlocked = false,
    bool IsBound = false, long GameStorePurchaseId = 0, bool GameStoreUsed = false)
{
    /// <summary>
    /// Raw ticks are compared with no DateTime.Kind conversion, and a zero cooldown never counts as
    /// active.
    /// </summary>
    public bool IsOnCooldown(DateTime now) => RefineCooldownUtcTicks > now.Ticks;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Level);
        writer.WriteInt64(RefineCooldownUtcTicks);
        // Only one byte is written here, and Read accepts at most 10.
        writer.WriteByte((byte)GemUpgrades);
        writer.WriteByte((byte)(GemmingBlocked ? 1 : 0));
        writer.WriteByte((byte)(IsBound ? 1 : 0));
        writer.WriteInt64(GameStorePurchaseId);
        writer.WriteByte((byte)(GameStoreUsed ? 1 : 0));
    }

    public static ItemProgress Read(ref PacketReader reader)
    {
        int level = reader.ReadInt32();
        long cooldown = reader.ReadInt64();
        int gemUpgrades = reader.ReadByte();
        byte gemmingBlocked = reader.ReadByte();
        byte bound = reader.ReadByte();
        long purchaseId = reader.ReadInt64();
        byte used = reader.ReadByte();
        // Negative level, cooldown or purchase id, a cooldown past DateTime's range, more than 10
        // gem upgrades, or a flag byte other than 0 or 1 all throw.
        if (level < 0 || cooldown < 0 || cooldown > DateTime.MaxValue.Ticks
            || gemUpgrades > 10 || gemmingBlocked > 1
            || bound > 1 || purchaseId < 0 || used > 1)
            throw new InvalidDataException("Invalid item progress.");
        return new ItemProgress(level, cooldown, gemUpgrades,
            gemmingBlocked != 0, bound != 0, purchaseId, used != 0);
    }
}

public readonly record struct ItemRefineSelection(long FirstCopyId, long SecondCopyId,
    ItemRefineType Bonus, long OreId = 0)
{
    /// <summary>
    /// OreId 0 means no ore and is the only id allowed to be zero. For example, with primary 5 and
    /// copies 6 and 7, ore 0 passes and ore 6 fails.
    /// </summary>
    public bool IsValid(long primaryId) => primaryId > 0 && FirstCopyId > 0
        && SecondCopyId > 0 && primaryId != FirstCopyId && primaryId != SecondCopyId
        && FirstCopyId != SecondCopyId && OreId >= 0 && OreId != primaryId
        && OreId != FirstCopyId && OreId != SecondCopyId
        && Enum.IsDefined(Bonus);
}
