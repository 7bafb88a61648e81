/*
 * Encodes and decodes the monster-knowledge messages: a begin marker carrying a revision and a
 * reset bit, batches of monster-definition changes, and account-bestiary changes. Each record
 * writes its fields in a fixed order through PacketWriter and reads them back through PacketReader
 * in the same order. Any value outside its allowed range raises InvalidDataException. Definition
 * and bestiary changes share the caller's reader or writer, so a batch writes its revision and
 * count and then each change in turn. ChunkForFrames measures each definition change by writing it
 * into a scratch writer, so packets are split by real byte size and by the 64-change cap that
 * batch Read enforces.
 */
using System.IO;
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

public readonly record struct MonsterKnowledgeBeginMessage(long Revision, bool Reset)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
        // The flag is sent as exactly 0 or 1 because Read rejects any other byte value.
        writer.WriteByte(Reset ? (byte)1 : (byte)0);
    }

    public static MonsterKnowledgeBeginMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        byte resetValue = reader.ReadByte();
        // Range checks come after Complete, so both the layout and the values must pass before a
        // message is returned.
        reader.Complete();
        // A revision of 0 or below is rejected, and so is a reset byte of 2 or more; a byte of 1
        // becomes Reset true and 0 becomes false.
        if (revision <= 0 || resetValue > 1)
        {
            throw new InvalidDataException("The monster-knowledge update is invalid.");
        }

        return new MonsterKnowledgeBeginMessage(revision, resetValue != 0);
    }
}

