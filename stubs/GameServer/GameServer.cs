// Stand-in for the PrivoRa game server: the state kept in memory and the dispatch of each client
// request to its job (Login, ExternalLogin, Characters, World, Chat, Rankings, Tickets, ItemRequests,
// Group, Guild, Trade, Mail).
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
                CastMagic(session, MagicCastRequestMessage.Read(payload));
                break;
            case NetworkMessageId.MagicChargeRequest:
                ChargeMagic(session, MagicChargeRequestMessage.Read(payload));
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
            default:
                // Shops, guilds and the other services are not part of this stand-in.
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
