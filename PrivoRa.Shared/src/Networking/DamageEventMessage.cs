using PrivoRa.Shared.World;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Reports the final damage and interruption caused by a melee or spell impact.
/// </summary>
/// <param name="ObjectId">The positive object that received the final damage.</param>
/// <param name="Damage">The final damage applied to that object.</param>
/// <param name="ImpactMagic">The spell impact, or <see cref="MagicType.None"/>.</param>
/// <param name="InterruptsMovement">Whether the target must stop immediately.</param>
/// <param name="Kind">How the event must be applied.</param>
/// <param name="ResponsiblePlayerId">The responsible player, or zero.</param>
public readonly record struct DamageEventMessage(
    long ObjectId,
    int Damage,
    MagicType ImpactMagic,
    bool InterruptsMovement,
    DamageEventKind Kind = DamageEventKind.Damage,
    long ResponsiblePlayerId = 0)
{
    /// <summary>
    /// Writes this damage event into a payload.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // The layout is eight, four, four, one, one and eight bytes, 26 in all, and Read consumes
        // them in this same order.
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(Damage);
        writer.WriteInt32((int)ImpactMagic);
        writer.WriteByte(InterruptsMovement ? (byte)1 : (byte)0);
        writer.WriteByte((byte)Kind);
        writer.WriteInt64(ResponsiblePlayerId);
    }

    /// <summary>
    /// Reads and validates one final damage event.
    /// </summary>
    public static DamageEventMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        int damage = reader.ReadInt32();
        MagicType impactMagic = (MagicType)reader.ReadInt32();
        // Only 0 and 1 are accepted for the movement flag, so any other byte fails here before the
        // remaining fields are read.
        bool interruptsMovement = reader.ReadByte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("The damage movement flag is invalid."),
        };

        DamageEventMessage message = new(
            objectId,
            damage,
            impactMagic,
            interruptsMovement,
            (DamageEventKind)reader.ReadByte(),
            reader.ReadInt64());

        reader.Complete();
        // A Damage event must carry positive damage; zero or negative damage with that kind is
        // rejected.
        bool hasImpact = message.Kind == DamageEventKind.Damage && message.Damage > 0;
        bool hasInterruption = message.Kind is DamageEventKind.KnockBack or DamageEventKind.ForcedMovement;
        // KnockBack and ForcedMovement events are accepted only as bare attribution records, with
        // zero damage, no spell and the movement flag clear.
        bool hasAttribution = hasInterruption && message.Damage == 0 &&
            message.ImpactMagic == MagicType.None && !message.InterruptsMovement;
        // Kind is cast from a byte before this check, so undefined values reach the message and
        // are rejected here, as are undefined spell values.
        if (message.ObjectId <= 0 ||
            message.ResponsiblePlayerId < 0 ||
            !Enum.IsDefined(message.Kind) ||
            (!hasImpact && !hasAttribution) ||
            !Enum.IsDefined(message.ImpactMagic))
        {
            throw new InvalidDataException("The damage event is invalid.");
        }

        return message;
    }
}
