/*
 * Serialises what a client needs to show a player: identity, profile, class and gender, appearance
 * numbers, position, facing, state flags, criminality and guild name. Write and Read go through
 * the fields in the same order. Read relies on C# evaluating constructor arguments left to right,
 * so its argument list must stay in line with Write. After decoding, Read requires the whole
 * payload to be used. It checks ranges, enum membership and hair against CharacterAppearanceRules,
 * and throws InvalidDataException on any failure.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

public readonly record struct PlayerSpawnMessage(
    long ObjectId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender,
    int Hair,
    int HairColour,
    int WeaponShape,
    int WeaponColour,
    int ArmourShape,
    int ArmourColour,
    int ArmourImage,
    int MountShape,
    int Light,
    int X,
    int Y,
    MapDirection Direction,
    bool Dead,
    PlayerCriminality Criminality,
    string GuildName,
    bool IsTopRanked)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteString(Name);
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
        writer.WriteInt32(MountShape);
        writer.WriteInt32(Light);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        // Booleans go out as 0 or 1, and Read treats any other byte as malformed.
        writer.WriteByte((byte)(Dead ? 1 : 0));
        writer.WriteByte((byte)Criminality);
        writer.WriteString(GuildName);
        writer.WriteByte((byte)(IsTopRanked ? 1 : 0));
    }

    public static PlayerSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The raw flag bytes are kept so that values other than 0 or 1 can be rejected after
        // construction. Comparing with 1 alone would silently turn a 2 into false.
        byte deadFlag;
        byte topRankedFlag;
        // Name and guild name are each limited to 80 UTF-8 bytes, not characters, and a longer
        // string throws inside ReadString.
        var message = new PlayerSpawnMessage(
            reader.ReadInt64(),
            reader.ReadString(80),
            (MirProfile)reader.ReadByte(),
            (CharacterClass)reader.ReadByte(),
            (CharacterGender)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            (deadFlag = reader.ReadByte()) == 1,
            (PlayerCriminality)reader.ReadByte(),
            reader.ReadString(80),
            (topRankedFlag = reader.ReadByte()) == 1);
        reader.Complete();
        // -1 is allowed for weapon and mount shape but not for armour shape, and light must be
        // from 0 to 30. An empty guild name passes, while an empty or whitespace name is refused.
        if (message.ObjectId <= 0
            || string.IsNullOrWhiteSpace(message.Name)
            || !Enum.IsDefined(message.Profile)
            || !Enum.IsDefined(message.Class)
            || !Enum.IsDefined(message.Gender)
            || !Enum.IsDefined(message.Direction)
            || !CharacterAppearanceRules.IsValidHair(
                message.Profile,
                message.Class,
                message.Gender,
                message.Hair)
            || message.WeaponShape < -1
            || message.ArmourShape < 0
            || message.ArmourImage < 0
            || message.MountShape < -1
            || message.Light is < 0 or > 30
            || message.X < 0
            || message.Y < 0
            || deadFlag > 1
            || topRankedFlag > 1)
        {
            throw new InvalidDataException("The player spawn is invalid.");
        }

        if (!Enum.IsDefined(message.Criminality))
        {
            throw new InvalidDataException("The player spawn is invalid.");
        }
        return message;
    }
}
