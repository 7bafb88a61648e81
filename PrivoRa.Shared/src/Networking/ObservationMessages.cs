/*
 * Defines binary messages for watching another character's session, plus limits for chunked ticket
 * log archive transfer. Each message record writes its fields in order with PacketWriter, and its
 * static Read parses them back from a payload span with PacketReader. Read calls Complete once
 * every field is read, and throws InvalidDataException for out-of-range values.
 * ObservationReadyMessage nests a length-prefixed GameReadyMessage. ObservationFrameMessage wraps
 * another message's id and payload, and both its Write and its Read pass that pair through an
 * allowlist check; chat messages are further filtered by chat type.
 */
using System;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct ObservationStartMessage(long CharacterId) {
    public void Write(PacketWriter writer) =>
        writer.WriteInt64(CharacterId);

    /// <summary>
    /// Only positive character ids are accepted; zero or a negative id throws after the payload has
    /// been fully consumed.
    /// </summary>
    public static ObservationStartMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        long characterId = reader.ReadInt64();
        reader.Complete();
        if (characterId <= 0)
            throw new InvalidDataException("The observation target is invalid.");
        return new ObservationStartMessage(characterId);
    }
}

public readonly record struct ObservationStartResultMessage(ObservationStartResult Result) {
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static ObservationStartResultMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        reader.Complete();
        // Enum.IsDefined makes sure the raw byte names a declared member, so an unnamed byte value
        // throws instead of becoming an undefined enum value.
        if (!Enum.IsDefined((ObservationStartResult)result))
            throw new InvalidDataException("The observation start result is invalid.");
        return new ObservationStartResultMessage((ObservationStartResult)result);
    }
}

public readonly record struct ObservationReadyMessage(GameReadyMessage Target) {
    /// <summary>
    /// The target is first serialized into its own writer so its byte length is known and can be
    /// written as an Int32 prefix ahead of the bytes.
    /// </summary>
    public void Write(PacketWriter writer) {
        PacketWriter payload = new();
        Target.Write(payload);
        byte[] range = payload.ToArray();
        writer.WriteInt32(range.Length);
        writer.WriteBytes(range);
    }

    public static ObservationReadyMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        int count = reader.ReadInt32();
        // A prefix from 1 to 1024 is accepted; zero, negative or larger counts throw before any
        // nested bytes are taken.
        if (count is <= 0 or > 1024)
            throw new InvalidDataException("The observation-ready payload is invalid.");
        GameReadyMessage target =
            GameReadyMessage.Read(reader.ReadBytes(count));
        reader.Complete();
        return new ObservationReadyMessage(target);
    }
}

public readonly record struct ObservationLoadedMessage(long LoadId) {
    public void Write(PacketWriter writer) => writer.WriteInt64(LoadId);

    public static ObservationLoadedMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        long loadId = reader.ReadInt64();
        reader.Complete();
        if (loadId <= 0)
            throw new InvalidDataException("The observation load identity is invalid.");
        return new ObservationLoadedMessage(loadId);
    }
}

public readonly record struct ObservationEndedMessage(ObservationEndReason Reason) {
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Reason);

    public static ObservationEndedMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        byte reason = reader.ReadByte();
        reader.Complete();
        if (!Enum.IsDefined((ObservationEndReason)reason))
            throw new InvalidDataException("The observation end reason is invalid.");
        return new ObservationEndedMessage((ObservationEndReason)reason);
    }
}

