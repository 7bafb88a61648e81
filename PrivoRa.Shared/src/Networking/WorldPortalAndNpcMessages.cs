/*
 * Encodes and decodes world-state packets that withdraw movement portals, deliver windows of
 * portal point data, and replace or withdraw NPC placements. Each message writes its fields in a
 * fixed order through PacketWriter, and its static Read decodes that same order from a byte span
 * with PacketReader. Read rejects out-of-range values with InvalidDataException and calls
 * reader.Complete after the last field. Every message carries a revision that must be positive.
 * The portal chunk reads both of its point windows through ReadPoints, and the NPC batch hands
 * each entry to WorldNpcPlacementChange, whose removal form carries only the placement id.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Withdraws verified source portals by authority-global durable identity.
/// </summary>
public readonly record struct WorldPortalRemovalBatchMessage(
    long Revision,
    IReadOnlyList<MovementPortalKey> Keys)
{
    /// <summary>
    /// Writes the removal batch.
    /// </summary>
    /// <param name="writer">Destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
        // The count goes before the keys so Read can bound the loop. Each key then takes 9 bytes:
        // an 8-byte MovementId and a 1-byte Side.
        writer.WriteInt32(Keys.Count);
        foreach (MovementPortalKey key in Keys)
        {
            writer.WriteInt64(key.MovementId);
            writer.WriteByte((byte)key.Side);
        }
    }

    /// <summary>
    /// Reads the bounded removal batch.
    /// </summary>
    /// <param name="payload">Incoming packet payload.</param>
    /// <returns>The validated removal batch.</returns>
    /// <exception cref="InvalidDataException">The batch is malformed.</exception>
    public static WorldPortalRemovalBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();
        // The count is checked before the array is allocated, so the allocation stays at most 2048
        // entries. An empty batch is rejected.
        if (revision <= 0 || count is < 1 or > 2048)
        {
            throw new InvalidDataException("The portal-removal batch is invalid.");
        }

        MovementPortalKey[] keys = new MovementPortalKey[count];
        for (int index = 0; index < count; index++)
        {
            // The cast to MovementSide accepts any byte value, so Enum.IsDefined is needed to
            // reject sides the enum does not declare.
            keys[index] = new MovementPortalKey(reader.ReadInt64(), (MovementSide)reader.ReadByte());
            if (keys[index].MovementId <= 0 || !Enum.IsDefined(keys[index].Side))
            {
                throw new InvalidDataException("The portal-removal identity is invalid.");
            }
        }

        reader.Complete();
        return new WorldPortalRemovalBatchMessage(revision, keys);
    }
}

/// <summary>
/// Delivers one window of a portal's source points together with one window
/// of its exit points on the destination map.
/// </summary>
public readonly record struct WorldPortalChunkMessage(
    long Revision,
    MovementPortalKey Key,
    long SourceMapId,
    long DestinationMapId,
    MapIcon Icon,
    int RequiredLevel,
    int SourceStartIndex,
    int TotalSourcePointCount,
    IReadOnlyList<MovementPoint> SourcePoints,
    int ExitStartIndex,
    int TotalExitPointCount,
    IReadOnlyList<MovementPoint> ExitPoints)
{
    /// <summary>
    /// Writes the source and exit point windows.
    /// </summary>
    /// <param name="writer">Destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        // The field order here must match Read exactly. Each window is written as its start index,
        // the total point count, the count in this window, and then X,Y pairs.
        writer.WriteInt64(Revision);
        writer.WriteInt64(Key.MovementId);
        writer.WriteByte((byte)Key.Side);
        writer.WriteInt64(SourceMapId);
        writer.WriteInt64(DestinationMapId);
        writer.WriteByte((byte)Icon);
        writer.WriteInt32(RequiredLevel);
        writer.WriteInt32(SourceStartIndex);
        writer.WriteInt32(TotalSourcePointCount);
        writer.WriteInt32(SourcePoints.Count);
        foreach (MovementPoint point in SourcePoints)
        {
            writer.WriteInt32(point.X);
            writer.WriteInt32(point.Y);
        }

        writer.WriteInt32(ExitStartIndex);
        writer.WriteInt32(TotalExitPointCount);
        writer.WriteInt32(ExitPoints.Count);
        foreach (MovementPoint exitPoint in ExitPoints)
        {
            writer.WriteInt32(exitPoint.X);
            writer.WriteInt32(exitPoint.Y);
        }
    }

    /// <summary>
    /// Reads one portal chunk.
    /// </summary>
    /// <param name="payload">Incoming packet payload.</param>
    /// <returns>The validated portal chunk.</returns>
    /// <exception cref="InvalidDataException">The chunk is malformed.</exception>
    public static WorldPortalChunkMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        MovementPortalKey key = new(reader.ReadInt64(), (MovementSide)reader.ReadByte());
        long sourceMapId = reader.ReadInt64();
        long destinationMapId = reader.ReadInt64();
        MapIcon icon = (MapIcon)reader.ReadByte();
        int requiredLevel = reader.ReadInt32();
        int sourceStart = reader.ReadInt32();
        int totalSource = reader.ReadInt32();
        int sourceCount = reader.ReadInt32();
        // ReadPoints caps the source window at 32 before the exit header is read. This happens
        // before the combined validation below.
        MovementPoint[] points = ReadPoints(ref reader, sourceCount, 32);
        int exitStart = reader.ReadInt32();
        int totalExit = reader.ReadInt32();
        int exitCount = reader.ReadInt32();
        // The casts to long keep start plus count from wrapping around in int. For example,
        // sourceStart 8 with sourceCount 3 against totalSource 10 gives 11, which is more than 10,
        // so the chunk is rejected. A destinationMapId of 0 requires totalExit to be 0, and any
        // other destination requires at least one exit point. The two window counts together must
        // be between 1 and 288, which is 32 plus 256, so no chunk is empty.
        if (revision <= 0 || key.MovementId <= 0 || !Enum.IsDefined(key.Side) || sourceMapId <= 0 || destinationMapId < 0
            || !Enum.IsDefined(icon) || requiredLevel < 0 || sourceStart < 0 || totalSource is < 1 or > 32
            || exitStart < 0 || totalExit is < 0 or > 256
            || (destinationMapId != 0 && totalExit <= 0)
            || (destinationMapId == 0 && totalExit != 0)
            || sourceCount < 0 || exitCount < 0
            || ((long)sourceCount + exitCount) is < 1 or > 288
            || (long)sourceStart + sourceCount > totalSource
            || (long)exitStart + exitCount > totalExit)
        {
            throw new InvalidDataException("The portal chunk is invalid.");
        }

        // The exit points are read only after the header checks pass, so exitCount is already
        // known to fit its total.
        MovementPoint[] exitPoints = ReadPoints(ref reader, exitCount, 256);
        reader.Complete();
        return new WorldPortalChunkMessage(revision, key, sourceMapId, destinationMapId, icon,
            requiredLevel, sourceStart, totalSource, points, exitStart, totalExit, exitPoints);
    }

    /// <summary>
    /// The reader is passed by ref so that reads advance the caller's position. The count is
    /// checked against maximumCount before allocating, a count of 0 returns an empty array, and
    /// every coordinate must be non-negative.
    /// </summary>
    internal static MovementPoint[] ReadPoints(ref PacketReader reader, int count, int maximumCount)
    {
        if (count < 0 || count > maximumCount)
        {
            throw new InvalidDataException("The portal point count is invalid.");
        }

        MovementPoint[] points = new MovementPoint[count];
        for (int index = 0; index < count; index++)
        {
            points[index] = new MovementPoint(reader.ReadInt32(), reader.ReadInt32());
            if (points[index].X < 0 || points[index].Y < 0)
            {
                throw new InvalidDataException("The portal point is invalid.");
            }
        }

        return points;
    }
}

/// <summary>
/// One replacement or exact known-placement withdrawal.
/// </summary>
public readonly record struct WorldNpcPlacementChange(
    bool Removed,
    KnownNpcPlacement Placement)
{
    /// <summary>
    /// The format is a flag byte (1 for removed, 0 for replacement) followed by the placement id. A
    /// removal ends there, and a replacement adds the full placement.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)(Removed ? 1 : 0));
        writer.WriteInt64(Placement.PlacementId);
        if (Removed)
        {
            return;
        }
        writer.WriteInt64(Placement.MapId);
        writer.WriteInt64(Placement.TownSafeZoneId);
        writer.WriteInt32(Placement.X);
        writer.WriteInt32(Placement.Y);
        writer.WriteByte((byte)Placement.Service);
        writer.WriteString(Placement.Name);
        // The ids are written in their stored order, but Read accepts them only in strictly
        // ascending order.
        writer.WriteInt32(Placement.QuickBuyItemIds.Length);
        foreach (long itemId in Placement.QuickBuyItemIds)
        {
            writer.WriteInt64(itemId);
        }
    }

    internal static WorldNpcPlacementChange Read(ref PacketReader reader)
    {
        byte flag = reader.ReadByte();
        long placementId = reader.ReadInt64();
        // Only flags 0 and 1 are valid, and the placement id must be positive in both forms.
        if (flag > 1 || placementId <= 0)
        {
            throw new InvalidDataException("The NPC-placement change is invalid.");
        }
        if (flag == 1)
        {
            // A removal carries nothing but the id. The other fields are filled with zero,
            // NpcService.None, an empty name and an empty item array.
            return new WorldNpcPlacementChange(true, new KnownNpcPlacement(
                placementId, 0, 0, 0, 0, NpcService.None, string.Empty, Array.Empty<long>()));
        }

        long mapId = reader.ReadInt64();
        long townSafeZoneId = reader.ReadInt64();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        NpcService service = (NpcService)reader.ReadByte();
        // ReadString is given a limit of 400. Emptiness and whitespace are checked later, in the
        // combined validation.
        string name = reader.ReadString(400);
        int itemCount = reader.ReadInt32();
        if (itemCount is < 0 or > 1000)
        {
            throw new InvalidDataException("The NPC-placement Quick Buy item count is invalid.");
        }
        long[] itemIds = new long[itemCount];
        // The previous id starts at 0, so the first id must be positive. After that each id must
        // exceed the one before it: the sequence 3, 7, 7 fails at the second 7, and 5, 2 fails at
        // 2.
        long previous = 0;
        for (int index = 0; index < itemIds.Length; index++)
        {
            long itemId = reader.ReadInt64();
            if (itemId <= previous)
            {
                throw new InvalidDataException("The NPC-placement Quick Buy items are invalid.");
            }
            itemIds[index] = itemId;
            previous = itemId;
        }

        KnownNpcPlacement placement = new(placementId, mapId, townSafeZoneId, x, y, service, name, itemIds);
        // The fields are validated after the placement is built. TownSafeZoneId may be 0 while
        // MapId may not. A non-empty Quick Buy list is allowed only for the Buy service.
        if (placement.MapId <= 0 || placement.TownSafeZoneId < 0 || placement.X < 0 || placement.Y < 0
            || !Enum.IsDefined(placement.Service) || string.IsNullOrWhiteSpace(placement.Name)
            || (placement.Service != NpcService.Buy && placement.QuickBuyItemIds.Length != 0))
        {
            throw new InvalidDataException("The NPC placement is invalid.");
        }
        return new WorldNpcPlacementChange(false, placement);
    }
}

/// <summary>
/// Delivers a bounded batch of NPC placement replacements and withdrawals.
/// </summary>
public readonly record struct WorldNpcPlacementBatchMessage(
    long Revision,
    IReadOnlyList<WorldNpcPlacementChange> Changes)
{
    /// <summary>
    /// Writes the exact authority-order batch.
    /// </summary>
    /// <param name="writer">Destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        // Changes are written in list order, and Read returns them in that same order.
        writer.WriteInt64(Revision);
        writer.WriteInt32(Changes.Count);
        foreach (WorldNpcPlacementChange change in Changes)
        {
            change.Write(writer);
        }
    }

    /// <summary>
    /// Reads one bounded immutable batch.
    /// </summary>
    /// <param name="payload">Incoming packet payload.</param>
    /// <returns>The validated batch.</returns>
    /// <exception cref="InvalidDataException">The batch is malformed.</exception>
    public static WorldNpcPlacementBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();
        // A batch must hold between 1 and 32 changes. This bounds the allocation on the next line.
        if (revision <= 0 || count is < 1 or > 32)
        {
            throw new InvalidDataException("The NPC-placement batch is invalid.");
        }

        WorldNpcPlacementChange[] changes = new WorldNpcPlacementChange[count];
        for (int index = 0; index < count; index++)
        {
            // Each change reads from the shared reader in turn, so a malformed entry aborts the
            // whole batch.
            changes[index] = WorldNpcPlacementChange.Read(ref reader);
        }

        // Complete is called only after all changes have been decoded.
        reader.Complete();
        return new WorldNpcPlacementBatchMessage(revision, changes);
    }
}