/// <summary>
/// One monster-definition subscription change. Removal carries only the id.
/// </summary>
public readonly record struct MonsterDefinitionChange(
    bool Removed,
    SubscribedMonsterDefinition Definition)
{
    /// <summary>
    /// The layout is the removed byte and the id, then for a live definition the profile, image,
    /// AI, a presence byte, and the optional sections in Basic, respawn, drop order; Read depends
    /// on this exact order.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte(Removed ? (byte)1 : (byte)0);
        writer.WriteInt64(Definition.Id);
        if (Removed)
        {
            return;
        }

        writer.WriteByte((byte)Definition.Profile);
        writer.WriteUInt16(Definition.Image);
        writer.WriteUInt16(Definition.AI);
        // Each non-null optional section sets its bit in the presence byte, and a null section
        // writes nothing; Read uses these bits to know which sections follow.
        MonsterDefinitionFields fields = Definition.Basic is null ? MonsterDefinitionFields.None : MonsterDefinitionFields.Basic;
        if (Definition.RespawnLocations is not null)
        {
            fields |= MonsterDefinitionFields.RespawnLocations;
        }
        if (Definition.Drops is not null)
        {
            fields |= MonsterDefinitionFields.Drops;
        }
        // Exemption is meaningful only with `Basic`.
        if (Definition.KnowledgeExempt)
        {
            fields |= MonsterDefinitionFields.KnowledgeExempt;
        }

        writer.WriteByte((byte)fields);
        if (Definition.Basic is { } basic)
        {
            writer.WriteString(basic.Name);
            writer.WriteByte((byte)basic.Flags);
            writer.WriteByte((byte)basic.AttackElement);
            writer.WriteInt32(basic.Level);
            writer.WriteInt64(basic.Experience);
            writer.WriteInt32(basic.MoveDelayMilliseconds);
            writer.WriteInt32(basic.AttackDelayMilliseconds);
            SystemSnapshotMessage.WriteStats(writer, basic.Stats);
        }

        if (Definition.RespawnLocations is { } respawns)
        {
            writer.WriteInt32(respawns.Count);
            foreach (MonsterRespawnLocation respawn in respawns)
            {
                writer.WriteInt64(respawn.RespawnId);
                writer.WriteInt64(respawn.MapId);
                writer.WriteInt32(respawn.X);
                writer.WriteInt32(respawn.Y);
                writer.WriteInt32(respawn.Range);
                // A null value is sent as -1, which ReadOptionalPositive turns back into null on
                // the reading side.
                writer.WriteInt32(respawn.Count ?? -1);
                writer.WriteInt32(respawn.IntervalMinutes ?? -1);
                // A null exclusion list is written as an empty list, so it reads back as a
                // zero-length array rather than null.
                var exclusions = respawn.Exclusions ?? [];
                writer.WriteInt32(exclusions.Count);
                foreach (var exclusion in exclusions)
                {
                    SystemSnapshotMessage.WriteRespawnExclusion(writer, exclusion);
                }
            }
        }

        if (Definition.Drops is { } drops)
        {
            writer.WriteInt32(drops.Count);
            foreach (MonsterDropKnowledge drop in drops)
            {
                writer.WriteInt64(drop.DropId);
                writer.WriteInt64(drop.ItemId);
                // Chance and Amount use the same -1-for-null encoding as the respawn fields.
                writer.WriteInt32(drop.Chance ?? -1);
                writer.WriteInt32(drop.Amount ?? -1);
            }
        }
    }

    internal static MonsterDefinitionChange Read(ref PacketReader reader)
    {
        byte removedValue = reader.ReadByte();
        long id = reader.ReadInt64();
        if (removedValue > 1 || id <= 0)
        {
            throw new InvalidDataException("The monster-definition change is invalid.");
        }

        // A removal carries only the id, so it is returned with a placeholder profile, zero image
        // and AI, and no sections.
        if (removedValue != 0)
        {
            return new MonsterDefinitionChange(
                true,
                new SubscribedMonsterDefinition(id, MirProfile.Mir2, 0, 0, false, null, null, null));
        }

        MirProfile profile = (MirProfile)reader.ReadByte();
        ushort image = reader.ReadUInt16();
        ushort ai = reader.ReadUInt16();
        MonsterDefinitionFields fields = (MonsterDefinitionFields)reader.ReadByte();
        // The high four bits of the presence byte must be clear, and the respawn, drop and
        // exemption bits are each accepted only alongside the Basic bit; the image and AI must be
        // defined for the given profile.
        if (!Enum.IsDefined(profile) || !MonsterImageRules.IsDefined(profile, image) ||
            !MonsterAIRules.IsDefined(profile, ai) || ((byte)fields & 0xF0) != 0 ||
            (fields.HasFlag(MonsterDefinitionFields.RespawnLocations) && !fields.HasFlag(MonsterDefinitionFields.Basic)) ||
            (fields.HasFlag(MonsterDefinitionFields.Drops) && !fields.HasFlag(MonsterDefinitionFields.Basic)) ||
            (fields.HasFlag(MonsterDefinitionFields.KnowledgeExempt) && !fields.HasFlag(MonsterDefinitionFields.Basic)))
        {
            throw new InvalidDataException("The monster-definition change is invalid.");
        }

        MonsterBasicDefinition? basic = null;
        if (fields.HasFlag(MonsterDefinitionFields.Basic))
        {
            // ReadString is given a limit of 400, and the name must not be blank.
            string name = reader.ReadString(400);
            MonsterFlags flags = (MonsterFlags)reader.ReadByte();
            CombatElement attackElement = (CombatElement)reader.ReadByte();
            int level = reader.ReadInt32();
            long experience = reader.ReadInt64();
            int moveDelay = reader.ReadInt32();
            int attackDelay = reader.ReadInt32();
            Stats stats = SystemSnapshotMessage.ReadStats(ref reader);
            // Monster flags must leave the top three bits clear; level, experience and both delays
            // must be zero or above.
            if (string.IsNullOrWhiteSpace(name) || ((byte)flags & 0xE0) != 0 ||
                !Enum.IsDefined(attackElement) || level < 0 || experience < 0 || moveDelay < 0 || attackDelay < 0)
            {
                throw new InvalidDataException("The basic monster definition is invalid.");
            }

            basic = new MonsterBasicDefinition(name, flags, attackElement, level, experience,
                moveDelay, attackDelay, stats);
        }

        MonsterRespawnLocation[]? respawns = null;
        if (fields.HasFlag(MonsterDefinitionFields.RespawnLocations))
        {
            int count = reader.ReadInt32();
            // The count is capped at ushort.MaxValue (65535) before the array is allocated, so a
            // corrupt count cannot size a huge array.
            if (count is < 0 or > ushort.MaxValue)
            {
                throw new InvalidDataException("The monster respawn-location count is invalid.");
            }

            respawns = new MonsterRespawnLocation[count];
            for (int index = 0; index < count; index++)
            {
                long respawnId = reader.ReadInt64();
                long mapId = reader.ReadInt64();
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                int range = reader.ReadInt32();
                // Spawn limit and interval share the -1 encoding; any other value is returned
                // unchanged and checked below.
                int? limit = ReadOptionalPositive(ref reader);
                int? intervalMinutes = ReadOptionalPositive(ref reader);
                int exclusionCount = reader.ReadInt32();
                if (exclusionCount is < 0 or > ushort.MaxValue)
                {
                    throw new InvalidDataException("The monster respawn-exclusion count is invalid.");
                }

                RespawnExclusionDefinition[] exclusions = new RespawnExclusionDefinition[exclusionCount];
                for (int exclusionIndex = 0; exclusionIndex < exclusionCount; exclusionIndex++)
                {
                    // Each exclusion is read with both flags false; its RespawnId is then compared
                    // with the enclosing respawn's id.
                    exclusions[exclusionIndex] = SystemSnapshotMessage.ReadRespawnExclusion(ref reader, false, false);
                }

                MonsterRespawnLocation respawn = new(respawnId, mapId, x, y, range, limit,
                    intervalMinutes, exclusions);
                // A respawn needs positive ids, non-negative coordinates and range, a positive
                // limit if one is present, and a non-negative interval if one is present. Limit
                // and interval must be both present or both absent, and every exclusion must carry
                // this respawn id. For example, limit 5 with a null interval is rejected.
                if (respawn.RespawnId <= 0 || respawn.MapId <= 0 || respawn.X < 0 || respawn.Y < 0 ||
                    respawn.Range < 0 || respawn.Count is <= 0 ||
                    respawn.IntervalMinutes is < 0 ||
                    respawn.Count is null != respawn.IntervalMinutes is null ||
                    exclusions.Any(exclusion => exclusion.RespawnId != respawn.RespawnId))
                {
                    throw new InvalidDataException("The monster respawn location is invalid.");
                }

                respawns[index] = respawn;
            }
        }

        MonsterDropKnowledge[]? drops = null;
        if (fields.HasFlag(MonsterDefinitionFields.Drops))
        {
            int count = reader.ReadInt32();
            if (count is < 0 or > ushort.MaxValue)
            {
                throw new InvalidDataException("The monster drop count is invalid.");
            }

            drops = new MonsterDropKnowledge[count];
            // Tracks drop ids, so a repeated id within one definition fails the Add and the whole
            // message is rejected.
            HashSet<long> dropIds = [];
            for (int index = 0; index < count; index++)
            {
                MonsterDropKnowledge drop = new(
                    reader.ReadInt64(),
                    reader.ReadInt64(),
                    ReadOptionalPositive(ref reader),
                    ReadOptionalPositive(ref reader));
                // A drop id of 0 is accepted, but the item id must be positive; chance and amount
                // must both be present and positive, or both be absent.
                if (drop.DropId < 0 || drop.ItemId <= 0 || drop.Chance is null != drop.Amount is null ||
                    drop.Chance is <= 0 || drop.Amount is <= 0 ||
                    !dropIds.Add(drop.DropId))
                {
                    throw new InvalidDataException("The monster drop is invalid.");
                }

                drops[index] = drop;
            }
        }

        // KnowledgeExempt is taken from the presence byte, which the checks above allow only
        // together with Basic.
        return new MonsterDefinitionChange(false, new SubscribedMonsterDefinition(id, profile, image, ai,
            fields.HasFlag(MonsterDefinitionFields.KnowledgeExempt), basic, respawns, drops));
    }

    /// <summary>
    /// Maps -1 to null and returns every other value unchanged, including zero and other negatives,
    /// which callers then validate.
    /// </summary>
    private static int? ReadOptionalPositive(ref PacketReader reader)
    {
        int value = reader.ReadInt32();
        return value == -1 ? null : value;
    }
}

