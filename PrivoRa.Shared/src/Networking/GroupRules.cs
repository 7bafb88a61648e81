/*
 * Holds a group size cap of ten, plus byte codes for why a group was cleared or a member was
 * removed.
 */
namespace PrivoRa.Shared.Networking;

public static class GroupRules
{
    public const int MaximumMembers = 10;
}

public enum GroupClearReason : byte
{
    Left = 0,
    Kicked = 1,
    Disbanded = 2
}

public enum GroupMemberRemovalReason : byte
{
    Left = 0,
    Kicked = 1,
    LoggedOut = 2
}
