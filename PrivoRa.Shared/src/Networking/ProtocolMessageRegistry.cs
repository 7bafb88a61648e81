/*
 * Keeps a fixed table that maps each protocol message ID to a descriptor holding its direction and
 * the connection stages in which it may be sent. It answers whether a message is permitted and how
 * large its payload may be. CreateMessages builds the table once, when the static Messages field
 * is initialized, and nothing writes to it afterwards. The payload-size methods first check
 * IsAllowed and then apply a private per-direction size rule, returning null for anything not
 * permitted. Administrative messages are checked against separate hard-coded lists that never
 * consult the table.
 */
using System;
using System.Collections.Generic;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Every member is static and the only state is the read-only table, so callers need no setup call
/// and no particular call order.
/// </summary>
public static class ProtocolMessageRegistry
{
    /// <summary>
    /// Equals 4096 bytes. It is the default cap for client-to-server messages that are neither
    /// ping/pong nor in the 64 KiB list of GetDirectionalMaximumPayloadLength.
    /// </summary>
    private const int MaximumGameplayRequestPayloadLength = 4 * 1024;
    /// <summary>
    /// Equals 16384 bytes. It is the fallback for both administrative size methods, and also for
    /// ordinary server-to-client messages outside the 64 KiB list, so changing it moves all three
    /// limits at once.
    /// </summary>
    private const int MaximumAdministrativeControlPayloadLength = 16 * 1024;

    /// <summary>
    /// Filled during type initialization. If CreateMessages throws, for example on a duplicate ID,
    /// the first use of the class fails with a TypeInitializationException that wraps the original
    /// error. The two limits above are constants, so the order of static initializers does not
    /// affect them.
    /// </summary>
    private static readonly IReadOnlyDictionary<NetworkMessageId, MessageDescriptor> Messages = CreateMessages();

    /// <summary>
    /// Use this when an unknown ID is an expected case. It returns false instead of throwing.
    /// </summary>
    public static bool TryGet(NetworkMessageId messageId, out MessageDescriptor descriptor)
    {
        // On a miss, TryGetValue leaves descriptor at its default value. The null-forgiving mark
        // only silences nullable analysis, so callers must check the returned bool before using
        // descriptor.
        return Messages.TryGetValue(messageId, out descriptor!);
    }

    /// <summary>
    /// Use this only for IDs known to be registered. The Administrative IDs are not in the table,
    /// so passing one here fails.
    /// </summary>
    public static MessageDescriptor Get(NetworkMessageId messageId)
    {
        // The indexer on the underlying Dictionary throws KeyNotFoundException for an unregistered
        // ID instead of returning null.
        return Messages[messageId];
    }

    /// <summary>
    /// Ignores the connection stage. The result is true only when the ID is registered and its
    /// registered direction matches. For example, LoginRequest with ClientToServer gives true,
    /// LoginRequest with ServerToClient gives false, and any Administrative ID gives false.
    /// </summary>
    public static bool IsAllowed(NetworkMessageId messageId, MessageDirection direction)
    {
        return TryGet(messageId, out MessageDescriptor descriptor) && descriptor.Direction == direction;
    }

    /// <summary>
    /// The stage-aware form of the check. The descriptor's own Allows method decides whether the
    /// given stage is accepted for that message.
    /// </summary>
    public static bool IsAllowed(NetworkMessageId messageId, MessageDirection direction, ConnectionStage stage)
    {
        // The && chain short-circuits, so Allows runs only on a registered descriptor whose
        // direction already matches.
        return TryGet(messageId, out MessageDescriptor descriptor)
            && descriptor.Direction == direction
            && descriptor.Allows(stage);
    }

    /// <summary>
    /// Null means the message may not travel in that direction at all. Callers should reject such a
    /// frame rather than treat null as "no limit".
    /// </summary>
    public static int? GetMaximumPayloadLength(NetworkMessageId messageId, MessageDirection direction)
    {
        // The size comes from the direction rule alone, after the registration and direction
        // check. For example, MovementRequest with ClientToServer yields 4096, while
        // MovementRequest with ServerToClient yields null because it is registered only as a
        // client message.
        return IsAllowed(messageId, direction) ? GetDirectionalMaximumPayloadLength(messageId, direction) : null;
    }

    /// <summary>
    /// The limit returned never depends on the stage. The stage only decides whether a limit is
    /// returned at all or null.
    /// </summary>
    public static int? GetMaximumPayloadLength(
        NetworkMessageId messageId,
        MessageDirection direction,
        ConnectionStage stage)
    {
        // A message that passes the stage-less overload can still get null here if its
        // descriptor's Allows rejects the current stage.
        return IsAllowed(messageId, direction, stage)
            ? GetDirectionalMaximumPayloadLength(messageId, direction)
            : null;
    }

