/*
 * Runs once per frame: it clears timed-out client state, then picks at most one request for the
 * server and lets the renderer advance. Each window hands over its requests through Take methods,
 * and pending records hold requests that must survive across frames. A long chain of conditional
 * expressions is checked in a fixed order, and the first match becomes the frame's action. If
 * nothing matches, movement input is used instead. Some requests are marked as sent, or set an
 * awaiting flag, so they are not sent again while the server's reply is outstanding.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Windows.Forms;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns the single request chosen for this frame, or null. Every call does the expiry checks
    /// and renderer updates, whether or not an action is produced or input is accepted.
    /// </summary>
    public GameActionRequest? Update(ClientFrameTime frameTime, bool acceptInput, bool smoothMovement, bool shiftHeld, bool altHeld)
    {
        long now = frameTime.Timestamp;
        // These steps run before the action chain so that expired offers, charges and door
        // protection are already cleared when requests are read. This keeps the chain from acting
        // on state that this frame's timestamp has outdated.
        ProcessHermitOpenRequest();
        ProcessMountSpendingConfirmation();
        CompleteBackgroundPortalRouteCacheRefresh();
        ExpireDoorReentryProtection(now);
        ExpireMagicCharges(now);
        // An offer id above zero marks a live reincarnation offer. The check uses >=, so an offer
        // expiring at 5000 is cleared at exactly now = 5000. Both fields go back to zero together
        // and the confirmation dialog is closed.
        if (_reincarnationOfferId > 0 && now >= _reincarnationOfferExpiresAt)
        { _reincarnationOfferId = 0; _reincarnationOfferExpiresAt = 0; _confirmationDialog?.Close(); }
        _deathWindow?.Update(now);
        UpdateMonsterTargetWindow();
        // Held belt use is only queued while input is accepted. When input is blocked, nothing new
        // is added, but requests already pending are still sent by the chain below.
        if (acceptInput)
            QueueHeldBeltUse(now);
        // The window is only asked for a change when no change of this kind is pending and none is
        // awaiting its snapshot, so at most one change per kind is in flight. The chain later
        // clears the pending field and sets the awaiting flag when it sends the change.
        AutoPotionSettingsChangeMessage? autoPotionSettingsChange = _autoPotionSettingsChangeAwaitingSnapshot || _pendingAutoPotionSettingsChange is not null ? null :
            _autoSettingsWindow?.TakeChangeRequest();
        // When a change was already pending, the value taken above is null, so ??= never replaces
        // an unsent change with a newer one.
        _pendingAutoPotionSettingsChange ??= autoPotionSettingsChange;
        AutoReturnSettingsChangeMessage? autoReturnSettingsChange = _autoReturnSettingsChangeAwaitingSnapshot || _pendingAutoReturnSettingsChange is not null ? null :
            _autoSettingsWindow?.TakeReturnChangeRequest();
        _pendingAutoReturnSettingsChange ??= autoReturnSettingsChange;
        AutoTownSettingsChangeMessage? autoTownSettingsChange = _autoTownSettingsChangeAwaitingSnapshot || _pendingAutoTownSettingsChange is not null ? null :
            _autoSettingsWindow?.TakeTownChangeRequest();
        _pendingAutoTownSettingsChange ??= autoTownSettingsChange;
        // Keep synthetic auto-potion use nondestructive until the authoritative settings snapshot proves it is accepted.
        if (_pendingAutoPotionSettingsChange is null && !_autoPotionSettingsChangeAwaitingSnapshot) TryQueueAutoPotion(now);
        if (acceptInput)
            TryQueueOpportunisticAutoPickup(now);
        // The |= keeps an earlier toggle request set across frames, and a missing mount window
        // counts as no new request. The toggle is only sent when the chain reaches it and
        // TakeMountToggleRequest succeeds.
        _mountToggleRequested |= _mountWindow?.TakeToggleRequest() ?? false;
        // Sorting, gemming, oil and refine steps advance every frame, independent of acceptInput.
        QueueNextSortMove();
        UpdateGemming();
        UpdateOils();
        UpdateItemRefine();
        // The conditional operator only evaluates the branch it reaches, so once a condition
        // matches, later Take methods are not called this frame. The (assignment, request).ItemN
        // tuples update state and then yield the request. Pending records are copied with
        // RequestSent = true and kept, so they go out once and are not repeated. Item use, belt
        // use, floor pickup and NPC actions first try TryDismountForAction; a dismount request is
        // returned instead, and the original stays pending for a later frame. Because ?? binds
        // tighter than ?:, a null from TakePlayerMenuRequest falls through to the guild through
        // idle branches.
        GameActionRequest? action = _upgradingWindow?.TakeRequest() is { } upgrade
            ? new UpgradeGameActionRequest(upgrade)
            : _gameMasterControlsWindow?.TakeChangeRequest() is { } gmControl
                ? new GameMasterControlChangeGameActionRequest(gmControl)
            : _pendingGameMasterTeleport is { } gmTeleport
                ? (_pendingGameMasterTeleport = null, new GameMasterTeleportGameActionRequest(gmTeleport)).Item2
            : _pendingMagicCharges.TryDequeue(out var charge)
                ? SubmitMagicCharge(charge)
            : _deathWindow?.ReviveRequested == true
                ? RequestRevive()
            : _autoReturnRevivePending
                ? TakeAutoReturnReviveRequest()
            : _inventoryWindow?.TakeItemLockChange() is { } itemLockChange ? new ItemLockChangeGameActionRequest(itemLockChange)
            : _equipmentWindow?.TakeItemLockChange() is { } equipmentLockChange ? new ItemLockChangeGameActionRequest(equipmentLockChange)
            : _hermitWindow?.TakeRequest() is { } hermitReroll ? new HermitRerollGameActionRequest(hermitReroll)
            : _hermitWindow?.TakeAllocation() is { } hermitAllocation ? new HermitAllocationGameActionRequest(hermitAllocation)
            : _pendingItemMove is { RequestSent: false } pendingItemMove ? (_pendingItemMove = pendingItemMove with
            {
                RequestSent = true
            }, new ItemMoveGameActionRequest(pendingItemMove.Message)).Item2
            : _pendingGemUse is { RequestSent: false } pendingGemUse ? (_pendingGemUse = pendingGemUse with
            {
                RequestSent = true
            }, new GemUseGameActionRequest(pendingGemUse.Message)).Item2
            : _pendingItemDrop is { RequestSent: false } pendingItemDrop ? (_pendingItemDrop = pendingItemDrop with
            {
                RequestSent = true
            }, new ItemDropGameActionRequest(pendingItemDrop.Message)).Item2
            : _pendingItemUse is { RequestSent: false } pendingItemUse
                ? TryDismountForAction(now, out GameActionRequest? itemUseDismountAction) ? itemUseDismountAction
                : (_pendingItemUse = pendingItemUse with
                {
                    RequestSent = true
                }, new ItemUseGameActionRequest(pendingItemUse.Message)).Item2
            : _pendingBeltConfiguration is { RequestSent: false } pendingBeltConfiguration ? (_pendingBeltConfiguration = pendingBeltConfiguration with
            {
                RequestSent = true
            }, new BeltShortcutConfigureGameActionRequest(pendingBeltConfiguration.Message)).Item2
            : _pendingBeltUse is { RequestSent: false } pendingBeltUse
                ? TryDismountForAction(now, out GameActionRequest? beltUseDismountAction) ? beltUseDismountAction
                : (_pendingBeltUse = pendingBeltUse with
                {
                    RequestSent = true
                }, new BeltUseGameActionRequest(pendingBeltUse.Message)).Item2
            : _pendingAutoPotionSettingsChange is { } pendingAutoPotionSettings ? (_pendingAutoPotionSettingsChange = null,
                _autoPotionSettingsChangeAwaitingSnapshot = true, new AutoPotionSettingsChangeGameActionRequest(pendingAutoPotionSettings)).Item3
            : _pendingAutoReturnSettingsChange is { } pendingAutoReturnSettings ? (_pendingAutoReturnSettingsChange = null,
                _autoReturnSettingsChangeAwaitingSnapshot = true, new AutoReturnSettingsChangeGameActionRequest(pendingAutoReturnSettings)).Item3
            : _pendingAutoTownSettingsChange is { } pendingAutoTownSettings ? (_pendingAutoTownSettingsChange = null,
                _autoTownSettingsChangeAwaitingSnapshot = true, new AutoTownSettingsChangeGameActionRequest(pendingAutoTownSettings)).Item3
            : _pendingPetModeChange is { } pendingPetMode ? (_pendingPetModeChange = null,
                _petModeChangeAwaitingState = true, new PetModeChangeGameActionRequest(pendingPetMode)).Item3
            : _pendingAttackModeChange is { } pendingAttackMode ? (_pendingAttackModeChange = null,
                _attackModeChangeAwaitingState = true, new AttackModeChangeGameActionRequest(pendingAttackMode)).Item3
            : _pendingFloorItemPickup is { RequestSent: false } pendingFloorItemPickup
                ? TryDismountForAction(now, out GameActionRequest? pickupDismountAction) ? pickupDismountAction
                : (_pendingFloorItemPickup = pendingFloorItemPickup with
                {
                    RequestSent = true
                }, new FloorItemPickupGameActionRequest(pendingFloorItemPickup.Message)).Item2
            : _dropFilterOpenRequested || _itemFilterStateRequested ? ((_dropFilterOpenRequested,
                _dropFilterOpenRequestPending, _itemFilterStateRequested) = (false, _dropFilterOpenRequestPending || _dropFilterOpenRequested,
                false), new ItemFilterOpenGameActionRequest(new ItemFilterOpenMessage())).Item2
            : _magicOpenRequested && !_magicOpenRequestSent ? ((_magicOpenRequestSent = true,
                new MagicOpenGameActionRequest(new MagicOpenMessage())).Item2)
            : _attackToggleRequests.TryDequeue(out var attackToggle)
                ? new MagicAttackToggleGameActionRequest(attackToggle)
            : _magicWindow?.TakePreferenceRequest() is { } magicPreference ? new MagicPreferenceChangeGameActionRequest(magicPreference)
            : _pvpLogWindow?.TakeRequest() is { } pvpLog ? new PvpLogGameActionRequest(pvpLog)
            : _bestiaryWindow?.TakeMonsterTargetPreferenceRequest() is { } monsterTargetPreference ? new MonsterTargetPreferenceChangeGameActionRequest(monsterTargetPreference)
            : _dropFilterWindow?.TakeChangeRequest() is { } dropRequest ? new DropFilterChangeGameActionRequest(dropRequest)
            : _dropFilterWindow?.TakeSelectRequest() is { } dropSelectRequest ? new DropFilterSelectGameActionRequest(dropSelectRequest)
            : _dropFilterWindow?.TakeCreateRequest() is { } dropCreateRequest ? new DropFilterCreateGameActionRequest(dropCreateRequest)
            : _dropFilterWindow?.TakeDeleteRequest() is { } dropDeleteRequest ? new DropFilterDeleteGameActionRequest(dropDeleteRequest)
            : _dropFilterWindow?.TakeRenameRequest() is { } dropRenameRequest ? new DropFilterRenameGameActionRequest(dropRenameRequest)
            : _dropFilterWindow?.TakeQuickSellChangeRequest() is { } quickSellRequest ? new QuickSellFilterChangeGameActionRequest(quickSellRequest)
            : _dropFilterWindow?.TakeQuickSellSelectRequest() is { } quickSellSelectRequest ? new QuickSellFilterSelectGameActionRequest(quickSellSelectRequest)
            : _dropFilterWindow?.TakeQuickSellCreateRequest() is { } quickSellCreateRequest ? new QuickSellFilterCreateGameActionRequest(quickSellCreateRequest)
            : _dropFilterWindow?.TakeQuickSellDeleteRequest() is { } quickSellDeleteRequest ? new QuickSellFilterDeleteGameActionRequest(quickSellDeleteRequest)
            : _dropFilterWindow?.TakeQuickSellRenameRequest() is { } quickSellRenameRequest ? new QuickSellFilterRenameGameActionRequest(quickSellRenameRequest)
            : _bestiaryWindow?.TakeDropFilterChangeRequest() is { } bestiaryDropRequest ? new DropFilterChangeGameActionRequest(bestiaryDropRequest)
            : _bestiaryWindow?.TakeDropFilterSelectRequest() is { } bestiaryDropSelectRequest ? new DropFilterSelectGameActionRequest(bestiaryDropSelectRequest)
            : _bestiaryWindow?.TakeQuickSellChangeRequest() is { } bestiaryQuickSellRequest ? new QuickSellFilterChangeGameActionRequest(bestiaryQuickSellRequest)
            : _bestiaryWindow?.TakeQuickSellSelectRequest() is { } bestiaryQuickSellSelectRequest ? new QuickSellFilterSelectGameActionRequest(bestiaryQuickSellSelectRequest)
            : _mountOpenRequested ? ((_mountOpenRequested, _mountOpenPending) = (false, true),
                new MountOpenGameActionRequest(new MountOpenMessage())).Item2
            : _companionOpenRequested && !_companionOpenRequestSent ? ((_companionOpenRequestSent = true,
                new CompanionOpenGameActionRequest(new CompanionOpenMessage())).Item2)
            : _marketplaceWindow?.TakeOpenRequest() is true ? new MarketplaceOpenGameActionRequest(new MarketplaceOpenMessage())
            : _pendingItemUse is null && _gameStoreWindow?.TakeServiceRequest() is { } serviceCoinPurchase
                ? QueueServicePurchase(serviceCoinPurchase)
            : _gameStoreWindow?.TakeRequest() is { } gameStoreRequest ? new GameStoreGameActionRequest(gameStoreRequest)
            : _marketplaceWindow?.TakeSearchRequest() is { } marketplaceSearch ? new MarketplaceSearchGameActionRequest(marketplaceSearch)
            : _marketplaceWindow?.TakeCreateRequest() is { } marketplaceCreate ? new MarketplaceCreateGameActionRequest(marketplaceCreate)
            : _marketplaceWindow?.TakeBuyRequest() is { } marketplaceBuy ? new MarketplaceBuyGameActionRequest(marketplaceBuy)
            : _marketplaceWindow?.TakeCancelRequest() is { } marketplaceCancel ? new MarketplaceCancelGameActionRequest(marketplaceCancel)
            : _marketplaceWindow?.TakeHistoryRequest() is { } marketplaceHistory ? new MarketplaceHistoryGameActionRequest(marketplaceHistory)
            : _mailboxWindow?.TakePageRequest() is { } mailboxPage ? new MailboxPageGameActionRequest(mailboxPage)
            : _mailboxWindow?.TakeSendRequest() is { } mailSend ? new MailSendGameActionRequest(mailSend)
            : _mailboxWindow?.TakeReadRequest() is { } mailRead ? new MailReadGameActionRequest(mailRead)
            : _mailboxWindow?.TakeCollectRequest() is { } mailCollect ? new MailCollectGameActionRequest(mailCollect)
            : _mailboxWindow?.TakeCollectAllRequest() is { } mailCollectAll ? new MailCollectAllGameActionRequest(mailCollectAll)
            : _mailboxWindow?.TakeDeleteRequest() is { } mailDelete ? new MailDeleteGameActionRequest(mailDelete)
            : _mailboxWindow?.TakeDeleteAllRequest() is true ? new MailDeleteAllGameActionRequest(new MailEmptyRequestMessage())
            : _ticketsOpenRequested ? ((_ticketsOpenRequested = false, new TicketsOpenGameActionRequest(new TicketsOpenMessage())).Item2)
            : _ticketsWindow?.TakeDetailRequest() is { } ticketDetail ? new TicketDetailRequestGameActionRequest(ticketDetail)
            : _ticketsWindow?.TakeSubmitRequest() is { } ticketSubmit ? new TicketSubmitGameActionRequest(ticketSubmit)
            : _ticketsWindow?.TakeReplyRequest() is { } ticketReply ? new TicketReplyGameActionRequest(ticketReply)
            : _ticketsWindow?.TakeStatusChangeRequest() is { } ticketStatusChange ? new TicketStatusChangeGameActionRequest(ticketStatusChange)
            : _ticketsWindow?.TakeDeleteRequest() is { } ticketDelete ? new TicketDeleteGameActionRequest(ticketDelete)
            : _ticketsWindow?.TakeSupportLogRequest() is { } ticketSupportLog ? new TicketSupportLogRequestGameActionRequest(ticketSupportLog)
            : _ticketsWindow?.TakeSupportLogDecision() is { } ticketSupportDecision ? new TicketSupportLogDecisionGameActionRequest(ticketSupportDecision)
            : _ticketsWindow?.TakeSupportLogContentRequest() is { } ticketSupportLogContent ? new TicketSupportLogContentRequestGameActionRequest(ticketSupportLogContent)
            : _tradeWindow?.TakeAllowChange() is { } tradeAllowChange ? new TradeAllowChangeGameActionRequest(new TradeAllowChangeMessage(tradeAllowChange))
            : _tradeWindow?.TakeItemRequest() is { } tradeItemRequest ? new TradeOfferItemGameActionRequest(tradeItemRequest)
            : _tradeWindow?.TakeGoldRequest() is { } tradeGoldRequest ? new TradeOfferGoldGameActionRequest(tradeGoldRequest)
            : _tradeWindow?.TakeConfirmRequest() is { } tradeConfirmRequest ? new TradeConfirmGameActionRequest(tradeConfirmRequest)
            : _tradeWindow?.TakeCloseRequest() is { } tradeCloseRequest ? new TradeCloseGameActionRequest(tradeCloseRequest)
            : TakePlayerMenuRequest()!
            ?? (_guildWindow?.TakeCreateRequest() is { } guildCreateRequest ? new GuildCreateGameActionRequest(guildCreateRequest)
            : _guildWindow?.TakeInviteRequest() is { } guildInviteRequest ? new GuildInviteGameActionRequest(guildInviteRequest)
            : _guildWindow?.TakeLeaveRequest() is true ? new GuildLeaveGameActionRequest(new GuildLeaveMessage())
            : _guildMemberDialog?.TakeKickRequest() is { } guildKickRequest ? new GuildKickGameActionRequest(guildKickRequest)
            : _guildMemberDialog?.TakeEditRequest() is { } guildMemberEdit ? new GuildMemberEditGameActionRequest(guildMemberEdit)
            : _guildWindow?.TakeNoticeEditRequest() is { } guildNoticeEdit ? new GuildNoticeEditGameActionRequest(guildNoticeEdit)
            : _guildWindow?.TakeStorageOpenRequest() is true ? new GuildStorageOpenGameActionRequest(new GuildStorageOpenMessage())
            : _groupInviteDialog?.TakeInviteRequest() is { } groupInviteRequest ? new GroupInviteGameActionRequest(groupInviteRequest)
            : _groupWindow?.TakeInspectRequest() is { } groupInspectPlayerId and > 0 ? new PlayerInspectGameActionRequest(new PlayerInspectRequestMessage(groupInspectPlayerId))
            : _groupWindow?.TakeLeaveRequest() is true ? new GroupLeaveGameActionRequest(new GroupLeaveMessage())
            : _groupWindow?.TakeKickRequest() is { } groupKickRequest ? new GroupKickGameActionRequest(groupKickRequest)
            : _groupWindow?.TakeAllowChangeRequest() is { } groupAllowChange ? new GroupAllowChangeGameActionRequest(new GroupAllowChangeMessage(groupAllowChange))
            : _pendingMountPurchase is { } mountPurchaseRequest ? (_pendingMountPurchase = null,
                new MountPurchaseGameActionRequest(mountPurchaseRequest)).Item2
            : _pendingMountUpgrade is { } mountUpgradeRequest ? (_pendingMountUpgrade = null,
                new MountUpgradeGameActionRequest(mountUpgradeRequest)).Item2
            : _mountWindow?.TakeEquipRequest() is { } mountEquipRequest ? new MountEquipGameActionRequest(mountEquipRequest)
            : _mountToggleRequested && TakeMountToggleRequest(out var mountToggleRequest)
                ? new MountToggleGameActionRequest(mountToggleRequest!)
            : _companionWindow?.TakeUnlockRequest() is { } companionUnlockRequest ? new CompanionUnlockGameActionRequest(companionUnlockRequest)
            : _companionWindow?.TakeSelectRequest() is { } companionSelectRequest ? new CompanionSelectGameActionRequest(companionSelectRequest)
            : _companionWindow?.TakeAdoptRequest() is { } companionAdoptRequest ? new CompanionAdoptGameActionRequest(companionAdoptRequest)
            : _companionWindow?.TakeAppearanceRequest() is { } companionAppearanceRequest ? new CompanionAppearanceGameActionRequest(companionAppearanceRequest)
            : _companionWindow?.TakeRerollRequest() is { } companionRerollRequest ? new CompanionRerollGameActionRequest(companionRerollRequest)
            : _pendingNpcAction is { } npcAction ? (TryDismountForAction(now, out GameActionRequest? npcDismountAction) ? npcDismountAction : (_pendingNpcAction = null, npcAction).Item2)
            : _npcWindow?.TakeButtonRequest() is { } buttonId and > 0 ? new NpcButtonGameActionRequest(new NpcButtonMessage(buttonId))
            : _npcWindow?.TakeCloseRequest() is true ? new NpcCloseGameActionRequest(new NpcDialogueCloseMessage())
            : _npcShopWindow?.TakeBuyRequest() is { } buyRequest ? new NpcShopBuyGameActionRequest(buyRequest)
            : _npcShopWindow?.TakeTargetRequest() is { } buyTargetRequest ? new NpcQuickBuyTargetGameActionRequest(buyTargetRequest)
            : _npcShopWindow?.TakeQuickBuyRequest() is true ? new NpcQuickBuyGameActionRequest(new NpcQuickBuyMessage())
            : _npcShopWindow?.TakeQuickBuyConfirmation() is { } quickBuyConfirm ? new NpcQuickBuyConfirmGameActionRequest(quickBuyConfirm)
            : _npcSellWindow?.TakeQuickSellChangeRequest() is { } npcQuickSellRequest ? new QuickSellFilterChangeGameActionRequest(npcQuickSellRequest)
            : _npcSellWindow?.TakeQuickSellSelectRequest() is { } npcQuickSellSelectRequest ? new QuickSellFilterSelectGameActionRequest(npcQuickSellSelectRequest)
            : _npcSellWindow?.TakeSellRequest() is { } sellRequest ? new NpcSellItemsGameActionRequest(sellRequest)
            : _npcBuyBackWindow?.TakePurchaseRequest() is { } buyBackRequest ? new NpcBuyBackPurchaseGameActionRequest(buyBackRequest)
            : _npcRepairWindow?.TakeRepairRequest() is { } repairRequest ? new NpcRepairItemsGameActionRequest(repairRequest)
            : CreateIdleWorldAction());
        // The renderer and hover state update after the action is chosen, and they still run when
        // the action is null.
        _renderer?.Update(frameTime, smoothMovement);
        UpdateHover();
        // Only attack requests start a local presentation. It is stored with the frame timestamp
        // and started on the renderer right away, before any reply arrives.
        if (action is AttackGameActionRequest attack)
        {
            _submittedAttackPresentation = new SubmittedAttackPresentation(attack.Message, now);
            _renderer?.BeginPredictedMagicAttack(attack.Message.Magic, attack.Message.Direction, now);
        }
        return action;

        // The magic is recorded under the request id before the request is returned. The entry
        // therefore exists by the time the request is handed to the caller.
        GameActionRequest SubmitMagicCharge(MagicChargeRequestMessage chargeRequest)
        {
            _submittedMagicCharges.Add(chargeRequest.RequestId, chargeRequest.Magic);
            return new MagicChargeGameActionRequest(chargeRequest);
        }

        // The chain only calls this when _deathWindow?.ReviveRequested is true, which also proves
        // the window is non-null for the ! below. A pending hunting-map return or pending
        // post-death town work ends the auto-play run before revive is requested.
        GameActionRequest RequestRevive()
        {
            if (_returningToHuntingMap || _postDeathTownWorkPending)
                InterruptAutoPlayRun();
            // The window is marked as sent, presumably so ReviveRequested stops matching and the
            // revive is not requested again on following frames.
            _deathWindow!.MarkRequestSent();
            return new ReviveGameActionRequest(new ReviveRequestMessage());
        }

        // This branch is guarded by _pendingItemUse being null, so an existing item use is never
        // overwritten. It returns null, so no action and no idle movement go out this frame. The
        // purchase then waits in _pendingItemUse for the item-use branch on a later call.
        GameActionRequest? QueueServicePurchase(ItemUseRequestMessage purchase)
        {
            _pendingItemUse = new PendingItemUse(purchase, false, false, 0, 0, false);
            // The item interaction state is synchronised right after the new pending item use is
            // stored.
            SyncItemInteraction();
            return null;
        }

        // This is the fallback when no other request matched. A held movement mouse button clears
        // any map travel before the movement check runs.
        GameActionRequest? CreateIdleWorldAction()
        {
            if (_activeMovementButton != MouseButtons.None)
                ClearMapTravel();
            // Movement needs input to be accepted, no open confirmation or death window, and the
            // movement cooldown to have passed. For example, with _movementInputAvailableAt at
            // 1200, now = 1199 returns null and now = 1200 lets CreateWorldAction run.
            bool canMove = acceptInput && _confirmationDialog?.IsOpen != true && _deathWindow?.IsOpen != true
                && now >= _movementInputAvailableAt;
            return canMove ? CreateWorldAction(now, shiftHeld, altHeld) : null;
        }
    }
}
