/*
 * Turns a typed game action request from the client UI into one outgoing network frame.
 * SendGameAction works in two passes over the request's runtime type. The first pass does side
 * effects: it records a gameplay diagnostic line for item use, magic cast and attack requests, and
 * plays the NPC button sound for NPC button presses. The second pass picks the NetworkMessageId
 * that matches the request, passes that id and the message's Write method group to
 * ProtocolFrame.Encode, and hands the result to the network client. Movement goes through
 * SendMovement instead, and a request that matches no case raises ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns exactly the bool produced by _networkClient.Send, or by SendMovement for
        /// movement, and adds no success or failure logic of its own. A null request matches no
        /// type pattern in either switch, so it reaches the default case and throws
        /// ArgumentOutOfRangeException rather than a NullReferenceException.
        /// </summary>
        private bool SendGameAction(GameActionRequest request)
        {
            // Logging runs before the frame is built and sent, and does not depend on the outcome,
            // so a diagnostic line is still recorded when Send later returns false. Only these
            // three request types are logged here. Every other type passes through this switch
            // with no effect.
            switch (request)
            {
                case ItemUseGameActionRequest itemUse:
                    // Only the item id goes into the text. For example, an item id of 42 is
                    // recorded as "ItemUseRequest item=42". All three events pass the same
                    // trailing true argument to RecordGameplayEvent.
                    _networkDiagnostics.RecordGameplayEvent($"ItemUseRequest item={itemUse.Message.ItemId}", true);
                    break;
                case MagicCastGameActionRequest magicCast:
                    // Records the full targeting data from the message. For example, sequence 7,
                    // magic 3, target 1001, TargetX 120 and TargetY 85 produce "MagicCastRequest
                    // sequence=7 magic=3 target=1001 x=120 y=85".
                    _networkDiagnostics.RecordGameplayEvent($"MagicCastRequest sequence={magicCast.Message.Sequence} magic={magicCast.Message.Magic} target={magicCast.Message.TargetObjectId} x={magicCast.Message.TargetX} y={magicCast.Message.TargetY}", true);
                    break;
                case AttackGameActionRequest attack:
                    // Unlike the cast line, the attack line carries only sequence, magic and
                    // target object id, with no coordinates. Extend the interpolated string here
                    // if attack diagnostics need more fields.
                    _networkDiagnostics.RecordGameplayEvent($"AttackRequest sequence={attack.Message.Sequence} magic={attack.Message.Magic} target={attack.Message.TargetObjectId}", true);
                    break;
            }
            // The sound plays before encoding and sending, so the player hears it even when the
            // send fails. This check sits outside both switches, so it adds no case of its own and
            // does not change the dispatch below.
            if (request is NpcButtonGameActionRequest)
            {
                // Plays the _npcButtonSound field through the shared _audioDevice. No other
                // request type triggers audio in this method.
                _audioDevice.PlaySystemSound(_npcButtonSound);
            }
            // Type patterns are tested from top to bottom and the first match returns. If a
            // request type derives from another type listed here, it must come before its base
            // case, or the compiler rejects it as unreachable.
            switch (request)
            {
                // Movement is the only case that does not encode inline. SendMovement receives
                // just the message, and its return value is passed straight back.
                case MovementGameActionRequest movement:
                    return SendMovement(movement.Message);
                // From here on, every case follows one shape: choose the id and pass the message's
                // Write method group to Encode along with it. Adding a new request type means
                // adding one such case with its matching id.
                case GameMasterControlChangeGameActionRequest gmControl:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GameMasterControlChange, gmControl.Message.Write));
                case GameMasterTeleportGameActionRequest gmTeleport:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GameMasterTeleportRequest, gmTeleport.Message.Write));
                // Attack requests reach this case after the first switch has already logged them.
                // The log entry does not depend on this send.
                case AttackGameActionRequest attack:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.AttackRequest, attack.Message.Write));
                // Cast requests are also logged before this point. The related charge request
                // below gets no log entry.
                case MagicCastGameActionRequest magicCast:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MagicCastRequest, magicCast.Message.Write));
                case MagicChargeGameActionRequest magicCharge:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MagicChargeRequest, magicCharge.Message.Write));
                case HarvestGameActionRequest harvest:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.HarvestRequest, harvest.Message.Write));
                case MiningGameActionRequest mining:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MiningRequest, mining.Message.Write));
                case GemUseGameActionRequest gemUse:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GemUseRequest, gemUse.Message.Write));
                case UpgradeGameActionRequest upgrade:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.UpgradeRequest, upgrade.Message.Write));
                // Revive is sent like any other request. Nothing here checks the player's state
                // first.
                case ReviveGameActionRequest revive:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ReviveRequest, revive.Message.Write));
                // Item move, lock change, drop and use are four separate frame ids. Only use, the
                // last of them, was logged earlier.
                case ItemMoveGameActionRequest move:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ItemMoveRequest, move.Message.Write));
                case ItemLockChangeGameActionRequest lockItem:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ItemLockChange, lockItem.Message.Write));
                case ItemDropGameActionRequest drop:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ItemDropRequest, drop.Message.Write));
                case ItemUseGameActionRequest itemUse:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ItemUseRequest, itemUse.Message.Write));
                // The two hermit requests map to their own ids with the same names.
                case HermitRerollGameActionRequest hermitReroll:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.HermitRerollRequest, hermitReroll.Message.Write));
                case HermitAllocationGameActionRequest hermitAllocation:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.HermitAllocationRequest, hermitAllocation.Message.Write));
                // The three automation settings cases, potion, return and town, each map to a
                // separate Change id, and none of them is logged.
                case AutoPotionSettingsChangeGameActionRequest autoPotion:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.AutoPotionSettingsChange, autoPotion.Message.Write));
                case AutoReturnSettingsChangeGameActionRequest autoReturn:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.AutoReturnSettingsChange, autoReturn.Message.Write));
                case AutoTownSettingsChangeGameActionRequest autoTown:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.AutoTownSettingsChange, autoTown.Message.Write));
                case PvpLogGameActionRequest pvpLog:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.PvpLogRequest, pvpLog.Message.Write));
                // Monster target preference, pet mode and attack mode changes are sent as they
                // are, with no local check before sending.
                case MonsterTargetPreferenceChangeGameActionRequest targetPreference:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MonsterTargetPreferenceChange, targetPreference.Message.Write));
                case PetModeChangeGameActionRequest petMode:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.PetModeChange, petMode.Message.Write));
                case AttackModeChangeGameActionRequest attackMode:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.AttackModeChange, attackMode.Message.Write));
                // Belt shortcut configuration and belt use go out as two different frame ids.
                case BeltShortcutConfigureGameActionRequest beltShortcut:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.BeltShortcutConfigure, beltShortcut.Message.Write));
                case BeltUseGameActionRequest beltUse:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.BeltUseRequest, beltUse.Message.Write));
                case FloorItemPickupGameActionRequest pickup:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.FloorItemPickupRequest, pickup.Message.Write));
                // This starts the NPC group. Interact, town work, button, close, buy, sell,
                // buy-back and repair each map to the id with the same name.
                case NpcInteractGameActionRequest interact:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcInteract, interact.Message.Write));
                case NpcTownWorkActionGameActionRequest townWork:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcTownWorkAction, townWork.Message.Write));
                // The only case in this switch that already had a side effect, the button sound
                // played above.
                case NpcButtonGameActionRequest button:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcButton, button.Message.Write));
                case NpcCloseGameActionRequest close:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcClose, close.Message.Write));
                case NpcShopBuyGameActionRequest buy:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcShopBuy, buy.Message.Write));
                case NpcSellItemsGameActionRequest sell:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcSellItems, sell.Message.Write));
                case NpcBuyBackPurchaseGameActionRequest buyBackPurchase:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcBuyBackPurchase, buyBackPurchase.Message.Write));
                case NpcRepairItemsGameActionRequest repair:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcRepairItems, repair.Message.Write));
                // Quick buy target, quick buy and quick buy confirm are three independent ids.
                // This method sends whichever one it is given and enforces no order between them.
                case NpcQuickBuyTargetGameActionRequest quickBuyTarget:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcQuickBuyTarget, quickBuyTarget.Message.Write));
                case NpcQuickBuyGameActionRequest quickBuy:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcQuickBuy, quickBuy.Message.Write));
                case NpcQuickBuyConfirmGameActionRequest quickBuyConfirm:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.NpcQuickBuyConfirm, quickBuyConfirm.Message.Write));
                // Item filter open and the five drop filter operations (change, select, create,
                // delete, rename) map to ids with the same names.
                case ItemFilterOpenGameActionRequest filterOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.ItemFilterOpen, filterOpen.Message.Write));
                case DropFilterChangeGameActionRequest dropFilterChange:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.DropFilterChange, dropFilterChange.Message.Write));
                case DropFilterSelectGameActionRequest dropFilterSelect:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.DropFilterSelect, dropFilterSelect.Message.Write));
                case DropFilterCreateGameActionRequest dropFilterCreate:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.DropFilterCreate, dropFilterCreate.Message.Write));
                case DropFilterDeleteGameActionRequest dropFilterDelete:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.DropFilterDelete, dropFilterDelete.Message.Write));
                case DropFilterRenameGameActionRequest dropFilterRename:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.DropFilterRename, dropFilterRename.Message.Write));
                // Mount, companion and marketplace open requests are sent as separate frames. The
                // mount and companion actions themselves appear further down.
                case MountOpenGameActionRequest mountOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MountOpen, mountOpen.Message.Write));
                case CompanionOpenGameActionRequest companionOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionOpen, companionOpen.Message.Write));
                case MarketplaceOpenGameActionRequest marketplaceOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceOpen, marketplaceOpen.Message.Write));
                // The id name differs from the request name here. GameStore maps to
                // GameStoreRequest.
                case GameStoreGameActionRequest gameStore:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GameStoreRequest, gameStore.Message.Write));
                case MarketplaceSearchGameActionRequest marketplaceSearch:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceSearch, marketplaceSearch.Message.Write));
                // Name mismatch: MarketplaceCreate maps to MarketplaceCreateListing. A search by
                // request name alone will not find the id.
                case MarketplaceCreateGameActionRequest marketplaceCreate:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceCreateListing, marketplaceCreate.Message.Write));
                case MarketplaceBuyGameActionRequest marketplaceBuy:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceBuy, marketplaceBuy.Message.Write));
                // Name mismatch: MarketplaceCancel maps to MarketplaceCancelListing.
                case MarketplaceCancelGameActionRequest marketplaceCancel:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceCancelListing, marketplaceCancel.Message.Write));
                case MarketplaceHistoryGameActionRequest marketplaceHistory:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MarketplaceHistory, marketplaceHistory.Message.Write));
                // MailboxPage maps to MailboxPageRequest, and the other mail cases below keep
                // their own names.
                case MailboxPageGameActionRequest mailboxPage:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailboxPageRequest, mailboxPage.Message.Write));
                case MailSendGameActionRequest mailSend:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailSend, mailSend.Message.Write));
                // Name mismatch: MailRead sends MailMarkRead.
                case MailReadGameActionRequest mailRead:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailMarkRead, mailRead.Message.Write));
                case MailCollectGameActionRequest mailCollect:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailCollect, mailCollect.Message.Write));
                case MailCollectAllGameActionRequest mailCollectAll:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailCollectAll, mailCollectAll.Message.Write));
                case MailDeleteGameActionRequest mailDelete:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailDelete, mailDelete.Message.Write));
                case MailDeleteAllGameActionRequest mailDeleteAll:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MailDeleteAll, mailDeleteAll.Message.Write));
                // The support cases from here through the log content request keep the request
                // name, minus its GameActionRequest suffix, as the id.
                case TicketsOpenGameActionRequest ticketsOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketsOpen, ticketsOpen.Message.Write));
                case TicketDetailRequestGameActionRequest ticketDetail:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketDetailRequest, ticketDetail.Message.Write));
                case TicketSubmitGameActionRequest ticketSubmit:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketSubmit, ticketSubmit.Message.Write));
                case TicketReplyGameActionRequest ticketReply:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketReply, ticketReply.Message.Write));
                case TicketStatusChangeGameActionRequest ticketStatus:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketStatusChange, ticketStatus.Message.Write));
                case TicketDeleteGameActionRequest ticketDelete:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketDelete, ticketDelete.Message.Write));
                case TicketSupportLogRequestGameActionRequest ticketLog:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketSupportLogRequest, ticketLog.Message.Write));
                case TicketSupportLogDecisionGameActionRequest ticketLogDecision:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketSupportLogDecision, ticketLogDecision.Message.Write));
                case TicketSupportLogContentRequestGameActionRequest ticketContent:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TicketSupportLogContentRequest, ticketContent.Message.Write));
                // Guild create and invite sit apart from the other guild cases further down. For
                // unrelated types, case order does not change which case runs.
                case GuildCreateGameActionRequest guildCreate:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildCreate, guildCreate.Message.Write));
                case GuildInviteGameActionRequest guildInvite:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildInvite, guildInvite.Message.Write));
                // Player inspect maps to PlayerInspectRequest.
                case PlayerInspectGameActionRequest inspect:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.PlayerInspectRequest, inspect.Message.Write));
                // Trade allow, request, offer item, offer gold, confirm and close each get their
                // own id. Nothing here checks the order of trade steps.
                case TradeAllowChangeGameActionRequest tradeAllow:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeAllowChange, tradeAllow.Message.Write));
                case TradeRequestGameActionRequest tradeRequest:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeRequest, tradeRequest.Message.Write));
                case TradeOfferItemGameActionRequest tradeOfferItem:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeOfferItem, tradeOfferItem.Message.Write));
                case TradeOfferGoldGameActionRequest tradeOfferGold:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeOfferGold, tradeOfferGold.Message.Write));
                case TradeConfirmGameActionRequest tradeConfirm:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeConfirm, tradeConfirm.Message.Write));
                case TradeCloseGameActionRequest tradeClose:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.TradeClose, tradeClose.Message.Write));
                // The remaining guild operations are leave, kick, member edit, notice edit and
                // storage open.
                case GuildLeaveGameActionRequest guildLeave:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildLeave, guildLeave.Message.Write));
                case GuildKickGameActionRequest guildKick:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildKick, guildKick.Message.Write));
                case GuildMemberEditGameActionRequest guildMemberEdit:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildMemberEdit, guildMemberEdit.Message.Write));
                case GuildNoticeEditGameActionRequest guildNoticeEdit:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildNoticeEdit, guildNoticeEdit.Message.Write));
                case GuildStorageOpenGameActionRequest storageOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GuildStorageOpen, storageOpen.Message.Write));
                // Group invite, leave, kick and allow change map to ids with the same names.
                case GroupInviteGameActionRequest groupInvite:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GroupInvite, groupInvite.Message.Write));
                case GroupLeaveGameActionRequest groupLeave:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GroupLeave, groupLeave.Message.Write));
                case GroupKickGameActionRequest groupKick:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GroupKick, groupKick.Message.Write));
                case GroupAllowChangeGameActionRequest groupAllowChange:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GroupAllowChange, groupAllowChange.Message.Write));
                // Mount purchase and upgrade are kept apart from mount equip and toggle, but each
                // case is still just a direct send.
                case MountPurchaseGameActionRequest mountPurchase:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MountPurchase, mountPurchase.Message.Write));
                case MountUpgradeGameActionRequest mountUpgrade:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MountUpgrade, mountUpgrade.Message.Write));
                case CompanionUnlockGameActionRequest companionUnlock:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionUnlock, companionUnlock.Message.Write));
                case CompanionSelectGameActionRequest companionSelect:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionSelect, companionSelect.Message.Write));
                case CompanionAdoptGameActionRequest companionAdopt:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionAdopt, companionAdopt.Message.Write));
                case CompanionAppearanceGameActionRequest companionAppearance:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionAppearance, companionAppearance.Message.Write));
                // Name mismatch: CompanionReroll maps to CompanionRerollRequest.
                case CompanionRerollGameActionRequest companionReroll:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.CompanionRerollRequest, companionReroll.Message.Write));
                case MountEquipGameActionRequest mountEquip:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MountEquip, mountEquip.Message.Write));
                case MountToggleGameActionRequest mountToggle:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MountToggle, mountToggle.Message.Write));
                // The magic open, attack toggle and preference change requests are not logged,
                // unlike casts.
                case MagicOpenGameActionRequest magicOpen:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MagicOpen, magicOpen.Message.Write));
                case MagicAttackToggleGameActionRequest magicToggle:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MagicAttackToggle, magicToggle.Message.Write));
                case MagicPreferenceChangeGameActionRequest magicPreference:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MagicPreferenceChange, magicPreference.Message.Write));
                // The five quick sell filter operations match the drop filter set above: change,
                // select, create, delete and rename.
                case QuickSellFilterChangeGameActionRequest quickSellFilterChange:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.QuickSellFilterChange, quickSellFilterChange.Message.Write));
                case QuickSellFilterSelectGameActionRequest quickSellFilterSelect:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.QuickSellFilterSelect, quickSellFilterSelect.Message.Write));
                case QuickSellFilterCreateGameActionRequest quickSellFilterCreate:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.QuickSellFilterCreate, quickSellFilterCreate.Message.Write));
                case QuickSellFilterDeleteGameActionRequest quickSellFilterDelete:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.QuickSellFilterDelete, quickSellFilterDelete.Message.Write));
                case QuickSellFilterRenameGameActionRequest quickSellFilterRename:
                    return _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.QuickSellFilterRename, quickSellFilterRename.Message.Write));
                // Reached for null or for any request subtype with no case above. Nothing is sent
                // on this path, and since no side-effect case covers such types, nothing was
                // logged or played before it either.
                default:
                    throw new ArgumentOutOfRangeException(nameof(request));
            }
        }
    }
}