public readonly record struct ObservationFrameMessage(
    NetworkMessageId MessageId,
    byte[] Payload) {
    /// <summary>
    /// Validate runs before anything is written, so a disallowed id throws with nothing added to
    /// the writer; the layout is a UInt16 id, an Int32 length, then the raw bytes.
    /// </summary>
    public void Write(PacketWriter writer) {
        Validate(MessageId, Payload);
        writer.WriteUInt16((ushort)MessageId);
        writer.WriteInt32(Payload.Length);
        writer.WriteBytes(Payload);
    }

    public static ObservationFrameMessage Read(ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        NetworkMessageId type = (NetworkMessageId)reader.ReadUInt16();
        int length = reader.ReadInt32();
        // Lengths from 0 to 65,530 are accepted, and the check runs before ReadBytes allocates the
        // inner array.
        if (length < 0 || length > 65_530)
            throw new InvalidDataException("The observed frame length is invalid.");
        byte[] inner = reader.ReadBytes(length);
        reader.Complete();
        // The same allowlist used on write is applied on read, so a frame carrying a non-listed id
        // is rejected even when it is well-formed.
        Validate(type, inner);
        return new ObservationFrameMessage(type, inner);
    }

    /// <summary>
    /// This is the allowlist of message ids that may be carried inside a frame; any id not named
    /// here makes CanWrap return false.
    /// </summary>
    public static bool IsAllowed(NetworkMessageId messageId) =>
        messageId is NetworkMessageId.WorldKnowledgeBegin
            or NetworkMessageId.WorldMapHistoryBatch
            or NetworkMessageId.WorldPortalRemovalBatch
            or NetworkMessageId.WorldPortalChunk
            or NetworkMessageId.WorldKnowledgeReady
            or NetworkMessageId.MonsterKnowledgeBegin
            or NetworkMessageId.MonsterDefinitionBatch
            or NetworkMessageId.MonsterKnowledgeReady
            or NetworkMessageId.MonsterSpawn
            or NetworkMessageId.ObjectRemove
            or NetworkMessageId.ObjectMovement
            or NetworkMessageId.ObjectCombatAction
            or NetworkMessageId.PlayerVitals
            or NetworkMessageId.DamageEvent
            or NetworkMessageId.PlayerDeath
            or NetworkMessageId.InventorySnapshot
            or NetworkMessageId.ItemDefinitionBatch
            or NetworkMessageId.PlayerAppearance
            or NetworkMessageId.ChatReceived
            or NetworkMessageId.SafeZoneAccess
            or NetworkMessageId.SafeZoneGeometry
            or NetworkMessageId.NpcSpawn
            or NetworkMessageId.NpcNameChanged
            or NetworkMessageId.PlayerStats
            or NetworkMessageId.FloorItemSpawn
            or NetworkMessageId.WorldNpcPlacementBatch
            or NetworkMessageId.WorldMapMonsterBatch
            or NetworkMessageId.MagicEffectEvent
            or NetworkMessageId.ObjectHealthReveal
            or NetworkMessageId.MonsterOwnerChanged
            or NetworkMessageId.TemporaryPlayerSpawn
            or NetworkMessageId.MonsterHealth
            or NetworkMessageId.MonsterFormChanged
            or NetworkMessageId.MonsterStatusSnapshot
            or NetworkMessageId.MonsterTargetChanged
            or NetworkMessageId.PlayerStatusSnapshot
            or NetworkMessageId.ForcedPlayerMovement
            or NetworkMessageId.PlayerSpawn
            or NetworkMessageId.PlayerCriminalityChanged
            or NetworkMessageId.PlayerRankingChanged
            or NetworkMessageId.PlayerGuildChanged
            or NetworkMessageId.CompanionSpawn
            or NetworkMessageId.PlayerProgression
            or NetworkMessageId.PlayerMountChanged
            or NetworkMessageId.MiningSwing;

    /// <summary>
    /// Allowed ids other than ChatReceived pass without the payload being touched; only
    /// ChatReceived payloads are parsed, to read their chat type.
    /// </summary>
    public static bool CanWrap(
        NetworkMessageId messageId,
        ReadOnlySpan<byte> payload) {
        if (!IsAllowed(messageId)) return false;
        if (messageId != NetworkMessageId.ChatReceived) return true;
        ChatMessageType kind =
            ChatReceivedMessage.Read(payload).Type;
        // Only Local, Announcement and Global chat may be wrapped; any other ChatMessageType
        // returns false.
        return kind is ChatMessageType.Local
            or ChatMessageType.Announcement or ChatMessageType.Global;
    }

    /// <summary>
    /// This is a stricter subset of CanWrap: world knowledge, portal, monster definition,
    /// inventory, item definition, NPC placement and map monster batches are excluded. Those ids
    /// can still be wrapped, but are not forwarded from the watched target.
    /// </summary>
    public static bool CanForwardFromTarget(
        NetworkMessageId messageId,
        ReadOnlySpan<byte> payload) =>
        CanWrap(messageId, payload) &&
        messageId is not (
            NetworkMessageId.WorldKnowledgeBegin
            or NetworkMessageId.WorldMapHistoryBatch
            or NetworkMessageId.WorldPortalRemovalBatch
            or NetworkMessageId.WorldPortalChunk
            or NetworkMessageId.WorldKnowledgeReady
            or NetworkMessageId.MonsterKnowledgeBegin
            or NetworkMessageId.MonsterDefinitionBatch
            or NetworkMessageId.MonsterKnowledgeReady
            or NetworkMessageId.InventorySnapshot
            or NetworkMessageId.ItemDefinitionBatch
            or NetworkMessageId.WorldNpcPlacementBatch
            or NetworkMessageId.WorldMapMonsterBatch);

    /// <summary>
    /// This check is shared by Write and Read, so both directions enforce the same rules; for chat
    /// it parses the payload each time it is called.
    /// </summary>
    private static void Validate(
        NetworkMessageId messageId,
        ReadOnlySpan<byte> payload) {
        if (!CanWrap(messageId, payload))
            throw new InvalidDataException("The observed message type is not public.");
    }
}

