/*
 * Defines four Hermit packet payloads as record structs. Each has a Write that puts its fields on
 * a PacketWriter in a fixed order, and a static Read that parses the same order back from a byte
 * span. Each Read reads every field, calls Complete on the reader, then validates and throws
 * InvalidDataException on bad values. Because of this, the Write and Read field orders must change
 * together. The reroll state payload carries its progress as a JSON string and its stats through
 * the SystemSnapshotMessage helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct HermitAllocationResultMessage(HermitAllocationResult Result)
{
    public void Write(PacketWriter writer)
    {
        // The result travels as one byte, so Read can only restore enum values that fit in a byte
        // and are defined.
        writer.WriteByte((byte)Result);
    }

    public static HermitAllocationResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var raw = reader.ReadByte();
        reader.Complete();

        if (!Enum.IsDefined(typeof(HermitAllocationResult), (HermitAllocationResult)raw))
        {
            throw new InvalidDataException("The Hermit allocation result is invalid.");
        }

        return new HermitAllocationResultMessage((HermitAllocationResult)raw);
    }
}

public readonly record struct HermitProgressionMessage(int SpentPoints, int UnspentPoints)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(SpentPoints);
        writer.WriteInt32(UnspentPoints);
    }

    public static HermitProgressionMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Arguments are evaluated left to right, so the first Int32 becomes SpentPoints, which
        // matches the order Write uses.
        var result = new HermitProgressionMessage(reader.ReadInt32(), reader.ReadInt32());
        reader.Complete();

        // Zero is accepted for both counts; only negative values are rejected.
        if (result.SpentPoints < 0 || result.UnspentPoints < 0)
        {
            throw new InvalidDataException("The Hermit progression state is invalid.");
        }

        return result;
    }
}

public readonly record struct HermitRerollRequestMessage(HermitRerollAction Action, long Revision, ItemSubType Potion, List<HermitTarget> Targets, List<HermitAllocationType> Plan)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Action);
        writer.WriteInt64(Revision);
        writer.WriteByte((byte)Potion);
        // Each target is written as a one-byte stat followed by an Int32 minimum, so it takes five
        // bytes after the count.
        writer.WriteInt32(Targets.Count);
        foreach (var target in Targets)
        {
            writer.WriteByte((byte)target.Stat);
            writer.WriteInt32(target.Minimum);
        }

        writer.WriteInt32(Plan.Count);
        foreach (var allocation in Plan)
        {
            writer.WriteByte((byte)allocation);
        }
    }

    public static HermitRerollRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var action = (HermitRerollAction)reader.ReadByte();
        var revision = reader.ReadInt64();
        var potion = (ItemSubType)reader.ReadByte();
        var targetCount = reader.ReadInt32();
        // The count is bounded to 0 to 17 before the list is created, so the list capacity always
        // comes from a checked value.
        if (targetCount < 0 || targetCount > 17)
        {
            throw new InvalidDataException("The Hermit target count is invalid.");
        }

        var targets = new List<HermitTarget>(targetCount);
        for (var index = 0; index < targetCount; index++)
        {
            targets.Add(new HermitTarget((StatType)reader.ReadByte(), reader.ReadInt32()));
        }

        var planCount = reader.ReadInt32();
        // Each plan entry takes one byte, so the payload length is a loose upper bound. For
        // example, a 40-byte payload allows at most 40 entries, and that also caps the list
        // capacity.
        if (planCount < 0 || planCount > payload.Length)
        {
            throw new InvalidDataException("The Hermit allocation count is invalid.");
        }

        var plan = new List<HermitAllocationType>(planCount);
        for (var index = 0; index < planCount; index++)
        {
            plan.Add((HermitAllocationType)reader.ReadByte());
        }

        reader.Complete();
        // Semantic checks run only after the whole payload is read. A revision of zero is allowed,
        // and the potion must be one of the two named subtypes.
        if (!Enum.IsDefined(typeof(HermitRerollAction), action)
            || revision < 0
            || potion is not (ItemSubType.ForgetfulnessPotion or ItemSubType.OblivionPotion)
            || !HermitRules.ValidTargetInput(targets)
            || !HermitRules.ValidPlan(plan, int.MaxValue))
        {
            throw new InvalidDataException("The Hermit reroll request is invalid.");
        }

        return new HermitRerollRequestMessage(action, revision, potion, targets, plan);
    }
}

public readonly record struct HermitRerollStateMessage(
    HermitRerollProgress Progress,
    Stats Current,
    int Spent,
    int TotalPoints,
    bool Running,
    int Forgetfulness,
    int Oblivion,
    long Experience,
    bool Open,
    HermitRerollOutcome Outcome = HermitRerollOutcome.None)
{
    public void Write(PacketWriter writer)
    {
        // Progress is sent as JSON text, and Read caps that string at 60000 through ReadString.
        writer.WriteString(System.Text.Json.JsonSerializer.Serialize(Progress));
        SystemSnapshotMessage.WriteStats(writer, Current);
        writer.WriteInt32(Spent);
        writer.WriteInt32(TotalPoints);
        // Booleans are sent as 0 or 1 bytes, and Read rejects any byte above 1.
        writer.WriteByte((byte)(Running ? 1 : 0));
        writer.WriteInt32(Forgetfulness);
        writer.WriteInt32(Oblivion);
        writer.WriteInt64(Experience);
        writer.WriteByte((byte)(Open ? 1 : 0));
        writer.WriteByte((byte)Outcome);
    }

    public static HermitRerollStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        HermitRerollProgress progress;
        try
        {
            // The null-forgiving operator only silences the compiler; a null result is still
            // rejected by the check below.
            progress = System.Text.Json.JsonSerializer.Deserialize<HermitRerollProgress>(reader.ReadString(60000))!;
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException("The Hermit reroll progress is invalid.", exception);
        }

        // The reader is passed by ref so the helper advances the same position that the following
        // reads continue from.
        var current = SystemSnapshotMessage.ReadStats(ref reader);
        var spent = reader.ReadInt32();
        var totalPoints = reader.ReadInt32();
        var running = reader.ReadByte();
        var forgetfulness = reader.ReadInt32();
        var oblivion = reader.ReadInt32();
        var experience = reader.ReadInt64();
        var open = reader.ReadByte();
        var outcome = (HermitRerollOutcome)reader.ReadByte();
        reader.Complete();
        if (progress is null
            || !HermitRules.IsValidProgress(progress)
            || !HermitRules.IsValidBonusStats(current)
            || spent < 0
            || totalPoints < 0
            || forgetfulness < 0
            || oblivion < 0
            || experience < 0
            || running > 1
            || open > 1
            || !Enum.IsDefined(typeof(HermitRerollOutcome), outcome))
        {
            throw new InvalidDataException("The Hermit reroll state is invalid.");
        }

        // The flag bytes become booleans by a nonzero test, which is safe to do only after the
        // range check above has limited them to 0 or 1.
        return new HermitRerollStateMessage(progress, current, spent, totalPoints, running != 0, forgetfulness, oblivion, experience, open != 0, outcome);
    }
}