    /// <summary>
    /// Used for the administrative channel instead of the registry. It is a fixed list of
    /// server-to-client IDs, and only ServerPing and ServerPong also appear in the table.
    /// </summary>
    public static bool IsAdministrativeServerMessage(NetworkMessageId messageId)
    {
        return messageId is NetworkMessageId.ServerPong
            or NetworkMessageId.ServerPing
            or NetworkMessageId.AdministrativeHelloResponse
            or NetworkMessageId.AdministrativeMutationRejected
            or NetworkMessageId.AdministrativeDataSnapshot
            or NetworkMessageId.AdministrativeDelta
            or NetworkMessageId.AdministrativeCascadePreview
            or NetworkMessageId.AdministrativeServerSettingsResponse
            or NetworkMessageId.AdministrativeServerSettingsUpdated
            or NetworkMessageId.AdministrativeMarketplaceResult
            or NetworkMessageId.AdministrativeMarketplaceCancelled
            or NetworkMessageId.AdministrativeMailResult
            or NetworkMessageId.AdministrativeMailHistoryResult
            or NetworkMessageId.AdministrativeTicketMutationBatchResult
            or NetworkMessageId.AdministrativeTicketSupportLogContentResult
            or NetworkMessageId.AdministrativeClientIncidentsResult;
    }

    /// <summary>
    /// The authenticated flag switches between two disjoint sets, apart from ping and pong. Before
    /// authentication only ClientPing, ClientPong and AdministrativeHello pass. After
    /// authentication AdministrativeHello is refused and the request IDs below are accepted
    /// instead.
    /// </summary>
    public static bool IsAdministrativeClientMessage(NetworkMessageId messageId, bool authenticated)
    {
        // AdministrativeHello appears only in the unauthenticated branch, so a repeated hello on
        // an authenticated connection yields false.
        return authenticated
            ? messageId is NetworkMessageId.ClientPing
                or NetworkMessageId.ClientPong
                or NetworkMessageId.AdministrativeDataRequest
                or NetworkMessageId.AdministrativePropertyBatch
                or NetworkMessageId.AdministrativeCascadePreviewRequest
                or NetworkMessageId.AdministrativeServerSettingsRequest
                or NetworkMessageId.AdministrativeServerSettingsUpdate
                or NetworkMessageId.AdministrativeMarketplaceRequest
                or NetworkMessageId.AdministrativeMarketplaceCancel
                or NetworkMessageId.AdministrativeMailSend
                or NetworkMessageId.AdministrativeMailHistoryRequest
                or NetworkMessageId.AdministrativeTicketMutationBatch
                or NetworkMessageId.AdministrativeTicketSupportLogContentRequest
                or NetworkMessageId.AdministrativeClientIncidentsRequest
            : messageId is NetworkMessageId.ClientPing
                or NetworkMessageId.ClientPong
                or NetworkMessageId.AdministrativeHello;
    }

    /// <summary>
    /// Returns null for any ID that IsAdministrativeClientMessage refuses in the current
    /// authentication state, so the size check also enforces the allowed set.
    /// </summary>
    public static int? GetAdministrativeClientPayloadLength(NetworkMessageId messageId, bool authenticated)
    {
        // Examples: AdministrativeHello when unauthenticated gives 1024.
        // AdministrativePropertyBatch when authenticated gives 8 × 1024 × 1024 = 8388608.
        // AdministrativeMailSend gives the 16384 fallback. The AdministrativeHello arm is reached
        // only when authenticated is false, because the gate above rejects it otherwise.
        return IsAdministrativeClientMessage(messageId, authenticated)
            ? messageId switch
            {
                NetworkMessageId.AdministrativeHello => 1024,
                NetworkMessageId.ClientPing or NetworkMessageId.ClientPong => sizeof(long),
                NetworkMessageId.AdministrativePropertyBatch
                    or NetworkMessageId.AdministrativeTicketMutationBatch => 8 * 1024 * 1024,
                _ => MaximumAdministrativeControlPayloadLength
            }
            : null;
    }

    /// <summary>
    /// Unlike the client variant there is no authentication flag. Any listed server ID gets a size
    /// whatever the state of the connection.
    /// </summary>
    public static int? GetAdministrativeServerPayloadLength(NetworkMessageId messageId)
    {
        // Snapshot, delta, marketplace result, mail history, support-log content and incident
        // results get 8388608 bytes. Ping and pong get 8. Every other listed ID, such as
        // AdministrativeHelloResponse or AdministrativeMailResult, falls through to 16384.
        return IsAdministrativeServerMessage(messageId)
            ? messageId switch
            {
                NetworkMessageId.ServerPong or NetworkMessageId.ServerPing => sizeof(long),
                NetworkMessageId.AdministrativeDataSnapshot or NetworkMessageId.AdministrativeDelta or NetworkMessageId.AdministrativeMarketplaceResult or NetworkMessageId.AdministrativeMailHistoryResult => 8 * 1024 * 1024,
                NetworkMessageId.AdministrativeTicketSupportLogContentResult
                    or NetworkMessageId.AdministrativeClientIncidentsResult => 8 * 1024 * 1024,
                _ => MaximumAdministrativeControlPayloadLength
            }
            : null;
    }

