/*
 * Four game message records, each with a Write that puts its fields through PacketWriter in a
 * fixed order and a static Read that decodes the same fields from a payload. Read then calls
 * Complete and checks the decoded values, throwing InvalidDataException if any rule fails. Write
 * and Read in each type must keep the same field order and widths, or every later field decodes
 * wrongly.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct TemporaryPlayerSpawnMessage(
    long ObjectId, long OwnerObjectId, MagicType SourceMagic, string Name, MirProfile Profile,
    CharacterClass Class, CharacterGender Gender, int Hair, int HairColour, int WeaponShape,
    int WeaponColour, int ArmourShape, int ArmourColour, int ArmourImage, int Light, int X,
    int Y, MapDirection Direction, bool Dead)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(OwnerObjectId);
        // SourceMagic goes out as a 32-bit integer, while Profile, Class, Gender and Direction go
        // out as single bytes, so those enums must fit in a byte.
        writer.WriteInt32((int)SourceMagic);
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
        writer.WriteInt32(Light);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        // Dead is the last field Write emits, encoded as 1 or 0.
        writer.WriteByte((byte)(Dead ? 1 : 0));
    }

    public static TemporaryPlayerSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The constructor arguments are evaluated left to right, which is what makes this match
        // the field order in Write.
        TemporaryPlayerSpawnMessage message = new(
            reader.ReadInt64(), reader.ReadInt64(), (MagicType)reader.ReadInt32(),
            reader.ReadString(80), (MirProfile)reader.ReadByte(),
            (CharacterClass)reader.ReadByte(), (CharacterGender)reader.ReadByte(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32(), (MapDirection)reader.ReadByte(),
            reader.ReadByte() == 1);
        reader.Complete();
        // Hair is checked against the decoded profile, class and gender together. WeaponShape may
        // be -1 but ArmourShape and ArmourImage must be at least 0. Light must be in 0 to 30
        // inclusive. The last payload byte, where Write puts Dead, must be 0 or 1, because
        // ReadByte() == 1 alone would turn a byte such as 2 into false.
        bool invalid = message.ObjectId <= 0 || message.OwnerObjectId <= 0 ||
            message.SourceMagic == MagicType.None ||
            !Enum.IsDefined(message.SourceMagic) || string.IsNullOrWhiteSpace(message.Name) ||
            !Enum.IsDefined(message.Profile) || !Enum.IsDefined(message.Class) ||
            !Enum.IsDefined(message.Gender) || !Enum.IsDefined(message.Direction) ||
            !CharacterAppearanceRules.IsValidHair(
                message.Profile, message.Class, message.Gender, message.Hair) ||
            message.WeaponShape < -1 || message.ArmourShape < 0 ||
            message.ArmourImage < 0 || message.Light is < 0 or > 30 ||
            message.X < 0 || message.Y < 0 ||
            payload[^1] > 1;
        return invalid ? throw new InvalidDataException(
            "The temporary player spawn is invalid.") : message;
    }
}

public readonly record struct ObjectRemoveMessage(long ObjectId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(ObjectId);
    public static ObjectRemoveMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        ObjectRemoveMessage message = new(reader.ReadInt64());
        reader.Complete();
        // Only positive identities are accepted, so 0 and negative values are rejected.
        return message.ObjectId <= 0 ? throw new InvalidDataException(
            "The removed object identity is invalid.") : message;
    }
}

public readonly record struct MonsterOwnerChangedMessage(
    long ObjectId, long OwnerObjectId, string OwnerName)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(OwnerObjectId);
        writer.WriteString(OwnerName);
    }

    public static MonsterOwnerChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MonsterOwnerChangedMessage message = new(reader.ReadInt64(), reader.ReadInt64(),
            reader.ReadString(80));
        reader.Complete();
        // An OwnerObjectId of 0 means no owner and must come with a null or empty name; a positive
        // owner needs a non-blank name. For example, (5, 0, "") passes, while (5, 0, "x") and (5,
        // 7, " ") both throw.
        bool empty = message.OwnerObjectId == 0;
        return message.ObjectId <= 0 || message.OwnerObjectId < 0 ||
            empty != string.IsNullOrEmpty(message.OwnerName) ||
            message.OwnerObjectId > 0 && string.IsNullOrWhiteSpace(message.OwnerName)
            ? throw new InvalidDataException("The monster owner change is invalid.") : message;
    }
}

public readonly record struct MonsterTargetChangedMessage(long ObjectId, long TargetObjectId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(TargetObjectId);
    }

    public static MonsterTargetChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MonsterTargetChangedMessage message = new(reader.ReadInt64(), reader.ReadInt64());
        reader.Complete();
        // A TargetObjectId of 0 is accepted, but negative values and a monster targeting its own
        // ObjectId are rejected.
        return message.ObjectId <= 0 || message.TargetObjectId < 0 ||
            message.TargetObjectId == message.ObjectId
            ? throw new InvalidDataException("The monster target change is invalid.")
            : message;
    }
}
