// Stand-in for the PrivoRa game server: upgrading. The account's refine points, weapon refining,
// dismantling items into fragments and converting fragments (WeaponRefineRules), accessory
// refining (ItemRefineRules), gems (GemRules) and weapon oils (OilEnhancementRules), each
// answered from the request and the character's items.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>
    /// Each account's refine points in tenths. The protocol names no way to earn them, so the
    /// stand-in's accounts have none and refining is refused for want of points once gold suffices.
    /// </summary>
    private readonly Dictionary<Account, long> _refinePointsTenths = [];

    /// <summary>What a new character gets for trying the upgrading window: ore, fragments and an item to dismantle.</summary>
    private void GiveUpgradingMaterials(Character character)
    {
        foreach (var (definition, amount) in new[] { (Content.BlackIronOreId, 10), (Content.FragmentIId, 30), (Content.CopperBraceletId, 1) })
            TryAddToBag(character, ItemCatalog.First(value => value.Id == definition), amount);
    }

    /// <summary>
    /// Answers each operation of the upgrading window with the account's points, the gold and a
    /// result line (empty for the state). Refine results start with "Refine"; refusals do not.
    /// </summary>
    private void Upgrade(Session session, UpgradeRequestMessage request)
    {
        var character = session.Character!;
        var result = request.Operation switch
        {
            UpgradeOperation.Refine => RefineWeapon(character, request),
            UpgradeOperation.Fragment => Dismantle(character, request.ItemIds!),
            UpgradeOperation.Convert => ConvertFragments(character, request.SourceGrade, request.Quantity),
            UpgradeOperation.ItemRefine => RefineAccessory(character, request.ItemId, request.ItemRefine!.Value),
            _ => string.Empty
        };
        session.Log($"upgrade {request.Operation}: {result}");
        if (request.Operation != UpgradeOperation.Refresh)
        {
            SendInventory(session);
            SendStats(session);
        }
        session.Send(NetworkMessageId.UpgradingState,
            new UpgradingStateMessage(_refinePointsTenths.GetValueOrDefault(character.Account), character.Gold, result).Write);
    }

    private static int Owned(Character character, Func<ItemDefinition, bool> match) =>
        Bag(character).Where(item => match(item.Definition) && !item.IsLocked).Sum(item => item.Amount);

    /// <summary>Takes the amount from the unlocked bag stacks that match, lowest slot first (check Owned before).</summary>
    private void TakeFromBag(Character character, Func<ItemDefinition, bool> match, int amount)
    {
        foreach (var stack in Bag(character).Where(item => match(item.Definition) && !item.IsLocked).OrderBy(item => item.Slot).ToArray())
        {
            var taken = Math.Min(amount, stack.Amount);
            TakeFromBag(character, stack.Id, taken);
            if ((amount -= taken) == 0) return;
        }
    }

    /// <summary>The one fragment definition of the grade for the profile, as the window looks it up; null for none or several.</summary>
    private static ItemDefinition? Fragment(int grade, MirProfile profile) =>
        ItemCatalog.Where(value => value.SubType == WeaponRefineRules.FragmentType(grade) && ItemProfileRules.IsUsableBy(value, profile))
            .Take(2).ToArray() is [var fragment] ? fragment : null;

    private static bool IsFragment(ItemDefinition definition, int grade, MirProfile profile) =>
        definition.Type == ItemType.Material && definition.SubType == WeaponRefineRules.FragmentType(grade) && ItemProfileRules.IsUsableBy(definition, profile);

    /// <summary>
    /// Refines a bag weapon: gold, points, Black Iron Ore and the level's fragment grade are
    /// checked and spent, the chance comes from WeaponRefineRules.Chance, and success adds the
    /// bonus. Success and failure both use an attempt and start the 24-hour cooldown; a failure
    /// during the cooldown destroys the weapon.
    /// </summary>
    private string RefineWeapon(Character character, UpgradeRequestMessage request)
    {
        if (Bag(character).FirstOrDefault(item => item.Id == request.ItemId) is not { } weapon || weapon.IsLocked
            || weapon.Definition.Type != ItemType.Weapon || weapon.Definition.StackSize != 1
            || weapon.Definition.Restrictions.HasFlag(ItemRestrictions.CannotRepair))
            return "That weapon cannot be refined.";
        var level = weapon.Progress.Level;
        if (level != request.ExpectedLevel) return "The weapon has changed. Review the attempt again.";
        if (level >= WeaponRefineRules.MaximumLevel) return "This weapon cannot be refined further.";
        var gold = WeaponRefineRules.GoldRequired(level);
        var points = WeaponRefineRules.PointsRequired(level) * 10;
        var profile = weapon.Definition.Profile;
        Func<ItemDefinition, bool> ore = value => value.SubType == ItemSubType.BlackIronOre && ItemProfileRules.IsUsableBy(value, profile);
        Func<ItemDefinition, bool> fragment = value => IsFragment(value, WeaponRefineRules.FragmentGrade(level), profile);
        Func<ItemDefinition, bool> refiner = value => value.SubType == ItemSubType.ItemRefineOre && ItemProfileRules.IsUsableBy(value, profile);
        if (character.Gold < gold) return $"You need {gold:N0} Gold for this attempt.";
        if (_refinePointsTenths.GetValueOrDefault(character.Account) < points) return $"You need {points / 10:N0} refine points for this attempt.";
        if (request.Ore == 0 || Owned(character, ore) < request.Ore) return "You do not have that much Black Iron Ore.";
        if (request.Fragments == 0 || Owned(character, fragment) < request.Fragments) return "You do not have that many fragments of the required grade.";
        if (request.RefinerOre && Owned(character, refiner) == 0) return "You have no Refiner's Ore.";
        var now = DateTime.UtcNow;
        var cooldown = weapon.Progress.IsOnCooldown(now);
        var chance = WeaponRefineRules.Chance(level, request.Ore, request.Fragments, request.RefinerOre, cooldown);
        ChangeGold(character, -gold);
        _refinePointsTenths[character.Account] -= points;
        TakeFromBag(character, ore, request.Ore);
        TakeFromBag(character, fragment, request.Fragments);
        if (request.RefinerOre) TakeFromBag(character, refiner, 1);
        var progress = weapon.Progress with { Level = level + 1, RefineCooldownUtcTicks = now.AddHours(24).Ticks };
        if ((decimal)Random.Shared.NextDouble() * 100 < chance)
        {
            (weapon.AddedStats, weapon.Progress) = (WeaponRefineRules.Apply(request.Bonus, weapon.AddedStats, weapon.Definition.Stats), progress);
            return $"Refine succeeded ({chance:0.#}% chance): {request.Bonus} +1.";
        }
        if (!cooldown)
        {
            weapon.Progress = progress;
            return $"Refine failed ({chance:0.#}% chance). The weapon is safe.";
        }
        TakeFromBag(character, weapon.Id, 1);
        return $"Refine failed ({chance:0.#}% chance) during the cooldown. The weapon was destroyed.";
    }

    /// <summary>
    /// Dismantles bag items into Fragment I: as the window counts, the fragment's own value for
    /// each unit placed, at WeaponRefineRules.FragmentGold a fragment.
    /// </summary>
    private string Dismantle(Character character, IReadOnlyList<long> itemIds)
    {
        var items = itemIds.Select(id => Bag(character).FirstOrDefault(item => item.Id == id)).ToArray();
        if (items.Any(item => item is null || item.IsLocked || !WeaponRefineRules.CanDismantle(item.Definition)))
            return "Those items cannot be dismantled.";
        if (Fragment(1, character.Profile) is not { } fragment) return "No fragment is made for your profile.";
        var count = items.Sum(item => (long)fragment.FragmentValue * item!.Amount);
        var gold = count * WeaponRefineRules.FragmentGold;
        if (character.Gold < gold) return $"You need {gold:N0} Gold to dismantle these items.";
        foreach (var item in items) TakeFromBag(character, item!.Id, item.Amount);
        if (!CanAddToBag(character, fragment, (int)count))
        {
            foreach (var item in items) TryAddToBag(character, item!);
            return "Your bag has no room for the fragments.";
        }
        ChangeGold(character, -gold);
        TryAddToBag(character, fragment, (int)count);
        return $"Dismantled {items.Length} item(s) into {count:N0} {fragment.Name}.";
    }

    /// <summary>Turns FragmentRatio fragments of a grade into one of the next, for WeaponRefineRules.ConversionGold.</summary>
    private string ConvertFragments(Character character, int grade, int quantity)
    {
        if (Fragment(grade + 1, character.Profile) is not { } output) return "No higher fragment is made for your profile.";
        Func<ItemDefinition, bool> source = value => IsFragment(value, grade, character.Profile);
        var needed = (long)quantity * WeaponRefineRules.FragmentRatio;
        if (Owned(character, source) < needed) return $"You need {needed:N0} fragments of grade {grade}.";
        var gold = WeaponRefineRules.ConversionGold(grade, quantity);
        if (character.Gold < gold) return $"You need {gold:N0} Gold for this conversion.";
        if (!CanAddToBag(character, output, quantity)) return "Your bag has no room for the fragments.";
        ChangeGold(character, -gold);
        TakeFromBag(character, source, (int)needed);
        TryAddToBag(character, output, quantity);
        return $"Made {quantity:N0} {output.Name} from {needed:N0} fragments.";
    }

    private static InventoryItemSnapshot Snapshot(ItemInstance item) =>
        new(item.Id, item.DefinitionId, item.Slot, item.Amount, item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress);

    /// <summary>
    /// Refines an accessory with two matching copies and, if chosen, ore (ItemRefineRules): the
    /// copies and ore are used up, and success raises the bonus stats by one.
    /// </summary>
    private string RefineAccessory(Character character, long itemId, ItemRefineSelection selection)
    {
        ItemInstance? Carried(long id) => Bag(character).FirstOrDefault(item => item.Id == id);
        if (Carried(itemId) is not { } primary || Carried(selection.FirstCopyId) is not { } first || Carried(selection.SecondCopyId) is not { } second
            || !ItemRefineRules.IsEligible(primary.Definition, Snapshot(primary))
            || !ItemRefineRules.Matches(primary.Definition, Snapshot(primary), Snapshot(first))
            || !ItemRefineRules.Matches(primary.Definition, Snapshot(primary), Snapshot(second)))
            return "These items cannot be refined together.";
        var ore = selection.OreId == 0 ? null : Carried(selection.OreId);
        if (selection.OreId != 0 && (ore is null || !ItemRefineRules.CanUseOre(ore.Definition, Snapshot(ore), Snapshot(primary))))
            return "That ore cannot be used.";
        TakeFromBag(character, first.Id, 1);
        TakeFromBag(character, second.Id, 1);
        if (ore is not null) TakeFromBag(character, ore.Id, 1);
        if (Random.Shared.Next(100) >= ItemRefineRules.Chance(ore is not null))
            return $"Item refining failed. {primary.Definition.Name} is unchanged.";
        foreach (var stat in ItemRefineRules.BonusStats(selection.Bonus, primary.Definition.Stats))
            primary.AddedStats = primary.AddedStats.With(stat, primary.AddedStats[stat] + 1);
        return $"Item refining succeeded: {primary.Definition.Name} gained {selection.Bonus} +1.";
    }

    /// <summary>
    /// Uses a gem on an item in the bag or storage (storage only in a safe zone): GemRules decides
    /// whether it fits, its chance and the roll. A used gem is gone; success adds the gem's stat,
    /// a critical failure blocks further gems. The result, then the changed items, go back.
    /// </summary>
    private void UseGem(Session session, GemUseRequestMessage request)
    {
        var character = session.Character!;
        var gem = FindItem(character, request.GemId);
        var target = FindItem(character, request.TargetId);
        var result = gem is null || target is null || gem.Owner == ItemOwnerType.CharacterEquipment ? GemResult.Unavailable
            : (gem.Owner == ItemOwnerType.AccountStorage || target.Owner == ItemOwnerType.AccountStorage) && !InSafeZone(character) ? GemResult.SafeZoneRequired
            : gem.IsLocked || target.IsLocked || !GemRules.CanUpgrade(gem.Definition, target.Definition) ? GemResult.Incompatible
            : target.Progress.GemmingBlocked ? GemResult.GemmingBlocked
            : target.Progress.GemUpgrades >= GemRules.MaximumUpgrades ? GemResult.MaximumUpgrades
            : GemRules.Roll(GemRules.Chance(gem.Definition, target.Definition.Type, target.Progress.GemUpgrades, 0),
                gem.Definition.Stats[StatType.GemDown] != 0, Random.Shared.Next(10_000));
        session.Log($"gem {request.GemId} on {request.TargetId}: {result}");
        if (result is GemResult.Success or GemResult.Failed or GemResult.CriticalFailure)
        {
            if (gem!.Amount > 1) gem.Amount--;
            else if (!character.Items.Remove(gem)) character.Account.Storage.Remove(gem);
            if (result == GemResult.Success)
            {
                var stat = GemRules.Stat(gem.Definition.Shape);
                var amount = stat == StatType.GemDurability ? GemRules.DurabilityIncrease(target!.Definition.Type) : 1;
                target!.AddedStats = target.AddedStats.With(stat, target.AddedStats[stat] + amount);
                target.Progress = target.Progress with { GemUpgrades = target.Progress.GemUpgrades + 1 };
            }
            else if (result == GemResult.CriticalFailure)
                target!.Progress = target.Progress with { GemmingBlocked = true };
        }
        session.Send(NetworkMessageId.GemUseResult, new GemUseResultMessage(request.GemId, request.TargetId, result).Write);
        SendInventory(session);
        SendStats(session);
    }

    /// <summary>
    /// An oil used from the bag (ItemUseRequest) works on the worn weapon as OilEnhancementRules
    /// say: Benediction Oil rolls its luck, Conservation Oil its strength, up to
    /// MaximumEnhancement. Null for any other item; otherwise the result, the weapon changed on
    /// success (the caller uses up the oil).
    /// </summary>
    private static ItemUseResult? UseOil(Character character, ItemInstance oil)
    {
        var stat = oil.Definition.SubType switch
        {
            ItemSubType.BenedictionOil => StatType.Luck,
            ItemSubType.ConservationOil => StatType.Strength,
            _ => StatType.None
        };
        if (stat == StatType.None) return null;
        if (Worn(character, EquipmentSlot.Weapon) is not { } weapon) return ItemUseResult.Unsupported;
        var value = weapon.EnhancementStats[stat];
        if (value >= OilEnhancementRules.MaximumEnhancement) return ItemUseResult.Unsupported;
        var rolled = stat == StatType.Luck ? OilEnhancementRules.RollBenediction(value, Random.Shared) : OilEnhancementRules.RollConservation(value, Random.Shared);
        weapon.EnhancementStats = weapon.EnhancementStats.With(stat, rolled);
        return ItemUseResult.Success;
    }
}
