/*
 * Serializes a monster's spawn state as a fixed sequence of integers, bytes and one string, and
 * parses it back with cross-field checks. The layout carries no tags, so Write and Read must keep
 * the same field order. The trailing fields have defaults, so callers may omit them, but they are
 * still written. Read builds the message first and validates it only after Complete.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>Authoritative dynamic monster defaults visible before encounter knowledge arrives.</summary>
public readonly record struct MonsterSpawnMessage(
    long ObjectId,
    long MonsterId,
    int X,
    int Y,
    MapDirection Direction,
    bool Dead,
    long OwnerObjectId,
    string OwnerName,
    long TargetObjectId,
    MonsterForm Form = MonsterForm.Normal,
    MonsterPose Pose = MonsterPose.Normal,
    int CurrentHealth = 0,
    int MaxHealth = 0,
    bool CanSeeHidden = false,
    int ViewRange = 0,
    MonsterAttackDefences AttackDefences = MonsterAttackDefences.None,
    int MoveDelayMilliseconds = 0,
    int AttackRange = 0)
{
    /// <summary>
    /// Booleans go out as 0 or 1 and enums as single bytes. A new field must be appended at the
    /// same position in both Write and Read.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(MonsterId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteByte(Dead ? (byte)1 : (byte)0);
        writer.WriteInt64(OwnerObjectId);
        writer.WriteString(OwnerName);
        writer.WriteInt64(TargetObjectId);
        writer.WriteByte((byte)Form);
        writer.WriteByte((byte)Pose);
        writer.WriteInt32(CurrentHealth);
        writer.WriteInt32(MaxHealth);
        writer.WriteByte(CanSeeHidden ? (byte)1 : (byte)0);
        writer.WriteInt32(ViewRange);
        writer.WriteByte((byte)AttackDefences);
        writer.WriteInt32(MoveDelayMilliseconds);
        writer.WriteInt32(AttackRange);
    }

    public static MonsterSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        long monsterId = reader.ReadInt64();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        MapDirection direction = (MapDirection)reader.ReadByte();
        // Dead is kept as a raw byte, as canSeeHidden is below, so that values above 1 can be
        // rejected instead of being folded into a bool.
        byte dead = reader.ReadByte();
        long ownerObjectId = reader.ReadInt64();
        string owner = reader.ReadString(80);
        long targetObjectId = reader.ReadInt64();
        MonsterForm form = (MonsterForm)reader.ReadByte();
        MonsterPose pose = (MonsterPose)reader.ReadByte();
        int currentHealth = reader.ReadInt32();
        int maxHealth = reader.ReadInt32();
        byte canSeeHidden = reader.ReadByte();
        int viewRange = reader.ReadInt32();
        MonsterAttackDefences attackDefences = (MonsterAttackDefences)reader.ReadByte();
        int moveDelayMilliseconds = reader.ReadInt32();
        int attackRange = reader.ReadInt32();
        MonsterSpawnMessage message = new(objectId, monsterId, x, y, direction, dead == 1,
            ownerObjectId, owner, targetObjectId, form, pose, currentHealth, maxHealth,
            canSeeHidden != 0, viewRange, attackDefences, moveDelayMilliseconds, attackRange);
        reader.Complete();

        // An owner id of 0 needs an empty name, and a positive id needs a non-blank one, so id 5
        // fails with "" and with "  ". A MaxHealth of 0 forces CurrentHealth to 0 and leaves Dead
        // unchecked. With MaxHealth 100, Dead must hold exactly when CurrentHealth is 0, so a
        // living monster at 0/100 fails. A dead monster must use the Normal pose, a target may not
        // be the monster itself, and AttackDefences may set no bits beyond MagicAndEvasion.
        if (message.ObjectId <= 0 || message.MonsterId <= 0 || message.X < 0 || message.Y < 0
            || !Enum.IsDefined(message.Direction) || dead > 1 || message.OwnerObjectId < 0
            || (message.OwnerObjectId == 0) != string.IsNullOrEmpty(message.OwnerName)
            || message.OwnerObjectId > 0 && string.IsNullOrWhiteSpace(message.OwnerName)
            || message.TargetObjectId < 0 || message.TargetObjectId == message.ObjectId
            || !Enum.IsDefined(message.Form) || !Enum.IsDefined(message.Pose)
            || message.CurrentHealth < 0 || message.MaxHealth < 0
            || message.MaxHealth == 0 && message.CurrentHealth != 0
            || message.CurrentHealth > message.MaxHealth
            || message.MaxHealth > 0 && message.Dead != (message.CurrentHealth == 0)
            || message.Dead && message.Pose != MonsterPose.Normal
            || canSeeHidden > 1 || message.ViewRange < 0
            || (message.AttackDefences & ~MonsterAttackDefences.MagicAndEvasion) != 0
            || message.MoveDelayMilliseconds < 0 || message.AttackRange < 0)
        {
            throw new InvalidDataException("The monster spawn is invalid.");
        }

        return message;
    }
}
