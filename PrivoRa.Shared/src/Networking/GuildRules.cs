/*
 * Collects guild limits and the checks for names, titles and permission flags that are built on
 * them.
 */
using System.Linq;

namespace PrivoRa.Shared.Networking;

public static class GuildRules
{
    public const int MinimumNameLength = 3;
    public const int MaximumNameLength = 20;
    public const int MaximumTitleLength = 20;
    public const int MaximumNoticeLength = 300;

    public const int MaximumRosterEntries = 250;
    public const int StorageCapacity = 80;

    public const GuildPermissions AllPermissions =
        GuildPermissions.Leader |
        GuildPermissions.EditNotice |
        GuildPermissions.AddMember |
        GuildPermissions.RemoveMember |
        GuildPermissions.EditMember |
        GuildPermissions.StoreItem |
        GuildPermissions.TakeItem;

    public const string LeaderTitle = "Leader";
    public const string DefaultMemberTitle = "Member";

    /// <summary>
    /// Any leading or trailing whitespace fails: " Abc" trims to length 3, which differs from the
    /// original length of 4. Otherwise the name must be 3 to 20 letters, digits, hyphens or
    /// underscores.
    /// </summary>
    public static bool TryNormalizeName(string value, out string normalized)
    {
        normalized = value.Trim();

        var length = normalized.Length;

        if (length is < MinimumNameLength or > MaximumNameLength ||
            normalized.Length != value.Length)
        {
            return false;
        }

        return normalized.All(static character =>
            char.IsLetterOrDigit(character) ||
            character is '-' or '_');
    }

    /// <summary>
    /// Unlike names, surrounding whitespace is just trimmed here, and what remains must be 1 to 20
    /// characters with no control characters.
    /// </summary>
    public static bool TryNormalizeTitle(
        string value,
        out string normalized)
    {
        normalized = value.Trim();

        var length = normalized.Length;

        return length is > 0 and <= MaximumTitleLength &&
            !normalized.Any(char.IsControl);
    }

    /// <summary>
    /// Any bit outside the seven known flags fails, and zero passes.
    /// </summary>
    public static bool AreDefinedPermissions(GuildPermissions permissions) =>
        (permissions &
         ~(GuildPermissions.Leader |
           GuildPermissions.EditNotice |
           GuildPermissions.AddMember |
           GuildPermissions.RemoveMember |
           GuildPermissions.EditMember |
           GuildPermissions.StoreItem |
           GuildPermissions.TakeItem)) == 0;

    /// <summary>
    /// Returns true when held shares any bit with required or with Leader, so a Leader holder
    /// passes every check, and holding one of several required flags is enough.
    /// </summary>
    public static bool HasPermission(
        GuildPermissions held,
        GuildPermissions required) =>
        (held & (required | GuildPermissions.Leader)) != 0;
}
