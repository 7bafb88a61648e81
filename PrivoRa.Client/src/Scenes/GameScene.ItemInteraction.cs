/*
 * Turns mouse clicks on the game's floating windows into item actions: picking up and placing
 * items, trade offers, mail attachments, upgrade slots, belt shortcuts, quick transfers and drops.
 * Left clicks ask the clicked window for a pending click through its Take… method and act on the
 * first match. Right clicks collect move, use and belt-use requests. Held state lives in _heldItem
 * and _heldBeltShortcut, and server work is tracked in six _pending* fields. Most entry points
 * refuse new work while any pending field is set, and SyncItemInteraction follows every change to
 * held or pending state.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene
{
    /// <summary>
    /// Only the window that was clicked is queried, because each Take… call sits behind a window
    /// equality check and &amp;&amp; short-circuits. Left-click branches are tried in a fixed
    /// order, and the first one that matches returns. For the Mailbox window, a source-window
    /// request is checked before an attachment-slot click. For Upgrading, a fragment-slot click is
    /// checked before a weapon-slot click.
    /// </summary>
    private void HandleItemInteraction(
        FloatingWindow window,
        MouseButtons button,
        bool controlHeld,
        bool altHeld
    )
    {
        if (button == MouseButtons.Left)
        {
            // The mailbox asked for the window its items come from. The character inventory is
            // opened directly, and any other source opens account storage.
            if (
                window == FloatingWindow.Mailbox
                && _mailboxWindow is { } mailboxWindow
                && mailboxWindow.TakeSourceWindowRequest() is { } sourceWindow
            )
            {
                if (sourceWindow == ItemOwnerType.CharacterInventory)
                {
                    EnsureInventoryOpen();
                }
                else
                {
                    // Toggle is called only when the storage window exists and is closed, so a
                    // storage window that is already open is not shut by this click.
                    if (_storageWindow is { IsOpen: false })
                    {
                        _storageWindow.Toggle();
                    }

                    // Checking IsOpen again after the toggle also covers a null _storageWindow,
                    // where nothing was opened and nothing is raised.
                    if (_storageWindow?.IsOpen == true)
                    {
                        BringToFront(FloatingWindow.Storage);
                    }
                }

                return;
            }

            if (
                window == FloatingWindow.Mailbox
                && _mailboxWindow is { } mailboxForAttachment
                && mailboxForAttachment.TakeAttachmentSlotClick() is { } attachmentSlot
            )
            {
                // If a held item is attached, the hand is emptied. If attaching fails while an
                // item is held, the hand keeps the item and nothing else changes. An empty-handed
                // click clears that attachment slot.
                if (
                    _heldItem is { } attachmentHeld
                    && mailboxForAttachment.TryAttachItem(
                        attachmentHeld.Source.OwnerType,
                        attachmentHeld.ItemId,
                        attachmentSlot
                    )
                )
                {
                    _heldItem = null;
                    SyncItemInteraction();
                }
                else if (_heldItem is null)
                {
                    mailboxForAttachment.RemoveAttachment(attachmentSlot);
                }

                return;
            }

            // The upgrade fragment slot follows the same pattern as mail attachments: a held item
            // is placed if the window accepts it, and an empty hand clears the slot.
            if (
                window == FloatingWindow.Upgrading
                && _upgradingWindow?.TakeFragmentSlotClick() is { } fragmentSlot
            )
            {
                if (
                    _heldItem is { } fragmentHeld
                    && _upgradingWindow.SelectFragmentItem(fragmentHeld.ItemId, fragmentSlot)
                )
                {
                    _heldItem = null;
                    SyncItemInteraction();
                }
                else if (_heldItem is null)
                {
                    _upgradingWindow.RemoveFragmentItem(fragmentSlot);
                }

                return;
            }

            // With an empty hand, a click on the weapon slot opens the picker instead of clearing
            // the slot.
            if (
                window == FloatingWindow.Upgrading
                && _upgradingWindow?.TakeWeaponSlotClick() == true
            )
            {
                if (
                    _heldItem is { } weaponHeld
                    && _upgradingWindow.SelectInventoryItem(weaponHeld.ItemId)
                )
                {
                    _heldItem = null;
                    SyncItemInteraction();
                }
                else if (_heldItem is null)
                {
                    _upgradingWindow.OpenWeaponPicker();
                }

                return;
            }

            if (
                window == FloatingWindow.Trade
                && _tradeWindow?.TakeSelfSlotClick() is { } tradeSlot
            )
            {
                HandleTradeOfferSlotClick(tradeSlot);
                return;
            }

            if (window == FloatingWindow.Belt && _beltWindow?.TakeSlotClick() is { } beltSlot)
            {
                HandleBeltSlotClick(beltSlot);
                return;
            }

            // The remaining windows map a click to an owner type and slot. For the Companion
            // window, an equipment click is checked before a bag click, so at most one of them
            // becomes the placement.
            ItemPlacement? clickedPlacement = null;
            if (
                window == FloatingWindow.Inventory
                && _inventoryWindow?.TakeItemClick() is { } slot
            )
            {
                clickedPlacement = new ItemPlacement(ItemOwnerType.CharacterInventory, slot);
            }
            else if (
                window == FloatingWindow.Equipment
                && _equipmentWindow?.TakeItemClick() is { } equipmentSlot
            )
            {
                // The equipment slot enum is stored as an int slot here and cast back to
                // EquipmentSlot in HandleItemClick.
                clickedPlacement = new ItemPlacement(
                    ItemOwnerType.CharacterEquipment,
                    (int)equipmentSlot
                );
            }
            else if (
                window == FloatingWindow.Storage
                && _storageWindow?.TakeItemClick() is { } storageSlot
            )
            {
                clickedPlacement = new ItemPlacement(ItemOwnerType.AccountStorage, storageSlot);
            }
            else if (
                window == FloatingWindow.Guild
                && _guildWindow?.TakeItemClick() is { } guildStorageSlot
            )
            {
                clickedPlacement = new ItemPlacement(ItemOwnerType.GuildStorage, guildStorageSlot);
            }
            else if (
                window == FloatingWindow.Companion
                && _companionWindow?.TakeEquipmentClick() is { } companionEquipmentSlot
            )
            {
                clickedPlacement = new ItemPlacement(
                    ItemOwnerType.CompanionEquipment,
                    companionEquipmentSlot
                );
            }
            else if (
                window == FloatingWindow.Companion
                && _companionWindow?.TakeItemClick() is { } companionBagSlot
            )
            {
                clickedPlacement = new ItemPlacement(
                    ItemOwnerType.CompanionBag,
                    companionBagSlot
                );
            }

            if (clickedPlacement is { } placement)
            {
                HandleItemClick(placement, controlHeld, altHeld);
            }

            return;
        }

        // Mouse buttons other than left and right are ignored.
        if (button != MouseButtons.Right)
        {
            return;
        }

        // All three right-click requests are taken before any is acted on. For example, an
        // inventory right-click produces both a move request and a use request. If the use is
        // accepted, the move request from the same click is dropped. If the use is refused because
        // work is pending or the cooldown is active, control falls through to the belt check and
        // then to the move.
        var moveRequest =
            window == FloatingWindow.Inventory ? _inventoryWindow?.TakeItemMove()
            : window == FloatingWindow.Equipment ? _equipmentWindow?.TakeItemMove()
            : window == FloatingWindow.Storage ? _storageWindow?.TakeItemMove()
            : window == FloatingWindow.Guild ? _guildWindow?.TakeItemMove()
            : window == FloatingWindow.Companion ? _companionWindow?.TakeItemMove()
            : null;
        var useRequest =
            window == FloatingWindow.Inventory ? _inventoryWindow?.TakeItemUse()
            : window == FloatingWindow.Companion ? _companionWindow?.TakeItemUse()
            : null;
        var beltUseSlot = window == FloatingWindow.Belt ? _beltWindow?.TakeUseSlot() : null;
        if (useRequest is { } itemUse)
        {
            // TryBeginManualItemUse comes last in the condition, so the cooldown is only spent
            // when no other request is pending.
            if (
                _pendingGemUse is null
                && _pendingItemMove is null
                && _pendingItemDrop is null
                && _pendingItemUse is null
                && _pendingBeltConfiguration is null
                && _pendingBeltUse is null
                && TryBeginManualItemUse(Stopwatch.GetTimestamp())
            )
            {
                _heldItem = null;
                // Items whose subtype needs a selection open the game store's service view instead
                // of queuing a use request. The hand is still cleared and SyncItemInteraction
                // still runs in that case.
                if (
                    _inventory.TryGetCarriedItem(itemUse.ItemId, out var usedItem)
                    && PrivoRa.Shared.ShopServiceRules.NeedsSelection(
                        _inventory.GetDefinition(usedItem.ItemDefinitionId).SubType
                    )
                )
                {
                    _gameStoreWindow!.OpenService(
                        itemUse.ItemId,
                        _inventory.GetDefinition(usedItem.ItemDefinitionId),
                        _user!.Appearance
                    );
                    BringToFront(FloatingWindow.GameStore);
                }
                else
                {
                    _pendingItemUse = new PendingItemUse(itemUse, false, false, 0, 0, false);
                }

                SyncItemInteraction();
                return;
            }
        }

        if (beltUseSlot is { } shortcutSlot)
        {
            TryQueueBeltUse(shortcutSlot, Stopwatch.GetTimestamp());
            return;
        }

        // The move is queued only when nothing is pending. This is also the path taken when a use
        // request was refused above.
        if (
            moveRequest is { } move
            && _pendingGemUse is null
            && _pendingItemMove is null
            && _pendingItemDrop is null
            && _pendingItemUse is null
            && _pendingBeltConfiguration is null
            && _pendingBeltUse is null
        )
        {
            QueueItemMove(move);
        }
    }

    /// <summary>
    /// Either the held item or the item already offered in the slot is chosen, and its offer amount
    /// is worked out. Held items that are not carried are ignored. Stacks open the amount dialog,
    /// while single items are offered at once.
    /// </summary>
    private void HandleTradeOfferSlotClick(int offerSlot)
    {
        long itemId;
        int amount;
        if (_heldItem is { } held)
        {
            if (
                !ItemOwnerRules.IsCarried(held.Source.OwnerType)
                || !_inventory.TryGetCarriedItem(held.ItemId, out var carriedHeld)
            )
            {
                return;
            }

            itemId = carriedHeld.Id;
            var existingOffer = _tradeWindow?.GetSelfOffer(offerSlot);
            // If the same item is dropped onto its own offer slot, the amount already offered is
            // kept as the default. Otherwise the whole stack is proposed. Example: a stack of 20
            // with 5 already offered in this slot proposes 5, while a different stack of 20
            // proposes 20.
            amount =
                existingOffer is { Id: var existingOfferId } && existingOfferId == itemId
                    ? existingOffer.Value.Amount
                    : carriedHeld.Amount;
        }
        else if (_tradeWindow?.GetSelfOffer(offerSlot) is { } existingOffer)
        {
            if (!_inventory.TryGetCarriedItem(existingOffer.Id, out var offeredItem))
            {
                return;
            }

            itemId = offeredItem.Id;
            amount = existingOffer.Amount;
        }
        else
        {
            return;
        }

        // The chosen item is looked up again so both branches share one validation. Items with the
        // CannotTrade restriction bit are refused without any feedback.
        if (
            !_inventory.TryGetCarriedItem(itemId, out var item)
            || !_inventory.TryGetDefinition(item.ItemDefinitionId, out var definition)
            || (definition.Restrictions & ItemRestrictions.CannotTrade) != 0
        )
        {
            return;
        }

        // Both fields are set before the dialog opens, so that the dialog's result can be matched
        // to this slot and item.
        if (item.Amount > 1)
        {
            _pendingTradeOfferSlot = offerSlot;
            _pendingTradeOfferItemId = item.Id;
            _itemDropDialog?.OpenTrade(definition.Name, item.Amount, amount, Viewport);
        }
        else
        {
            _tradeWindow?.SetItemOffer(offerSlot, item.Id, 1);
            _heldItem = null;
            SyncItemInteraction();
        }
    }

    /// <summary>
    /// Returns false only when no suitable transfer window is open, which lets the caller fall back
    /// to other handling. Every other outcome returns true, and the click counts as consumed. This
    /// includes cases where nothing is done: work is pending, storage cannot transfer, or no
    /// destination slot is free.
    /// </summary>
    private bool TryQuickTransferInventoryItem(long itemId)
    {
        // The window order is reversed, so entries later in _floatingWindowOrder win. Casting to a
        // nullable type makes FirstOrDefault return null when nothing matches, rather than the
        // enum's default value.
        var transferWindow = _floatingWindowOrder
            .AsEnumerable()
            .Reverse()
            .Where(static window =>
                window
                    is FloatingWindow.Upgrading
                        or FloatingWindow.Storage
                        or FloatingWindow.Sell
                        or FloatingWindow.Companion
            )
            .Where(window =>
                window switch
                {
                    FloatingWindow.Storage => _storageWindow?.IsOpen == true,
                    FloatingWindow.Companion => _companionWindow?.IsOpen == true,
                    FloatingWindow.Sell => _npcSellWindow?.IsOpen == true,
                    FloatingWindow.Upgrading => _upgradingWindow?.AcceptsItemSelection == true,
                    _ => false,
                }
            )
            .Cast<FloatingWindow?>()
            .FirstOrDefault();
        if (transferWindow is null)
        {
            return false;
        }

        if (
            _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingBeltUse is not null
        )
        {
            return true;
        }

        if (transferWindow == FloatingWindow.Sell)
        {
            _npcSellWindow!.SelectInventoryItem(itemId);
            return true;
        }

        if (transferWindow == FloatingWindow.Upgrading)
        {
            _upgradingWindow!.SelectInventoryItem(itemId);
            return true;
        }

        var isStorage = transferWindow == FloatingWindow.Storage;
        if (isStorage && !_storageWindow!.CanTransfer)
        {
            return true;
        }

        // Only Storage and Companion can reach this point, so anything other than Storage means
        // the companion bag.
        var destinationOwner = isStorage
            ? ItemOwnerType.AccountStorage
            : ItemOwnerType.CompanionBag;
        // When GetQuickTransferSlot gives no slot, no move is queued, but the method still returns
        // true.
        if (_inventory.GetQuickTransferSlot(itemId, destinationOwner) is { } destinationSlot)
        {
            QueueItemMove(new ItemMoveRequestMessage(itemId, destinationOwner, destinationSlot));
        }

        return true;
    }

    /// <summary>
    /// With an empty hand, a click picks up the item at the placement. If the item is carried and
    /// the NPC sell window is open, the click selects it for sale instead. Clicking the held item's
    /// own slot puts it back. Otherwise a series of checks runs, and any failed check returns
    /// silently while the item stays held.
    /// </summary>
    private void HandleItemClick(
        ItemPlacement placement,
        bool controlHeld,
        bool altHeld
    )
    {
        if (
            _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingBeltUse is not null
        )
        {
            return;
        }

        if (_heldItem is not { } held)
        {
            if (TryGetItemAt(placement, out var clickedItemId))
            {
                if (
                    ItemOwnerRules.IsCarried(placement.OwnerType)
                    && _npcSellWindow?.IsOpen == true
                )
                {
                    _npcSellWindow.SelectInventoryItem(clickedItemId);
                    return;
                }

                _heldItem = new HeldItem(clickedItemId, placement);
                SyncItemInteraction();
            }

            return;
        }

        if (held.Source == placement)
        {
            _heldItem = null;
            SyncItemInteraction();
            return;
        }

        // This is true when exactly one side is a storage owner. For example, inventory to account
        // storage is true, and storage to storage is false.
        var isStorageTransfer = StorageRules.IsStored(held.Source.OwnerType)
            != StorageRules.IsStored(placement.OwnerType);
        // Gem targeting with Ctrl or Alt is tried before the safe-zone and guild checks, so a gem
        // target can be chosen outside those limits.
        if (
            (controlHeld || altHeld)
            && TrySelectGemTarget(placement, altHeld)
        )
        {
            return;
        }

        if (isStorageTransfer && !_canUseSafeZoneServices)
        {
            return;
        }

        var sourceIsGuildStorage = held.Source.OwnerType == ItemOwnerType.GuildStorage;
        var destinationIsGuildStorage = placement.OwnerType == ItemOwnerType.GuildStorage;
        var ownerCanWithdraw = _guildState.SelfHas(GuildPermissions.TakeItem);
        var ownerCanStore = _guildState.SelfHas(GuildPermissions.StoreItem);
        // Moves within guild storage need at least one of the two permissions. Withdrawing needs
        // TakeItem, and storing needs StoreItem.
        if (sourceIsGuildStorage && destinationIsGuildStorage && !ownerCanWithdraw && !ownerCanStore)
        {
            return;
        }

        if (sourceIsGuildStorage && !destinationIsGuildStorage && !ownerCanWithdraw)
        {
            return;
        }

        if (destinationIsGuildStorage && !sourceIsGuildStorage && !ownerCanStore)
        {
            return;
        }

        // Any move involving guild storage is refused while SelfCharacterId is 0.
        if ((sourceIsGuildStorage || destinationIsGuildStorage) && _guildState.SelfCharacterId == 0)
        {
            return;
        }

        // Equipment slots accept only carried items that pass CanEquip for the player's appearance
        // profile. The slot number goes through byte on its way to the enum.
        if (placement.OwnerType == ItemOwnerType.CharacterEquipment)
        {
            if (!ItemOwnerRules.IsCarried(held.Source.OwnerType))
            {
                return;
            }

            var targetSlot = (EquipmentSlot)(byte)placement.Slot;
            var definition = GetItemDefinition(held.ItemId);
            var appearance = _user!.Appearance.Profile;
            if (!ItemProfileRules.CanEquip(definition, appearance, targetSlot))
            {
                return;
            }
        }
        else if (
            placement.OwnerType == ItemOwnerType.CompanionEquipment
            && CompanionEquipmentRules.GetSlot(GetItemDefinition(held.ItemId))
                != (CompanionEquipmentSlot)(byte)placement.Slot
        )
        {
            return;
        }
        else if (
            placement.OwnerType == ItemOwnerType.CharacterInventory
            && placement.Slot >= _inventory.Capacity
            && !TryGetItemAt(placement, out _)
        )
        {
            return;
        }
        else if (
            placement.OwnerType == ItemOwnerType.AccountStorage
            && placement.Slot >= _inventory.StorageCapacity
        )
        {
            return;
        }
        else if (
            placement.OwnerType == ItemOwnerType.GuildStorage
            && placement.Slot >= 80
        )
        {
            return;
        }
        else if (
            placement.OwnerType == ItemOwnerType.CompanionBag
            && placement.Slot >= _inventory.CompanionBagCapacity
        )
        {
            return;
        }

        QueueItemMove(new ItemMoveRequestMessage(held.ItemId, placement.OwnerType, placement.Slot));
    }

    /// <summary>
    /// Starts dropping the held item. This only happens when the item is carried and nothing is
    /// pending.
    /// </summary>
    private void BeginItemDrop()
    {
        if (
            _heldItem is not { } held
            || !ItemOwnerRules.IsCarried(held.Source.OwnerType)
            || _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingBeltUse is not null
        )
        {
            return;
        }

        // If the item is gone or has moved from the slot it was picked up from, the held state is
        // reconciled instead of dropping a stale slot.
        if (
            !_inventory.TryGetCarriedItem(held.ItemId, out var carried)
            || carried.Slot != held.Source.Slot
        )
        {
            ReconcileHeldItem();
            SyncItemInteraction();
            return;
        }

        // Without a definition, the drop cannot be described. Any open dialog is closed and the
        // hand is emptied.
        if (!_inventory.TryGetDefinition(carried.ItemDefinitionId, out var definition))
        {
            _itemDropDialog?.Close();
            _heldItem = null;
            SyncItemInteraction();
            return;
        }

        // Items with the CannotDrop restriction stay held, and nothing is shown.
        if ((definition.Restrictions & ItemRestrictions.CannotDrop) != 0)
        {
            return;
        }

        // A single item is queued directly. Stacks open the dialog so the player can choose an
        // amount.
        if (carried.Amount == 1)
        {
            QueueItemDrop(held, 1);
        }
        else
        {
            _itemDropDialog!.Open(definition.Name, carried.Amount, Viewport);
        }
    }

    /// <summary>
    /// There are three modes. A held carried item is assigned to the slot by its definition id. A
    /// held shortcut is moved to the slot. With an empty hand, the slot's shortcut is picked up,
    /// and a value of 0 means the slot is empty.
    /// </summary>
    private void HandleBeltSlotClick(int slot)
    {
        if (
            _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingBeltUse is not null
        )
        {
            return;
        }

        if (_heldItem is { } held)
        {
            if (!ItemOwnerRules.IsCarried(held.Source.OwnerType))
            {
                return;
            }

            var definition = GetItemDefinition(held.ItemId);
            if (!ItemUseRules.CanAssignToBelt(definition))
            {
                return;
            }

            AssignInventoryItemToBelt(slot, definition.Id);
        }
        else if (_heldBeltShortcut is not null)
        {
            MoveHeldBeltShortcut(slot);
        }
        else
        {
            var definition = _inventory.BeltShortcuts[slot];
            if (definition == 0)
            {
                return;
            }

            _heldBeltShortcut = new HeldBeltShortcut(slot, definition);
            SyncItemInteraction();
        }
    }

    /// <summary>
    /// The belt layout is copied, so _inventory.BeltShortcuts is left as it is. The new layout
    /// exists only in the queued message.
    /// </summary>
    private void AssignInventoryItemToBelt(int slot, long itemDefinitionId)
    {
        var definitions = _inventory.BeltShortcuts.ToArray();
        definitions[slot] = itemDefinitionId;
        _heldItem = null;
        QueueBeltConfiguration(definitions);
    }

    private void MoveHeldBeltShortcut(int destinationSlot)
    {
        var source = _heldBeltShortcut!.Value;
        if (source.Slot == destinationSlot)
        {
            _heldBeltShortcut = null;
            SyncItemInteraction();
            return;
        }

        // The source and destination entries are swapped. Example: slot 1 holds A and slot 3 holds
        // B. Moving from 1 to 3 gives slot 1 B and slot 3 A. Moving onto an empty destination
        // leaves the source slot at 0.
        var definitions = _inventory.BeltShortcuts.ToArray();
        definitions[source.Slot] = definitions[destinationSlot];
        definitions[destinationSlot] = source.ItemDefinitionId;
        _heldBeltShortcut = null;
        QueueBeltConfiguration(definitions);
    }

    private void RemoveHeldBeltShortcut()
    {
        var source = _heldBeltShortcut!.Value;
        var definitions = _inventory.BeltShortcuts.ToArray();
        definitions[source.Slot] = 0L;
        _heldBeltShortcut = null;
        QueueBeltConfiguration(definitions);
    }

    /// <summary>
    /// If the layout is unchanged, no request is queued. SyncItemInteraction still runs, so the
    /// cleared held state is shown.
    /// </summary>
    private void QueueBeltConfiguration(long[] definitions)
    {
        if (_inventory.BeltShortcuts.SequenceEqual(definitions))
        {
            SyncItemInteraction();
            return;
        }

        _pendingBeltConfiguration = new PendingBeltConfiguration(
            new BeltShortcutConfigureMessage(definitions),
            false,
            false
        );
        SyncItemInteraction();
    }

    /// <summary>
    /// Slots whose keys are held are scanned from lowest to highest, skipping any whose retry time
    /// has not come. At most one belt use is queued per call.
    /// </summary>
    private void QueueHeldBeltUse(long timestamp)
    {
        if (
            _pendingBeltUse is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
        )
        {
            return;
        }

        for (var slot = 0; slot < _heldBeltKeys.Length; slot++)
        {
            if (
                _heldBeltKeys[slot]
                && timestamp >= _beltRetryAt[slot]
                && TryQueueBeltUse(slot, timestamp)
            )
            {
                return;
            }
        }
    }

    /// <summary>
    /// A belt use is queued only when nothing is pending, the slot has a definition, at least one
    /// item of it is in the inventory, and the cooldown allows it.
    /// </summary>
    private bool TryQueueBeltUse(int slot, long timestamp)
    {
        if (
            _pendingBeltUse is not null
            || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null
            || _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || !_inventory.TryGetBeltDefinition(slot, out var definition)
            || _inventory.GetInventoryAmount(definition.Id) == 0
            || !TryBeginManualItemUse(timestamp)
        )
        {
            return false;
        }

        // Setting the retry time to long.MaxValue makes QueueHeldBeltUse skip this slot while it
        // keeps that value.
        _beltRetryAt[slot] = long.MaxValue;
        _pendingBeltUse = new PendingBeltUse(new BeltUseRequestMessage(slot), false);
        return true;
    }

    /// <summary>
    /// The cooldown is shared by manual item use and belt use. A call at tick T succeeds and moves
    /// the next allowed time to T plus the interval in Stopwatch ticks. A call before that time
    /// returns false and leaves the stored time unchanged.
    /// </summary>
    private bool TryBeginManualItemUse(long timestamp)
    {
        if (timestamp < _manualItemUseAvailableAt)
        {
            return false;
        }

        _manualItemUseAvailableAt = timestamp + ToStopwatchTicks(ManualItemUseIntervalMilliseconds);
        return true;
    }
}
