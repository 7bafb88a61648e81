/*
 * Defines guild permission bits, plus byte codes for guild creation results and for clearing a
 * guild or removing a member.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Each permission is its own bit, from Leader at 1 up to TakeItem at 64. For example, EditNotice
/// combined with StoreItem is 2 + 32 = 34.
/// </summary>
[Flags]
public enum GuildPermissions : int
{
    None = 0,
    Leader = 1 << 0,
    EditNotice = 1 << 1,
    AddMember = 1 << 2,
    RemoveMember = 1 << 3,
    EditMember = 1 << 4,
    StoreItem = 1 << 5,
    TakeItem = 1 << 6
}

public enum GuildCreateResult : byte
{
    Success = 0,
    InvalidName = 1,
    NameTaken = 2,
    AlreadyInGuild = 3,
    LevelTooLow = 4,
    NotEnoughGold = 5
}

public enum GuildClearReason : byte
{
    Left = 0,
    Kicked = 1,
    Disbanded = 2
}

public enum GuildMemberRemovalReason : byte
{
    Left = 0,
    Kicked = 1,
    CharacterDeleted = 2
}
