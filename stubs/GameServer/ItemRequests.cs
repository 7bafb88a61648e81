// Stand-in for the PrivoRa game server: the item requests. Moving and equipping (ItemMoveRequest,
// storage only inside a safe zone), using (potions, timed items), the belt, dropping and picking up,
// and locking, each checked with Shared's rules and answered with the result and the new state.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>The wait before another potion of the same kind.</summary>
    private static readonly TimeSpan PotionCooldown = TimeSpan.FromSeconds(1);

    private void MoveItem(Session session, ItemMoveRequestMessage request)
    {
        var character = session.Character!;
        var item = FindItem(character, request.ItemId);
        var (owner, slot) = (request.DestinationOwnerType, request.DestinationSlot);
        var occupant = item is null ? null : ItemAt(character, owner, slot);
        var result = item is null ? ItemMoveResult.ItemUnavailable
            : owner is ItemOwnerType.CompanionBag or ItemOwnerType.CompanionEquipment ? CheckCompanionMove(character, item, owner, slot)
            : CheckMove(character, item, owner, slot, occupant);
        session.Log($"move item {request.ItemId} to {owner} {slot}: {result}");
        session.Send(NetworkMessageId.ItemMoveResult, new ItemMoveResultMessage(result).Write);
        if (result != ItemMoveResult.Success) return;

        var equipmentChanged = item!.Owner == ItemOwnerType.CharacterEquipment || owner == ItemOwnerType.CharacterEquipment;
        if (occupant is not null && owner != ItemOwnerType.CharacterEquipment && CanStack(occupant, item.Definition))
        {
            // Onto a stack of the same item: as much as the stack takes; the rest stays where it was.
            var moved = Math.Min(item.Amount, item.Definition.StackSize - occupant.Amount);
            occupant.Amount += moved;
            if ((item.Amount -= moved) == 0) Container(character, item.Owner).Remove(item);
        }
        else
        {
            // Onto a free place, or the two change places.
            if (occupant is not null) Place(character, occupant, item.Owner, item.Slot);
            Place(character, item, owner, slot);
        }
        SendInventory(session);
        if (equipmentChanged) SendEquipmentChange(session);
    }

    /// <summary>Whether the item may go to the place, whose occupant (if any) then goes to the item's place.</summary>
    private static ItemMoveResult CheckMove(Character character, ItemInstance item, ItemOwnerType owner, int slot, ItemInstance? occupant)
    {
        if (owner is not (ItemOwnerType.CharacterInventory or ItemOwnerType.CharacterEquipment or ItemOwnerType.AccountStorage)
            || owner == item.Owner && slot == item.Slot
            || owner == ItemOwnerType.CharacterInventory && slot >= BagCapacity
            || owner == ItemOwnerType.AccountStorage && slot >= StorageRules.Capacity)
            return ItemMoveResult.InvalidDestination;
        // Storage is reached only from the services of a safe zone.
        if (StorageRules.IsStored(item.Owner) != StorageRules.IsStored(owner) && !InSafeZone(character))
            return ItemMoveResult.StorageUnavailable;
        if (owner == ItemOwnerType.CharacterEquipment)
            return !ItemOwnerRules.IsCarried(item.Owner) || slot > byte.MaxValue ? ItemMoveResult.InvalidDestination
                : CheckWear(character, item, (EquipmentSlot)slot);
        // A worn item changes places only with one that may be worn there.
        if (item.Owner == ItemOwnerType.CharacterEquipment && occupant is not null && !CanStack(occupant, item.Definition)
            && CheckWear(character, occupant, (EquipmentSlot)item.Slot) != ItemMoveResult.Success)
            return ItemMoveResult.CannotRemove;
        return ItemMoveResult.Success;
    }

    /// <summary>The profile, slot and type (ItemProfileRules), then the class and level (ItemUseRules).</summary>
    private static ItemMoveResult CheckWear(Character character, ItemInstance item, EquipmentSlot slot) =>
        !ItemProfileRules.CanEquip(item.Definition, character.Profile, slot) ? ItemMoveResult.Incompatible
        : !ItemUseRules.MeetsRequirements(item.Definition, character.Class, character.Level) ? ItemMoveResult.RequirementNotMet
        : ItemMoveResult.Success;

    private static List<ItemInstance> Container(Character character, ItemOwnerType owner) =>
        owner == ItemOwnerType.AccountStorage ? character.Account.Storage : character.Items;

    private static ItemInstance? ItemAt(Character character, ItemOwnerType owner, int slot) =>
        Container(character, owner).FirstOrDefault(item => item.Owner == owner && item.Slot == slot);

    private static void Place(Character character, ItemInstance item, ItemOwnerType owner, int slot)
    {
        Container(character, item.Owner).Remove(item);
        (item.Owner, item.Slot) = (owner, slot);
        Container(character, owner).Add(item);
    }

    /// <summary>The wearer's new stats, and its new look for itself and everyone on the map.</summary>
    private void SendEquipmentChange(Session session)
    {
        var character = session.Character!;
        SendStats(session);
        var looks = Appearance(character);
        var appearance = new PlayerAppearanceMessage(session.ObjectId, looks.WeaponShape, looks.WeaponColour, looks.ArmourShape,
            looks.ArmourColour, 0, looks.Light, character.Name, character.Hair, character.HairColour);
        session.Send(NetworkMessageId.PlayerAppearance, appearance.Write);
        Broadcast(session, NetworkMessageId.PlayerAppearance, appearance.Write);
    }

    private void UseItem(Session session, ItemUseRequestMessage request)
    {
        if (UseCompanionOrStoreItem(session, request)) return;
        UseItem(session, Bag(session.Character!).FirstOrDefault(item => item.Id == request.ItemId));
    }

    /// <summary>A belt key uses the first carried item of the slot's definition.</summary>
    private void UseBelt(Session session, BeltUseRequestMessage request)
    {
        var character = session.Character!;
        var definitionId = Belt(character).ItemDefinitionIds[request.Slot];
        UseItem(session, Bag(character).Where(item => definitionId != 0 && item.DefinitionId == definitionId)
            .OrderBy(item => item.Slot).FirstOrDefault());
    }

    /// <summary>
    /// A potion restores health or mana (PotionRecoveryRules) and starts its kind's cooldown; a timed
    /// item starts its effects (TemporaryStatBoostRules). Either uses up one of the stack.
    /// </summary>
    private void UseItem(Session session, ItemInstance? item)
    {
        var character = session.Character!;
        var now = DateTime.UtcNow;
        var subType = item?.Definition.SubType ?? ItemSubType.None;
        var cooldown = character.ItemCooldowns.TryGetValue(subType, out var until) && until > now ? until - now : TimeSpan.Zero;
        var effects = Array.Empty<ItemStat>();
        var duration = 0;
        ItemUseResult result = item is null ? ItemUseResult.ItemUnavailable
            : character.Health <= 0 ? ItemUseResult.Dead
            : !ItemUseRules.CanActivate(subType) ? ItemUseResult.Unsupported
            : !ItemProfileRules.IsUsableBy(item.Definition, character.Profile) ? ItemUseResult.IncompatibleProfile
            // With any level allowed, only the class can fail the requirements.
            : !ItemUseRules.MeetsRequirements(item.Definition, character.Class, int.MaxValue) ? ItemUseResult.IncompatibleClass
            : !ItemUseRules.MeetsRequirements(item.Definition, character.Class, character.Level) ? ItemUseResult.RequirementNotMet
            : cooldown > TimeSpan.Zero ? ItemUseResult.OnCooldown
            : subType is ItemSubType.HealthPotion or ItemSubType.ManaPotion
                || TemporaryStatBoostRules.TryGetEffects(item.Definition, out effects, out duration) ? ItemUseResult.Success
            : UseOil(character, item!) ?? ItemUseResult.Unsupported;
        session.Log($"use item {item?.Id}: {result}");
        if (result == ItemUseResult.Success)
        {
            if (subType == ItemSubType.HealthPotion)
                character.Health = Math.Min(character.MaxHealth, character.Health + PotionRecoveryRules.GetEffectiveRecovery(item!.Definition, 0));
            else if (subType == ItemSubType.ManaPotion)
                character.Mana = Math.Min(character.MaxMana, character.Mana + PotionRecoveryRules.GetEffectiveRecovery(item!.Definition, 0));
            if (ItemUseRules.UsesCooldown(subType))
                character.ItemCooldowns[subType] = now + (cooldown = PotionCooldown);
            foreach (var effect in effects)
            {
                character.ItemEffects.RemoveAll(running => running.Effect.ItemDefinitionId == item!.DefinitionId && running.Effect.Stat == effect.Type);
                character.ItemEffects.Add((new ActiveItemEffectEntry(item!.DefinitionId, effect.Type, effect.Amount, duration), now.AddMilliseconds(duration)));
            }
            TakeFromBag(character, item!.Id, 1);
        }
        var timed = ItemUseRules.UsesCooldown(subType) && result is ItemUseResult.Success or ItemUseResult.OnCooldown;
        session.Send(NetworkMessageId.ItemUseResult, new ItemUseResultMessage(result, timed ? subType : ItemSubType.None,
            timed ? (int)Math.Ceiling(cooldown.TotalMilliseconds) : 0).Write);
        if (result != ItemUseResult.Success) return;
        SendInventory(session);
        if (subType is ItemSubType.HealthPotion or ItemSubType.ManaPotion)
            session.Send(NetworkMessageId.PlayerVitals, new PlayerVitalsMessage(character.Health, character.MaxHealth, character.Mana, character.MaxMana).Write);
        if (effects.Length == 0) return;
        SendItemEffects(session);
        SendStats(session);
    }

    /// <summary>The combat tick's watch on timed effects: those that have ended go, and their characters get their stats without them.</summary>
    private void EndItemEffects()
    {
        var now = DateTime.UtcNow;
        foreach (var session in Playing())
            if (session.Character!.ItemEffects.RemoveAll(running => running.Ends <= now) > 0)
                SendStats(session);
    }

    /// <summary>The running timed effects, with the time each has left (ActiveItemEffectsMessage has no Write of its own).</summary>
    private static void SendItemEffects(Session session)
    {
        var now = DateTime.UtcNow;
        var running = session.Character!.ItemEffects;
        running.RemoveAll(effect => effect.Ends <= now);
        session.Send(NetworkMessageId.ActiveItemEffects, writer =>
        {
            writer.WriteInt32(running.Count);
            foreach (var (effect, ends) in running)
            {
                writer.WriteInt64(effect.ItemDefinitionId);
                writer.WriteByte((byte)effect.Stat);
                writer.WriteInt32(effect.Amount);
                writer.WriteInt64(Math.Max(1, (long)(ends - now).TotalMilliseconds));
            }
        });
    }

    /// <summary>Each slot holds nothing (0) or a known definition of the profile that may go on the belt.</summary>
    private void ConfigureBelt(Session session, BeltShortcutConfigureMessage request)
    {
        var character = session.Character!;
        var result = BeltShortcutConfigureResult.Success;
        foreach (var definitionId in request.ItemDefinitionIds.Where(value => value != 0))
        {
            result = ItemCatalog.FirstOrDefault(value => value.Id == definitionId) is not { Id: > 0 } definition
                ? BeltShortcutConfigureResult.InvalidDefinition
                : !ItemProfileRules.IsUsableBy(definition, character.Profile) ? BeltShortcutConfigureResult.IncompatibleProfile
                : !ItemUseRules.CanAssignToBelt(definition) ? BeltShortcutConfigureResult.Unsupported
                : BeltShortcutConfigureResult.Success;
            if (result != BeltShortcutConfigureResult.Success) break;
        }
        session.Log($"configure belt: {result}");
        if (result == BeltShortcutConfigureResult.Success) character.Account.Belts[character.Profile] = [.. request.ItemDefinitionIds];
        session.Send(NetworkMessageId.BeltShortcutConfigureResult, new BeltShortcutConfigureResultMessage(result).Write);
        if (result == BeltShortcutConfigureResult.Success) session.Send(NetworkMessageId.BeltShortcutSnapshot, Belt(character).Write);
    }

    /// <summary>A locked item, or one its definition keeps from the floor, stays in the bag.</summary>
    private void DropItem(Session session, ItemDropRequestMessage request)
    {
        var character = session.Character!;
        var item = Bag(character).FirstOrDefault(value => value.Id == request.ItemId);
        var result = item is null ? ItemDropResult.ItemUnavailable
            : character.Health <= 0 ? ItemDropResult.InvalidState
            : request.Amount > item.Amount ? ItemDropResult.InvalidAmount
            : item.IsLocked || (item.Definition.Restrictions & ItemRestrictions.CannotDrop) != 0 ? ItemDropResult.CannotDrop
            : ItemDropResult.Success;
        session.Log($"drop item {request.ItemId} x{request.Amount}: {result}");
        session.Send(NetworkMessageId.ItemDropResult, new ItemDropResultMessage(result).Write);
        if (result != ItemDropResult.Success) return;
        var dropped = TakeFromBag(character, item!.Id, request.Amount)!;
        SendInventory(session);
        PutOnFloor(character.MapId, character.X, character.Y, dropped, isPlayerDrop: true);
    }

    /// <summary>What lies within the pickup radius (the PickupRadius stat; 0 is one's own cell) goes to the bag, or gold to the gold.</summary>
    private void PickUp(Session session, FloorItemPickupRequestMessage request)
    {
        var character = session.Character!;
        var floorItem = _floorItems.FirstOrDefault(value => value.ObjectId == request.ObjectId && value.MapId == character.MapId);
        var result = floorItem is null ? FloorItemPickupResult.ItemUnavailable
            : Math.Max(Math.Abs(floorItem.X - character.X), Math.Abs(floorItem.Y - character.Y))
                > Math.Max(0, Stats(character).Stats[StatType.PickupRadius]) ? FloorItemPickupResult.OutOfRange
            : !AcceptsDrop(character, floorItem.Item) ? FloorItemPickupResult.ItemUnavailable
            : floorItem.Item is { } item && !TryAddToBag(character, item) ? FloorItemPickupResult.InventoryFull
            : FloorItemPickupResult.Success;
        session.Log($"pick up {request.ObjectId}: {result}");
        session.Send(NetworkMessageId.FloorItemPickupResult, new FloorItemPickupResultMessage(request.ObjectId, result).Write);
        if (result != FloorItemPickupResult.Success) return;
        if (floorItem!.Item is null) ChangeGold(character, floorItem.Gold);
        _floorItems.Remove(floorItem);
        foreach (var player in OnMap(floorItem.MapId))
            player.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(floorItem.ObjectId).Write);
        SendInventory(session);
    }

    /// <summary>Locks or unlocks a carried, worn or stored item; the new snapshot shows it.</summary>
    private void LockItem(Session session, ItemLockChangeMessage request)
    {
        if (FindItem(session.Character!, request.ItemId) is { } item) item.IsLocked = request.IsLocked;
        session.Log($"lock item {request.ItemId}: {request.IsLocked}");
        SendInventory(session);
    }
}
