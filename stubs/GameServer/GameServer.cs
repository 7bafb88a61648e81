// Stand-in for the PrivoRa game server: the state kept in memory and the dispatch of each client
// request to its job (Login, ExternalLogin, Characters, World, Chat, Rankings, Tickets, ItemRequests, Npcs,
// Group, Guild, Trade, Mail, Mounts, Companions, GameStore, Marketplace, AutoPlay, ItemFilters, Combat, Magic).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer(AdministrativeServerSettings settings, bool updateRequired, int signInPort)
{
    private readonly List<Session> _sessions = [];
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private long _nextCharacterId;
    private long _nextObjectId;
    private long _nextLoadId;

    /// <summary>Every request is handled under this lock, so the handlers see one consistent world.</summary>
    public object Sync { get; } = new();

    public void Add(Session session) => _sessions.Add(session);

    public void Handle(Session session, InboundFrame frame)
    {
        // The client's request must be one its stage may send; anything else breaks the protocol.
        if (!ProtocolMessageRegistry.IsAllowed(frame.MessageId, MessageDirection.ClientToServer, session.Stage))
        {
            Reject(session, DisconnectReason.InvalidMessage, $"{frame.MessageId} is not accepted in stage {session.Stage}.");
            return;
        }
        try
        {
            Dispatch(session, frame.MessageId, frame.Payload);
        }
        catch (InvalidDataException exception)
        {
            Reject(session, DisconnectReason.InvalidMessage, exception.Message);
        }
    }

    private void Dispatch(Session session, NetworkMessageId messageId, byte[] payload)
    {
        if (messageId is not (NetworkMessageId.ClientPing or NetworkMessageId.ClientPong or NetworkMessageId.MovementRequest))
            session.Log($"<- {messageId}");
        switch (messageId)
        {
            case NetworkMessageId.ClientPing:
            case NetworkMessageId.ClientPong:
                session.Heartbeat(messageId, HeartbeatMessage.Read(payload));
                break;
            case NetworkMessageId.ClientHello:
                Hello(session, ClientHelloMessage.Read(payload));
                break;
            case NetworkMessageId.LoginRequest:
                Login(session, LoginRequestMessage.Read(payload));
                break;
            case NetworkMessageId.SavedLoginRequest:
                SavedLogin(session, SavedLoginRequestMessage.Read(payload));
                break;
            case NetworkMessageId.CreateAccountRequest:
                CreateAccount(session, CreateAccountRequestMessage.Read(payload));
                break;
            case NetworkMessageId.ChangePasswordRequest:
                ChangePassword(session, ChangePasswordRequestMessage.Read(payload));
                break;
            case NetworkMessageId.RequestPasswordResetRequest:
                RequestEmail(session, EmailRequestMessage.Read(payload), verification: false);
                break;
            case NetworkMessageId.RequestVerificationRequest:
                RequestEmail(session, EmailRequestMessage.Read(payload), verification: true);
                break;
            case NetworkMessageId.ResetPasswordRequest:
                ResetPassword(session, ResetPasswordRequestMessage.Read(payload));
                break;
            case NetworkMessageId.VerifyAccountRequest:
                VerifyAccount(session, TokenRequestMessage.Read(payload));
                break;
            case NetworkMessageId.ExternalLoginRequest:
                BeginExternalLogin(session, ExternalLoginRequestMessage.Read(payload));
                break;
            case NetworkMessageId.CompleteExternalLogin:
                CompleteExternalLogin(session, CompleteExternalLoginMessage.Read(payload));
                break;
            case NetworkMessageId.CancelExternalLogin:
                if (payload.Length != 0) throw new InvalidDataException("CancelExternalLogin carries no payload.");
                CancelExternalLogin(session);
                break;
            case NetworkMessageId.CreateCharacterRequest:
                CreateCharacter(session, CreateCharacterRequestMessage.Read(payload));
                break;
            case NetworkMessageId.DeleteCharacterRequest:
                DeleteCharacter(session, CharacterIdMessage.Read(payload));
                break;
            case NetworkMessageId.StartGameRequest:
                StartGame(session, StartGameRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GameLoaded:
                GameLoaded(session, GameLoadedMessage.Read(payload));
                break;
            case NetworkMessageId.MovementRequest:
                Move(session, MovementRequestMessage.Read(payload));
                break;
            case NetworkMessageId.AttackRequest:
                Attack(session, AttackRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MagicCastRequest:
                Cast(session, MagicCastRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MagicChargeRequest:
                Charge(session, MagicChargeRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MagicOpen:
                MagicOpenMessage.Read(payload);
                session.Send(NetworkMessageId.MagicState, MagicState(session.Character!).Write);
                break;
            case NetworkMessageId.MagicPreferenceChange:
                ChangeMagicPreference(session, MagicPreferenceChangeMessage.Read(payload));
                break;
            case NetworkMessageId.MagicAttackToggle:
                ToggleAttackMagic(session, MagicAttackToggleMessage.Read(payload));
                break;
            case NetworkMessageId.ReincarnationResponse:
                AnswerReincarnation(session, ReincarnationResponseMessage.Read(payload));
                break;
            case NetworkMessageId.HarvestRequest:
                Harvest(session, HarvestRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MiningRequest:
                Mine(session, MiningRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MountToggle:
                ToggleMount(session, MountToggleMessage.Read(payload));
                break;
            case NetworkMessageId.MountOpen:
                MountOpenMessage.Read(payload);
                SendMountState(session);
                break;
            case NetworkMessageId.MountPurchase:
                PurchaseMount(session, MountPurchaseMessage.Read(payload));
                break;
            case NetworkMessageId.MountUpgrade:
                UpgradeMount(session, MountUpgradeMessage.Read(payload));
                break;
            case NetworkMessageId.MountEquip:
                EquipMount(session, MountEquipMessage.Read(payload));
                break;
            case NetworkMessageId.CompanionOpen:
                CompanionOpenMessage.Read(payload);
                SendCompanionState(session);
                break;
            case NetworkMessageId.CompanionUnlock:
                UnlockCompanion(session, CompanionUnlockMessage.Read(payload));
                break;
            case NetworkMessageId.CompanionSelect:
                SelectCompanion(session, CompanionSelectMessage.Read(payload));
                break;
            case NetworkMessageId.CompanionAdopt:
                AdoptCompanion(session, CompanionAdoptMessage.Read(payload));
                break;
            case NetworkMessageId.CompanionAppearance:
                ChangeCompanionAppearance(session, CompanionAppearanceMessage.Read(payload));
                break;
            case NetworkMessageId.CompanionRerollRequest:
                RerollCompanion(session, CompanionRerollRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GameStoreRequest:
                GameStoreRequest(session, GameStoreRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MarketplaceOpen:
                MarketplaceOpenMessage.Read(payload);
                SendMarketplaceAccount(session);
                break;
            case NetworkMessageId.MarketplaceSearch:
                SearchMarketplace(session, MarketplaceSearchRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MarketplaceCreateListing:
                CreateListing(session, MarketplaceCreateListingMessage.Read(payload));
                break;
            case NetworkMessageId.MarketplaceBuy:
                BuyListing(session, MarketplaceBuyMessage.Read(payload));
                break;
            case NetworkMessageId.MarketplaceCancelListing:
                CancelListing(session, MarketplaceCancelListingMessage.Read(payload));
                break;
            case NetworkMessageId.MarketplaceHistory:
                SendMarketplaceHistory(session, MarketplaceHistoryRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GameMasterControlChange:
                ChangeGameMasterControl(session, GameMasterControlChangeMessage.Read(payload));
                break;
            case NetworkMessageId.GameMasterTeleportRequest:
                Teleport(session, GameMasterTeleportRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GroupAllowChange:
                ChangeGroupAllow(session, GroupAllowChangeMessage.Read(payload));
                break;
            case NetworkMessageId.AttackModeChange:
                ChangeAttackMode(session, AttackModeChangeMessage.Read(payload));
                break;
            case NetworkMessageId.PetModeChange:
                ChangePetMode(session, PetModeChangeMessage.Read(payload));
                break;
            case NetworkMessageId.ReviveRequest:
                ReviveRequestMessage.Read(payload);
                Revive(session);
                break;
            case NetworkMessageId.PvpLogRequest:
                SendPvpLog(session, PvpLogRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GroupInvite:
                InviteToGroup(session, GroupInviteMessage.Read(payload));
                break;
            case NetworkMessageId.GroupInviteAnswer:
                AnswerGroupInvite(session, GroupInviteAnswerMessage.Read(payload));
                break;
            case NetworkMessageId.GroupLeave:
                GroupLeaveMessage.Read(payload);
                LeaveGroup(session);
                break;
            case NetworkMessageId.GroupKick:
                KickFromGroup(session, GroupKickMessage.Read(payload));
                break;
            case NetworkMessageId.PlayerInspectRequest:
                InspectPlayer(session, PlayerInspectRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GuildCreate:
                CreateGuild(session, GuildCreateMessage.Read(payload));
                break;
            case NetworkMessageId.GuildInvite:
                InviteToGuild(session, GuildInviteMessage.Read(payload));
                break;
            case NetworkMessageId.GuildInviteAnswer:
                AnswerGuildInvite(session, GuildInviteAnswerMessage.Read(payload));
                break;
            case NetworkMessageId.GuildMemberEdit:
                EditGuildMember(session, GuildMemberEditMessage.Read(payload));
                break;
            case NetworkMessageId.GuildKick:
                KickFromGuild(session, GuildKickMessage.Read(payload));
                break;
            case NetworkMessageId.GuildLeave:
                GuildLeaveMessage.Read(payload);
                LeaveGuild(session);
                break;
            case NetworkMessageId.GuildStorageOpen:
                GuildStorageOpenMessage.Read(payload);
                OpenGuildStorage(session);
                break;
            case NetworkMessageId.GuildNoticeEdit:
                EditGuildNotice(session, GuildNoticeEditMessage.Read(payload));
                break;
            case NetworkMessageId.TradeAllowChange:
                ChangeTradeAllow(session, TradeAllowChangeMessage.Read(payload));
                break;
            case NetworkMessageId.TradeRequest:
                RequestTrade(session, TradeRequestMessage.Read(payload));
                break;
            case NetworkMessageId.TradeInviteAnswer:
                AnswerTradeInvite(session, TradeInviteAnswerMessage.Read(payload));
                break;
            case NetworkMessageId.TradeOfferItem:
                OfferTradeItem(session, TradeOfferItemMessage.Read(payload));
                break;
            case NetworkMessageId.TradeOfferGold:
                OfferTradeGold(session, TradeOfferGoldMessage.Read(payload));
                break;
            case NetworkMessageId.TradeConfirm:
                ConfirmTrade(session, TradeConfirmMessage.Read(payload));
                break;
            case NetworkMessageId.TradeClose:
                CloseTrade(session, TradeCloseMessage.Read(payload));
                break;
            case NetworkMessageId.MailboxPageRequest:
                SendMailboxPage(session, MailboxPageRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MailSend:
                SendMail(session, MailSendMessage.Read(payload));
                break;
            case NetworkMessageId.MailMarkRead:
                MarkMailRead(session, MailIdentityMessage.Read(payload));
                break;
            case NetworkMessageId.MailCollect:
                CollectMail(session, MailCollectMessage.Read(payload));
                break;
            case NetworkMessageId.MailCollectAll:
                CollectAllMail(session, MailCollectAllMessage.Read(payload));
                break;
            case NetworkMessageId.MailDelete:
                DeleteMail(session, MailIdentityMessage.Read(payload));
                break;
            case NetworkMessageId.MailDeleteAll:
                MailEmptyRequestMessage.Read(payload);
                DeleteAllMail(session);
                break;
            case NetworkMessageId.GameLogoutRequest:
                GameLogoutMessage.Read(payload);
                Logout(session);
                break;
            case NetworkMessageId.ChatSend:
                Chat(session, ChatSendMessage.Read(payload));
                break;
            case NetworkMessageId.ChangeContentLanguage:
                session.Language = ContentLanguageMessage.Read(payload).Language;
                session.Send(NetworkMessageId.ContentLanguageChanged, new ContentLanguageMessage(session.Language).Write);
                break;
            case NetworkMessageId.ClientIncidentUpload:
                ReceiveIncident(session, ClientIncidentUploadMessage.Read(payload).Report);
                break;
            case NetworkMessageId.RankingRequest:
                SendRankings(session, RankingRequestMessage.Read(payload));
                break;
            case NetworkMessageId.ObservableChange:
                ChangeObservable(session, ObservableChangeMessage.Read(payload));
                break;
            case NetworkMessageId.ObservationStart:
                StartObservation(session, ObservationStartMessage.Read(payload));
                break;
            case NetworkMessageId.ObservationLoaded:
                ObservationLoaded(session, ObservationLoadedMessage.Read(payload));
                break;
            case NetworkMessageId.UpgradeRequest:
                Upgrade(session, UpgradeRequestMessage.Read(payload));
                break;
            case NetworkMessageId.GemUseRequest:
                UseGem(session, GemUseRequestMessage.Read(payload));
                break;
            case NetworkMessageId.HermitRerollRequest:
                RerollHermit(session, HermitRerollRequestMessage.Read(payload));
                break;
            case NetworkMessageId.HermitAllocationRequest:
                AllocateHermit(session, HermitAllocationRequestMessage.Read(payload));
                break;
            case NetworkMessageId.TicketsOpen:
                TicketsOpenMessage.Read(payload);
                SendTickets(session);
                break;
            case NetworkMessageId.TicketDetailRequest:
                SendTicket(session, TicketDetailRequestMessage.Read(payload).TicketId);
                break;
            case NetworkMessageId.TicketSubmit:
                SubmitTicket(session, TicketSubmitMessage.Read(payload));
                break;
            case NetworkMessageId.TicketReply:
                ReplyToTicket(session, TicketReplyMessage.Read(payload));
                break;
            case NetworkMessageId.TicketStatusChange:
                ChangeTicketStatus(session, TicketStatusChangeMessage.Read(payload));
                break;
            case NetworkMessageId.TicketDelete:
                DeleteTicket(session, TicketDeleteMessage.Read(payload).TicketId);
                break;
            case NetworkMessageId.TicketSupportLogRequest:
                RequestTicketLogs(session, TicketSupportLogRequestMessage.Read(payload).TicketId);
                break;
            case NetworkMessageId.TicketSupportLogDecision:
                DecideTicketLogs(session, TicketSupportLogDecisionMessage.Read(payload));
                break;
            case NetworkMessageId.TicketSupportLogContentRequest:
                SendTicketLogs(session, TicketSupportLogContentRequestMessage.Read(payload).TicketId);
                break;
            case NetworkMessageId.TicketLogArchiveUpload:
                ReceiveTicketArchive(session, TicketLogArchiveUploadMessage.Read(payload));
                break;
            case NetworkMessageId.TicketLogArchiveDownload:
                SendTicketArchive(session, TicketLogArchiveDownloadMessage.Read(payload));
                break;
            case NetworkMessageId.ItemMoveRequest:
                var move = ItemMoveRequestMessage.Read(payload);
                if (!MoveGuildStorageItem(session, move)) MoveItem(session, move);
                break;
            case NetworkMessageId.ItemUseRequest:
                UseItem(session, ItemUseRequestMessage.Read(payload));
                break;
            case NetworkMessageId.BeltShortcutConfigure:
                ConfigureBelt(session, BeltShortcutConfigureMessage.Read(payload));
                break;
            case NetworkMessageId.BeltUseRequest:
                UseBelt(session, BeltUseRequestMessage.Read(payload));
                break;
            case NetworkMessageId.ItemDropRequest:
                DropItem(session, ItemDropRequestMessage.Read(payload));
                break;
            case NetworkMessageId.FloorItemPickupRequest:
                PickUp(session, FloorItemPickupRequestMessage.Read(payload));
                break;
            case NetworkMessageId.ItemLockChange:
                LockItem(session, ItemLockChangeMessage.Read(payload));
                break;
            case NetworkMessageId.NpcInteract:
                NpcInteract(session, NpcInteractMessage.Read(payload));
                break;
            case NetworkMessageId.NpcButton:
                NpcButton(session, NpcButtonMessage.Read(payload));
                break;
            case NetworkMessageId.NpcClose:
                NpcDialogueCloseMessage.Read(payload);
                NpcClose(session);
                break;
            case NetworkMessageId.NpcShopBuy:
                NpcShopBuy(session, NpcShopBuyMessage.Read(payload));
                break;
            case NetworkMessageId.NpcQuickBuyTarget:
                NpcQuickBuyTarget(session, NpcQuickBuyTargetMessage.Read(payload));
                break;
            case NetworkMessageId.NpcQuickBuy:
                NpcQuickBuyMessage.Read(payload);
                NpcQuickBuy(session);
                break;
            case NetworkMessageId.NpcQuickBuyConfirm:
                NpcQuickBuyConfirm(session, NpcQuickBuyConfirmMessage.Read(payload));
                break;
            case NetworkMessageId.NpcSellItems:
                NpcSellItems(session, NpcSellItemsMessage.Read(payload));
                break;
            case NetworkMessageId.NpcBuyBackPurchase:
                NpcBuyBackPurchase(session, NpcBuyBackPurchaseMessage.Read(payload));
                break;
            case NetworkMessageId.NpcRepairItems:
                NpcRepairItems(session, NpcRepairItemsMessage.Read(payload));
                break;
            case NetworkMessageId.AutoPotionSettingsChange:
                ChangeAutoPotion(session, AutoPotionSettingsChangeMessage.Read(payload));
                break;
            case NetworkMessageId.AutoReturnSettingsChange:
                ChangeAutoReturn(session, AutoReturnSettingsChangeMessage.Read(payload));
                break;
            case NetworkMessageId.AutoTownSettingsChange:
                ChangeAutoTown(session, AutoTownSettingsChangeMessage.Read(payload));
                break;
            case NetworkMessageId.MonsterTargetPreferenceChange:
                ChangeTargetPreference(session, MonsterTargetPreferenceChangeMessage.Read(payload));
                break;
            case NetworkMessageId.NpcTownWorkAction:
                TownWork(session, NpcTownWorkActionMessage.Read(payload));
                break;
            case NetworkMessageId.ItemFilterOpen:
                ItemFilterOpenMessage.Read(payload);
                SendItemFilters(session);
                break;
            case NetworkMessageId.DropFilterCreate:
            {
                var create = DropFilterCreateMessage.Read(payload);
                ChangeFilters(session, false, list => CreateFilter(list, create.Name, create.SourceFilterId));
                break;
            }
            case NetworkMessageId.DropFilterRename:
            {
                var rename = DropFilterRenameMessage.Read(payload);
                ChangeFilters(session, false, list => RenameFilter(list, rename.FilterId, rename.Name));
                break;
            }
            case NetworkMessageId.DropFilterSelect:
            {
                var select = DropFilterSelectMessage.Read(payload);
                ChangeFilters(session, false, list => SelectFilter(list, select.FilterId));
                break;
            }
            case NetworkMessageId.DropFilterDelete:
            {
                var delete = DropFilterDeleteMessage.Read(payload);
                ChangeFilters(session, false, list => DeleteFilter(list, delete.FilterId));
                break;
            }
            case NetworkMessageId.DropFilterChange:
            {
                var change = DropFilterChangeMessage.Read(payload);
                ChangeFilters(session, false, list => ChangeFilterRule(list, change.FilterId, change.ItemId, (byte)change.Rule,
                    type => change.Rule != DropFilterRule.SpecialOnly || ItemAddedStatRules.CanRollAddedStats(type)));
                break;
            }
            case NetworkMessageId.QuickSellFilterCreate:
            {
                var create = QuickSellFilterCreateMessage.Read(payload);
                ChangeFilters(session, true, list => CreateFilter(list, create.Name, create.SourceFilterId));
                break;
            }
            case NetworkMessageId.QuickSellFilterRename:
            {
                var rename = QuickSellFilterRenameMessage.Read(payload);
                ChangeFilters(session, true, list => RenameFilter(list, rename.FilterId, rename.Name));
                break;
            }
            case NetworkMessageId.QuickSellFilterSelect:
            {
                var select = QuickSellFilterSelectMessage.Read(payload);
                ChangeFilters(session, true, list => SelectFilter(list, select.FilterId));
                break;
            }
            case NetworkMessageId.QuickSellFilterDelete:
            {
                var delete = QuickSellFilterDeleteMessage.Read(payload);
                ChangeFilters(session, true, list => DeleteFilter(list, delete.FilterId));
                break;
            }
            case NetworkMessageId.QuickSellFilterChange:
            {
                var change = QuickSellFilterChangeMessage.Read(payload);
                ChangeFilters(session, true, list => ChangeFilterRule(list, change.FilterId, change.ItemId, (byte)change.Mode,
                    type => LootPreferenceRules.IsQuickSellModeValid(type, change.Mode)));
                break;
            }
            default:
                // The other services are not part of this stand-in.
                session.Log($"{messageId} has no stand-in service; ignored");
                break;
        }
    }

    /// <summary>Tells the client why and ends the connection once that has been sent.</summary>
    public void Reject(Session session, DisconnectReason reason, string detail)
    {
        session.Log($"disconnect {reason}: {detail}");
        session.Send(NetworkMessageId.Disconnect, new DisconnectMessage(reason, detail.Length > 200 ? detail[..200] : detail).Write);
        session.Close(immediately: false);
    }

    /// <summary>The connection has ended: its character leaves the world and its attempts end.</summary>
    public void Remove(Session session)
    {
        if (!_sessions.Remove(session)) return;
        LeaveWorld(session);
        session.Target?.Observers.Remove(session);
        session.Target = null;
        CancelExternalLogin(session);
        session.Log("closed");
    }

    /// <summary>Drops every connection without a message, as a lost network would.</summary>
    public void DropAll()
    {
        foreach (var session in _sessions.ToArray())
            session.Close(immediately: true);
    }

    public void Shutdown()
    {
        foreach (var session in _sessions.ToArray())
        {
            if (session.Target is not null)
                session.Send(NetworkMessageId.ObservationEnded, new ObservationEndedMessage(ObservationEndReason.ServerShutdown).Write);
            else
                session.Send(NetworkMessageId.Disconnect, new DisconnectMessage(DisconnectReason.ServerShutdown, "The server is shutting down.").Write);
            session.Close(immediately: false);
        }
    }

    /// <summary>The players on the map: in the Game stage, with a character, and not being closed.</summary>
    private IEnumerable<Session> Playing(Session? except = null) =>
        _sessions.Where(session => session.Stage == ConnectionStage.Game && session.Character is not null && !session.Closing && session != except);
}
