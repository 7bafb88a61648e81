/*
 * Runs whole multiplayer scenarios end to end: each test signs several accounts into a
 * StandInServer through Connection objects, sends real network messages, and expects the server's
 * replies in the order they arrive on each connection. Some replies are fed into GroupClientState,
 * GuildClientState and CharacterInventory to check what the client would show. Enter takes a fresh
 * character through the game entry sequence and consumes the frames sent on entry, including the
 * spawn frames exchanged with players already in. Restart swaps the server for one started with
 * command-line flags, so it must run before any Enter. Say and Heard pass chat through the real
 * ChatWindow and read it back from ChatReceived frames.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Players together against the stand-in game server: groups, guilds, inspection and the chat
/// channels, through the client's own network client and the client state classes that take the
/// server's answers (GroupClientState, GuildClientState, the chat window).
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class TogetherTests : IDisposable
{
    /// <summary>
    /// Every connection opened by Connect, kept so Dispose can close them all, including those of
    /// players who logged out.
    /// </summary>
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// Players who finished Enter, in entry order; Enter walks this list so each newcomer and each
    /// earlier player expect one PlayerSpawn per pair.
    /// </summary>
    private readonly List<(Connection Player, GameReadyMessage Ready)> _playing = [];
    /// <summary>Each player's bag and gold as the client keeps them.</summary>
    private readonly Dictionary<Connection, CharacterInventory> _inventories = [];
    /// <summary>
    /// Replaced by Restart; Connect always binds to whichever server is current at that moment.
    /// </summary>
    private StandInServer _server = new();

    /// <summary>
    /// Closes every connection first and the server last.
    /// </summary>
    public void Dispose()
    {
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Walks one group from invitation through roster, movement updates and group chat, to a kick
    /// that leaves the leader alone and so disbands the group.
    /// </summary>
    [Fact]
    public void Group_AnInvitationAnsweredGivesEveryMemberTheRoster_MovesAndLinesReachTheGroup_AndAKickDisbandsIt()
    {
        var (anna, annaReady) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");

        // An invite naming a character who is not online is answered with a system notice, not a
        // group message.
        anna.Send(NetworkMessageId.GroupInvite, new GroupInviteMessage("Nobody").Write);
        Assert.Equal("Nobody is not online.", Notice(anna));
        // The server echoes the new allow flag back in GroupAllowState; the expected reply is read
        // before the next request.
        bert.Send(NetworkMessageId.GroupAllowChange, new GroupAllowChangeMessage(false).Write);
        Assert.False(GroupAllowStateMessage.Read(bert.Expect(NetworkMessageId.GroupAllowState)).Allow);
        // The lowercase name still finds the player, and the refusal uses the stored spelling
        // "Bert", so name lookup ignores case.
        anna.Send(NetworkMessageId.GroupInvite, new GroupInviteMessage("bert").Write);
        Assert.Equal("Bert does not allow groups.", Notice(anna));
        bert.Send(NetworkMessageId.GroupAllowChange, new GroupAllowChangeMessage(true).Write);
        bert.Expect(NetworkMessageId.GroupAllowState);

        anna.Send(NetworkMessageId.GroupInvite, new GroupInviteMessage("Bert").Write);
        Assert.Equal("Anna", GroupInviteReceivedMessage.Read(bert.Expect(NetworkMessageId.GroupInviteReceived)).InviterName);
        // Accepting sends a full GroupState to both members; each state object needs
        // SelfCharacterId before Apply so SelfIsLeader and Leader can be computed from the roster.
        bert.Send(NetworkMessageId.GroupInviteAnswer, new GroupInviteAnswerMessage(true).Write);
        var annaGroup = new GroupClientState { SelfCharacterId = annaReady.CharacterId };
        var bertGroup = new GroupClientState { SelfCharacterId = bertReady.CharacterId };
        annaGroup.Apply(GroupStateMessage.Read(anna.Expect(NetworkMessageId.GroupState)));
        bertGroup.Apply(GroupStateMessage.Read(bert.Expect(NetworkMessageId.GroupState)));
        Assert.True(annaGroup.SelfIsLeader);
        Assert.False(bertGroup.SelfIsLeader);
        // The inviter is listed first, then the member who accepted.
        Assert.Equal(["Anna", "Bert"], bertGroup.Members.Select(member => member.Name));
        Assert.Equal(annaReady.ObjectId, bertGroup.Leader!.Value.PlayerObjectId);

        // Bert's step shows on Anna's map as well as in the world.
        bert.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(1, MapDirection.Right, 1).Write);
        var step = MovementResultMessage.Read(bert.Expect(NetworkMessageId.MovementResult));
        anna.Expect(NetworkMessageId.ObjectMovement);
        annaGroup.Apply(GroupMemberLocationMessage.Read(anna.Expect(NetworkMessageId.GroupMemberLocation)));
        // The location applied from GroupMemberLocation must equal the X and Y in the mover's own
        // MovementResult.
        Assert.Equal((step.X, step.Y), annaGroup.Members.Where(member => member.Name == "Bert").Select(member => (member.X, member.Y)).Single());

        // ChatWindow is built on graphics.Ui, so Say needs a live GraphicsDevice for its whole
        // lifetime.
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        // "!!together" is sent as group chat with the prefix stripped: both members, the speaker
        // included, hear type Group and text "together".
        Say(graphics, bert, "!!together");
        Assert.Equal((ChatMessageType.Group, "Bert", "together"), Heard(anna));
        Assert.Equal((ChatMessageType.Group, "Bert", "together"), Heard(bert));

        // Kicking one of two members leaves one player, so the kicked member gets Kicked and the
        // leader gets Disbanded.
        anna.Send(NetworkMessageId.GroupKick, new GroupKickMessage(bertReady.CharacterId).Write);
        Assert.Equal(GroupClearReason.Kicked, GroupStateClearedMessage.Read(bert.Expect(NetworkMessageId.GroupStateCleared)).Reason);
        Assert.Equal(GroupClearReason.Disbanded, GroupStateClearedMessage.Read(anna.Expect(NetworkMessageId.GroupStateCleared)).Reason);
        // With the group gone, the same prefix is refused by the server as a System line with an
        // empty sender, sent back to the speaker.
        Say(graphics, bert, "!!anyone?");
        Assert.Equal((ChatMessageType.System, "", "You are not in a group."), Heard(bert));
    }

    /// <summary>
    /// Uses three members so that a leader leaving still leaves a group of two, and tests the
    /// hand-off of the lead.
    /// </summary>
    [Fact]
    public void Group_OnlyTheLeaderInvitesOrKicks_AndALeaderWhoLeavesHandsTheLeadToTheNextMember()
    {
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");
        var (cleo, cleoReady) = Enter("cleo@example.com", "Cleo");
        // After the first Join both members receive a GroupState; these are read before the second
        // invite.
        Join(anna, bert, "Bert");
        anna.Expect(NetworkMessageId.GroupState);
        bert.Expect(NetworkMessageId.GroupState);
        // The third member joining sends a GroupState to all three; only the newcomer's copy is
        // applied, while the leader's copy is checked for three members.
        Join(anna, cleo, "Cleo");
        var cleoGroup = new GroupClientState { SelfCharacterId = cleoReady.CharacterId };
        cleoGroup.Apply(GroupStateMessage.Read(cleo.Expect(NetworkMessageId.GroupState)));
        Assert.Equal(3, GroupStateMessage.Read(anna.Expect(NetworkMessageId.GroupState)).Members.Count);
        bert.Expect(NetworkMessageId.GroupState);

        // A member who is not the leader is refused with a notice for both kick and invite.
        bert.Send(NetworkMessageId.GroupKick, new GroupKickMessage(cleoReady.CharacterId).Write);
        Assert.Equal("Only the group leader may remove members.", Notice(bert));
        bert.Send(NetworkMessageId.GroupInvite, new GroupInviteMessage("Anna").Write);
        Assert.Equal("Only the group leader may invite.", Notice(bert));

        // The leaver gets GroupStateCleared with Left; each remaining member gets
        // GroupMemberRemoved and then GroupMemberUpdated for the new leader.
        anna.Send(NetworkMessageId.GroupLeave, new GroupLeaveMessage().Write);
        Assert.Equal(GroupClearReason.Left, GroupStateClearedMessage.Read(anna.Expect(NetworkMessageId.GroupStateCleared)).Reason);
        var removed = GroupMemberRemovedMessage.Read(cleo.Expect(NetworkMessageId.GroupMemberRemoved));
        Assert.Equal(GroupMemberRemovalReason.Left, removed.Reason);
        // The client state is updated in two steps, removal first and then the promoted member's
        // record, so Leader resolves to the member who joined first.
        cleoGroup.Remove(removed.CharacterId);
        cleoGroup.Apply(GroupMemberUpdatedMessage.Read(cleo.Expect(NetworkMessageId.GroupMemberUpdated)).Member);
        Assert.Equal(bertReady.CharacterId, cleoGroup.Leader!.Value.CharacterId);
        Assert.Equal(2, cleoGroup.Members.Count);

        // A member who logs out leaves the group; a group of one is no group.
        bert.Send(NetworkMessageId.GameLogoutRequest, default(GameLogoutMessage).Write);
        // The remaining member first sees the leaver's object removed from the world, then the
        // cleared group.
        Assert.Equal(GroupClearReason.Disbanded, GroupStateClearedMessage.Read(ExpectAfterRemoval(cleo, NetworkMessageId.GroupStateCleared)).Reason);
    }

    /// <summary>
    /// Runs on a server with no flags, so its guild settings must equal a default
    /// AdministrativeServerSettings.
    /// </summary>
    [Fact]
    public void Guild_TooLowALevelIsRefused_WithTheServersSettingsSentOnEntering()
    {
        // The out parameter captures the GuildSettingsState frame that Enter reads during entry.
        var (anna, _) = Enter("ann@example.com", "Anna", out var guildSettings);
        var settings = new AdministrativeServerSettings();
        Assert.Equal((settings.GuildCreationLevel, settings.GuildCreationGoldCost, settings.GuildMemberLimit),
            (guildSettings.CreationLevel, guildSettings.CreationGoldCost, guildSettings.MemberLimit));

        anna.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("Wolves").Write);
        // A newly created character, level 1 as the inspect test shows, is refused under the
        // default settings.
        Assert.Equal(GuildCreateResult.LevelTooLow, GuildCreateResultMessage.Read(anna.Expect(NetworkMessageId.GuildCreateResult)).Result);
    }

    /// <summary>
    /// Covers founding, name rules, invitation, rank edits, notices, guild chat, inspection and a
    /// kick, with the PlayerGuildChanged name tags every player receives.
    /// </summary>
    [Fact]
    public void Guild_FoundedInvitedEditedAndNoticed_ReachesTheMembers_AndTheNameTagsFollow()
    {
        // With these --guild flags the same fresh character is allowed to found a guild.
        Restart("--guild", "1", "0");
        var (anna, annaReady) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");

        anna.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("Wolves").Write);
        // A successful creation is followed, in order, by an inventory snapshot, the GuildState
        // and the founder's PlayerGuildChanged.
        Assert.Equal(GuildCreateResult.Success, GuildCreateResultMessage.Read(anna.Expect(NetworkMessageId.GuildCreateResult)).Result);
        anna.Expect(NetworkMessageId.InventorySnapshot);
        var annaGuild = new GuildClientState { SelfCharacterId = annaReady.CharacterId };
        annaGuild.Apply(GuildStateMessage.Read(anna.Expect(NetworkMessageId.GuildState)));
        Assert.True(annaGuild.SelfIsLeader);
        Assert.Equal((annaReady.ObjectId, "Wolves"), NameTag(anna));
        // The tag change reaches a player who is not in the guild as well.
        Assert.Equal((annaReady.ObjectId, "Wolves"), NameTag(bert));

        // "wolves" is refused as NameTaken although it differs from "Wolves" only in case, so
        // guild names are compared without case.
        bert.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("wolves").Write);
        Assert.Equal(GuildCreateResult.NameTaken, GuildCreateResultMessage.Read(bert.Expect(NetworkMessageId.GuildCreateResult)).Result);
        // A name containing a space is refused as InvalidName.
        bert.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("Wolf Pack").Write);
        Assert.Equal(GuildCreateResult.InvalidName, GuildCreateResultMessage.Read(bert.Expect(NetworkMessageId.GuildCreateResult)).Result);

        anna.Send(NetworkMessageId.GuildInvite, new GuildInviteMessage("Nobody").Write);
        Assert.Equal("Nobody is not online.", Notice(anna));
        anna.Send(NetworkMessageId.GuildInvite, new GuildInviteMessage("Bert").Write);
        // The invitation carries the guild name and the inviter's name; record equality compares
        // both.
        Assert.Equal(new GuildInviteReceivedMessage("Wolves", "Anna"), GuildInviteReceivedMessage.Read(bert.Expect(NetworkMessageId.GuildInviteReceived)));
        bert.Send(NetworkMessageId.GuildInviteAnswer, new GuildInviteAnswerMessage(true).Write);
        // On acceptance the leader gets only a GuildMemberUpdated for the newcomer, while the
        // newcomer gets the full GuildState.
        annaGuild.Apply(GuildMemberUpdatedMessage.Read(anna.Expect(NetworkMessageId.GuildMemberUpdated)).Member);
        var bertGuild = new GuildClientState { SelfCharacterId = bertReady.CharacterId };
        bertGuild.Apply(GuildStateMessage.Read(bert.Expect(NetworkMessageId.GuildState)));
        Assert.Equal((bertReady.ObjectId, "Wolves"), NameTag(bert));
        Assert.Equal((bertReady.ObjectId, "Wolves"), NameTag(anna));
        Assert.Equal(2, annaGuild.Members.Count);
        // A member who has just joined does not hold EditNotice.
        Assert.False(bertGuild.SelfHas(GuildPermissions.EditNotice));

        // Granting EditNotice lets the member change the notice below; the padded title is checked
        // after the update to show the server trims it.
        anna.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(bertReady.CharacterId, " Scout ", GuildPermissions.EditNotice).Write);
        annaGuild.Apply(GuildMemberUpdatedMessage.Read(anna.Expect(NetworkMessageId.GuildMemberUpdated)).Member);
        bertGuild.Apply(GuildMemberUpdatedMessage.Read(bert.Expect(NetworkMessageId.GuildMemberUpdated)).Member);
        Assert.True(bertGuild.SelfHas(GuildPermissions.EditNotice));
        // " Scout " comes back as "Scout".
        Assert.Equal("Scout", bertGuild.Self!.Value.Title);

        // Every member, the editor included, gets the new notice with the editor's name.
        bert.Send(NetworkMessageId.GuildNoticeEdit, new GuildNoticeEditMessage("Meet at noon").Write);
        foreach (var member in new[] { anna, bert })
            Assert.Equal(new GuildNoticeChangedMessage("Meet at noon", "Bert"), GuildNoticeChangedMessage.Read(member.Expect(NetworkMessageId.GuildNoticeChanged)));

        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        // "!~" marks guild chat: "!~hello guild" reaches both members as type Guild with text
        // "hello guild".
        Say(graphics, bert, "!~hello guild");
        Assert.Equal((ChatMessageType.Guild, "Bert", "hello guild"), Heard(anna));
        Assert.Equal((ChatMessageType.Guild, "Bert", "hello guild"), Heard(bert));

        // The request uses the target's ObjectId, not the CharacterId.
        bert.Send(NetworkMessageId.PlayerInspectRequest, new PlayerInspectRequestMessage(annaReady.ObjectId).Write);
        var inspected = PlayerInspectResultMessage.Read(bert.Expect(NetworkMessageId.PlayerInspectResult));
        // The founder is reported with GuildRules.LeaderTitle as title.
        Assert.Equal(("Anna", 1, "Wolves", GuildRules.LeaderTitle), (inspected.Name, inspected.Level, inspected.GuildName, inspected.GuildTitle));

        // The kicked player gets Kicked and then an empty tag; the leader sees that empty tag
        // before its GuildMemberRemoved.
        anna.Send(NetworkMessageId.GuildKick, new GuildKickMessage(bertReady.CharacterId).Write);
        Assert.Equal(GuildClearReason.Kicked, GuildStateClearedMessage.Read(bert.Expect(NetworkMessageId.GuildStateCleared)).Reason);
        Assert.Equal((bertReady.ObjectId, ""), NameTag(bert));
        Assert.Equal((bertReady.ObjectId, ""), NameTag(anna));
        Assert.Equal(GuildMemberRemovalReason.Kicked, GuildMemberRemovedMessage.Read(anna.Expect(NetworkMessageId.GuildMemberRemoved)).Reason);
    }

    /// <summary>
    /// Checks which rank edits the server refuses and that the lead passes on when the leader
    /// leaves.
    /// </summary>
    [Fact]
    public void Guild_PermissionsBindMembers_AndALeaderWhoLeavesHandsTheLeadOn()
    {
        Restart("--guild", "1", "0");
        var (anna, annaReady) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");
        var (cleo, _) = Enter("cleo@example.com", "Cleo");
        anna.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("Wolves").Write);
        // Setup frames are consumed in the order the server sends them, so later Notice and Expect
        // calls read the right frame.
        foreach (var messageId in new[] { NetworkMessageId.GuildCreateResult, NetworkMessageId.InventorySnapshot, NetworkMessageId.GuildState, NetworkMessageId.PlayerGuildChanged })
            anna.Expect(messageId);
        bert.Expect(NetworkMessageId.PlayerGuildChanged);
        cleo.Expect(NetworkMessageId.PlayerGuildChanged);
        anna.Send(NetworkMessageId.GuildInvite, new GuildInviteMessage("Bert").Write);
        bert.Expect(NetworkMessageId.GuildInviteReceived);
        bert.Send(NetworkMessageId.GuildInviteAnswer, new GuildInviteAnswerMessage(true).Write);
        foreach (var messageId in new[] { NetworkMessageId.GuildState, NetworkMessageId.PlayerGuildChanged })
            bert.Expect(messageId);
        anna.Expect(NetworkMessageId.GuildMemberUpdated);
        anna.Expect(NetworkMessageId.PlayerGuildChanged);
        cleo.Expect(NetworkMessageId.PlayerGuildChanged);

        // A plain member may neither invite, nor edit the leader, nor make a leader.
        bert.Send(NetworkMessageId.GuildInvite, new GuildInviteMessage("Cleo").Write);
        Assert.Equal("You may not add members to the guild.", Notice(bert));
        // The member is given EditMember; the two refusals that follow show this still does not
        // reach a leader's rank or the leader permission set.
        anna.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(bertReady.CharacterId, "Officer", GuildPermissions.EditMember).Write);
        anna.Expect(NetworkMessageId.GuildMemberUpdated);
        bert.Expect(NetworkMessageId.GuildMemberUpdated);
        bert.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(annaReady.CharacterId, "Nobody", GuildPermissions.None).Write);
        Assert.Equal("A leader's rank is theirs to change.", Notice(bert));
        // Asking for GuildRules.AllPermissions counts as making a leader.
        bert.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(bertReady.CharacterId, "Chief", GuildRules.AllPermissions).Write);
        Assert.Equal("Only a leader may make or unmake a leader.", Notice(bert));
        // The only leader dropping their own leader permissions is refused.
        anna.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(annaReady.CharacterId, "Leader", GuildPermissions.EditNotice).Write);
        Assert.Equal("The guild must keep a leader.", Notice(anna));
        // One character over GuildRules.MaximumNoticeLength is refused; the notice text names the
        // limit.
        anna.Send(NetworkMessageId.GuildNoticeEdit, new GuildNoticeEditMessage(new string('x', GuildRules.MaximumNoticeLength + 1)).Write);
        Assert.Equal($"The notice holds at most {GuildRules.MaximumNoticeLength} characters.", Notice(anna));

        // The remaining member first gets the leaver's tag change, then GuildMemberRemoved with
        // Left, then GuildMemberUpdated for the heir.
        anna.Send(NetworkMessageId.GuildLeave, new GuildLeaveMessage().Write);
        Assert.Equal(GuildClearReason.Left, GuildStateClearedMessage.Read(anna.Expect(NetworkMessageId.GuildStateCleared)).Reason);
        Assert.Equal(GuildMemberRemovalReason.Left, GuildMemberRemovedMessage.Read(ExpectAfterNameTag(bert, NetworkMessageId.GuildMemberRemoved)).Reason);
        var heir = GuildMemberUpdatedMessage.Read(bert.Expect(NetworkMessageId.GuildMemberUpdated)).Member;
        // The heir is the only other member and receives AllPermissions.
        Assert.Equal((bertReady.CharacterId, GuildRules.AllPermissions), (heir.CharacterId, heir.Permissions));
    }

    /// <summary>
    /// Shows that putting into guild storage and taking out are governed separately: taking needs
    /// the TakeItem permission.
    /// </summary>
    [Fact]
    public void GuildStorage_AMemberWhoMayStorePutsAnItemIn_AndOnlyOneWhoMayTakeGetsItOut()
    {
        Restart("--guild", "1", "0");
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");
        anna.Send(NetworkMessageId.GuildCreate, new GuildCreateMessage("Wolves").Write);
        foreach (var messageId in new[] { NetworkMessageId.GuildCreateResult, NetworkMessageId.InventorySnapshot, NetworkMessageId.GuildState, NetworkMessageId.PlayerGuildChanged })
            anna.Expect(messageId);
        bert.Expect(NetworkMessageId.PlayerGuildChanged);
        anna.Send(NetworkMessageId.GuildInvite, new GuildInviteMessage("Bert").Write);
        bert.Expect(NetworkMessageId.GuildInviteReceived);
        bert.Send(NetworkMessageId.GuildInviteAnswer, new GuildInviteAnswerMessage(true).Write);
        foreach (var messageId in new[] { NetworkMessageId.GuildState, NetworkMessageId.PlayerGuildChanged })
            bert.Expect(messageId);
        anna.Expect(NetworkMessageId.GuildMemberUpdated);
        anna.Expect(NetworkMessageId.PlayerGuildChanged);
        // The first carried stack of more than one item; the move below sends the whole stack.
        var potions = _inventories[anna].Items.First(item => item.Amount > 1);

        // Moves the stack into guild storage slot 3. The mover gets the result, a fresh snapshot
        // and the storage state in that order, and the other member gets the storage state as
        // well.
        anna.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(potions.Id, ItemOwnerType.GuildStorage, 3).Write);
        Assert.Equal(ItemMoveResult.Success, ItemMoveResultMessage.Read(anna.Expect(NetworkMessageId.ItemMoveResult)).Result);
        _inventories[anna].Replace(InventorySnapshotMessage.Read(anna.Expect(NetworkMessageId.InventorySnapshot)));
        _inventories[anna].Apply(GuildStorageStateMessage.Read(anna.Expect(NetworkMessageId.GuildStorageState)));
        bert.Expect(NetworkMessageId.GuildStorageState);
        // The item has left the bag and sits in slot 3 with the same Id and amount.
        Assert.False(_inventories[anna].TryGetCarriedItem(potions.Id, out _));
        Assert.True(_inventories[anna].TryGetGuildStorage(3, out var stored));
        Assert.Equal((potions.Id, potions.Amount), (stored.Id, stored.Amount));

        bert.Send(NetworkMessageId.GuildStorageOpen, new GuildStorageOpenMessage().Write);
        _inventories[bert].Apply(GuildStorageStateMessage.Read(bert.Expect(NetworkMessageId.GuildStorageState)));
        Assert.True(_inventories[bert].TryGetGuildStorage(3, out _));
        // The lowest slot index below Capacity that no carried item uses; First throws if the bag
        // is full.
        var freeSlot = Enumerable.Range(0, _inventories[bert].Capacity).First(slot => _inventories[bert].Items.All(item => item.Slot != slot));
        bert.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(potions.Id, ItemOwnerType.CharacterInventory, freeSlot).Write);
        // Without TakeItem the move is refused with StorageUnavailable.
        Assert.Equal(ItemMoveResult.StorageUnavailable, ItemMoveResultMessage.Read(bert.Expect(NetworkMessageId.ItemMoveResult)).Result);

        // After the edit grants TakeItem, the same request succeeds.
        anna.Send(NetworkMessageId.GuildMemberEdit, new GuildMemberEditMessage(bertReady.CharacterId, "Keeper", GuildPermissions.TakeItem).Write);
        anna.Expect(NetworkMessageId.GuildMemberUpdated);
        bert.Expect(NetworkMessageId.GuildMemberUpdated);
        bert.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(potions.Id, ItemOwnerType.CharacterInventory, freeSlot).Write);
        Assert.Equal(ItemMoveResult.Success, ItemMoveResultMessage.Read(bert.Expect(NetworkMessageId.ItemMoveResult)).Result);
        _inventories[bert].Replace(InventorySnapshotMessage.Read(bert.Expect(NetworkMessageId.InventorySnapshot)));
        // The item keeps its Id and lands in the chosen slot.
        Assert.Equal(freeSlot, _inventories[bert].Items.Single(item => item.Id == potions.Id).Slot);
        // The storage state sent to the other member is now empty.
        Assert.Empty(GuildStorageStateMessage.Read(anna.Expect(NetworkMessageId.GuildStorageState)).Items);
    }

    /// <summary>
    /// Both characters start with 1000 gold: after 300 passes from the second player to the first,
    /// the assertions expect 1300 and 700.
    /// </summary>
    [Fact]
    public void Trade_OffersOfItemsAndGoldShowOnBothSides_AndWhenBothConfirmTheGoodsChangeHands()
    {
        var (anna, annaReady) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");
        var potions = _inventories[anna].Items.First(item => item.Amount > 1);

        // While the partner refuses trades, the request is closed at once with PartnerUnavailable.
        bert.Send(NetworkMessageId.TradeAllowChange, new TradeAllowChangeMessage(false).Write);
        Assert.False(TradeAllowStateMessage.Read(bert.Expect(NetworkMessageId.TradeAllowState)).Allow);
        anna.Send(NetworkMessageId.TradeRequest, new TradeRequestMessage(bertReady.ObjectId).Write);
        Assert.Equal(TradeCloseReason.PartnerUnavailable, TradeClosedMessage.Read(anna.Expect(NetworkMessageId.TradeClosed)).Reason);
        bert.Send(NetworkMessageId.TradeAllowChange, new TradeAllowChangeMessage(true).Write);
        bert.Expect(NetworkMessageId.TradeAllowState);

        anna.Send(NetworkMessageId.TradeRequest, new TradeRequestMessage(bertReady.ObjectId).Write);
        // The SessionId from the invitation identifies this trade in every later trade message.
        var invitation = TradeInviteReceivedMessage.Read(bert.Expect(NetworkMessageId.TradeInviteReceived));
        Assert.Equal("Anna", invitation.InviterName);
        bert.Send(NetworkMessageId.TradeInviteAnswer, new TradeInviteAnswerMessage(invitation.SessionId, true).Write);
        Assert.Equal("Bert", TradeStateMessage.Read(anna.Expect(NetworkMessageId.TradeState)).PartnerName);
        Assert.Equal("Anna", TradeStateMessage.Read(bert.Expect(NetworkMessageId.TradeState)).PartnerName);

        // A locked item, or one Anna does not carry, is refused, and the state stays as it was.
        var sword = _inventories[anna].Items.First(item => item.Amount == 1);
        // Locking an item makes the server send an inventory snapshot, which is read here before
        // the offers.
        anna.Send(NetworkMessageId.ItemLockChange, new ItemLockChangeMessage(sword.Id, true).Write);
        anna.Expect(NetworkMessageId.InventorySnapshot);
        // Two refusals: the locked item, and an Id from the partner's bag. Each gives the offerer
        // a notice and both players a TradeState, whose own item list stays empty.
        foreach (var (itemId, refusal) in new[] { (sword.Id, "A locked item cannot be traded."), (_inventories[bert].Items.First().Id, "Only an item you carry can be traded.") })
        {
            anna.Send(NetworkMessageId.TradeOfferItem, new TradeOfferItemMessage(invitation.SessionId, 0, itemId, 1).Write);
            Assert.Equal(refusal, Notice(anna));
            Assert.Empty(TradeStateMessage.Read(anna.Expect(NetworkMessageId.TradeState)).SelfItems);
            bert.Expect(NetworkMessageId.TradeState);
        }

        anna.Send(NetworkMessageId.TradeOfferItem, new TradeOfferItemMessage(invitation.SessionId, 0, potions.Id, 2).Write);
        anna.Expect(NetworkMessageId.TradeState);
        // The partner sees the item's definition and amount, not its Id.
        Assert.Equal((potions.ItemDefinitionId, 2), TradeStateMessage.Read(bert.Expect(NetworkMessageId.TradeState)).PartnerItems.Select(item => (item.ItemDefinitionId, item.Amount)).Single());
        bert.Send(NetworkMessageId.TradeOfferGold, new TradeOfferGoldMessage(invitation.SessionId, 300).Write);
        bert.Expect(NetworkMessageId.TradeState);
        Assert.Equal(300, TradeStateMessage.Read(anna.Expect(NetworkMessageId.TradeState)).PartnerGold);
        // Confirming sends both players a TradeState; the partner's shows PartnerConfirmed.
        anna.Send(NetworkMessageId.TradeConfirm, new TradeConfirmMessage(invitation.SessionId).Write);
        anna.Expect(NetworkMessageId.TradeState);
        Assert.True(TradeStateMessage.Read(bert.Expect(NetworkMessageId.TradeState)).PartnerConfirmed);
        // The second confirmation completes the trade. Each player then gets a snapshot first and
        // TradeClosed with Completed after it.
        bert.Send(NetworkMessageId.TradeConfirm, new TradeConfirmMessage(invitation.SessionId).Write);

        foreach (var player in new[] { anna, bert })
        {
            _inventories[player].Replace(InventorySnapshotMessage.Read(player.Expect(NetworkMessageId.InventorySnapshot)));
            Assert.Equal(new TradeClosedMessage(invitation.SessionId, TradeCloseReason.Completed), TradeClosedMessage.Read(player.Expect(NetworkMessageId.TradeClosed)));
        }
        Assert.Equal((1300L, 700L), (_inventories[anna].Gold, _inventories[bert].Gold));
        Assert.Equal(potions.Amount - 2, _inventories[anna].Items.Single(item => item.Id == potions.Id).Amount);
        // The received potions may be stacked or placed apart, so all items of that definition are
        // summed; the total is potions.Amount plus 2 because both new characters start with the
        // same bag.
        Assert.Equal(potions.Amount + 2, _inventories[bert].Items.Where(item => item.ItemDefinitionId == potions.ItemDefinitionId).Sum(item => item.Amount));
    }

    /// <summary>
    /// Checks a declined invitation and a cancelled trade, each under its own SessionId.
    /// </summary>
    [Fact]
    public void Trade_ClosingEndsItForBoth_AndADeclinedInvitationTellsTheInviter()
    {
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, bertReady) = Enter("bert@example.com", "Bert");
        anna.Send(NetworkMessageId.TradeRequest, new TradeRequestMessage(bertReady.ObjectId).Write);
        var first = TradeInviteReceivedMessage.Read(bert.Expect(NetworkMessageId.TradeInviteReceived)).SessionId;
        bert.Send(NetworkMessageId.TradeInviteAnswer, new TradeInviteAnswerMessage(first, false).Write);
        // Declining closes the session for the inviter with Declined.
        Assert.Equal(new TradeClosedMessage(first, TradeCloseReason.Declined), TradeClosedMessage.Read(anna.Expect(NetworkMessageId.TradeClosed)));

        anna.Send(NetworkMessageId.TradeRequest, new TradeRequestMessage(bertReady.ObjectId).Write);
        var second = TradeInviteReceivedMessage.Read(bert.Expect(NetworkMessageId.TradeInviteReceived)).SessionId;
        bert.Send(NetworkMessageId.TradeInviteAnswer, new TradeInviteAnswerMessage(second, true).Write);
        anna.Expect(NetworkMessageId.TradeState);
        bert.Expect(NetworkMessageId.TradeState);
        // 5000 exceeds the 1000 starting gold: a notice, then a TradeState with SelfGold still 0,
        // and a TradeState for the partner too.
        anna.Send(NetworkMessageId.TradeOfferGold, new TradeOfferGoldMessage(second, 5000).Write);
        Assert.Equal("You do not have that much gold.", Notice(anna));
        Assert.Equal(0, TradeStateMessage.Read(anna.Expect(NetworkMessageId.TradeState)).SelfGold);
        bert.Expect(NetworkMessageId.TradeState);
        // Either side may close; both players get Cancelled for that session.
        bert.Send(NetworkMessageId.TradeClose, new TradeCloseMessage(second).Write);
        foreach (var player in new[] { anna, bert })
            Assert.Equal(new TradeClosedMessage(second, TradeCloseReason.Cancelled), TradeClosedMessage.Read(player.Expect(NetworkMessageId.TradeClosed)));
    }

    [Fact]
    public void Mail_SentWithGoldAndItemsReachesTheRecipient_WhoReadsCollectsAndDeletesIt()
    {
        // These flags set the postage costs the comment at the send below adds up.
        Restart("--mail-postage", "100", "200");
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, _) = Enter("bert@example.com", "Bert");
        var potions = _inventories[anna].Items.First(item => item.Amount > 1);

        anna.Send(NetworkMessageId.MailSend, new MailSendMessage("Nobody", "Hello", "", 0, []).Write);
        // An unknown recipient is refused before any gold check.
        Assert.Equal(MailOperationResult.RecipientNotFound, MailOperationResultMessage.Read(anna.Expect(NetworkMessageId.MailOperationResult)).Result);
        anna.Send(NetworkMessageId.MailSend, new MailSendMessage("Bert", "Hello", "", 1000, []).Write);
        // 1000 gold plus the 100 postage exceeds the 1000 the sender holds, so the send is refused
        // with InsufficientGold.
        Assert.Equal(MailOperationResult.InsufficientGold, MailOperationResultMessage.Read(anna.Expect(NetworkMessageId.MailOperationResult)).Result);

        // Postage: 100, and 200 for the attachment, and the 300 gold sent.
        anna.Send(NetworkMessageId.MailSend, new MailSendMessage("bert", "Supplies", "Two potions", 300,
            [new MailAttachmentReference(ItemOwnerType.CharacterInventory, potions.Id, 2)]).Write);
        // The snapshot arrives before the operation result.
        _inventories[anna].Replace(InventorySnapshotMessage.Read(anna.Expect(NetworkMessageId.InventorySnapshot)));
        var sent = MailOperationResultMessage.Read(anna.Expect(NetworkMessageId.MailOperationResult));
        Assert.Equal((MailMutationKind.Send, MailOperationResult.Success, 1, 300L), (sent.Kind, sent.Result, sent.ItemCount, sent.GoldAmount));
        // 1000 minus 100 postage, 200 for the attachment and 300 sent leaves 400.
        Assert.Equal(400, _inventories[anna].Gold);
        // The recipient gets MailChanged with the mail's Id, the sender and the subject, then a
        // summary counting the mail as total, unread and carrying value.
        Assert.Equal(new MailChangedMessage(sent.MailId, "Anna", "Supplies", true), MailChangedMessage.Read(bert.Expect(NetworkMessageId.MailChanged)));
        var summary = MailboxSummaryMessage.Read(bert.Expect(NetworkMessageId.MailboxSummary));
        Assert.Equal((1, 1, 1), (summary.TotalMail, summary.UnreadMail, summary.ValueMail));

        bert.Send(NetworkMessageId.MailboxPageRequest, new MailboxPageRequestMessage(0).Write);
        // Page 0 holds the single mail; its one attachment has amount 2 and it is still unread.
        var mail = MailboxPageMessage.Read(bert.Expect(NetworkMessageId.MailboxPage)).Mail.Single();
        Assert.Equal(("Anna", "Two potions", 300L, 2, false), (mail.Sender, mail.Body, mail.Gold, mail.Items.Single().Amount, mail.IsRead));
        bert.Send(NetworkMessageId.MailMarkRead, new MailIdentityMessage(mail.Id).Write);
        Assert.Equal(MailOperationResult.Success, MailOperationResultMessage.Read(bert.Expect(NetworkMessageId.MailOperationResult)).Result);
        // Marking it read gives a result and then a summary with no unread mail.
        Assert.Equal(0, MailboxSummaryMessage.Read(bert.Expect(NetworkMessageId.MailboxSummary)).UnreadMail);

        // A mail that still holds its gold and items is not deleted.
        bert.Send(NetworkMessageId.MailDelete, new MailIdentityMessage(mail.Id).Write);
        // A mail still holding gold or items cannot be deleted; a summary still follows the
        // refusal.
        Assert.Equal(MailOperationResult.InvalidRequest, MailOperationResultMessage.Read(bert.Expect(NetworkMessageId.MailOperationResult)).Result);
        bert.Expect(NetworkMessageId.MailboxSummary);
        // Collecting into the inventory sends a snapshot, then the result, then a summary showing
        // no mail with value.
        bert.Send(NetworkMessageId.MailCollect, new MailCollectMessage(mail.Id, MailCollectionDestination.Inventory).Write);
        _inventories[bert].Replace(InventorySnapshotMessage.Read(bert.Expect(NetworkMessageId.InventorySnapshot)));
        Assert.Equal(MailOperationResult.Success, MailOperationResultMessage.Read(bert.Expect(NetworkMessageId.MailOperationResult)).Result);
        Assert.Equal(0, MailboxSummaryMessage.Read(bert.Expect(NetworkMessageId.MailboxSummary)).ValueMail);
        // 1000 plus the 300 gold collected.
        Assert.Equal(1300, _inventories[bert].Gold);
        Assert.Equal(potions.Amount + 2, _inventories[bert].Items.Where(item => item.ItemDefinitionId == potions.ItemDefinitionId).Sum(item => item.Amount));

        // DeleteAll reports how many mails it removed, here the single collected one.
        bert.Send(NetworkMessageId.MailDeleteAll, new MailEmptyRequestMessage().Write);
        var deleted = MailOperationResultMessage.Read(bert.Expect(NetworkMessageId.MailOperationResult));
        Assert.Equal((MailMutationKind.DeleteAll, MailOperationResult.Success, 1), (deleted.Kind, deleted.Result, deleted.MailCount));
        Assert.Equal(0, MailboxSummaryMessage.Read(bert.Expect(NetworkMessageId.MailboxSummary)).TotalMail);
    }

    /// <summary>
    /// Covers the map shout, which every player hears, and the announcement, which only a game
    /// master may send.
    /// </summary>
    [Fact]
    public void Chat_AShoutReachesEveryone_AndAnAnnouncementOnlyFromAGameMaster()
    {
        // The --admin flag takes the account that becomes game master.
        Restart("--admin", "gm@example.com");
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, _) = Enter("bert@example.com", "Bert");
        var (master, _) = Enter("gm@example.com", "Master");
        // The GameMasterStatus frame comes after everything Enter reads.
        Assert.True(GameMasterStatusMessage.Read(master.Expect(NetworkMessageId.GameMasterStatus)).IsAdmin);
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));

        // A single "!" sends a Map line: all three players, the speaker included, hear "hear me".
        Say(graphics, anna, "!hear me");
        foreach (var listener in new[] { anna, bert, master })
            Assert.Equal((ChatMessageType.Map, "Anna", "hear me"), Heard(listener));

        Say(graphics, anna, "!@attention");
        // A non-game-master's "!@" line is refused back to the speaker only.
        Assert.Equal((ChatMessageType.System, "", "Only game masters may make announcements."), Heard(anna));
        // The other player receives no frame at all within 300.
        Assert.True(bert.ReceivesNothingFor(300));
        Say(graphics, master, "!@Server restarts soon");
        foreach (var listener in new[] { anna, bert, master })
            Assert.Equal((ChatMessageType.Announcement, "Master", "Server restarts soon"), Heard(listener));
    }

    /// <summary>
    /// Disposes the current server and starts another with the given flags. Connect binds to
    /// _server, so this must come before any Enter in a test.
    /// </summary>
    private void Restart(params string[] flags)
    {
        _server.Dispose();
        _server = new StandInServer(flags);
    }

    /// <summary>
    /// Each connection is recorded so Dispose closes it.
    /// </summary>
    private Connection Connect()
    {
        var connection = new Connection(_server);
        _connections.Add(connection);
        return connection;
    }

    private (Connection Player, GameReadyMessage Ready) Enter(string account, string name) => Enter(account, name, out _);

    /// <summary>
    /// A new account and character entered into the game; the players already there and the newcomer
    /// see each other spawn.
    /// </summary>
    private (Connection Player, GameReadyMessage Ready) Enter(string account, string name, out GuildSettingsStateMessage guildSettings)
    {
        // A fresh account has exactly one character after the create request, which Single relies
        // on.
        var player = Connect();
        player.SignIn(account);
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir3, CharacterClass.Warrior, CharacterGender.Male).Write);
        player.Expect(NetworkMessageId.CreateCharacterResponse);
        var character = CharacterListMessage.Read(player.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        player.Expect(NetworkMessageId.StartGameResponse);
        // The client's stage is moved by hand before the entry frames and again after GameLoaded.
        player.Client.SetStage(ConnectionStage.GameLoading);
        // GameFlowTests.EntryFrames gives the entry frame ids in the order the server sends them;
        // each payload is kept so the needed ones can be read afterwards.
        var frames = GameFlowTests.EntryFrames.Select(messageId => (messageId, Payload: player.Expect(messageId))).ToArray();
        var ready = GameReadyMessage.Read(frames.Single(frame => frame.messageId == NetworkMessageId.GameReady).Payload);
        // The inventory gets the item definitions first and then the snapshot that uses them.
        var inventory = _inventories[player] = new CharacterInventory();
        inventory.Apply(ItemDefinitionBatchMessage.Read(frames.Single(frame => frame.messageId == NetworkMessageId.ItemDefinitionBatch).Payload));
        inventory.Replace(InventorySnapshotMessage.Read(frames.Single(frame => frame.messageId == NetworkMessageId.InventorySnapshot).Payload));
        // The LoadId from GameReady must be sent back as GameLoaded before the game-stage frames
        // below are sent.
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        foreach (var messageId in new[] { NetworkMessageId.AttackModeState, NetworkMessageId.PetModeState, NetworkMessageId.PlayerPvpState, NetworkMessageId.MagicState })
            player.Expect(messageId);
        // Trading is allowed by default and a new character's mailbox is empty.
        Assert.True(TradeAllowStateMessage.Read(player.Expect(NetworkMessageId.TradeAllowState)).Allow);
        Assert.Equal(0, MailboxSummaryMessage.Read(player.Expect(NetworkMessageId.MailboxSummary)).TotalMail);
        // Guild settings are sent on every entry; the overload without out discards them.
        guildSettings = GuildSettingsStateMessage.Read(player.Expect(NetworkMessageId.GuildSettingsState));
        // The Merchant, the Trader and the Tinker.
        for (var npc = 0; npc < 3; npc++) player.Expect(NetworkMessageId.NpcSpawn);
        player.Expect(NetworkMessageId.MonsterSpawn);
        // The newcomer sees one PlayerSpawn for each player already in, and each of those sees the
        // newcomer's spawn.
        foreach (var (other, _) in _playing)
        {
            player.Expect(NetworkMessageId.PlayerSpawn);
            other.Expect(NetworkMessageId.PlayerSpawn);
        }
        // Recorded only after all entry frames are consumed, so the next Enter pairs spawns with
        // this player too.
        _playing.Add((player, ready));
        return (player, ready);
    }

    /// <summary>The leader invites the player, who accepts.</summary>
    private static void Join(Connection leader, Connection player, string name)
    {
        // Only the invitee's GroupInviteReceived is consumed here; the GroupState frames that
        // follow acceptance are left for the caller to read.
        leader.Send(NetworkMessageId.GroupInvite, new GroupInviteMessage(name).Write);
        player.Expect(NetworkMessageId.GroupInviteReceived);
        player.Send(NetworkMessageId.GroupInviteAnswer, new GroupInviteAnswerMessage(true).Write);
    }

    /// <summary>The next frame after the leaver's ObjectRemove, which must be the given message.</summary>
    private static byte[] ExpectAfterRemoval(Connection player, NetworkMessageId messageId)
    {
        // The leaver's object leaves the world before the group message arrives.
        player.Expect(NetworkMessageId.ObjectRemove);
        return player.Expect(messageId);
    }

    /// <summary>
    /// Consumes the PlayerGuildChanged that comes first, then expects the given message.
    /// </summary>
    private static byte[] ExpectAfterNameTag(Connection player, NetworkMessageId messageId)
    {
        player.Expect(NetworkMessageId.PlayerGuildChanged);
        return player.Expect(messageId);
    }

    /// <summary>
    /// Reads one PlayerGuildChanged; `is var` always matches, so the default arm is never taken.
    /// </summary>
    private static (long ObjectId, string GuildName) NameTag(Connection player) =>
        PlayerGuildChangedMessage.Read(player.Expect(NetworkMessageId.PlayerGuildChanged)) is var tag ? (tag.ObjectId, tag.GuildName) : default;

    /// <summary>
    /// Throws InvalidDataException if the next ChatReceived is not a System line.
    /// </summary>
    private static string Notice(Connection player) =>
        ChatReceivedMessage.Read(player.Expect(NetworkMessageId.ChatReceived)) is { Type: ChatMessageType.System } notice ? notice.Text : throw new InvalidDataException("Not a notice.");

    /// <summary>The line as the chat window turns typed text into a message.</summary>
    private static void Say(GraphicsDevice graphics, Connection speaker, string text)
    {
        // A new input scope and window for each line, so no text or state carries over between
        // calls.
        var input = new UiTextInputScope();
        using var chat = new ChatWindow(graphics.Ui, InterfaceLanguage.English, null, input);
        // Both are set regardless of the speaker's real state; membership is then judged by the
        // server, as the reply after the kick shows.
        chat.SetInGroup(true);
        chat.SetInGuild(true);
        chat.OpenInput();
        input.Input(text);
        // TrySubmit turns the typed text, prefix included, into the ChatSend message; the test
        // fails if the window refuses it.
        Assert.True(chat.TrySubmit(out var message));
        speaker.Send(NetworkMessageId.ChatSend, message.Write);
    }

    /// <summary>
    /// Returns type, sender and text of the next ChatReceived; like NameTag, `is var` always
    /// matches.
    /// </summary>
    private static (ChatMessageType Type, string Sender, string Text) Heard(Connection listener) =>
        ChatReceivedMessage.Read(listener.Expect(NetworkMessageId.ChatReceived)) is var heard ? (heard.Type, heard.Sender, heard.Text) : default;
}