public readonly record struct PlayerRankingChangedMessage(
    long ObjectId,
    bool IsTopRanked) {
    public void Write(PacketWriter writer) {
        writer.WriteInt64(ObjectId);
        // The flag goes on the wire as exactly 0 or 1, and Read throws on any other byte or on a
        // non-positive object id.
        writer.WriteByte(IsTopRanked ? (byte)1 : (byte)0);
    }

    public static PlayerRankingChangedMessage Read(
        ReadOnlySpan<byte> payload) {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        byte flag = reader.ReadByte();
        reader.Complete();
        if (objectId <= 0 || flag > 1)
            throw new InvalidDataException(
                "The player ranking marker is invalid.");
        return new PlayerRankingChangedMessage(objectId, flag == 1);
    }
}

/// <summary>
/// ChunkBytes is 49,152 (48 × 1,024) and MaximumArchiveBytes is 268,435,456. MaximumSourceBytes is
/// 2 × 1,024³ and needs long because it exceeds int range. Within this class only Validate uses
/// ChunkBytes and MaximumArchiveBytes.
/// </summary>
public static class TicketLogArchiveRules {
    public const int ChunkBytes = 48 * 1_024;
    public const int MaximumArchiveBytes = 268_435_456;
    public const long MaximumSourceBytes = 2L * 1_024 * 1_024 * 1_024;
    public const int MaximumFiles = 10_000;

    /// <summary>
    /// The hash must be exactly 64 characters, each a digit or an uppercase A to F, so a lowercase
    /// hex string is rejected.
    /// </summary>
    public static bool IsHash(string hash) =>
        hash.Length == 64 && hash.All(c =>
            c is >= '0' and <= '9' or >= 'A' and <= 'F');

    public static void Validate(
        long ticketId,
        int offset,
        int total,
        string hash,
        int count) {
        // The offset may equal total only with a count of 0. For example, with total 100,000 and
        // offset 98,304, count may be at most 1,696. Because offset ≤ total is tested first and ||
        // stops at the first true test, total − offset is never negative and cannot overflow.
        if (ticketId <= 0 ||
            total is <= 0 or > MaximumArchiveBytes ||
            offset < 0 ||
            offset > total ||
            count is < 0 or > ChunkBytes ||
            count > total - offset ||
            !IsHash(hash))
            throw new InvalidDataException(
                "The ticket log archive chunk is invalid.");
    }
}
