/*
 * Keeps the client's copy of its group roster. A full state message replaces the list, single rows
 * insert or replace one member, location messages patch position fields in place, and Remove drops
 * members. Clear resets membership but keeps SelfCharacterId and AllowInvites.
 */
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class GroupClientState
{
    public bool InGroup;
    public long SelfCharacterId;
    public bool AllowInvites = true;
    public readonly List<GroupMemberRow> Members = [];
    /// <summary>
    /// When self is not listed, FirstOrDefault gives a default row with CharacterId 0, which the
    /// pattern rejects, so this is false.
    /// </summary>
    public bool SelfIsLeader => Members.FirstOrDefault(member => member.CharacterId == SelfCharacterId) is { CharacterId: not 0, IsLeader: true };
    /// <summary>
    /// Same guard: a roster with no leader gives null rather than an empty row.
    /// </summary>
    public GroupMemberRow? Leader => Members.FirstOrDefault(member => member.IsLeader) is { CharacterId: not 0 } leader ? leader : null;

    public void Clear()
    {
        InGroup = false;
        Members.Clear();
    }

    public void Apply(GroupStateMessage message)
    {
        InGroup = true;
        Members.Clear();
        Members.AddRange(message.Members);
        SortMembers();
    }

    public void Apply(GroupMemberRow row)
    {
        // An incoming leader row demotes every other listed leader, so afterward only that row is
        // marked leader.
        if (row.IsLeader)
        {
            for (var i = 0; i < Members.Count; i++)
            {
                if (!Members[i].IsLeader)
                    continue;
                Members[i] = Members[i] with { IsLeader = false };
            }
        }
        var index = Members.FindIndex(member => member.CharacterId == row.CharacterId);
        if (index >= 0)
            Members[index] = row;
        else
            Members.Add(row);
        SortMembers();
    }

    public void Apply(GroupMemberLocationMessage message)
    {
        var index = Members.FindIndex(member => member.CharacterId == message.CharacterId);
        // Location updates for members not in the list are ignored.
        if (index < 0)
            return;
        Members[index] = Members[index] with { MapId = message.MapId, X = message.X, Y = message.Y, IsDead = message.IsDead };
    }

    public void Remove(long characterId)
        => Members.RemoveAll(member => member.CharacterId == characterId);

    private void SortMembers()
    {
        // Leader first, then names ordinal and case-insensitive; for leader "bob" with "carl" and
        // "Alice", the order is bob, Alice, carl.
        Members.Sort((left, right) => left.IsLeader == right.IsLeader
            ? string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
            : left.IsLeader
                ? -1
                : 1);
    }
}
