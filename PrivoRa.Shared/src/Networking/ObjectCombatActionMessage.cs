using PrivoRa.Shared.World;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// One visible object's authoritative combat action, with an optional spell band, target
/// identifier and location marker.
/// </summary>
/// <param name="ObjectId">The positive object entry being updated.</param>
/// <param name="Direction">The authoritative direction for that object.</param>
/// <param name="Action">The authoritative action for that object.</param>
/// <param name="Element">The authoritative damage type, or zero.</param>
/// <param name="ObjectLocation">The current authoritative position for the mover.</param>
/// <param name="Magic">The spell band identifier, or <see cref="MagicType.None"/>.</param>
/// <param name="TargetObjectId">The positive target object, or zero.</param>
/// <param name="Location">The optional marker coordinates.</param>
public readonly record struct ObjectCombatActionMessage(
    long ObjectId,
    MapDirection Direction,
    ObjectCombatAction Action,
    CombatElement Element,
    MovementPoint ObjectLocation,
    MagicType Magic = MagicType.None,
    long TargetObjectId = 0,
    MovementPoint? Location = null)
{
    /// <summary>
    /// Writes the object entry, direction, action, element, position, spell band or none,
    /// target identifier, and optional marker.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // The layout is 8+1+1+1+4+4+4+8+1 bytes, followed by 8 more only when a marker is present,
        // giving 32 or 40 in all.
        writer.WriteInt64(ObjectId);
        writer.WriteByte((byte)Direction);
        writer.WriteByte((byte)Action);
        writer.WriteByte((byte)Element);
        writer.WriteInt32(ObjectLocation.X);
        writer.WriteInt32(ObjectLocation.Y);
        writer.WriteInt32((int)Magic);
        writer.WriteInt64(TargetObjectId);
        // The presence byte must come before the marker coordinates, because ReadMarker branches
        // on it.
        writer.WriteByte(Location.HasValue ? (byte)1 : (byte)0);
        if (Location is { } marker)
        {
            writer.WriteInt32(marker.X);
            writer.WriteInt32(marker.Y);
        }
    }

    /// <summary>
    /// Reads and validates one combat action entry.
    /// </summary>
    public static ObjectCombatActionMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // Arguments are evaluated left to right, so the reads follow the order in which Write
        // emitted the fields.
        ObjectCombatActionMessage message = new(
            reader.ReadInt64(),
            (MapDirection)reader.ReadByte(),
            (ObjectCombatAction)reader.ReadByte(),
            (CombatElement)reader.ReadByte(),
            new MovementPoint(reader.ReadInt32(), reader.ReadInt32()),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt64(),
            ReadMarker(ref reader));

        reader.Complete();
        // Both positions must be non-negative, and every enum read from a raw byte or integer must
        // be defined.
        if (message.ObjectId <= 0 ||
            message.ObjectLocation.X < 0 ||
            message.ObjectLocation.Y < 0 ||
            !Enum.IsDefined(message.Direction) ||
            !Enum.IsDefined(message.Action) ||
            !Enum.IsDefined(message.Element) ||
            !Enum.IsDefined(message.Magic) ||
            (message.Element != CombatElement.None &&
             message.Action == ObjectCombatAction.Struck) ||
            (message.Action == ObjectCombatAction.Cast &&
             message.Magic == MagicType.None) ||
            (message.Magic != MagicType.None &&
             message.Action is not
                 (ObjectCombatAction.Cast or ObjectCombatAction.RangeAttack)) ||
            (message.TargetObjectId < 0 ||
             message.Location is { X: < 0 } or { Y: < 0 } ||
             (message.Action == ObjectCombatAction.Cast &&
              message.TargetObjectId == 0 &&
              message.Location is null) ||
             (message.Action == ObjectCombatAction.RangeAttack &&
              message.TargetObjectId == 0 &&
              message.Location is null) ||
             (message.Action == ObjectCombatAction.TargetEffect &&
              message.TargetObjectId == 0) ||
            (message.TargetObjectId > 0 &&
             message.Action is not
                 (ObjectCombatAction.Cast or ObjectCombatAction.RangeAttack or
                  ObjectCombatAction.TargetEffect))))
        {
            throw new InvalidDataException("The object combat action is invalid.");
        }

        return message;
    }

    /// <summary>
    /// The flag byte decides whether eight coordinate bytes follow; any value other than 0 or 1 is
    /// rejected.
    /// </summary>
    private static MovementPoint? ReadMarker(ref PacketReader reader)
    {
        return reader.ReadByte() switch
        {
            0 => null,
            1 => new MovementPoint(reader.ReadInt32(), reader.ReadInt32()),
            _ => throw new InvalidDataException(
                "The combat action location marker is invalid."),
        };
    }
}