/// <summary>
/// A batch of atomic monster-definition subscription changes.
/// </summary>
public readonly record struct MonsterDefinitionBatchMessage(
    long Revision,
    IReadOnlyList<MonsterDefinitionChange> Changes)
{
    /// <summary>
    /// Byte budget for the summed sizes of the changes in one chunk; the revision and count that
    /// the batch Write adds are not counted in this sum.
    /// </summary>
    private const int PayloadBudget = 57344;

    /// <summary>
    /// Groups already validated atomic changes into contiguous delivery packets, whose
    /// sizes are known exactly rather than guessed from counts. An atomic change stays in
    /// one packet, and a packet never carries more than 64 changes.
    /// </summary>
    public static IEnumerable<MonsterDefinitionChange[]> ChunkForFrames(
        IEnumerable<MonsterDefinitionChange> changes)
    {
        List<MonsterDefinitionChange> batch = [];
        int bytes = 0;
        foreach (MonsterDefinitionChange change in changes)
        {
            // Each change is written once into a scratch writer, so its size is exact for its
            // current contents.
            PacketWriter measured = new();
            change.Write(measured);
            int size = measured.WrittenLength;
            // A chunk is closed before adding a change if it already holds 64 changes or if the
            // change would push it past the budget. For example, with two 30000-byte changes the
            // first leaves bytes at 30000, the second would reach 60000, which is above 57344, so
            // the first is yielded alone. The non-empty check means a single change larger than
            // the budget still goes out, alone.
            if (batch.Count > 0 && (batch.Count == 64 || bytes + size > PayloadBudget))
            {
                // ToArray copies the list, so clearing it afterward does not alter the chunk
                // already yielded.
                yield return batch.ToArray();
                batch.Clear();
                bytes = 0;
            }

            batch.Add(change);
            bytes += size;
        }

        // The last partial chunk is yielded here; empty input yields no chunks.
        if (batch.Count > 0)
        {
            yield return batch.ToArray();
        }
    }

    /// <summary>
    /// Writes the revision, the count and each change; Read accepts only counts of 1 to 64, the
    /// same cap that ChunkForFrames keeps.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
        writer.WriteInt32(Changes.Count);
        foreach (MonsterDefinitionChange change in Changes)
        {
            change.Write(writer);
        }
    }

    public static MonsterDefinitionBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Empty batches and batches with more than 64 changes are rejected before any change is
        // read.
        if (revision <= 0 || count is < 1 or > 64)
        {
            throw new InvalidDataException("The monster-definition batch is invalid.");
        }

        MonsterDefinitionChange[] changes = new MonsterDefinitionChange[count];
        for (int index = 0; index < count; index++)
        {
            changes[index] = MonsterDefinitionChange.Read(ref reader);
        }

        // Complete is called only after every change has been parsed.
        reader.Complete();
        return new MonsterDefinitionBatchMessage(revision, changes);
    }
}

