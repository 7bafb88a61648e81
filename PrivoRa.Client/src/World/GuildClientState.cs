/*
 * Holds the client's copy of its own guild. A full state message marks the client as in a guild
 * and replaces all fields and members. A single member row is inserted or replaced by character
 * id, and removal drops rows by id. The list is re-sorted after each apply, and Self looks up
 * SelfCharacterId in it.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class GuildClientState
{
    public bool InGuild;
    public string Name = string.Empty;
    public string Notice = string.Empty;
    public string NoticeAuthorName = string.Empty;
    public DateTime CreatedUtc;
    public readonly List<GuildMemberRow> Members = new();
    public int CreationLevel = 22;
    public long CreationGoldCost = 1000000L;
    public int MemberLimit = 50;
    public long SelfCharacterId;

    public GuildMemberRow? Self
    {
        get
        {
            // A row with CharacterId 0 counts as no match, so Self and the permission checks fail
            // for an id of 0.
            GuildMemberRow row = Members.FirstOrDefault(member => member.CharacterId == SelfCharacterId);
            return row.CharacterId == 0 ? null : row;
        }
    }

    public bool SelfHas(GuildPermissions permission)
    {
        return Self is { } row && GuildRules.HasPermission(row.Permissions, permission);
    }

    public bool SelfIsLeader => Self is { } row && (row.Permissions & GuildPermissions.Leader) != 0;

    /// <summary>
    /// SelfCharacterId and the creation and limit settings are kept; only guild contents reset.
    /// </summary>
    public void Clear()
    {
        InGuild = false;
        Name = string.Empty;
        Notice = string.Empty;
        NoticeAuthorName = string.Empty;
        CreatedUtc = default;
        Members.Clear();
    }

    public void Apply(GuildStateMessage message)
    {
        InGuild = true;
        Name = message.Name;
        Notice = message.Notice;
        NoticeAuthorName = message.NoticeAuthorName;
        CreatedUtc = message.CreatedUtc;
        Members.Clear();
        Members.AddRange(message.Members);
        SortMembers();
    }

    public void Apply(GuildMemberRow row)
    {
        // The list is re-sorted after replacing a row because its online or leader flags may have
        // changed.
        int index = Members.FindIndex(member => member.CharacterId == row.CharacterId);
        if (index >= 0)
            Members[index] = row;
        else
            Members.Add(row);

        SortMembers();
    }

    public void Remove(long characterId)
    {
        // Removing keeps the remaining order, so no sort follows; an unknown id changes nothing.
        Members.RemoveAll(member => member.CharacterId == characterId);
    }

    private void SortMembers()
    {
        Members.Sort((left, right) =>
        {
            // For example, an online non-leader sorts before an offline leader; only when online
            // status matches does the leader flag decide.
            if (left.Online != right.Online)
                return left.Online ? -1 : 1;

            bool leftLeader = (left.Permissions & GuildPermissions.Leader) != 0;
            bool rightLeader = (right.Permissions & GuildPermissions.Leader) != 0;
            if (leftLeader != rightLeader)
                return leftLeader ? -1 : 1;

            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        });
    }
}
