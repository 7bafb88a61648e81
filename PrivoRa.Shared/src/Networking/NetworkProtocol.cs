/*
 * Holds the protocol version, the frame header size and the length limits that client and server
 * share, plus a TLS callback check that accepts a certificate either when validation reported no
 * errors or, on a loopback host, when the only error is in the certificate chain. Each message
 * struct pairs a Write that emits its fields in a fixed order through PacketWriter with a static
 * Read that takes them back from a payload span in the same order. Read rejects out-of-range
 * values with InvalidDataException and calls reader.Complete() before returning, so any change to
 * a field order must be made in both methods.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PrivoRa.Shared.Networking;
/// <summary>
/// Protocol version and size limits shared by client and server.
/// </summary>
public static class NetworkProtocol
{
    public const int Version = 291;
    public const string CoreVersion = "0.1.0";
    /// <summary>
    /// The frame header is the 32-bit payload length followed by the 16-bit message id, 4 + 2 = 6
    /// bytes.
    /// </summary>
    public const int FrameHeaderLength = sizeof(short) + sizeof(int);
    /// <summary>
    /// 64 * 1024 = 65,536 bytes; the administrative limits below are in bytes too, for example 8 *
    /// 1024 * 1024 = 8,388,608.
    /// </summary>
    public const int MaximumPayloadLength = 64 * 1024;
    public const int MaximumAdministrativePayloadLength = 8 * 1024 * 1024;
    public const int MaximumAdministrativePropertyValueLength = 3 * 1024 * 1024;
    public const int MaximumAdministrativeChunkBytes = 4 * 1024 * 1024;
    public const int MaximumAdministrativeLogicalPayloadBytes = 256 * 1024 * 1024;
    public const int MaximumAdministrativeSnapshotObjects = 1_000_000;
    public const int MinimumAccountLength = 3;
    public const int MaximumAccountLength = 254;
    public const int MinimumPasswordLength = 8;
    public const int MaximumPasswordLength = 128;
    public const int MinimumCharacterNameLength = 3;
    public const int MaximumCharacterNameLength = 20;
    public const int MaximumChatLength = 120;

    public static bool IsServerCertificateAllowed(string host, X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }
        if (!string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) &&
            (!IPAddress.TryParse(host, out IPAddress? address) || !IPAddress.IsLoopback(address)))
        {
            return false;
        }
        // A development server on a loopback endpoint may use a self-signed certificate.
        // Only certificate-chain failures are accepted there; a hostname mismatch is not.
        return certificate is not null && errors == SslPolicyErrors.RemoteCertificateChainErrors;
    }
}
/// <summary>Result of a client mount eligibility and colour selection request.</summary>
public readonly record struct MountEquipResultMessage(MountEquipResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);
    public static MountEquipResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        // Casting the byte cannot fail, so IsDefined is what rejects a byte that matches no
        // MountEquipResult member.
        if (!Enum.IsDefined((MountEquipResult)result))
        {
            throw new InvalidDataException("The mount selection result is invalid.");
        }
        reader.Complete();
        return new MountEquipResultMessage((MountEquipResult)result);
    }
}
/// <summary>Client request to toggle the mount without changing armour or back equipment.</summary>
public readonly record struct MountToggleMessage(int Sequence)
{
    public void Write(PacketWriter writer) => writer.WriteInt32(Sequence);
    public static MountToggleMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int sequence = reader.ReadInt32();
        // Write does not check the sign, so a message built with a negative Sequence serializes
        // but fails here when read.
        if (sequence < 0)
        {
            throw new InvalidDataException("The mount toggle request is invalid.");
        }
        reader.Complete();
        return new MountToggleMessage(sequence);
    }
}
/// <summary>Transient authoritative mount state for a player, never an inventory equipment entry.</summary>
public readonly record struct PlayerMountChangedMessage(long ObjectId, int MountShape)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(MountShape);
    }
    public static PlayerMountChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // C# evaluates constructor arguments left to right, so the Int64 is read before the Int32,
        // matching the order in Write.
        PlayerMountChangedMessage result = new(reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        // ObjectId must be positive and MountShape at least -1; here the check runs after
        // Complete, unlike the other readers.
        if (result.ObjectId <= 0 || result.MountShape < -1)
        {
            throw new InvalidDataException("The player mount change is invalid.");
        }
        return result;
    }
}
/// <summary>Result of a mount toggle without unequipping the item in any equipment slot.</summary>
public readonly record struct MountToggleResultMessage(int Sequence, MountToggleResult Result, bool Mounted)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        writer.WriteByte((byte)Result);
        // The bool travels as a single byte; Read accepts only 0 or 1 and fails on any other
        // value.
        writer.WriteByte(Mounted ? (byte)1 : (byte)0);
    }
    public static MountToggleResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int sequence = reader.ReadInt32();
        // The raw byte is cast first and only checked by IsDefined in the combined test below.
        MountToggleResult result = (MountToggleResult)reader.ReadByte();
        byte mounted = reader.ReadByte();
        if (sequence < 0 || !Enum.IsDefined(result) || mounted > 1)
        {
            throw new InvalidDataException("The mount toggle result is invalid.");
        }
        reader.Complete();
        return new MountToggleResultMessage(sequence, result, mounted != 0);
    }
}
/// <summary>One lossless shop item available for a character to buy back from this NPC.</summary>
public readonly record struct NpcBuyBackItemEntry(
    long ItemId,
    long ItemDefinitionId,
    int Slot,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    bool IsLocked,
    long UnitPrice,
    ItemProgress Progress = default);
/// <summary>Complete character-owned buyback state sent with an NPC interaction.</summary>
public readonly record struct NpcBuyBackStateMessage(long Gold, IReadOnlyList<NpcBuyBackItemEntry> Items)
{
    /// <summary>
    /// Write enforces none of the limits that Read applies, such as at most 20 items, unique ids
    /// and slots, or a positive price. State that breaks them is sent but refused by the receiver.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (NpcBuyBackItemEntry item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            writer.WriteInt64(item.UnitPrice);
            item.Progress.Write(writer);
        }
    }
    public static NpcBuyBackStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long gold = reader.ReadInt64();
        int itemCount = reader.ReadInt32();
        // The count is bounded to 0..20 before the array is allocated, so a corrupt count cannot
        // force a large allocation.
        if (gold < 0 || itemCount is < 0 or > 20)
        {
            throw new InvalidDataException("The NPC buyback state header is invalid.");
        }
        NpcBuyBackItemEntry[] items = new NpcBuyBackItemEntry[itemCount];
        // These sets catch repeated item ids and slots; Add returns false on a duplicate, which
        // fails the check below.
        HashSet<long> itemIds = [];
        HashSet<int> slots = [];
        for (int i = 0; i < itemCount; i++)
        {
            long itemId = reader.ReadInt64();
            long itemDefinitionId = reader.ReadInt64();
            int slot = reader.ReadInt32();
            int amount = reader.ReadInt32();
            int currentDurability = reader.ReadInt32();
            int colour = reader.ReadInt32();
            Stats addedStats = SystemSnapshotMessage.ReadStats(ref reader);
            Stats enhancementStats = SystemSnapshotMessage.ReadStats(ref reader);
            byte locked = reader.ReadByte();
            long unitPrice = reader.ReadInt64();
            // ItemProgress.Read is the last argument, so it consumes bytes only after the unit
            // price, matching item.Progress.Write coming last in Write.
            NpcBuyBackItemEntry item = new(
                itemId,
                itemDefinitionId,
                slot,
                amount,
                currentDurability,
                colour,
                addedStats,
                enhancementStats,
                locked != 0,
                unitPrice,
                ItemProgress.Read(ref reader));
            // An item is rejected for a non-positive id, definition id, amount or price, a slot
            // outside 0..19, negative durability, a lock byte above 1, or a repeated id or slot.
            if (item.ItemId <= 0 || item.ItemDefinitionId <= 0 ||
                item.Slot is < 0 or >= 20 ||
                item.Amount <= 0 || item.CurrentDurability < 0 || locked > 1 || item.UnitPrice <= 0 ||
                !itemIds.Add(item.ItemId) || !slots.Add(item.Slot))
            {
                throw new InvalidDataException("The NPC buyback state contains an invalid item.");
            }
            items[i] = item;
        }
        // Slots are already unique, so min 0 and max Count - 1 means they fill 0..Count-1 exactly.
        // For example, {0,1,2} passes, while {0,1,3} has max 3 ≠ 2 and fails. An empty list skips
        // this check.
        if (slots.Count > 0 && (slots.Min() != 0 || slots.Max() != slots.Count - 1))
        {
            throw new InvalidDataException("The NPC buyback state slots are not contiguous.");
        }
        reader.Complete();
        return new NpcBuyBackStateMessage(gold, items);
    }
}
