using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>Transports a player's visible appearance: equipment shapes and colours, light, name and hair.</summary>
public readonly record struct PlayerAppearanceMessage(long ObjectId, int WeaponShape, int WeaponColour, int ArmourShape, int ArmourColour, int ArmourImage, int Light, string Name, int Hair, int HairColour)
{
    /// <summary>Serializes the appearance fields in a fixed order.</summary>
    /// <param name="writer">Destination of the packet payload.</param>
    public void Write(PacketWriter writer)
    {
        // Field order is the wire format and must match the argument order in Read. Reordering one
        // field shifts every later field.
        writer.WriteInt64(ObjectId); writer.WriteInt32(WeaponShape); writer.WriteInt32(WeaponColour); writer.WriteInt32(ArmourShape); writer.WriteInt32(ArmourColour);
        writer.WriteInt32(ArmourImage); writer.WriteInt32(Light); writer.WriteString(Name); writer.WriteInt32(Hair); writer.WriteInt32(HairColour);
    }

    /// <summary>Reads and validates one appearance update so invalid rendering data never reaches a caller.</summary>
    /// <param name="payload">Exact packet bytes. Missing or surplus data is rejected.</param>
    /// <returns>A complete, validated appearance.</returns>
    public static PlayerAppearanceMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new PlayerAppearanceMessage(reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadString(80), reader.ReadInt32(), reader.ReadInt32());
        reader.Complete();
        // These checks run after Complete, so surplus bytes are rejected first. WeaponShape
        // accepts -1, but ArmourShape must be 0 or more. Light is limited to 0 through 30, and the
        // colours are not range-checked.
        if (message.Name.Length == 0 || message.Hair < 0 || message.ObjectId <= 0 || message.WeaponShape < -1 || message.ArmourShape < 0 || message.ArmourImage < 0 || message.Light is < 0 or > 30) throw new InvalidDataException("The player appearance is invalid.");
        return message;
    }
}
