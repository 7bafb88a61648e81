/*
 * Checks the Hermit stat rules and the companion rules. For Hermit, these are the value range for
 * each category and points spent, earned points, plan building and checking, allocation bonuses
 * and reroll request validation. For companions, these are the bonus pools for each level,
 * rerolls, reroll progress, acceptance and equipment slots. The Hermit reroll request is checked
 * by writing it and reading it back, so invalid values are caught when read.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class HermitRulesTests
{
    [Fact]
    public void Range_StepsUpEveryTenPointsSpent()
    {
        // With 25 points, health rolls between 20 and 30; with no points, mana rolls between 5 and
        // 15; and with 10 points, DC rolls between 2 and 3. A negative number of points throws.
        Assert.Equal((20, 30), HermitRules.Range(HermitAllocationType.Health, 25));
        Assert.Equal((5, 15), HermitRules.Range(HermitAllocationType.Mana, 0));
        Assert.Equal((2, 3), HermitRules.Range(HermitAllocationType.DC, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => HermitRules.Range(HermitAllocationType.DC, -1));
        // No points are earned one level below UnlockLevel, and one point is earned at
        // UnlockLevel.
        Assert.Equal((0, 1), (HermitRules.GetEarnedPoints(HermitRules.UnlockLevel - 1), HermitRules.GetEarnedPoints(HermitRules.UnlockLevel)));
    }

    [Fact]
    public void BuildPlan_ReachesFeasibleTargets_AndGivesUpOnImpossibleOnes()
    {
        List<HermitTarget> targets = [new(StatType.Health, 50), new(StatType.MaxDC, 5), new(StatType.None, 3)];

        // The plan holds one entry for each of the 10 points, so ValidPlan accepts a count of 10
        // and rejects 9.
        var plan = HermitRules.BuildPlan(10, targets);

        Assert.NotNull(plan);
        Assert.Equal(10, plan!.Count);
        Assert.True(HermitRules.ValidTargets(plan, targets));
        Assert.True(HermitRules.ValidPlan(plan, 10));
        Assert.False(HermitRules.ValidPlan(plan, 9));
        // The plan is null when 3 points cannot reach 1000 health, and also for a Luck target.
        Assert.Null(HermitRules.BuildPlan(3, [new(StatType.Health, 1000)]));
        Assert.Null(HermitRules.BuildPlan(3, [new(StatType.Luck, 1)]));
    }

    [Fact]
    public void AllocationBonus_RaisesBothArmourBounds_AndSpreadsElementsOverRolls()
    {
        // A roll of 0 for AC still gives 1 to both MinAC and MaxAC.
        var armour = HermitRules.CreateAllocationBonus(HermitAllocationType.AC, 0, _ => 0);
        // With 10 points and a roller that picks the top of each width, the element bonus comes
        // out as PhantomAttack=3.
        var elements = HermitRules.CreateAllocationBonus(HermitAllocationType.Element, 10, width => width - 1);

        Assert.Equal(Stats.Parse("MinAC=1;MaxAC=1"), armour);
        Assert.Equal(Stats.Parse("PhantomAttack=3"), elements);
        Assert.Equal(3, HermitRules.Result(Stats.Combine(elements, armour), StatType.None));
        // A roller that returns the width itself makes health allocation throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => HermitRules.CreateAllocationBonus(HermitAllocationType.Health, 0, width => width));
    }

    [Fact]
    public void RerollRequest_TakesTheHermitPotionsAndDefinedCategoriesOnly()
    {
        // Writes the request to bytes and reads it back, so Read's validation runs on every round
        // trip.
        static HermitRerollRequestMessage RoundTrip(ItemSubType potion, HermitAllocationType category) => HermitRerollRequestMessage.Read(Wire.Bytes(
            new HermitRerollRequestMessage(HermitRerollAction.Roll, 1, potion, [new(StatType.MaxDC, 2)], [category]).Write));

        Assert.Equal(HermitAllocationType.DC, RoundTrip(ItemSubType.OblivionPotion, HermitAllocationType.DC).Plan.Single());
        // A health potion is rejected, and so is the undefined category value 9.
        Assert.Throws<InvalidDataException>(() => RoundTrip(ItemSubType.HealthPotion, HermitAllocationType.DC));
        Assert.Throws<InvalidDataException>(() => RoundTrip(ItemSubType.ForgetfulnessPotion, (HermitAllocationType)9));
    }
}

public sealed class CompanionRulesTests
{
    [Fact]
    public void Bonus_IsOneOptionOfTheLevelWithinItsMaximum()
    {
        // At level 3, an empty bonus is valid, and a single MaxAC bonus up to 10 is valid. A value
        // of 11, a Luck bonus, or two stats at once are not.
        Assert.True(CompanionBonusRules.IsValid(3, new Stats()));
        Assert.True(CompanionBonusRules.IsValid(3, Stats.Parse("MaxAC=10")));
        Assert.False(CompanionBonusRules.IsValid(3, Stats.Parse("MaxAC=11")));
        Assert.False(CompanionBonusRules.IsValid(3, Stats.Parse("Luck=1")));
        Assert.False(CompanionBonusRules.IsValid(3, Stats.Parse("MaxAC=1;MaxDC=1")));
    }

    [Fact]
    public void Reroll_AlwaysChangesTheBonus_AndStaysInTheLevelsPool()
    {
        // Each of the 200 fixed seeds starts from Luck=1 and must reroll to a different bonus that
        // is valid at level 10.
        foreach (var seed in Enumerable.Range(0, 200))
        {
            var current = Stats.Parse("Luck=1");
            var next = CompanionBonusRules.Reroll(10, current, new Random(seed));

            Assert.NotEqual(current, next);
            Assert.True(CompanionBonusRules.IsValid(10, next));
        }
    }

    [Fact]
    public void RerollProgress_NeedsAReachableTarget_ToRunAutomatically()
    {
        CompanionRerollProgress Progress(bool automatic, CompanionRerollStatus status, StatType target = StatType.None, int minimum = 1) =>
            new() { Automatic = automatic, Status = status, Target = target, Minimum = minimum };

        // A default progress is valid. An automatic run needs a target that is reachable at its
        // level: MaxAC 10 passes at level 3, while 11 or no target at all fails.
        Assert.True(CompanionRerollRules.IsValid(new CompanionRerollProgress(), 1));
        Assert.False(CompanionRerollRules.IsValid(Progress(true, CompanionRerollStatus.Paused), 3));
        Assert.True(CompanionRerollRules.IsValid(Progress(true, CompanionRerollStatus.Paused, StatType.MaxAC, 10), 3));
        Assert.False(CompanionRerollRules.IsValid(Progress(true, CompanionRerollStatus.Paused, StatType.MaxAC, 11), 3));
        Assert.False(CompanionRerollRules.IsValid(Progress(false, CompanionRerollStatus.Paused), 2));
        // A pending result of 150 health is valid at level 3, while 500 is not.
        var pending = new CompanionRerollProgress { Status = CompanionRerollStatus.Pending, NewStat = StatType.Health, NewAmount = 150 };
        Assert.True(CompanionRerollRules.IsValid(pending, 3) && CompanionRerollRules.HasPendingResult(pending));
        Assert.False(CompanionRerollRules.IsValid(new CompanionRerollProgress { NewStat = StatType.Health, NewAmount = 500 }, 3));
    }

    [Fact]
    public void Accept_TakesADifferentStatOrAStrictlyHigherAmount()
    {
        var current = Stats.Parse("MaxAC=5");

        // For the same stat, the new amount must be strictly higher: 5 over 5 is refused and 6 is
        // accepted. Any amount of a different stat is accepted.
        Assert.False(CompanionRerollRules.CanAccept(current, StatType.MaxAC, 5));
        Assert.True(CompanionRerollRules.CanAccept(current, StatType.MaxAC, 6));
        Assert.True(CompanionRerollRules.CanAccept(current, StatType.Health, 1));
    }

    [Fact]
    public void Equipment_GoesToItsOwnSlot_FoodUpToItsLevel_AndBagsGrowTheBagWithinLimits()
    {
        var food = Items.Definition(ItemType.Meat, ItemSubType.CompanionFood, shape: 5);

        // Food of shape 5 fits the food slot at level 5 but not at 6, and shape 0 fits at level
        // 10.
        Assert.True(CompanionEquipmentRules.CanEquip(food, CompanionEquipmentSlot.Food, 5));
        Assert.False(CompanionEquipmentRules.CanEquip(food, CompanionEquipmentSlot.Food, 6));
        Assert.True(CompanionEquipmentRules.CanEquip(food with { Shape = 0 }, CompanionEquipmentSlot.Food, 10));
        Assert.False(CompanionEquipmentRules.CanEquip(Items.Definition(ItemType.CompanionBag), CompanionEquipmentSlot.Head, 10));
        Assert.Null(CompanionEquipmentRules.GetSlot(Items.Definition(ItemType.Weapon)));
        // Bag sizes of 15 and 10 give a capacity of 40, and a negative size gives 20.
        Assert.Equal(40, CompanionEquipmentRules.GetBagCapacity([Stats.Parse("CompanionInventorySize=15"), Stats.Parse("CompanionInventorySize=10")]));
        Assert.Equal(20, CompanionEquipmentRules.GetBagCapacity([Stats.Parse("CompanionInventorySize=-5")]));
    }
}
