/*
 * Checks the shared item rules: which equipment slot an item goes to for each profile, whether an
 * item can be used or put on the belt, which gems fit which items and how they roll, and weapon
 * and accessory refine stats, chances and durability. Definitions come from Items.Definition with
 * small changes made through with-expressions, so each assertion changes one property.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class EquipmentRulesTests
{
    [Fact]
    public void SelectDestination_FillsLeftThenRight_ThenReplacesTheLastSlot()
    {
        // Rings go to the left slot first, then the right. When both slots are taken, the right
        // slot is picked again.
        Assert.Equal(EquipmentSlot.RingLeft, EquipmentRules.SelectDestination(MirProfile.Mir2, ItemType.Ring, []));
        Assert.Equal(EquipmentSlot.RingRight, EquipmentRules.SelectDestination(MirProfile.Mir2, ItemType.Ring, [EquipmentSlot.RingLeft]));
        Assert.Equal(EquipmentSlot.RingRight, EquipmentRules.SelectDestination(MirProfile.Mir2, ItemType.Ring,
            [EquipmentSlot.RingLeft, EquipmentSlot.RingRight, EquipmentSlot.RingLeft]));
    }

    [Fact]
    public void Slots_DifferByProfile_AndUnknownProfilesThrow()
    {
        // Emblems have no slot under Mir2 but have their own slot under Mir3. Stones count as
        // equipment only under Mir2.
        Assert.Equal(EquipmentSlot.None, EquipmentRules.SelectDestination(MirProfile.Mir2, ItemType.Emblem, []));
        Assert.Equal(EquipmentSlot.Emblem, EquipmentRules.SelectDestination(MirProfile.Mir3, ItemType.Emblem, []));
        Assert.True(EquipmentRules.IsEquipment(MirProfile.Mir2, ItemType.Stone));
        Assert.False(EquipmentRules.IsEquipment(MirProfile.Mir3, ItemType.Stone));
        // The undefined profile value 9 throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => EquipmentRules.GetSlots((MirProfile)9));
    }

    [Fact]
    public void CanEquip_NeedsTheItemsProfileUnlessItServesBoth()
    {
        var helmet = Items.Definition(ItemType.Helmet, profile: MirProfile.Mir3);

        // A Mir3 helmet fits only Mir3 unless BothProfiles is set, and it never fits the armour
        // slot.
        Assert.True(ItemProfileRules.CanEquip(helmet, MirProfile.Mir3, EquipmentSlot.Helmet));
        Assert.False(ItemProfileRules.CanEquip(helmet, MirProfile.Mir2, EquipmentSlot.Helmet));
        Assert.True(ItemProfileRules.CanEquip(helmet with { BothProfiles = true }, MirProfile.Mir2, EquipmentSlot.Helmet));
        Assert.False(ItemProfileRules.CanEquip(helmet, MirProfile.Mir3, EquipmentSlot.Armour));
    }

    [Fact]
    public void IsBroken_OnlyForItemsThatHaveDurability()
    {
        // A weapon with durability counts as broken at 0, and a ring with no durability never
        // does.
        Assert.True(EquipmentRules.IsBroken(Items.Definition(ItemType.Weapon, durability: 5000), 0));
        Assert.False(EquipmentRules.IsBroken(Items.Definition(ItemType.Ring), 0));
    }
}

public sealed class ItemUseRulesTests
{
    [Fact]
    public void CanUse_NeedsAnActivatableItemOfTheProfileClassAndLevel()
    {
        var potion = Items.Definition(ItemType.Consumable, ItemSubType.HealthPotion);

        // A potion needs the right profile, a class allowed by the item, and a level that meets
        // the required level; 21 against 22 fails. Ore cannot be used.
        Assert.True(ItemUseRules.CanUse(potion, MirProfile.Mir2, CharacterClass.Assassin, 1));
        Assert.False(ItemUseRules.CanUse(potion, MirProfile.Mir3, CharacterClass.Assassin, 1));
        Assert.False(ItemUseRules.CanUse(potion with { AllowedClasses = CharacterClassFlags.WarriorWizardTaoist }, MirProfile.Mir2, CharacterClass.Assassin, 1));
        Assert.False(ItemUseRules.CanUse(potion with { RequiredLevel = 22 }, MirProfile.Mir2, CharacterClass.Warrior, 21));
        Assert.False(ItemUseRules.CanUse(Items.Definition(ItemType.Material, ItemSubType.BlackIronOre), MirProfile.Mir2, CharacterClass.Warrior, 1));
    }

    [Fact]
    public void Belt_TakesPoisonsPotionsAndTeleports_WhileOnlyPotionsAndTeleportsShareTheCooldown()
    {
        // Poisons and repentance potions can go on the belt, but temporary stat boosts cannot.
        // Town teleports use the shared cooldown, while repentance potions do not.
        Assert.True(ItemUseRules.CanAssignToBelt(Items.Definition(ItemType.Poison)));
        Assert.True(ItemUseRules.CanAssignToBelt(Items.Definition(ItemType.Consumable, ItemSubType.RepentancePotion)));
        Assert.False(ItemUseRules.CanAssignToBelt(Items.Definition(ItemType.Consumable, ItemSubType.TemporaryStatBoost)));
        Assert.True(ItemUseRules.UsesCooldown(ItemSubType.TownTeleport));
        Assert.False(ItemUseRules.UsesCooldown(ItemSubType.RepentancePotion));
    }
}

public sealed class GemRulesTests
{
    /// <summary>
    /// Gem shape 4 raises MaxDC.
    /// </summary>
    private static readonly ItemDefinition DcGem = Items.Definition(ItemType.Gem, shape: 4);

    [Fact]
    public void Gems_UpgradeOnlySingleStandardItemsOfTheirShapesTargets()
    {
        // A gem upgrades weapons but not helmets, and not stacks of 2 or Mir3 weapons. Shape 15 is
        // not a gem.
        Assert.True(GemRules.CanUpgrade(DcGem, Items.Definition(ItemType.Weapon)));
        Assert.False(GemRules.CanUpgrade(DcGem, Items.Definition(ItemType.Helmet)));
        Assert.False(GemRules.CanUpgrade(DcGem, Items.Definition(ItemType.Weapon) with { StackSize = 2 }));
        Assert.False(GemRules.CanUpgrade(DcGem, Items.Definition(ItemType.Weapon, profile: MirProfile.Mir3)));
        Assert.False(GemRules.IsGem(Items.Definition(ItemType.Gem, shape: 15)));
        // The durability gem needs an item that has durability.
        var durabilityGem = Items.Definition(ItemType.Gem, shape: 7);
        // Gem shape 7 fits a ring only when the ring has durability.
        Assert.False(GemRules.CanUpgrade(durabilityGem, Items.Definition(ItemType.Ring)));
        Assert.True(GemRules.CanUpgrade(durabilityGem, Items.Definition(ItemType.Ring, durability: 1000)));
        Assert.Equal(StatType.MaxDC, GemRules.Stat(DcGem.Shape));
    }

    [Fact]
    public void Chance_FallsWithUpgrades_RisesWithLuck_AndStopsAtTheMaximum()
    {
        // With no upgrades and 10 as the last argument, the chance on male armour is 5571. With
        // two upgrades and 2, the chance on a bracelet is 1000.
        Assert.Equal(5571, GemRules.Chance(DcGem, ItemType.MaleArmour, 0, 10));
        Assert.Equal(1000, GemRules.Chance(DcGem, ItemType.Bracelet, 2, 2));
        // A gem with Luck=2 reaches the 10,000 ceiling even with -2 as the last argument. At
        // MaximumUpgrades the chance is 0.
        Assert.Equal(10_000, GemRules.Chance(DcGem with { Stats = Stats.Parse("Luck=2") }, ItemType.Weapon, 0, -2));
        Assert.Equal(0, GemRules.Chance(DcGem, ItemType.Weapon, GemRules.MaximumUpgrades, 100));
    }

    [Fact]
    public void Roll_FailsCriticallyInTheTopOfTheFailingRange_UnlessProtected()
    {
        // At a chance of 5000, rolls up to 4999 succeed, rolls up to 8499 fail, and rolls from
        // 8500 up fail critically. A protected roll of 9999 fails only normally.
        Assert.Equal(GemResult.Success, GemRules.Roll(5000, false, 4999));
        Assert.Equal(GemResult.Failed, GemRules.Roll(5000, false, 8499));
        Assert.Equal(GemResult.CriticalFailure, GemRules.Roll(5000, false, 8500));
        Assert.Equal(GemResult.Failed, GemRules.Roll(5000, true, 9999));
    }
}

public sealed class RefineRulesTests
{
    [Fact]
    public void ElementalRefines_KeepEveryPoint_ButCombatSeesOnlyTheLastElement()
    {
        var weapon = Items.Definition(ItemType.Weapon);
        // Each elemental refine adds one point of its element and one RefineAffinity, so Fire and
        // then Ice give one of each element and RefineAffinity=2.
        var once = WeaponRefineRules.Apply(WeaponRefineType.Fire, new Stats(), new Stats());
        var twice = WeaponRefineRules.Apply(WeaponRefineType.Ice, once, new Stats());

        Assert.Equal(Stats.Parse("FireAttack=1;IceAttack=1;RefineAffinity=2"), twice);
        Assert.Equal(CombatElement.Ice, WeaponRefineRules.Affinity(weapon, twice));
        // For combat, every element point moves to the last element, so FireAttack=1 and
        // IceAttack=1 become IceAttack=2, and MaxDC is kept.
        Assert.Equal(Stats.Parse("MaxDC=3;IceAttack=2"), WeaponRefineRules.CombatStats(Stats.Parse("MaxDC=3;FireAttack=1;IceAttack=1"), twice));
        // With no refines, the weapon keeps the affinity from its definition.
        Assert.Equal(weapon.Affinity, WeaponRefineRules.Affinity(weapon, new Stats()));
    }

    [Fact]
    public void PowerRefines_RaiseDc_OrTheSpellSchoolsTheItemAlreadyHas()
    {
        // An attack refine adds 1 to MaxDC in the refine stats, taking 4 to 5.
        Assert.Equal(Stats.Parse("MaxDC=5"), WeaponRefineRules.Apply(WeaponRefineType.Attack, Stats.Parse("MaxDC=4"), new Stats()));
        // A spell power refine raises MaxSC when the item already has SC. When the item has
        // neither school, it raises both MaxMC and MaxSC.
        Assert.Equal(Stats.Parse("MaxSC=1"), WeaponRefineRules.Apply(WeaponRefineType.SpellPower, new Stats(), Stats.Parse("MinSC=2")));
        Assert.Equal(Stats.Parse("MaxMC=1;MaxSC=1"), WeaponRefineRules.Apply(WeaponRefineType.SpellPower, new Stats(), new Stats()));
        Assert.Equal(new[] { StatType.MaxMC }, ItemRefineRules.BonusStats(ItemRefineType.SpellPower, Stats.Parse("MaxMC=3")));
    }

    [Fact]
    public void Chance_WeighsOreAndFragments_UnderTheCeilingAndCooldown()
    {
        // The same inputs give 76.5 in one case and 15 in another, and the 50 and 50 case is
        // capped at 100.
        Assert.Equal(76.5m, WeaponRefineRules.Chance(0, 10, 5, false, true));
        Assert.Equal(100m, WeaponRefineRules.Chance(0, 50, 50, true, false));
        Assert.Equal(15m, WeaponRefineRules.Chance(5, 10, 0, false, false));
        // The maximum durability is 1000 plus 400 plus 200, which is 1600.
        Assert.Equal(1600, WeaponRefineRules.MaximumDurability(Items.Definition(ItemType.Weapon, durability: 1000),
            Stats.Parse("RefineDurability=400;GemDurability=200")));
    }

    [Fact]
    public void ItemRefine_NeedsTwoMatchingRareMir3Accessories_AndOreNoMoreBoundThanTheItem()
    {
        var ring = Items.Definition(ItemType.Ring, profile: MirProfile.Mir3) with { Rarity = ItemRarity.Rare };
        var ore = Items.Definition(ItemType.Material, ItemSubType.ItemRefineOre, profile: MirProfile.Mir3);

        // Matching needs two different instances with the same added stats. The same id twice
        // fails, and so does a locked instance or different added stats.
        Assert.True(ItemRefineRules.Matches(ring, Items.Instance(1, added: "Luck=1"), Items.Instance(2, added: "Luck=1")));
        Assert.False(ItemRefineRules.Matches(ring, Items.Instance(1), Items.Instance(1)));
        Assert.False(ItemRefineRules.Matches(ring, Items.Instance(1), Items.Instance(2, locked: true)));
        Assert.False(ItemRefineRules.Matches(ring, Items.Instance(1, added: "Luck=1"), Items.Instance(2)));
        // Eligibility needs Rare rarity, and the item must not have the CannotRefine restriction.
        Assert.False(ItemRefineRules.IsEligible(ring with { Rarity = ItemRarity.Uncommon }, Items.Instance(1)));
        Assert.False(ItemRefineRules.IsEligible(ring with { Restrictions = ItemRestrictions.CannotRefine }, Items.Instance(1)));
        // A bound instance passed first is refused when the instance passed second is not bound,
        // and accepted when both are bound.
        Assert.False(ItemRefineRules.CanUseOre(ore, Items.Instance(3, bound: true), Items.Instance(1)));
        Assert.True(ItemRefineRules.CanUseOre(ore, Items.Instance(3, bound: true), Items.Instance(1, bound: true)));
    }
}
