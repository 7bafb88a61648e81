namespace PrivoRa.Shared.Networking;

/// <summary>
/// A complete group member row.
/// </summary>
public readonly record struct GroupMemberRow(
    long CharacterId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender,
    int Level,
    bool IsLeader,
    bool IsDead,
    long PlayerObjectId,
    long MapId,
    int X,
    int Y,
    bool IsOnline)
{
    /// <summary>Writes this row into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer)
    {
        // Field order here is the wire layout and must match Read exactly; the three flags travel
        // as single 0 or 1 bytes.
        writer.WriteInt64(CharacterId);
        writer.WriteString(Name);
        writer.WriteByte((byte)Profile);
        writer.WriteByte((byte)Class);
        writer.WriteByte((byte)Gender);
        writer.WriteInt32(Level);
        writer.WriteByte((byte)(IsLeader ? 1 : 0));
        writer.WriteByte((byte)(IsDead ? 1 : 0));
        writer.WriteInt64(PlayerObjectId);
        writer.WriteInt64(MapId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)(IsOnline ? 1 : 0));
    }

    /// <summary>Reads and validates one group member row.</summary>
    public static GroupMemberRow Read(ref PacketReader reader)
    {
        var characterId = reader.ReadInt64();
        // Names longer than 80 are rejected by the reader, so writers must keep names within this
        // limit.
        var name = reader.ReadString(80);
        var profile = (MirProfile)reader.ReadByte();
        var characterClass = (CharacterClass)reader.ReadByte();
        var gender = (CharacterGender)reader.ReadByte();
        var level = reader.ReadInt32();
        var leaderByte = reader.ReadByte();
        var deadByte = reader.ReadByte();
        // Arguments are evaluated left to right, so PlayerObjectId, MapId, X and Y are read in
        // wire order. IsOnline starts false and is replaced once its byte follows.
        var row = new GroupMemberRow(characterId, name, profile, characterClass, gender, level,
            leaderByte != 0, deadByte != 0,
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), false);
        var onlineByte = reader.ReadByte();
        row = row with { IsOnline = onlineByte != 0 };

        // An online member has a player object; an offline one carries no object or position.
        var validState = row.IsOnline
            ? row.PlayerObjectId > 0
            : row.PlayerObjectId == 0 && row.MapId == 0 && row.X == 0 && row.Y == 0;

        // Flag bytes are kept raw so values other than 0 or 1 can be rejected. Otherwise any
        // nonzero byte would quietly read as true. Coordinates and MapId may be zero only for
        // online members on the map origin; negatives always fail.
        if (row.CharacterId <= 0 || string.IsNullOrWhiteSpace(row.Name) || !Enum.IsDefined(row.Profile)
            || !Enum.IsDefined(row.Class) || !Enum.IsDefined(row.Gender) || row.Level <= 0
            || leaderByte > 1 || deadByte > 1 || onlineByte > 1
            || !validState || row.MapId < 0 || row.X < 0 || row.Y < 0)
            throw new InvalidDataException("The group member row is invalid.");

        return row;
    }
}

/// <summary>
/// A client's request to invite the named character to its group.
/// </summary>
/// <param name="CharacterName">The invitee's exact active character name.</param>
public readonly record struct GroupInviteMessage(string CharacterName)
{
    /// <summary>Writes the request into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer) => writer.WriteString(CharacterName);

    /// <summary>Reads a group-invite request.</summary>
    public static GroupInviteMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Only the reader's length limit applies; an empty or blank name is accepted here, unlike
        // the invite notice.
        var message = new GroupInviteMessage(reader.ReadString(80));
        reader.Complete();
        return message;
    }
}

/// <summary>
/// Notifies a character of a pending group invite from the named inviter.
/// </summary>
/// <param name="InviterName">The inviting character's name.</param>
public readonly record struct GroupInviteReceivedMessage(string InviterName)
{
    /// <summary>Writes the notice into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer) => writer.WriteString(InviterName);

    /// <summary>Reads a group-invite notice.</summary>
    public static GroupInviteReceivedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GroupInviteReceivedMessage(reader.ReadString(80));
        reader.Complete();
        // The notice must name an inviter, so an empty or whitespace name is rejected.
        if (string.IsNullOrWhiteSpace(message.InviterName))
            throw new InvalidDataException("The group invite is invalid.");
        return message;
    }
}

/// <summary>
/// Reports whether the character permits group membership changes.
/// </summary>
/// <param name="Allow">Whether membership changes are permitted.</param>
public readonly record struct GroupAllowChangeMessage(bool Allow)
{
    /// <summary>Writes the request into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)(Allow ? 1 : 0));

    /// <summary>Reads a group-membership permission request.</summary>
    public static GroupAllowChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The flag occupies exactly one byte; Complete rejects any extra bytes.
        var value = reader.ReadByte();
        reader.Complete();
        // Only 0 and 1 are valid, so a corrupt byte cannot pass as true.
        if (value > 1)
            throw new InvalidDataException("The group allow change is invalid.");
        return new GroupAllowChangeMessage(value != 0);
    }
}

/// <summary>
/// Notifies a member of the current group permission state.
/// </summary>
/// <param name="Allow">Whether group membership changes are currently permitted.</param>
public readonly record struct GroupAllowStateMessage(bool Allow)
{
    /// <summary>Writes the notice into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)(Allow ? 1 : 0));

    /// <summary>Reads a group-membership permission notice.</summary>
    public static GroupAllowStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = reader.ReadByte();
        reader.Complete();
        // Same single-byte 0 or 1 rule as GroupAllowChangeMessage.
        if (value > 1)
            throw new InvalidDataException("The group allow state is invalid.");
        return new GroupAllowStateMessage(value != 0);
    }
}
