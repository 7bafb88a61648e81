/*
 * Carries a ranking page request with optional profile and class filters, an online-only flag and
 * a page index. Read checks every field before building the message.
 */
using System;

namespace PrivoRa.Shared.Networking;

public readonly record struct RankingRequestMessage(
    byte ProfileFilter,
    byte ClassFilter,
    bool OnlineOnly,
    int PageIndex)
{
    /// <summary>
    /// A filter byte of 255 becomes null, and any other byte is cast straight to the enum.
    /// </summary>
    public MirProfile? Profile => ProfileFilter == NoFilter ? null : (MirProfile)ProfileFilter;
    public CharacterClass? CharacterClass => ClassFilter == NoFilter ? null : (CharacterClass)ClassFilter;

    public void Write(PacketWriter writer)
    {
        writer.WriteByte(ProfileFilter);
        writer.WriteByte(ClassFilter);
        writer.WriteByte(OnlineOnly ? (byte)1 : (byte)0);
        writer.WriteInt32(PageIndex);
    }

    public static RankingRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var profile = reader.ReadByte();
        var characterClass = reader.ReadByte();
        var online = reader.ReadByte();
        var page = reader.ReadInt32();
        reader.Complete();
        // 255 passes as no filter; any other filter byte must be a defined enum member. The online
        // byte must be 0 or 1, and a negative page is rejected.
        if ((profile != NoFilter && !Enum.IsDefined((MirProfile)profile)) ||
            (characterClass != NoFilter && !Enum.IsDefined((CharacterClass)characterClass)) ||
            online > 1 || page < 0)
            throw new System.IO.InvalidDataException("The ranking request is invalid.");
        return new RankingRequestMessage(profile, characterClass, online == 1, page);
    }

    /// <summary>
    /// If a MirProfile or CharacterClass member ever had the value 255, that member would be read
    /// as no filter and could never be requested.
    /// </summary>
    private const byte NoFilter = byte.MaxValue;
}
