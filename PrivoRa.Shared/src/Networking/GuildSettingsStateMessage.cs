namespace PrivoRa.Shared.Networking;

using System.Diagnostics.CodeAnalysis;
using System.IO;

/// <summary>Describes the persistent server guild policy shared with clients for prechecking.</summary>
/// <param name="CreationLevel">The minimum level a character needs to found a guild.</param>
/// <param name="CreationGoldCost">The gold a founder must own before the server withdraws it.</param>
/// <param name="MemberLimit">The maximum number of members admitted to the guild.</param>
public readonly record struct GuildSettingsStateMessage(int CreationLevel, long CreationGoldCost, int MemberLimit)
{
    /// <summary>
    /// Field order here must match Read exactly, since the payload carries no tags or lengths:
    /// level, then gold cost, then member limit, for 16 bytes in all.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(this.CreationLevel);
        writer.WriteInt64(this.CreationGoldCost);
        writer.WriteInt32(this.MemberLimit);
    }

    public static GuildSettingsStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        GuildSettingsStateMessage message = new(reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();

        // Validation runs after Complete so trailing bytes are rejected first; a zero gold cost is
        // allowed, but level must be positive and the member limit must lie within 1 to 250.
        if (message.CreationLevel <= 0 || message.CreationGoldCost < 0 || message.MemberLimit is < 1 or > 250)
        {
            throw new InvalidDataException("The guild settings are invalid.");
        }

        return message;
    }
}
