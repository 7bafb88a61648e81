// Stand-in for the PrivoRa game server: groups. An invitation by name reaches a player who allows
// groups and answers it; every member gets the roster (GroupState), the others' moves
// (GroupMemberLocation) and each departure; a leader who goes hands the lead to the next member,
// and a group of one is disbanded. Group chat and player inspection live here too.
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>A group: its members in joining order, the leader first.</summary>
    private sealed class Group
    {
        public List<Character> Members { get; } = [];
    }

    private readonly Dictionary<Character, Group> _groups = [];
    /// <summary>The characters that have entered the world and not left it (a portal's new map is no new entry).</summary>
    private readonly HashSet<Character> _entered = [];
    /// <summary>The invitations awaiting an answer: invitee → inviter. A newer invitation replaces an older one.</summary>
    private readonly Dictionary<Character, Character> _groupInvites = [];

    /// <summary>On entering the world: the trade switch, the mailbox counts and the guild.</summary>
    private void EnterTogether(Session session)
    {
        if (!_entered.Add(session.Character!)) return;
        session.Send(NetworkMessageId.TradeAllowState, new TradeAllowStateMessage(!_tradeRefused.Contains(session.Character!)).Write);
        SendMailboxSummary(session);
        SendGuildOnEntering(session);
    }

    /// <summary>On leaving the world: its trade ends, it leaves its group, and its guild sees it go offline.</summary>
    private void LeaveTogether(Character character)
    {
        _entered.Remove(character);
        EndTradeOf(character, TradeCloseReason.PartnerUnavailable);
        RemoveFromGroup(character, GroupMemberRemovalReason.LoggedOut);
        GuildMemberLeavesWorld(character);
    }

    private void InviteToGroup(Session session, GroupInviteMessage message)
    {
        var inviter = session.Character!;
        var invitee = FindPlaying(message.CharacterName)?.Character;
        var group = _groups.GetValueOrDefault(inviter);
        var refusal = invitee is null ? $"{message.CharacterName.Trim()} is not online."
            : invitee == inviter ? "You cannot invite yourself."
            : group is not null && group.Members[0] != inviter ? "Only the group leader may invite."
            : group is not null && group.Members.Count >= GroupRules.MaximumMembers ? $"A group holds at most {GroupRules.MaximumMembers} members."
            : _groups.ContainsKey(invitee) ? $"{invitee.Name} is already in a group."
            : !invitee.AllowGroup ? $"{invitee.Name} does not allow groups."
            : null;
        if (refusal is not null)
        {
            Notice(session, refusal);
            return;
        }
        _groupInvites[invitee!] = inviter;
        invitee!.Session!.Send(NetworkMessageId.GroupInviteReceived, new GroupInviteReceivedMessage(inviter.Name).Write);
    }

    private void AnswerGroupInvite(Session session, GroupInviteAnswerMessage message)
    {
        var invitee = session.Character!;
        if (!_groupInvites.Remove(invitee, out var inviter))
        {
            session.Log("group invite answer with no invitation; ignored");
            return;
        }
        if (inviter.Session is null)
        {
            if (message.Accept) Notice(session, $"{inviter.Name} is no longer online.");
            return;
        }
        if (!message.Accept)
        {
            Notice(inviter.Session, $"{invitee.Name} declined the group invitation.");
            return;
        }
        var group = _groups.GetValueOrDefault(inviter);
        if (group is not null && (group.Members[0] != inviter || group.Members.Count >= GroupRules.MaximumMembers) || _groups.ContainsKey(invitee))
        {
            Notice(session, "The group can no longer take you.");
            return;
        }
        if (group is null)
        {
            group = new Group();
            group.Members.Add(inviter);
            _groups[inviter] = group;
        }
        group.Members.Add(invitee);
        _groups[invitee] = group;
        var state = new GroupStateMessage(group.Members.Select(member => GroupRow(group, member)).ToArray());
        foreach (var member in group.Members)
            member.Session?.Send(NetworkMessageId.GroupState, state.Write);
    }

    private void LeaveGroup(Session session) => RemoveFromGroup(session.Character!, GroupMemberRemovalReason.Left);

    private void KickFromGroup(Session session, GroupKickMessage message)
    {
        var group = _groups.GetValueOrDefault(session.Character!);
        var member = group?.Members.FirstOrDefault(value => value.Id == message.CharacterId);
        if (group is null || group.Members[0] != session.Character)
            Notice(session, "Only the group leader may remove members.");
        else if (member is null || member == session.Character)
            Notice(session, "That character is not another member of your group.");
        else
            RemoveFromGroup(member, GroupMemberRemovalReason.Kicked);
    }

    /// <summary>
    /// The character leaves its group: it is told (unless it has logged out), the others see it go,
    /// the next member leads if it led, and a group of one is disbanded.
    /// </summary>
    private void RemoveFromGroup(Character character, GroupMemberRemovalReason reason)
    {
        _groupInvites.Remove(character);
        if (!_groups.Remove(character, out var group)) return;
        var ledGroup = group.Members[0] == character;
        group.Members.Remove(character);
        if (reason != GroupMemberRemovalReason.LoggedOut)
            character.Session?.Send(NetworkMessageId.GroupStateCleared,
                new GroupStateClearedMessage(reason == GroupMemberRemovalReason.Kicked ? GroupClearReason.Kicked : GroupClearReason.Left).Write);
        if (group.Members.Count == 1)
        {
            _groups.Remove(group.Members[0]);
            group.Members[0].Session?.Send(NetworkMessageId.GroupStateCleared, new GroupStateClearedMessage(GroupClearReason.Disbanded).Write);
            return;
        }
        foreach (var member in group.Members)
        {
            member.Session?.Send(NetworkMessageId.GroupMemberRemoved, new GroupMemberRemovedMessage(character.Id, reason).Write);
            if (ledGroup)
                member.Session?.Send(NetworkMessageId.GroupMemberUpdated, new GroupMemberUpdatedMessage(GroupRow(group, group.Members[0])).Write);
        }
    }

    /// <summary>
    /// After an accepted step the other members' maps show where the character is; a step onto a
    /// portal is told with the portal cell first, then the landing on the other map.
    /// </summary>
    private void SendGroupLocation(Character character, bool portalTransitionExpected)
    {
        if (!_groups.TryGetValue(character, out var group)) return;
        var location = new GroupMemberLocationMessage(character.Id, character.MapId, character.X, character.Y, character.Health <= 0, portalTransitionExpected);
        foreach (var member in group.Members)
            if (member != character)
                member.Session?.Send(NetworkMessageId.GroupMemberLocation, location.Write);
    }

    private static GroupMemberRow GroupRow(Group group, Character member)
    {
        var online = member.Session is not null;
        return new(member.Id, member.Name, member.Profile, member.Class, member.Gender, member.Level, group.Members[0] == member,
            member.Health <= 0, online ? member.Session!.ObjectId : 0, online ? member.MapId : 0, online ? member.X : 0, online ? member.Y : 0, online);
    }

    /// <summary>The other player's name, class, level, guild and worn equipment, while it is in the world.</summary>
    private void InspectPlayer(Session session, PlayerInspectRequestMessage message)
    {
        var target = Playing().FirstOrDefault(other => other.ObjectId == message.ObjectId);
        if (target is null)
        {
            Notice(session, "That player is no longer here.");
            return;
        }
        var character = target.Character!;
        var membership = GuildOf(character);
        session.Send(NetworkMessageId.PlayerInspectResult, new PlayerInspectResultMessage(target.ObjectId, character.Name,
            character.Class, character.Level, membership?.Guild.Name ?? string.Empty, membership?.Title ?? string.Empty, Inventory(character).Equipment).Write);
    }

    private Session? FindPlaying(string name) =>
        Playing().FirstOrDefault(other => string.Equals(other.Character!.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