    /// <summary>
    /// Performs no registration check of its own. Both GetMaximumPayloadLength overloads call it
    /// only after IsAllowed succeeds, so an ID arriving here always matches the given direction. An
    /// ID listed under the other direction's branch never reaches that branch.
    /// </summary>
    private static int GetDirectionalMaximumPayloadLength(NetworkMessageId messageId, MessageDirection direction)
    {
        // Any direction value other than ClientToServer takes the server-to-client rules below.
        if (direction == MessageDirection.ClientToServer)
        {
            // Ping and pong carry room for exactly one long, which is 8 bytes, in either
            // direction.
            if (messageId is NetworkMessageId.ClientPing or NetworkMessageId.ClientPong)
            {
                return sizeof(long);
            }

            // Five upload-style client messages get 64 × 1024 = 65536 bytes and everything else
            // gets 4096. For example, ClientIncidentUpload yields 65536 and ChatSend yields 4096.
            return messageId
                is NetworkMessageId.NpcSellItems
                or NetworkMessageId.NpcQuickBuyConfirm
                or NetworkMessageId.TicketSupportLogDecision
                or NetworkMessageId.ClientIncidentUpload
                or NetworkMessageId.TicketLogArchiveUpload
                    ? 64 * 1024
                    : MaximumGameplayRequestPayloadLength;
        }

        // Same 8-byte rule as the client branch, for the server side of the heartbeat.
        if (messageId is NetworkMessageId.ServerPong or NetworkMessageId.ServerPing)
        {
            return sizeof(long);
        }

        // Bulk server messages get 65536 bytes and all others fall back to the administrative
        // 16384. For example, InventorySnapshot yields 65536 and MovementResult yields 16384.
        // Adding a large new server message requires listing it here, or it is capped at 16384.
        return messageId
            is NetworkMessageId.WorldMapHistoryBatch
            or NetworkMessageId.WorldPortalRemovalBatch
            or NetworkMessageId.WorldPortalChunk
            or NetworkMessageId.MonsterDefinitionBatch
            or NetworkMessageId.AccountBestiaryBatch
            or NetworkMessageId.InventorySnapshot
            or NetworkMessageId.ItemDefinitionBatch
            or NetworkMessageId.NpcPage
            or NetworkMessageId.NpcShopState
            or NetworkMessageId.NpcSellState
            or NetworkMessageId.NpcQuickBuyPreview
            or NetworkMessageId.NpcRepairState
            or NetworkMessageId.WorldNpcPlacementBatch
            or NetworkMessageId.WorldMapMonsterBatch
            or NetworkMessageId.MountState
            or NetworkMessageId.MagicState
            or NetworkMessageId.HarvestManifest
            or NetworkMessageId.GameMasterMapPlayers
            or NetworkMessageId.TicketList
            or NetworkMessageId.TicketDetail
            or NetworkMessageId.GuildState
            or NetworkMessageId.GuildStorageState
            or NetworkMessageId.TradeState
            or NetworkMessageId.MarketplaceAccountState
            or NetworkMessageId.MarketplaceSearchResult
            or NetworkMessageId.MarketplaceHistoryResult
            or NetworkMessageId.MailboxPage
            or NetworkMessageId.CompanionState
            or NetworkMessageId.ObservationFrame
            or NetworkMessageId.TicketSupportLogContent
            or NetworkMessageId.NpcBuyBackState
            or NetworkMessageId.TicketLogArchiveResult
                ? 64 * 1024
                : MaximumAdministrativeControlPayloadLength;
    }

