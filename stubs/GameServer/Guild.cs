// Stand-in for the PrivoRa game server: guilds. The creation level, cost and member limit are the
// server settings (GuildSettingsState); names, titles, the notice and permissions follow Shared's
// GuildRules. Invitations by name, member edits, kicks, leaving, the notice and guild chat reach the
// members online, and every player sees the name tags change (PlayerGuildChanged). The guild's storage
// (GuildRules.StorageCapacity slots) takes bag items from members who may store and gives them back
// to members who may take, inside a safe zone as account storage is.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private sealed class Guild(string name, DateTime createdUtc)
    {
        public string Name { get; } = name;
        public DateTime CreatedUtc { get; } = createdUtc;
        public string Notice { get; set; } = string.Empty;
        public string NoticeAuthorName { get; set; } = string.Empty;
        public List<GuildMember> Members { get; } = [];
        /// <summary>The stored items, each with Owner GuildStorage and its slot.</summary>
        public List<ItemInstance> Storage { get; } = [];
    }

    private sealed class GuildMember(Guild guild, Character character, string title, GuildPermissions permissions)
    {
        public Guild Guild { get; } = guild;
        public Character Character { get; } = character;
        public string Title { get; set; } = title;
        public GuildPermissions Permissions { get; set; } = permissions;
    }

    private readonly List<Guild> _guilds = [];
    /// <summary>The guild invitations awaiting an answer: invitee → the inviting member. A newer invitation replaces an older one.</summary>
    private readonly Dictionary<Character, GuildMember> _guildInvites = [];

    private GuildMember? GuildOf(Character character) =>
        _guilds.SelectMany(guild => guild.Members).FirstOrDefault(member => member.Character == character);

    /// <summary>On entering the world: the guild settings, and the guild and own name tag of a member.</summary>
    private void SendGuildOnEntering(Session session)
    {
        session.Send(NetworkMessageId.GuildSettingsState,
            new GuildSettingsStateMessage(settings.GuildCreationLevel, settings.GuildCreationGoldCost, settings.GuildMemberLimit).Write);
        if (GuildOf(session.Character!) is not { } membership) return;
        session.Send(NetworkMessageId.GuildState, GuildState(membership.Guild).Write);
        session.Send(NetworkMessageId.PlayerGuildChanged, new PlayerGuildChangedMessage(session.ObjectId, membership.Guild.Name).Write);
        SendToGuild(membership.Guild, NetworkMessageId.GuildMemberUpdated, new GuildMemberUpdatedMessage(GuildRow(membership)).Write, session.Character);
    }

    private void CreateGuild(Session session, GuildCreateMessage message)
    {
        var character = session.Character!;
        var validName = GuildRules.TryNormalizeName(message.Name, out var name);
        var result = GuildOf(character) is not null ? GuildCreateResult.AlreadyInGuild
            : !validName ? GuildCreateResult.InvalidName
            : _guilds.Any(guild => string.Equals(guild.Name, name, StringComparison.OrdinalIgnoreCase)) ? GuildCreateResult.NameTaken
            : character.Level < settings.GuildCreationLevel ? GuildCreateResult.LevelTooLow
            : character.Gold < settings.GuildCreationGoldCost ? GuildCreateResult.NotEnoughGold
            : GuildCreateResult.Success;
        session.Log($"guild create \"{message.Name}\": {result}");
        session.Send(NetworkMessageId.GuildCreateResult, new GuildCreateResultMessage(result).Write);
        if (result != GuildCreateResult.Success) return;

        character.Gold -= settings.GuildCreationGoldCost;
        var created = new Guild(name, DateTime.UtcNow);
        created.Members.Add(new GuildMember(created, character, GuildRules.LeaderTitle, GuildRules.AllPermissions));
        _guilds.Add(created);
        _guildInvites.Remove(character);
        session.Send(NetworkMessageId.InventorySnapshot, Inventory(character).Write);
        session.Send(NetworkMessageId.GuildState, GuildState(created).Write);
        SendNameTag(session, created.Name);
    }

    private void InviteToGuild(Session session, GuildInviteMessage message)
    {
        var inviter = GuildOf(session.Character!);
        var invitee = FindPlaying(message.CharacterName)?.Character;
        var refusal = inviter is null ? "You are not in a guild."
            : !GuildRules.HasPermission(inviter.Permissions, GuildPermissions.AddMember) ? "You may not add members to the guild."
            : invitee is null ? $"{message.CharacterName.Trim()} is not online."
            : GuildOf(invitee) is not null ? $"{invitee.Name} is already in a guild."
            : inviter.Guild.Members.Count >= settings.GuildMemberLimit ? $"The guild holds at most {settings.GuildMemberLimit} members."
            : null;
        if (refusal is not null)
        {
            Notice(session, refusal);
            return;
        }
        _guildInvites[invitee!] = inviter!;
        invitee!.Session!.Send(NetworkMessageId.GuildInviteReceived, new GuildInviteReceivedMessage(inviter!.Guild.Name, inviter.Character.Name).Write);
    }

    private void AnswerGuildInvite(Session session, GuildInviteAnswerMessage message)
    {
        var invitee = session.Character!;
        if (!_guildInvites.Remove(invitee, out var inviter))
        {
            session.Log("guild invite answer with no invitation; ignored");
            return;
        }
        var guild = inviter.Guild;
        if (!message.Accept)
        {
            if (inviter.Character.Session is { } inviterSession) Notice(inviterSession, $"{invitee.Name} declined the guild invitation.");
            return;
        }
        if (!_guilds.Contains(guild) || GuildOf(invitee) is not null || guild.Members.Count >= settings.GuildMemberLimit)
        {
            Notice(session, "The guild can no longer take you.");
            return;
        }
        var member = new GuildMember(guild, invitee, GuildRules.DefaultMemberTitle, GuildPermissions.None);
        guild.Members.Add(member);
        SendToGuild(guild, NetworkMessageId.GuildMemberUpdated, new GuildMemberUpdatedMessage(GuildRow(member)).Write, invitee);
        session.Send(NetworkMessageId.GuildState, GuildState(guild).Write);
        SendNameTag(session, guild.Name);
    }

    private void EditGuildMember(Session session, GuildMemberEditMessage message)
    {
        var editor = GuildOf(session.Character!);
        var member = editor?.Guild.Members.FirstOrDefault(value => value.Character.Id == message.CharacterId);
        var leadersAfter = editor?.Guild.Members.Count(value =>
            value == member ? message.Permissions.HasFlag(GuildPermissions.Leader) : value.Permissions.HasFlag(GuildPermissions.Leader));
        var refusal = editor is null ? "You are not in a guild."
            : !GuildRules.HasPermission(editor.Permissions, GuildPermissions.EditMember) ? "You may not edit guild members."
            : member is null ? "That character is not in your guild."
            : !GuildRules.TryNormalizeTitle(message.Title, out _) ? $"A title has 1 to {GuildRules.MaximumTitleLength} characters."
            : member != editor && member.Permissions.HasFlag(GuildPermissions.Leader) ? "A leader's rank is theirs to change."
            : message.Permissions.HasFlag(GuildPermissions.Leader) != member.Permissions.HasFlag(GuildPermissions.Leader)
                && !editor.Permissions.HasFlag(GuildPermissions.Leader) ? "Only a leader may make or unmake a leader."
            : leadersAfter == 0 ? "The guild must keep a leader."
            : null;
        if (refusal is not null)
        {
            Notice(session, refusal);
            return;
        }
        GuildRules.TryNormalizeTitle(message.Title, out var title);
        (member!.Title, member.Permissions) = (title, message.Permissions);
        SendToGuild(member.Guild, NetworkMessageId.GuildMemberUpdated, new GuildMemberUpdatedMessage(GuildRow(member)).Write);
    }

    private void KickFromGuild(Session session, GuildKickMessage message)
    {
        var kicker = GuildOf(session.Character!);
        var member = kicker?.Guild.Members.FirstOrDefault(value => value.Character.Id == message.CharacterId);
        var refusal = kicker is null ? "You are not in a guild."
            : !GuildRules.HasPermission(kicker.Permissions, GuildPermissions.RemoveMember) ? "You may not remove guild members."
            : member is null || member == kicker ? "That character is not another member of your guild."
            : member.Permissions.HasFlag(GuildPermissions.Leader) ? "A leader cannot be removed."
            : null;
        if (refusal is not null)
            Notice(session, refusal);
        else
            RemoveFromGuild(member!, GuildMemberRemovalReason.Kicked);
    }

    private void LeaveGuild(Session session)
    {
        if (GuildOf(session.Character!) is { } member)
            RemoveFromGuild(member, GuildMemberRemovalReason.Left);
        else
            Notice(session, "You are not in a guild.");
    }

    /// <summary>
    /// The member goes: it is told, the others see it go, everyone sees its name tag cleared. The last
    /// leader to leave hands the lead to the longest-standing member; the last member ends the guild.
    /// </summary>
    private void RemoveFromGuild(GuildMember member, GuildMemberRemovalReason reason)
    {
        var guild = member.Guild;
        guild.Members.Remove(member);
        if (member.Character.Session is { } session)
        {
            session.Send(NetworkMessageId.GuildStateCleared,
                new GuildStateClearedMessage(reason == GuildMemberRemovalReason.Kicked ? GuildClearReason.Kicked : GuildClearReason.Left).Write);
            SendNameTag(session, string.Empty);
        }
        if (guild.Members.Count == 0)
        {
            _guilds.Remove(guild);
            foreach (var invitation in _guildInvites.Where(pair => pair.Value.Guild == guild).ToArray())
                _guildInvites.Remove(invitation.Key);
            return;
        }
        SendToGuild(guild, NetworkMessageId.GuildMemberRemoved, new GuildMemberRemovedMessage(member.Character.Id, reason).Write);
        if (!guild.Members.Any(value => value.Permissions.HasFlag(GuildPermissions.Leader)))
        {
            var heir = guild.Members[0];
            (heir.Title, heir.Permissions) = (GuildRules.LeaderTitle, GuildRules.AllPermissions);
            SendToGuild(guild, NetworkMessageId.GuildMemberUpdated, new GuildMemberUpdatedMessage(GuildRow(heir)).Write);
        }
    }

    private void EditGuildNotice(Session session, GuildNoticeEditMessage message)
    {
        var editor = GuildOf(session.Character!);
        var refusal = editor is null ? "You are not in a guild."
            : !GuildRules.HasPermission(editor.Permissions, GuildPermissions.EditNotice) ? "You may not edit the guild notice."
            : message.Notice.Length > GuildRules.MaximumNoticeLength ? $"The notice holds at most {GuildRules.MaximumNoticeLength} characters."
            : null;
        if (refusal is not null)
        {
            Notice(session, refusal);
            return;
        }
        (editor!.Guild.Notice, editor.Guild.NoticeAuthorName) = (message.Notice, editor.Character.Name);
        SendToGuild(editor.Guild, NetworkMessageId.GuildNoticeChanged, new GuildNoticeChangedMessage(message.Notice, editor.Character.Name).Write);
    }

    private void OpenGuildStorage(Session session)
    {
        if (GuildOf(session.Character!) is { } member)
            session.Send(NetworkMessageId.GuildStorageState, GuildStorageState(member.Guild).Write);
        else
            Notice(session, "You are not in a guild.");
    }

    /// <summary>
    /// A move into, out of or within the guild's storage; false for any other move. The bag item must
    /// be tradeable, unlocked and carried; the slot free (or, inside the storage, another slot).
    /// </summary>
    private bool MoveGuildStorageItem(Session session, ItemMoveRequestMessage request)
    {
        var character = session.Character!;
        var member = GuildOf(character);
        var stored = member?.Guild.Storage.FirstOrDefault(item => item.Id == request.ItemId);
        if (stored is null && request.DestinationOwnerType != ItemOwnerType.GuildStorage) return false;
        var carried = stored is null ? Bag(character).FirstOrDefault(item => item.Id == request.ItemId) : null;
        var taking = stored is not null && request.DestinationOwnerType != ItemOwnerType.GuildStorage;
        var required = taking ? GuildPermissions.TakeItem : stored is null ? GuildPermissions.StoreItem : GuildPermissions.StoreItem | GuildPermissions.TakeItem;
        var result = member is null || !InSafeZone(character) || !GuildRules.HasPermission(member.Permissions, required) ? ItemMoveResult.StorageUnavailable
            : stored is null && (carried is null || carried.IsLocked || (carried.Definition.Restrictions & ItemRestrictions.CannotTrade) != 0) ? ItemMoveResult.ItemUnavailable
            : taking && request.DestinationOwnerType != ItemOwnerType.CharacterInventory ? ItemMoveResult.InvalidDestination
            : taking && !FreeBagSlots(character).Contains(request.DestinationSlot) ? ItemMoveResult.InventoryFull
            : !taking && (request.DestinationSlot is < 0 or >= GuildRules.StorageCapacity
                || member.Guild.Storage.Any(item => item.Slot == request.DestinationSlot)) ? ItemMoveResult.InvalidDestination
            : ItemMoveResult.Success;
        session.Log($"move item {request.ItemId} to {request.DestinationOwnerType} {request.DestinationSlot}: {result}");
        session.Send(NetworkMessageId.ItemMoveResult, new ItemMoveResultMessage(result).Write);
        if (result != ItemMoveResult.Success) return true;
        var item = stored ?? carried!;
        if (taking)
        {
            member!.Guild.Storage.Remove(item);
            character.Items.Add(item);
        }
        else if (stored is null)
        {
            character.Items.Remove(item);
            member!.Guild.Storage.Add(item);
        }
        (item.Owner, item.Slot) = (request.DestinationOwnerType, request.DestinationSlot);
        SendInventory(session);
        SendToGuild(member!.Guild, NetworkMessageId.GuildStorageState, GuildStorageState(member.Guild).Write);
        return true;
    }

    /// <summary>A member leaving the world stays in the guild; the others see it go offline.</summary>
    private void GuildMemberLeavesWorld(Character character)
    {
        _guildInvites.Remove(character);
        if (GuildOf(character) is { } member)
            SendToGuild(member.Guild, NetworkMessageId.GuildMemberUpdated, new GuildMemberUpdatedMessage(GuildRow(member) with { PlayerObjectId = 0 }).Write, character);
    }

    /// <summary>The player's own name tag and everyone else's view of it.</summary>
    private void SendNameTag(Session session, string guildName)
    {
        var change = new PlayerGuildChangedMessage(session.ObjectId, guildName);
        session.Send(NetworkMessageId.PlayerGuildChanged, change.Write);
        Broadcast(session, NetworkMessageId.PlayerGuildChanged, change.Write);
    }

    private void SendToGuild(Guild guild, NetworkMessageId messageId, Action<PacketWriter> write, Character? except = null)
    {
        foreach (var member in guild.Members)
            if (member.Character != except)
                member.Character.Session?.Send(messageId, write);
    }

    private static GuildStorageStateMessage GuildStorageState(Guild guild) =>
        new([.. guild.Storage.Select(item => new StorageItemSnapshot(item.Id, item.DefinitionId, item.Slot, item.Amount, item.Durability,
            item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress))]);

    private static GuildStateMessage GuildState(Guild guild) =>
        new(guild.Name, guild.Notice, guild.NoticeAuthorName, guild.CreatedUtc, guild.Members.Select(GuildRow).ToArray());

    private static GuildMemberRow GuildRow(GuildMember member) =>
        new(member.Character.Id, member.Character.Name, member.Character.Profile, member.Character.Class, member.Character.Level,
            member.Title, member.Permissions, member.Character.Session?.ObjectId ?? 0);
}
