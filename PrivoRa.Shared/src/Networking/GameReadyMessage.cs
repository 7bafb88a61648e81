/*
 * Converts a character's identity, appearance, vitals, experience and map position to and from one
 * packet payload. Write emits the fields in a fixed order and width through PacketWriter, and Read
 * takes them back in that same order through PacketReader, then checks their ranges. Both methods
 * must change together whenever a field is added, removed or reordered.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct GameReadyMessage(
    long LoadId, long ObjectId, long CharacterId, string CharacterName, MirProfile Profile, CharacterClass Class,
    CharacterGender Gender, int Hair, int HairColour, int WeaponShape, int WeaponColour, int ArmourShape,
    int ArmourColour, int ArmourImage, int Light, int CurrentHealth, int MaxHealth, int CurrentMana, int MaxMana,
    int Level, long Experience, long RequiredExperience, MapDirection Direction, long MapId, int X, int Y, bool IsTopRanked)
{
    /// <summary>
    /// Write does no range checks, so it will still write a value that Read rejects.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(LoadId);
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(CharacterId);
        writer.WriteString(CharacterName);
        // Each enum is narrowed to a single byte, and Read widens that byte back with a matching
        // cast.
        writer.WriteByte((byte)Profile);
        writer.WriteByte((byte)Class);
        writer.WriteByte((byte)Gender);
        writer.WriteInt32(Hair);
        writer.WriteInt32(HairColour);
        writer.WriteInt32(WeaponShape);
        writer.WriteInt32(WeaponColour);
        writer.WriteInt32(ArmourShape);
        writer.WriteInt32(ArmourColour);
        writer.WriteInt32(ArmourImage);
        writer.WriteInt32(Light);
        writer.WriteInt32(CurrentHealth);
        writer.WriteInt32(MaxHealth);
        writer.WriteInt32(CurrentMana);
        writer.WriteInt32(MaxMana);
        writer.WriteInt32(Level);
        writer.WriteInt64(Experience);
        writer.WriteInt64(RequiredExperience);
        writer.WriteByte((byte)Direction);
        writer.WriteInt64(MapId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        // The flag goes out as byte 0 or 1, the only two values Read accepts.
        writer.WriteByte(checked((byte)(IsTopRanked ? 1 : 0)));
    }

    public static GameReadyMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // C# evaluates arguments left to right, so the reads run in the same order as the
        // parameters, which matches Write's field order.
        var message = new GameReadyMessage(
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(80),
            (MirProfile)reader.ReadByte(), (CharacterClass)reader.ReadByte(), (CharacterGender)reader.ReadByte(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt64(),
            (MapDirection)reader.ReadByte(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadByte() switch
            {
                0 => false,
                1 => true,
                _ => throw new InvalidDataException("The game-ready ranking marker is invalid.")
            });

        reader.Complete();
        // WeaponShape may be -1, but ArmourShape must be 0 or more. Light must be 0 to 30, and
        // current health and mana must not exceed their maximums. MaxMana may be 0, which forces
        // CurrentMana to 0. With MapId 0, both coordinates must stay below 100, so X=99 passes and
        // X=100 throws.
        if (message.LoadId <= 0 || message.ObjectId <= 0 || message.CharacterId <= 0 || string.IsNullOrWhiteSpace(message.CharacterName)
            || !Enum.IsDefined(message.Profile) || !Enum.IsDefined(message.Class) || !Enum.IsDefined(message.Gender)
            || !Enum.IsDefined(message.Direction)
            || !CharacterAppearanceRules.IsValidHair(message.Profile, message.Class, message.Gender, message.Hair)
            || message.WeaponShape < -1 || message.ArmourShape < 0 || message.ArmourImage < 0
            || message.Light is < 0 or > 30
            || message.MaxHealth <= 0 || message.CurrentHealth < 0 || message.CurrentHealth > message.MaxHealth
            || message.MaxMana < 0 || message.CurrentMana < 0 || message.CurrentMana > message.MaxMana
            || message.Level <= 0 || message.Experience < 0 || message.RequiredExperience < 0
            || message.MapId < 0 || message.X < 0 || message.Y < 0 || (message.MapId == 0 && (message.X >= 100 || message.Y >= 100)))
            throw new InvalidDataException("The game-ready state is invalid.");
        // The message is returned only after it passes every check above.
        return message;
    }
}