    /// <summary>
    /// Builds the registry once. A message ID that does not appear in this list is refused by every
    /// IsAllowed call and gets no payload limit.
    /// </summary>
    private static IReadOnlyDictionary<NetworkMessageId, MessageDescriptor> CreateMessages()
    {
        // Stage set for messages accepted only once the game is fully running.
        ConnectionStages game = ConnectionStages.Game;
        // Also accepts the loading stage. Client requests and the server's initial state snapshots
        // that may be exchanged before loading finishes use it.
        ConnectionStages gameplay = ConnectionStages.GameLoading | ConnectionStages.Game;
        // Adds character selection to the gameplay stages. It is used by the world and monster
        // knowledge stream and by incident uploads, which may begin before a game starts.
        ConnectionStages knowledge = ConnectionStages.CharacterSelection | ConnectionStages.GameLoading | ConnectionStages.Game;
        // Covers both the observation loading stage and active observing, and is used for the
        // observation ready, ended and frame messages.
        ConnectionStages observation = ConnectionStages.ObservationLoading | ConnectionStages.Observing;
        // Covers Login, CharacterSelection and Game but not GameLoading. Ranking requests and
        // pages are therefore refused while a game is still loading.
        ConnectionStages ranking = ConnectionStages.Login | ConnectionStages.CharacterSelection | ConnectionStages.Game;
        // Every stage from Login through Game. It is used only for the content-language change and
        // its reply.
        ConnectionStages signedIn = ConnectionStages.Login | ConnectionStages.CharacterSelection | ConnectionStages.GameLoading | ConnectionStages.Game;

        // Entry order has no effect on lookup, and each ID may appear only once. Many client
        // requests use gameplay while their server results use game. For example, MovementRequest
        // is accepted during loading but MovementResult only in Game.
        MessageDescriptor[] descriptors =
        [
            Client(NetworkMessageId.ClientHello, ConnectionStages.Handshake),
            Server(NetworkMessageId.ServerHello, ConnectionStages.Handshake),
            Server(NetworkMessageId.UpdateRequired, ConnectionStages.Handshake),
            Server(NetworkMessageId.Disconnect, ConnectionStages.All),
            Client(NetworkMessageId.ClientPing, ConnectionStages.All),
            Server(NetworkMessageId.ServerPong, ConnectionStages.All),
            Server(NetworkMessageId.ServerPing, ConnectionStages.All),
            Client(NetworkMessageId.ClientPong, ConnectionStages.All),
            Client(NetworkMessageId.LoginRequest, ConnectionStages.Login),
            Client(NetworkMessageId.ExternalLoginRequest, ConnectionStages.Login),
            Server(NetworkMessageId.ExternalLoginResponse, ConnectionStages.Login),
            Client(NetworkMessageId.SavedLoginRequest, ConnectionStages.Login),
            Server(NetworkMessageId.SavedLogin, ConnectionStages.Login),
            Client(NetworkMessageId.CancelExternalLogin, ConnectionStages.Login),
            Client(NetworkMessageId.CompleteExternalLogin, ConnectionStages.Login),
            Client(NetworkMessageId.RevokeSavedLogin, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.SavedLoginRevoked, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.LoginResponse, ConnectionStages.Login),
            Client(NetworkMessageId.CreateAccountRequest, ConnectionStages.Login),
            Server(NetworkMessageId.CreateAccountResponse, ConnectionStages.Login),
            Client(NetworkMessageId.ChangePasswordRequest, ConnectionStages.Login),
            Server(NetworkMessageId.ChangePasswordResponse, ConnectionStages.Login),
            Client(NetworkMessageId.RequestPasswordResetRequest, ConnectionStages.Login),
            Server(NetworkMessageId.RequestPasswordResetResponse, ConnectionStages.Login),
            Client(NetworkMessageId.ResetPasswordRequest, ConnectionStages.Login),
            Server(NetworkMessageId.ResetPasswordResponse, ConnectionStages.Login),
            Client(NetworkMessageId.RequestVerificationRequest, ConnectionStages.Login),
            Server(NetworkMessageId.RequestVerificationResponse, ConnectionStages.Login),
            Client(NetworkMessageId.VerifyAccountRequest, ConnectionStages.Login),
            Server(NetworkMessageId.VerifyAccountResponse, ConnectionStages.Login),
            Server(NetworkMessageId.CharacterList, ConnectionStages.CharacterSelection),
            Client(NetworkMessageId.CreateCharacterRequest, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.CreateCharacterResponse, ConnectionStages.CharacterSelection),
            Client(NetworkMessageId.DeleteCharacterRequest, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.DeleteCharacterResponse, ConnectionStages.CharacterSelection),
            Client(NetworkMessageId.StartGameRequest, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.StartGameResponse, ConnectionStages.CharacterSelection),
            Server(NetworkMessageId.GameReady, gameplay),
            Client(NetworkMessageId.GameLoaded, ConnectionStages.GameLoading),
            Client(NetworkMessageId.MovementRequest, gameplay),
            Server(NetworkMessageId.MovementResult, game),
            Server(NetworkMessageId.WorldKnowledgeBegin, knowledge),
            Server(NetworkMessageId.WorldMapHistoryBatch, knowledge),
            Server(NetworkMessageId.WorldPortalRemovalBatch, knowledge),
            Server(NetworkMessageId.WorldPortalChunk, knowledge),
            Server(NetworkMessageId.WorldNpcPlacementBatch, knowledge),
            Server(NetworkMessageId.WorldMapMonsterBatch, knowledge),
            Server(NetworkMessageId.WorldKnowledgeReady, knowledge),
            Server(NetworkMessageId.MonsterKnowledgeBegin, knowledge),
            Server(NetworkMessageId.MonsterDefinitionBatch, knowledge),
            Server(NetworkMessageId.AccountBestiaryBatch, knowledge),
            Server(NetworkMessageId.MonsterKnowledgeReady, knowledge),
            Server(NetworkMessageId.MonsterSpawn, game),
            Server(NetworkMessageId.TemporaryPlayerSpawn, game),
            Server(NetworkMessageId.ObjectRemove, game),
            Server(NetworkMessageId.ObjectMovement, game),
            Server(NetworkMessageId.MonsterOwnerChanged, game),
            Server(NetworkMessageId.MonsterTargetChanged, game),
            Server(NetworkMessageId.MonsterFormChanged, game),
            Client(NetworkMessageId.AttackRequest, gameplay),
            Server(NetworkMessageId.AttackResult, game),
            Server(NetworkMessageId.ObjectCombatAction, game),
            Server(NetworkMessageId.PlayerVitals, game),
            Server(NetworkMessageId.DamageEvent, game),
            Server(NetworkMessageId.PlayerDeath, game),
            Client(NetworkMessageId.ReviveRequest, gameplay),
            Server(NetworkMessageId.InventorySnapshot, gameplay),
            Server(NetworkMessageId.ItemDefinitionBatch, gameplay),
            Client(NetworkMessageId.ItemMoveRequest, gameplay),
            Client(NetworkMessageId.ItemLockChange, game),
            Server(NetworkMessageId.ItemMoveResult, gameplay),
            Server(NetworkMessageId.PlayerAppearance, game),
            Client(NetworkMessageId.GameLogoutRequest, gameplay),
            Server(NetworkMessageId.GameLogoutResponse, gameplay),
            Server(NetworkMessageId.PlayerProgression, game),
            Client(NetworkMessageId.ChatSend, game),
            Server(NetworkMessageId.ChatReceived, game),
            Server(NetworkMessageId.SafeZoneAccess, gameplay),
            Server(NetworkMessageId.SafeZoneGeometry, gameplay),
            Server(NetworkMessageId.NpcSpawn, game),
            Server(NetworkMessageId.NpcNameChanged, game),
            Client(NetworkMessageId.NpcInteract, gameplay),
            Client(NetworkMessageId.NpcButton, gameplay),
            Server(NetworkMessageId.NpcPage, game),
            Client(NetworkMessageId.NpcClose, gameplay),
            Server(NetworkMessageId.NpcGuide, game),
            Server(NetworkMessageId.QuickBuyTargetsSnapshot, gameplay),
            Server(NetworkMessageId.NpcDialogueClosed, game),
            Server(NetworkMessageId.NpcShopState, game),
            Client(NetworkMessageId.NpcShopBuy, gameplay),
            Client(NetworkMessageId.NpcQuickBuyTarget, gameplay),
            Client(NetworkMessageId.NpcQuickBuy, gameplay),
            Server(NetworkMessageId.NpcQuickBuyPreview, game),
            Client(NetworkMessageId.NpcQuickBuyConfirm, gameplay),
            Server(NetworkMessageId.NpcShopClosed, game),
            Server(NetworkMessageId.NpcSellState, game),
            Client(NetworkMessageId.NpcSellItems, gameplay),
            Server(NetworkMessageId.NpcSellClosed, game),
            Server(NetworkMessageId.NpcBuyBackState, game),
            Client(NetworkMessageId.NpcBuyBackPurchase, gameplay),
            Client(NetworkMessageId.HermitAllocationRequest, game),
            Server(NetworkMessageId.HermitAllocationResult, game),
            Server(NetworkMessageId.HermitProgression, gameplay),
            Client(NetworkMessageId.GameStoreRequest, game),
            Server(NetworkMessageId.GameStoreState, game),
            Client(NetworkMessageId.HermitRerollRequest, game),
            Server(NetworkMessageId.HermitRerollState, game),
            Server(NetworkMessageId.NpcRepairState, game),
            Client(NetworkMessageId.NpcRepairItems, gameplay),
            Server(NetworkMessageId.NpcRepairClosed, game),
            Client(NetworkMessageId.ItemUseRequest, gameplay),
            Server(NetworkMessageId.ItemUseResult, gameplay),
            Server(NetworkMessageId.ActiveItemEffects, gameplay),
            Server(NetworkMessageId.AutoPotionSettingsSnapshot, gameplay),
            Client(NetworkMessageId.AutoPotionSettingsChange, gameplay),
            Server(NetworkMessageId.AutoReturnSettingsSnapshot, gameplay),
            Client(NetworkMessageId.AutoReturnSettingsChange, gameplay),
            Server(NetworkMessageId.AutoTownSettingsSnapshot, gameplay),
            Client(NetworkMessageId.AutoTownSettingsChange, gameplay),
            Server(NetworkMessageId.MonsterTargetPreferencesSnapshot, gameplay),
            Client(NetworkMessageId.MonsterTargetPreferenceChange, game),
            Client(NetworkMessageId.PvpLogRequest, game),
            Server(NetworkMessageId.PvpLogPage, game),
            Client(NetworkMessageId.RankingRequest, ranking),
            Server(NetworkMessageId.RankingPage, ranking),
            Client(NetworkMessageId.ObservableChange, game),
            Server(NetworkMessageId.ObservableState, gameplay),
            Client(NetworkMessageId.ObservationStart, ConnectionStages.Login),
            Server(NetworkMessageId.ObservationStartResult, ConnectionStages.Login | ConnectionStages.ObservationLoading),
            Server(NetworkMessageId.ObservationReady, observation),
            Client(NetworkMessageId.ObservationLoaded, ConnectionStages.ObservationLoading),
            Server(NetworkMessageId.ObservationEnded, observation),
            Server(NetworkMessageId.ObservationFrame, observation),
            Server(NetworkMessageId.PlayerRankingChanged, game),
            Client(NetworkMessageId.NpcTownWorkAction, game),
            Server(NetworkMessageId.NpcTownWorkActionResult, game),
            Client(NetworkMessageId.ItemFilterOpen, gameplay),
            Server(NetworkMessageId.ItemFilterState, game),
            Client(NetworkMessageId.DropFilterChange, gameplay),
            Client(NetworkMessageId.DropFilterSelect, game),
            Client(NetworkMessageId.DropFilterCreate, game),
            Client(NetworkMessageId.DropFilterDelete, game),
            Client(NetworkMessageId.DropFilterRename, game),
            Client(NetworkMessageId.QuickSellFilterChange, gameplay),
            Client(NetworkMessageId.QuickSellFilterSelect, game),
            Client(NetworkMessageId.QuickSellFilterCreate, game),
            Client(NetworkMessageId.QuickSellFilterDelete, game),
            Client(NetworkMessageId.QuickSellFilterRename, game),
            Server(NetworkMessageId.BeltShortcutSnapshot, gameplay),
            Client(NetworkMessageId.BeltShortcutConfigure, gameplay),
            Server(NetworkMessageId.BeltShortcutConfigureResult, gameplay),
            Client(NetworkMessageId.BeltUseRequest, gameplay),
            Client(NetworkMessageId.MountOpen, gameplay),
            Server(NetworkMessageId.MountState, game),
            Client(NetworkMessageId.MountPurchase, gameplay),
            Server(NetworkMessageId.MountPurchaseResult, game),
            Client(NetworkMessageId.CompanionOpen, gameplay),
            Server(NetworkMessageId.CompanionState, game),
            Client(NetworkMessageId.CompanionUnlock, gameplay),
            Server(NetworkMessageId.CompanionUnlockResult, game),
            Client(NetworkMessageId.CompanionSelect, gameplay),
            Server(NetworkMessageId.CompanionSelectResult, game),
            Server(NetworkMessageId.CompanionSpawn, game),
            Client(NetworkMessageId.CompanionAdopt, gameplay),
            Server(NetworkMessageId.CompanionAdoptResult, game),
            Client(NetworkMessageId.CompanionAppearance, gameplay),
            Server(NetworkMessageId.CompanionAppearanceResult, game),
            Client(NetworkMessageId.CompanionRerollRequest, game),
            Server(NetworkMessageId.CompanionRerollState, game),
            Client(NetworkMessageId.MountUpgrade, gameplay),
            Server(NetworkMessageId.MountUpgradeResult, game),
            Client(NetworkMessageId.MountEquip, gameplay),
            Server(NetworkMessageId.MountEquipResult, game),
            Client(NetworkMessageId.MountToggle, gameplay),
            Server(NetworkMessageId.MountToggleResult, game),
            Server(NetworkMessageId.PlayerMountChanged, game),
            Client(NetworkMessageId.MagicOpen, gameplay),
            Server(NetworkMessageId.MagicState, game),
            Client(NetworkMessageId.MagicPreferenceChange, gameplay),
            Client(NetworkMessageId.MagicAttackToggle, gameplay),
            Server(NetworkMessageId.LearnedMagicChanged, game),
            Client(NetworkMessageId.MagicCastRequest, gameplay),
            Server(NetworkMessageId.MagicCastResult, game),
            Server(NetworkMessageId.MagicEffectEvent, game),
            Server(NetworkMessageId.ObjectHealthReveal, game),
            Server(NetworkMessageId.MonsterHealth, game),
            Server(NetworkMessageId.MonsterStatusSnapshot, game),
            Server(NetworkMessageId.OwnedSummonState, game),
            Server(NetworkMessageId.OwnedPetState, game),
            Server(NetworkMessageId.PlayerStatusSnapshot, game),
            Server(NetworkMessageId.PlayerPvpState, game),
            Server(NetworkMessageId.FriendlyPlayerHealth, game),
            Client(NetworkMessageId.ClientIncidentUpload, knowledge),
            Server(NetworkMessageId.ClientIncidentReceipt, knowledge),
            Client(NetworkMessageId.PetModeChange, game),
            Server(NetworkMessageId.PetModeState, game),
            Client(NetworkMessageId.AttackModeChange, game),
            Server(NetworkMessageId.AttackModeState, game),
            Server(NetworkMessageId.MagicCooldownState, game),
            Server(NetworkMessageId.ForcedPlayerMovement, game),
            Client(NetworkMessageId.GameMasterControlChange, game),
            Server(NetworkMessageId.GameMasterStatus, game),
            Client(NetworkMessageId.GameMasterTeleportRequest, game),
            Server(NetworkMessageId.GameMasterMapPlayers, game),
            Server(NetworkMessageId.ReincarnationOffer, game),
            Client(NetworkMessageId.ReincarnationResponse, game),
            Client(NetworkMessageId.MagicChargeRequest, gameplay),
            Server(NetworkMessageId.MagicChargeResult, game),
            Client(NetworkMessageId.ChangeContentLanguage, signedIn),
            Server(NetworkMessageId.ContentLanguageChanged, signedIn),
            Server(NetworkMessageId.PlayerStats, gameplay),
            Server(NetworkMessageId.FloorItemSpawn, game),
            Client(NetworkMessageId.FloorItemPickupRequest, gameplay),
            Server(NetworkMessageId.FloorItemPickupResult, gameplay),
            Client(NetworkMessageId.ItemDropRequest, gameplay),
            Server(NetworkMessageId.ItemDropResult, gameplay),
            Client(NetworkMessageId.HarvestRequest, gameplay),
            Client(NetworkMessageId.MiningRequest, gameplay),
            Server(NetworkMessageId.MiningResult, game),
            Server(NetworkMessageId.MiningSwing, game),
            Client(NetworkMessageId.UpgradeRequest, gameplay),
            Server(NetworkMessageId.UpgradingState, gameplay),
            Client(NetworkMessageId.GemUseRequest, gameplay),
            Server(NetworkMessageId.GemUseResult, gameplay),
            Server(NetworkMessageId.HarvestResult, game),
            Server(NetworkMessageId.HarvestManifest, game),
            Client(NetworkMessageId.TicketsOpen, game),
            Server(NetworkMessageId.TicketList, game),
            Client(NetworkMessageId.TicketDetailRequest, game),
            Server(NetworkMessageId.TicketDetail, game),
            Client(NetworkMessageId.TicketSubmit, game),
            Server(NetworkMessageId.TicketSubmitResult, game),
            Client(NetworkMessageId.TicketReply, game),
            Client(NetworkMessageId.TicketStatusChange, game),
            Client(NetworkMessageId.TicketDelete, game),
            Server(NetworkMessageId.TicketUpdated, game),
            Server(NetworkMessageId.TicketRemoved, game),
            Client(NetworkMessageId.TicketSupportLogRequest, game),
            Client(NetworkMessageId.TicketSupportLogDecision, game),
            Client(NetworkMessageId.TicketSupportLogContentRequest, game),
            Server(NetworkMessageId.TicketSupportLogContent, game),
            Server(NetworkMessageId.TicketSupportLogDecisionResult, game),
            Client(NetworkMessageId.TicketLogArchiveUpload, game),
            Client(NetworkMessageId.TicketLogArchiveDownload, game),
            Server(NetworkMessageId.TicketLogArchiveResult, game),
            Client(NetworkMessageId.GuildCreate, game),
            Server(NetworkMessageId.GuildCreateResult, game),
            Server(NetworkMessageId.GuildState, game),
            Server(NetworkMessageId.GuildStateCleared, game),
            Client(NetworkMessageId.GuildInvite, game),
            Server(NetworkMessageId.GuildInviteReceived, game),
            Client(NetworkMessageId.GuildInviteAnswer, game),
            Client(NetworkMessageId.GuildLeave, game),
            Client(NetworkMessageId.GuildKick, game),
            Client(NetworkMessageId.GuildMemberEdit, game),
            Client(NetworkMessageId.GuildNoticeEdit, game),
            Server(NetworkMessageId.GuildNoticeChanged, game),
            Server(NetworkMessageId.GuildMemberUpdated, game),
            Server(NetworkMessageId.GuildMemberRemoved, game),
            Server(NetworkMessageId.PlayerSpawn, game),
            Server(NetworkMessageId.PlayerCriminalityChanged, game),
            Client(NetworkMessageId.PlayerInspectRequest, game),
            Server(NetworkMessageId.PlayerInspectResult, game),
            Server(NetworkMessageId.PlayerGuildChanged, game),
            Client(NetworkMessageId.GuildStorageOpen, game),
            Server(NetworkMessageId.GuildStorageState, game),
            Server(NetworkMessageId.GuildSettingsState, game),
            Client(NetworkMessageId.GroupAllowChange, game),
            Server(NetworkMessageId.GroupAllowState, gameplay),
            Client(NetworkMessageId.GroupInvite, game),
            Server(NetworkMessageId.GroupInviteReceived, game),
            Client(NetworkMessageId.GroupInviteAnswer, game),
            Client(NetworkMessageId.GroupLeave, game),
            Client(NetworkMessageId.GroupKick, game),
            Server(NetworkMessageId.GroupState, game),
            Server(NetworkMessageId.GroupStateCleared, game),
            Server(NetworkMessageId.GroupMemberUpdated, game),
            Server(NetworkMessageId.GroupMemberRemoved, game),
            Server(NetworkMessageId.GroupMemberLocation, game),
            Client(NetworkMessageId.TradeAllowChange, game),
            Server(NetworkMessageId.TradeAllowState, gameplay),
            Client(NetworkMessageId.TradeRequest, game),
            Server(NetworkMessageId.TradeInviteReceived, game),
            Client(NetworkMessageId.TradeInviteAnswer, game),
            Client(NetworkMessageId.TradeOfferItem, game),
            Client(NetworkMessageId.TradeOfferGold, game),
            Client(NetworkMessageId.TradeConfirm, game),
            Client(NetworkMessageId.TradeClose, game),
            Server(NetworkMessageId.TradeState, game),
            Server(NetworkMessageId.TradeClosed, game),
            Client(NetworkMessageId.MarketplaceOpen, game),
            Server(NetworkMessageId.MarketplaceAccountState, game),
            Client(NetworkMessageId.MarketplaceSearch, game),
            Server(NetworkMessageId.MarketplaceSearchResult, game),
            Client(NetworkMessageId.MarketplaceCreateListing, game),
            Client(NetworkMessageId.MarketplaceBuy, game),
            Client(NetworkMessageId.MarketplaceCancelListing, game),
            Server(NetworkMessageId.MarketplaceMutationResult, game),
            Client(NetworkMessageId.MarketplaceHistory, game),
            Server(NetworkMessageId.MarketplaceHistoryResult, game),
            Server(NetworkMessageId.MailboxSummary, gameplay),
            Client(NetworkMessageId.MailboxPageRequest, game),
            Server(NetworkMessageId.MailboxPage, game),
            Client(NetworkMessageId.MailSend, game),
            Client(NetworkMessageId.MailMarkRead, game),
            Client(NetworkMessageId.MailCollect, game),
            Client(NetworkMessageId.MailCollectAll, game),
            Client(NetworkMessageId.MailDelete, game),
            Client(NetworkMessageId.MailDeleteAll, game),
            Server(NetworkMessageId.MailChanged, game),
            Server(NetworkMessageId.MailOperationResult, game)
        ];

        // The descriptor's own MessageId is the key, so each entry is stored under the ID it
        // describes.
        Dictionary<NetworkMessageId, MessageDescriptor> messages = new();
        foreach (MessageDescriptor descriptor in descriptors)
        {
            // TryAdd returns false instead of throwing when the key already exists, which lets the
            // loop report which ID was repeated.
            if (!messages.TryAdd(descriptor.MessageId, descriptor))
            {
                // Because this runs during static initialization, a duplicate entry makes the
                // whole class unusable rather than letting a later entry silently replace an
                // earlier one.
                throw new InvalidOperationException($"Duplicate message ID {descriptor.MessageId}.");
            }
        }

        // Returned through the read-only interface, which exposes no methods for changing the
        // table.
        return messages;

        // Static local helper that captures nothing. It fixes the direction to ClientToServer so
        // that each table entry names only the ID and its stages.
        static MessageDescriptor Client(NetworkMessageId messageId, ConnectionStages stages)
        {
            return new MessageDescriptor(messageId, MessageDirection.ClientToServer, stages);
        }

        // Counterpart of Client that fixes the direction to ServerToClient. Server pings, pongs
        // and every server push or reply are registered through it.
        static MessageDescriptor Server(NetworkMessageId messageId, ConnectionStages stages)
        {
            return new MessageDescriptor(messageId, MessageDirection.ServerToClient, stages);
        }
    }
}
