/*
 * Picks and queues potions and a light-source item automatically, and keeps the client-side state
 * for dragged items, pending moves and drops, and the item windows in step. Automatic actions only
 * queue a request when no other item, belt or gem request is outstanding; they store a pending
 * record marked as not yet sent and do not send anything here. The reconcile methods drop a held
 * item, held belt shortcut or open drop dialog once the inventory no longer matches what was
 * recorded. SyncItemInteraction passes the held and pending item ids and the target slots to each
 * open window, and DrawHeldItem draws the dragged icon under the pointer.
 */
using System.Drawing;
using System.Numerics;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Health is tried before mana, and mana is only tried when no health potion was queued, so one
    /// call queues at most one potion.
    /// </summary>
    private void TryQueueAutoPotion(long timestamp)
    {
        // Does nothing when auto-potion settings are missing or disabled, or the user is missing,
        // dead or transparent.
        if (_autoPotionSettings is not { Enabled: true } settings || _user is not { IsDead: false, IsTransparent: false })
            return;

        // Any outstanding item, belt, gem, move, drop or belt-configuration request blocks
        // auto-potion. So does an inventory or vitals revision older than the required one, or an
        // active Mir3DarkConversion effect.
        if (_magicState is null
            || _pendingItemUse is not null
            || _pendingBeltUse is not null
            || _pendingGemUse is not null
            || _pendingItemMove is not null
            || _pendingItemDrop is not null
            || _pendingBeltConfiguration is not null
            || _inventory.Revision < _autoPotionInventoryRevisionRequired
            || _vitalsRevision < _autoPotionVitalsRevisionRequired
            || IsMagicEffectActive(MagicType.Mir3DarkConversion, timestamp))
        {
            return;
        }

        // The revision requirements are cleared once both are met, so later calls are not gated
        // again until something sets them anew.
        _autoPotionInventoryRevisionRequired = 0;
        _autoPotionVitalsRevisionRequired = 0;
        // Mastery is read once and shared by the health and mana checks.
        var masteryPercent = GetPotionMasteryPercent();

        if (TryQueueAutoPotion(ItemSubType.HealthPotion, _user.Health, _user.MaxHealth, settings.HealthThresholdPercent, settings.Style, masteryPercent, timestamp))
            return;

        TryQueueAutoPotion(ItemSubType.ManaPotion, _user.Mana, _user.MaxMana, settings.ManaThresholdPercent, settings.Style, masteryPercent, timestamp);
    }

    /// <summary>
    /// Qualifies when current is at or below the threshold share of maximum. For example, maximum
    /// 1000 and threshold 30 give a limit of 300, so 300 qualifies and 301 does not. The long cast
    /// keeps maximum times threshold from overflowing int. A full bar is excluded even at threshold
    /// 100, and a per-subtype cooldown in _potionAvailableAt blocks use until its timestamp is
    /// reached.
    /// </summary>
    private bool TryQueueAutoPotion(
        ItemSubType subType,
        int current,
        int maximum,
        byte thresholdPercent,
        AutoPotionStyle style,
        int masteryPercent,
        long timestamp)
    {
        if (maximum <= 0
            || current > (long)maximum * thresholdPercent / 100
            || maximum - current <= 0
            || _potionAvailableAt.TryGetValue(subType, out var availableAt) && timestamp < availableAt)
        {
            return false;
        }

        var missing = maximum - current;
        // Every inventory item gets an effective recovery, adjusted for mastery, if it has the
        // requested subtype and the user can use it. All other items get 0 and are filtered out.
        var candidates = _inventory.Items
            .Select(item =>
            {
                var definition = _inventory.GetDefinition(item.ItemDefinitionId);
                var recovery = definition.SubType == subType
                    && ItemUseRules.CanUse(definition, _user!.Appearance.Profile, _user.Appearance.Class, _user.Level)
                    ? PotionRecoveryRules.GetEffectiveRecovery(definition, masteryPercent)
                    : 0;
                return (Item: item, Recovery: recovery);
            })
            .Where(candidate => candidate.Recovery > 0)
            .ToArray();
        // Ties are broken by lowest item Id so the pick is stable. With 250 missing and recoveries
        // of 100, 200 and 400, BestFit picks 200 (the largest that does not overshoot),
        // SmallestFirst picks 100 and LargestFirst picks 400.
        var choice = style switch
        {
            AutoPotionStyle.BestFit => candidates
                .Where(candidate => candidate.Recovery <= missing)
                .OrderByDescending(candidate => candidate.Recovery)
                .ThenBy(candidate => candidate.Item.Id)
                .FirstOrDefault(),
            AutoPotionStyle.SmallestFirst => candidates
                .OrderBy(candidate => candidate.Recovery)
                .ThenBy(candidate => candidate.Item.Id)
                .FirstOrDefault(),
            AutoPotionStyle.LargestFirst => candidates
                .OrderByDescending(candidate => candidate.Recovery)
                .ThenBy(candidate => candidate.Item.Id)
                .FirstOrDefault(),
            _ => throw new ArgumentOutOfRangeException(nameof(style))
        };
        // FirstOrDefault on an empty sequence yields a default tuple whose item Id is 0, which
        // stands for no candidate. When nothing fits, BestFit falls back to the smallest potion
        // that overshoots: with 50 missing and recoveries of 100 and 400, it picks 100.
        if (style == AutoPotionStyle.BestFit && choice.Item.Id == 0)
        {
            choice = candidates
                .Where(candidate => candidate.Recovery > missing)
                .OrderBy(candidate => candidate.Recovery)
                .ThenBy(candidate => candidate.Item.Id)
                .FirstOrDefault();
        }
        if (choice.Item.Id == 0)
            return false;

        // The request carries the inventory and vitals revisions current at queue time and is
        // flagged automatic and unsent.
        _pendingItemUse = new PendingItemUse(
            new ItemUseRequestMessage(choice.Item.Id, string.Empty),
            RequestSent: false,
            Automatic: true,
            InventoryRevision: _inventory.Revision,
            VitalsRevision: _vitalsRevision);
        return true;
    }

    /// <summary>
    /// Returns the maximum of the Mir3PotionMastery power range at the learned level, floored at 0,
    /// or 0 when the spell is absent or unlearned. The entries are cast to nullable so that an
    /// absent spell gives null rather than a default struct. SingleOrDefault throws if more than
    /// one entry matches.
    /// </summary>
    private int GetPotionMasteryPercent()
    {
        var entry = _magicState!.Value.Entries.Cast<MagicWindowEntry?>()
            .SingleOrDefault(candidate => candidate!.Value.Definition.Type == MagicType.Mir3PotionMastery);
        if (entry is not { Learned: { } learned })
            return 0;

        return Math.Max(0, entry.Value.Definition.GetPowerRange(learned.Level).Maximum);
    }

    /// <summary>
    /// Ignores items that have no known placement and moves onto the same placement. Otherwise it
    /// replaces any held item with the pending move and refreshes the windows.
    /// </summary>
    private void QueueItemMove(ItemMoveRequestMessage message)
    {
        if (!_inventory.TryGetPlacement(message.ItemId, out var sourceOwner, out var sourceSlot))
            return;

        var source = new ItemPlacement(sourceOwner, sourceSlot);
        var destination = new ItemPlacement(message.DestinationOwnerType, message.DestinationSlot);
        if (source == destination)
            return;

        _heldItem = null;
        _pendingItemMove = new PendingItemMove(message, RequestSent: false, Accepted: false);
        SyncItemInteraction();
    }

    /// <summary>
    /// Only acts when the Light equipment slot is empty and no item, belt or gem request is
    /// pending.
    /// </summary>
    private void TryQueueLightAutoEquip()
    {
        if (_user is null || _inventory.TryGetEquipment(EquipmentSlot.Light, out _) || _pendingGemUse is not null
            || _pendingItemMove is not null || _pendingItemDrop is not null || _pendingItemUse is not null
            || _pendingBeltConfiguration is not null || _pendingBeltUse is not null)
        {
            return;
        }

        // Picks the lowest-slot (then lowest-Id) light the user's profile can equip in the Light
        // slot, whose class and level requirements are met, and that has durability left.
        // Definitions with BaseDurability 0 are accepted at any current durability.
        var light = _inventory.Items
            .Where(item =>
            {
                var definition = _inventory.GetDefinition(item.ItemDefinitionId);
                return definition.Type == ItemType.Light
                    && ItemProfileRules.CanEquip(definition, _user.Appearance.Profile, EquipmentSlot.Light)
                    && ItemUseRules.MeetsRequirements(definition, _user.Appearance.Class, _user.Level)
                    && (definition.BaseDurability == 0 || item.CurrentDurability > 0);
            })
            .OrderBy(item => item.Slot)
            .ThenBy(item => item.Id)
            .Cast<InventoryItemSnapshot?>()
            .FirstOrDefault();
        if (light is not { } selected)
            return;

        QueueItemMove(new ItemMoveRequestMessage(selected.Id, ItemOwnerType.CharacterEquipment,
            (byte)EquipmentSlot.Light));
    }

    /// <summary>
    /// The held item must still be carried in its source slot, and the amount must be between 1 and
    /// the stack size; a stack of 5 rejects 6. On failure the held item is reconciled and the
    /// windows resynced instead of queuing a drop.
    /// </summary>
    private void QueueItemDrop(HeldItem held, int amount)
    {
        if (!_inventory.TryGetCarriedItem(held.ItemId, out var item) || item.Slot != held.Source.Slot
            || amount <= 0 || amount > item.Amount)
        {
            ReconcileHeldItem();
            SyncItemInteraction();
            return;
        }

        _heldItem = null;
        _pendingItemDrop = new PendingItemDrop(
            new ItemDropRequestMessage(held.ItemId, amount),
            held.Source, RequestSent: false, Accepted: false);
        SyncItemInteraction();
    }

    /// <summary>
    /// Each known owner type looks up its slot. If the lookup fails, control falls to the combined
    /// case, which returns false with id 0. Owner types not listed there throw.
    /// </summary>
    private bool TryGetItemAt(ItemPlacement placement, out long itemId)
    {
        switch (placement.OwnerType)
        {
            case ItemOwnerType.CharacterInventory when _inventory.TryGetItem(placement.Slot, out var inventoryItem):
                itemId = inventoryItem.Id;
                return true;
            case ItemOwnerType.GuildStorage when _inventory.TryGetGuildStorage(placement.Slot, out var guildItem):
                itemId = guildItem.Id;
                return true;
            case ItemOwnerType.CharacterEquipment when _inventory.TryGetEquipment(
                (EquipmentSlot)(byte)placement.Slot,
                out var equipmentItem):
                itemId = equipmentItem.Id;
                return true;
            case ItemOwnerType.AccountStorage when _inventory.TryGetStorage(placement.Slot, out var storageItem):
                itemId = storageItem.Id;
                return true;
            case ItemOwnerType.CompanionEquipment when _inventory.TryGetCompanionEquipment(
                placement.Slot,
                out var companionEquipmentItem):
                itemId = companionEquipmentItem.Id;
                return true;
            case ItemOwnerType.CompanionBag when _inventory.TryGetCompanionBag(
                placement.Slot,
                out var companionBagItem):
                itemId = companionBagItem.Id;
                return true;
            case ItemOwnerType.CharacterInventory
                or ItemOwnerType.GuildStorage
                or ItemOwnerType.CharacterEquipment
                or ItemOwnerType.AccountStorage
                or ItemOwnerType.CompanionEquipment
                or ItemOwnerType.CompanionBag:
                itemId = 0;
                return false;
            default:
                throw new ArgumentOutOfRangeException(nameof(placement));
        }
    }

    /// <summary>
    /// Searches inventory, equipment, guild storage, account storage, companion bag, then companion
    /// equipment, and throws when the id is in none of them.
    /// </summary>
    private ItemDefinition GetItemDefinition(long itemId)
    {
        if (_inventory.TryGetItem(itemId, out var item))
            return _inventory.GetDefinition(item.ItemDefinitionId);
        if (_inventory.TryGetEquipment(itemId, out var equipment))
            return _inventory.GetDefinition(equipment.ItemDefinitionId);
        if (_inventory.TryGetGuildStorage(itemId, out var guildStorage))
            return _inventory.GetDefinition(guildStorage.ItemDefinitionId);
        if (_inventory.TryGetStorage(itemId, out var storage))
            return _inventory.GetDefinition(storage.ItemDefinitionId);
        if (_inventory.TryGetCompanionBag(itemId, out var companionBag))
            return _inventory.GetDefinition(companionBag.ItemDefinitionId);
        if (_inventory.TryGetCompanionEquipment(itemId, out var companionEquipment))
            return _inventory.GetDefinition(companionEquipment.ItemDefinitionId);
        throw new InvalidOperationException("The selected item is no longer in an available item container.");
    }

    /// <summary>
    /// Clears the held item when it has vanished or now sits somewhere other than its recorded
    /// source.
    /// </summary>
    private void ReconcileHeldItem()
    {
        if (_heldItem is not { } held)
            return;

        if (!_inventory.TryGetPlacement(held.ItemId, out var owner, out var slot) ||
            held.Source != new ItemPlacement(owner, slot))
            _heldItem = null;
    }

    /// <summary>
    /// Keeps an open quantity dialog valid against the current inventory, closing it when its item
    /// no longer qualifies and otherwise capping the maximum at the current stack size.
    /// </summary>
    private void ReconcileItemDropDialog()
    {
        if (_itemDropDialog is not { IsOpen: true })
            return;

        if (_itemDropDialog.IsTrade)
        {
            // A trade offer needs a valid pending slot and item id, an active trade window, a
            // carried item with a known definition, and no CannotTrade restriction. Failing any of
            // these closes the dialog and resets both pending-offer fields.
            if (_pendingTradeOfferSlot < 0 || _pendingTradeOfferItemId <= 0 || _tradeWindow?.Active != true
                || !_inventory.TryGetCarriedItem(_pendingTradeOfferItemId, out var offeredItem)
                || !_inventory.TryGetDefinition(offeredItem.ItemDefinitionId, out var offeredDefinition)
                || (offeredDefinition.Restrictions & ItemRestrictions.CannotTrade) != 0)
            {
                _itemDropDialog.Close();
                _pendingTradeOfferSlot = -1;
                _pendingTradeOfferItemId = 0;
                return;
            }

            _itemDropDialog.UpdateMaximum(offeredItem.Amount);
            return;
        }

        // In drop mode, the held item must come from a carried container and still be carried in
        // the same slot.
        if (_heldItem is not { } held
            || !ItemOwnerRules.IsCarried(held.Source.OwnerType)
            || !_inventory.TryGetCarriedItem(held.ItemId, out var item)
            || item.Slot != held.Source.Slot)
        {
            _itemDropDialog.Close();
            return;
        }

        // An unknown definition also clears the held item, since nothing about it can be shown or
        // validated.
        if (!_inventory.TryGetDefinition(item.ItemDefinitionId, out var definition))
        {
            _itemDropDialog.Close();
            _heldItem = null;
            return;
        }

        // A CannotDrop item closes the dialog but stays held.
        if ((definition.Restrictions & ItemRestrictions.CannotDrop) != 0)
        {
            _itemDropDialog.Close();
            return;
        }
        _itemDropDialog.UpdateMaximum(item.Amount);
    }

    private void ReconcileHeldBeltShortcut()
    {
        if (_heldBeltShortcut is not { } held)
            return;
        // The shortcut is dropped once its belt slot holds a different definition.
        if (_inventory.BeltShortcuts[held.Slot] != held.ItemDefinitionId)
            _heldBeltShortcut = null;
    }

    private void SyncItemInteraction()
    {
        var heldItemId = _heldItem?.ItemId;
        // When several are pending, a move's item id takes precedence over a drop's, and a drop's
        // over a gem's target.
        var pendingItemId = _pendingItemMove?.Message.ItemId
            ?? _pendingItemDrop?.Message.ItemId
            ?? _pendingGemUse?.Message.GemId;
        int? pendingInventorySlot = null;
        EquipmentSlot? pendingEquipmentSlot = null;
        int? pendingStorageSlot = null;
        int? pendingGuildSlot = null;
        int? pendingCompanionEquipmentSlot = null;
        int? pendingCompanionBagSlot = null;

        // A gem target only marks a slot in the inventory, account storage or companion bag;
        // targets in other containers mark nothing.
        if (_pendingGemUse is { } gemUse
            && _inventory.TryGetPlacement(
                gemUse.Message.TargetId,
                out var gemTargetOwner,
                out var gemTargetSlot))
        {
            switch (gemTargetOwner)
            {
                case ItemOwnerType.CharacterInventory:
                    pendingInventorySlot = gemTargetSlot;
                    break;
                case ItemOwnerType.AccountStorage:
                    pendingStorageSlot = gemTargetSlot;
                    break;
                case ItemOwnerType.CompanionBag:
                    pendingCompanionBagSlot = gemTargetSlot;
                    break;
            }
        }

        // A pending move destination overwrites any gem-target slot for the same window.
        // Destination owner types not listed throw.
        if (_pendingItemMove is { } pending)
        {
            switch (pending.Message.DestinationOwnerType)
            {
                case ItemOwnerType.CharacterInventory:
                    pendingInventorySlot = pending.Message.DestinationSlot;
                    break;
                case ItemOwnerType.CharacterEquipment:
                    pendingEquipmentSlot = (EquipmentSlot)(byte)pending.Message.DestinationSlot;
                    break;
                case ItemOwnerType.AccountStorage:
                    pendingStorageSlot = pending.Message.DestinationSlot;
                    break;
                case ItemOwnerType.GuildStorage:
                    pendingGuildSlot = pending.Message.DestinationSlot;
                    break;
                case ItemOwnerType.CompanionEquipment:
                    pendingCompanionEquipmentSlot = pending.Message.DestinationSlot;
                    break;
                case ItemOwnerType.CompanionBag:
                    pendingCompanionBagSlot = pending.Message.DestinationSlot;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(pending));
            }
        }

        // Every window gets the same held and pending ids but only its own slot, which stays null
        // when the pending target lies elsewhere.
        _inventoryWindow?.SetItemInteraction(
            heldItemId,
            pendingItemId,
            pendingInventorySlot);
        _equipmentWindow?.SetItemInteraction(
            heldItemId,
            pendingItemId,
            pendingEquipmentSlot);
        _storageWindow?.SetItemInteraction(
            heldItemId,
            pendingItemId,
            pendingStorageSlot);
        _guildWindow?.SetItemInteraction(
            heldItemId,
            pendingItemId,
            pendingGuildSlot);
        _companionWindow?.SetItemInteraction(
            heldItemId,
            pendingItemId,
            pendingCompanionEquipmentSlot,
            pendingCompanionBagSlot);
        _beltWindow?.SetShortcutInteraction(_heldBeltShortcut?.Slot, _pendingBeltConfiguration?.Message.ItemDefinitionIds);
    }

    /// <summary>
    /// A held item takes precedence over a held belt shortcut. GetItemDefinition throws if the held
    /// item is in no container.
    /// </summary>
    private void DrawHeldItem(GraphicsDevice graphicsDevice)
    {
        ItemDefinition? definition = _heldItem is { } held
            ? GetItemDefinition(held.ItemId)
            : _heldBeltShortcut is { } shortcut
                && _inventory.TryGetDefinition(shortcut.ItemDefinitionId, out var previewDefinition)
                    ? previewDefinition
                    : null;
        if (!definition.HasValue) return;
        if (!_itemTextures!.TryGet(definition.Value, out var texture)) return;
        var logicalPointer = Viewport.Scale.ToLogical(_pointer);
        // The icon is fitted into a 40 by 40 box centred on the pointer in logical coordinates; a
        // pointer at (100, 60) gives a box from (80, 40) to (120, 80).
        graphicsDevice.DrawTexture(
            texture,
            ItemPresentation.GetCellIconBounds(
                new RectangleF(logicalPointer.X - 20, logicalPointer.Y - 20, 40, 40),
                texture.Width,
                texture.Height),
            Viewport, TextureBlend.Alpha);
    }
}
