/*
 * Carries a companion's reroll state: identity, level, flattened progress, a running flag, current
 * stats, elixir count, result, an open flag and an outcome. Write and Read share one field order.
 * Read keeps flag bytes raw until validation, checks the progress and stats against the companion
 * level, and only then requires that the payload is fully consumed.
 */
using System.Buffers;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionRerollStateMessage(
    long CompanionId,
    string Name,
    int CompanionLevel,
    CompanionRerollProgress Progress,
    bool Running,
    Stats Current,
    int Elixirs,
    CompanionRerollResult Result,
    bool Open,
    CompanionRerollOutcome Outcome = CompanionRerollOutcome.None)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CompanionId);
        writer.WriteString(Name);
        writer.WriteInt32(CompanionLevel);
        // Progress is written field by field rather than as a nested message, so any new progress
        // field must be added at the same position here and in Read.
        writer.WriteInt64(Progress.Revision);
        writer.WriteInt32(Progress.Level);
        writer.WriteByte((byte)(Progress.Automatic ? 1 : 0));
        writer.WriteByte((byte)Progress.Target);
        writer.WriteInt32(Progress.Minimum);
        writer.WriteInt32(Progress.Used);
        writer.WriteByte((byte)Progress.Status);
        writer.WriteByte((byte)Progress.NewStat);
        writer.WriteInt32(Progress.NewAmount);
        writer.WriteByte((byte)(Running ? 1 : 0));
        SystemSnapshotMessage.WriteStats(writer, Current);
        writer.WriteInt32(Elixirs);
        writer.WriteByte((byte)Result);
        writer.WriteByte((byte)(Open ? 1 : 0));
        writer.WriteByte((byte)Outcome);
    }

    public static CompanionRerollStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long companionId = reader.ReadInt64();
        // The name read is bounded by the limit of 32 passed to ReadString. Names that are empty
        // or whitespace are rejected later.
        string name = reader.ReadString(32);
        int companionLevel = reader.ReadInt32();
        long revision = reader.ReadInt64();
        int progressLevel = reader.ReadInt32();
        // The flag bytes are kept raw so that values above 1 can be rejected, instead of being
        // silently read as false.
        byte automaticByte = reader.ReadByte();
        CompanionRerollProgress progress = new()
        {
            Revision = revision,
            Level = progressLevel,
            Automatic = automaticByte == 1,
            Target = (StatType)reader.ReadByte(),
            Minimum = reader.ReadInt32(),
            Used = reader.ReadInt32(),
            Status = (CompanionRerollStatus)reader.ReadByte(),
            NewStat = (StatType)reader.ReadByte(),
            NewAmount = reader.ReadInt32(),
        };
        byte runningByte = reader.ReadByte();
        // ReadStats takes the reader by ref, so it advances the same position the following reads
        // continue from.
        Stats current = SystemSnapshotMessage.ReadStats(ref reader);
        int elixirs = reader.ReadInt32();
        CompanionRerollResult result = (CompanionRerollResult)reader.ReadByte();
        byte openByte = reader.ReadByte();
        CompanionRerollOutcome outcome = (CompanionRerollOutcome)reader.ReadByte();
        // The companion level must be 1 to 10. The bonus check applies only once the progress
        // level is no higher than the companion level. Stats may hold at most one entry, and zero
        // entries are allowed only in the Ready status with running off. For example, empty stats
        // with status Ready and running 0 pass, but running 1 fails.
        if (companionId <= 0
            || string.IsNullOrWhiteSpace(name)
            || companionLevel is < 1 or > 10
            || !CompanionRerollRules.IsValid(progress, companionLevel)
            || (progress.Level <= companionLevel && !CompanionBonusRules.IsValid(progress.Level, current))
            || (current.Entries.Count > 1
                || (current.Entries.Count == 0
                    && (progress.Status != CompanionRerollStatus.Ready || runningByte != 0)))
            || elixirs < 0
            || automaticByte > 1
            || runningByte > 1
            || openByte > 1
            || !Enum.IsDefined(result)
            || !Enum.IsDefined(outcome))
        {
            throw new InvalidDataException("The companion reroll state is invalid.");
        }

        // Complete runs after validation, so an invalid field is reported ahead of leftover bytes.
        reader.Complete();
        return new CompanionRerollStateMessage(
            companionId, name, companionLevel, progress, runningByte == 1, current, elixirs, result, openByte == 1, outcome);
    }
}