/// <summary>One account-bestiary subscription change. Removal carries the monster id only.</summary>
public readonly record struct AccountBestiaryChange(
    bool Removed,
    AccountBestiary Bestiary)
{
    /// <summary>
    /// A removal writes only the flag and the monster id; otherwise the statistics id, the
    /// knowledge-grade byte and six 64-bit counters follow in this order.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteByte(Removed ? (byte)1 : (byte)0);
        writer.WriteInt64(Bestiary.MonsterId);
        if (Removed)
        {
            return;
        }

        writer.WriteInt64(Bestiary.StatisticsId);
        writer.WriteByte((byte)Bestiary.Knowledge);
        writer.WriteInt64(Bestiary.KillCount);
        writer.WriteInt64(Bestiary.KillAssistCount);
        writer.WriteInt64(Bestiary.DeathCount);
        writer.WriteInt64(Bestiary.DamageDealt);
        writer.WriteInt64(Bestiary.DamageTaken);
        writer.WriteInt64(Bestiary.ExperienceGained);
    }

    internal static AccountBestiaryChange Read(ref PacketReader reader)
    {
        byte removedValue = reader.ReadByte();
        long monsterId = reader.ReadInt64();
        if (removedValue > 1 || monsterId <= 0)
        {
            throw new InvalidDataException("The account-bestiary change is invalid.");
        }

        // A removal returns a placeholder bestiary around the received monster id, with zeroed
        // counters and KnowledgeGrade.None.
        if (removedValue != 0)
        {
            return new AccountBestiaryChange(true, new AccountBestiary(0, monsterId, KnowledgeGrade.None,
                0, 0, 0, 0, 0, 0));
        }

        // Arguments are evaluated left to right, so the fields are read in the same order that
        // Write produced them.
        AccountBestiary bestiary = new(reader.ReadInt64(), monsterId, (KnowledgeGrade)reader.ReadByte(),
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(),
            reader.ReadInt64());
        // The statistics id may be zero, the grade must be a defined KnowledgeGrade, and every
        // counter must be zero or above.
        if (bestiary.StatisticsId < 0 || !Enum.IsDefined(bestiary.Knowledge) ||
            bestiary.KillCount < 0 || bestiary.KillAssistCount < 0 || bestiary.DeathCount < 0 ||
            bestiary.DamageDealt < 0 || bestiary.DamageTaken < 0 || bestiary.ExperienceGained < 0)
        {
            throw new InvalidDataException("The account bestiary is invalid.");
        }

        return new AccountBestiaryChange(false, bestiary);
    }
}
