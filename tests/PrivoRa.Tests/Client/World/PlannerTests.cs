/*
 * Tests the client's planners for sorting carried items, gemming runs, weapon-oil runs and the
 * regeneration estimate, using small hand-built inventories. Definitions and carried items come
 * from the statically imported World helpers. Each run test drives the loop a caller would use:
 * TakeNext for a request, Complete with the server's result, then TakeNext again. Once TakeNext
 * returns null, the test checks StopReason, Used and IsActive.
 */
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;
using static PrivoRa.Tests.Client.World.World;

namespace PrivoRa.Tests.Client.World;

public sealed class ItemSortPlannerTests
{
    [Fact]
    public void NextMove_SortsByTypeThenNameIgnoringCase_OneMoveAtATime_LeavingItemsPastCapacity()
    {
        // Two weapons whose names differ in case: the expected order puts "axe" before "Sword",
        // which a case-sensitive ordinal compare would reverse.
        var definitions = new Dictionary<long, ItemDefinition>
        {
            [1] = Item(1, ItemType.Ring, "ring"),
            [2] = Item(2, ItemType.Weapon, "Sword"),
            [3] = Item(3, ItemType.Weapon, "axe"),
        };
        // Read as (id, definition, slot, count). Capacity is four, and items 13 (slot 4) and 14
        // (slot 9) both start past the first four slots, yet only 14 is expected to stay where it
        // is.
        var items = new List<CarriedItemSnapshot> { new(10, 1, 0, 1), new(11, 2, 1, 1), new(12, 3, 2, 1), new(13, 3, 4, 1), new(14, 1, 9, 1) };

        // This call only asks and applies nothing, so the loop below receives this same move again
        // as its first.
        Assert.Equal(new ItemMoveRequestMessage(12, ItemOwnerType.CharacterInventory, 0),
            ItemSortPlanner.NextMove(items, ItemOwnerType.CharacterInventory, 4, id => definitions[id]));

        // The server swaps the moved item with whatever held the slot; the planner is asked again each time.
        for (var moves = 0; ItemSortPlanner.NextMove(items, ItemOwnerType.CharacterInventory, 4, id => definitions[id]) is { } move; moves++)
        {
            // Bounds the loop so a planner that never returns null fails instead of hanging. The
            // expected trace takes four moves: 12 to slot 0 (10 to 2), 13 to 1 (11 to 4), 11 to 2
            // (10 to 4), then 10 to 3 with no occupant.
            Assert.True(moves < 8);
            var moved = items.Single(item => item.Id == move.ItemId);
            // Looked up before the moved item is rewritten, so the occupant takes the moved item's
            // old slot, which is the swap the server makes.
            var occupant = items.FindIndex(item => item.Slot == move.DestinationSlot);
            if (occupant >= 0)
                items[occupant] = items[occupant] with { Slot = moved.Slot };
            items[items.IndexOf(moved)] = moved with { Slot = move.DestinationSlot };
        }

        // Weapons first, ordered by name ignoring case, then the ring; item 14 keeps slot 9.
        Assert.Equal([(12L, 0), (13L, 1), (11L, 2), (10L, 3), (14L, 9)],
            items.OrderBy(item => item.Slot).Select(item => (item.Id, item.Slot)));
    }
}

public sealed class GemmingRunTests
{
    private static readonly ItemDefinition Weapon = Item(1, ItemType.Weapon);
    private static readonly ItemDefinition Gem = Item(100, ItemType.Gem, stackSize: 10, shape: 4);

    /// <summary>
    /// Weapon 50 sits in slot 0, alongside three gems of definition 100: 60 in slot 1 is always
    /// locked, and gemsLocked locks 61 (slot 3) and 62 (slot 4) together. World.Inventory is named
    /// by its class because this method's own name hides the statically imported one.
    /// </summary>
    private static CharacterInventory Inventory(int upgrades = 0, bool weaponLocked = false, bool blocked = false,
        bool gemsLocked = false, ItemRarity gemRarity = ItemRarity.Common) =>
        World.Inventory([Weapon, Gem with { Rarity = gemRarity }],
        [
            Carried(50, 1, 0, locked: weaponLocked, progress: new ItemProgress(0, GemUpgrades: upgrades, GemmingBlocked: blocked)),
            Carried(60, 100, 1, locked: true), Carried(62, 100, 4, locked: gemsLocked), Carried(61, 100, 3, locked: gemsLocked),
        ]);

    [Fact]
    public void Run_UsesTheLowestUnlockedGem_OneAttemptAtATime_UntilTheTargetIsReached()
    {
        // Item 50 and gem definition 100. The fourth value is the upgrade target, met below at 2
        // upgrades, and the fifth is the attempt limit; in the theory, 1 stops the run after one
        // failure.
        var run = new GemmingRun(new GemmingPlan(50, 100, 0, 2, 5));
        var inventory = Inventory();

        // Gem 61 (slot 3) is chosen over 62 (slot 4) even though 62 is listed first, and locked 60
        // is passed over.
        Assert.Equal(new GemUseRequestMessage(61, 50), run.TakeNext(inventory));
        // While an attempt awaits Complete, no second request is issued.
        Assert.Null(run.TakeNext(inventory));
        run.Complete(GemResult.Failed);
        Assert.NotNull(run.TakeNext(inventory));
        run.Complete(GemResult.Success);
        Assert.Equal(2, run.Used);

        // A success alone does not stop the run; it stops once the inventory it is given shows the
        // item at the target of 2 upgrades.
        Assert.Null(run.TakeNext(Inventory(upgrades: 2)));
        Assert.Equal(GemmingStopReason.TargetReached, run.StopReason);
        // A stopped run rejects further results.
        Assert.Throws<InvalidOperationException>(() => run.Complete(GemResult.Success));
    }

    [Theory]
    [InlineData(GemResult.Failed, (int)GemmingStopReason.LimitReached, 1)]
    [InlineData(GemResult.CriticalFailure, (int)GemmingStopReason.CriticalFailure, 1)]
    [InlineData(GemResult.SafeZoneRequired, (int)GemmingStopReason.Rejected, 0)]
    public void Run_StopsOnTheLimit_ACriticalFailure_OrARejection(GemResult result, int reason, int used)
    {
        var run = new GemmingRun(new GemmingPlan(50, 100, 0, 5, 1));
        var inventory = Inventory();

        Assert.NotNull(run.TakeNext(inventory));
        run.Complete(result);
        Assert.Null(run.TakeNext(inventory));

        // A refused attempt (SafeZoneRequired) is not counted, unlike a failure or a critical
        // failure; each of the three cases ends the run.
        Assert.Equal(((GemmingStopReason)reason, used, false), (run.StopReason, run.Used, run.IsActive));
    }

    [Fact]
    public void Run_StopsBeforeAnyAttempt_WhenItemOrGemsCannotBeUsed()
    {
        GemmingStopReason StopFor(CharacterInventory inventory)
        {
            var run = new GemmingRun(new GemmingPlan(50, 100, 0, 2, 5));
            Assert.Null(run.TakeNext(inventory));
            return run.StopReason;
        }

        Assert.Equal(GemmingStopReason.ItemUnavailable, StopFor(Inventory(weaponLocked: true)));
        // A gem definition of another rarity stops the run as ItemUnavailable.
        Assert.Equal(GemmingStopReason.ItemUnavailable, StopFor(Inventory(gemRarity: ItemRarity.Rare)));
        // An item already marked GemmingBlocked stops the run as a critical failure before any gem
        // is used.
        Assert.Equal(GemmingStopReason.CriticalFailure, StopFor(Inventory(blocked: true)));
        // With 61 and 62 locked as well as 60, every gem is locked.
        Assert.Equal(GemmingStopReason.NoGems, StopFor(Inventory(gemsLocked: true)));
    }
}

public sealed class WeaponOilRunTests
{
    private static readonly ItemDefinition Weapon = Item(1, ItemType.Weapon);
    private static readonly ItemDefinition Oil = Item(200, ItemType.Consumable, stackSize: 10, subType: ItemSubType.WarGodOil);

    /// <summary>
    /// Replaces the whole inventory on each call: oils 80 (slot 0, locked), 81 (slot 5) and 82
    /// (slot 2), plus one equipped weapon whose MaxDC is the given value.
    /// </summary>
    private static void Snapshot(CharacterInventory inventory, int maxDc, long weaponId = 70) =>
        inventory.Replace(new InventorySnapshotMessage(1, 0, 10, 0, 0,
            [Carried(80, 200, 0, locked: true), Carried(81, 200, 5), Carried(82, 200, 2)],
            [new EquipmentItemSnapshot(weaponId, 1, EquipmentSlot.Weapon, 1, 0, 0, new Stats(), Stats.Parse($"MaxDC={maxDc}"), false)],
            [], []));

    [Fact]
    public void Run_WaitsForANewerSnapshotBetweenOils_AndStopsAtTheTarget()
    {
        var inventory = Inventory([Weapon, Oil], []);
        Snapshot(inventory, 1);
        // Weapon 70 and oil definition 200; the fourth value is the MaxDC target, reached below at
        // 3.
        var run = new WeaponOilRun(new WeaponOilPlan(70, 200, 1, 3, 5));

        // Oil 82 in slot 2 is taken over 81 in slot 5, and locked 80 is passed over.
        Assert.Equal(82, run.TakeNext(inventory)!.Value.ItemId);
        run.Complete(ItemUseResult.Success);
        // The snapshot from before the oil was applied must not trigger a second use.
        Assert.Null(run.TakeNext(inventory));
        Assert.True(run.IsActive);

        // A fresh snapshot with the raised MaxDC releases the next oil.
        Snapshot(inventory, 2);
        Assert.NotNull(run.TakeNext(inventory));
        run.Complete(ItemUseResult.Success);
        Snapshot(inventory, 3);
        Assert.Null(run.TakeNext(inventory));
        // Two oils took MaxDC from 1 to 3.
        Assert.Equal((WeaponOilStopReason.TargetReached, 2), (run.StopReason, run.Used));
    }

    [Fact]
    public void Run_StopsWhenTheWeaponChanges_OrAnOilIsRefused()
    {
        var inventory = Inventory([Weapon, Oil], []);
        Snapshot(inventory, 1, weaponId: 71);
        var swapped = new WeaponOilRun(new WeaponOilPlan(70, 200, 1, 3, 5));
        // The equipped weapon is 71, not the planned 70, so the run stops before any oil is used.
        Assert.Null(swapped.TakeNext(inventory));
        Assert.Equal(WeaponOilStopReason.WeaponChanged, swapped.StopReason);

        Snapshot(inventory, 1);
        var refused = new WeaponOilRun(new WeaponOilPlan(70, 200, 1, 3, 5));
        Assert.NotNull(refused.TakeNext(inventory));
        refused.Complete(ItemUseResult.ItemUnavailable);
        // An ItemUnavailable result ends the run at once as a rejection and is not counted as
        // used.
        Assert.Equal((WeaponOilStopReason.Rejected, 0), (refused.StopReason, refused.Used));
    }
}

public sealed class NaturalRegenerationEstimateTests
{
    [Fact]
    public void AdjustActionCount_AddsTheActionsThatRegenerationUndoes()
    {
        // 50 health, 10 damage and 2 regenerated between actions: 10 + 8 + 8 + 8 + 8 + 8 kills on the sixth.
        Assert.Equal(6, NaturalRegenerationEstimate.AdjustActionCount(5, 10, 2, 1000, 0), 6);
        // Regeneration blocked for two intervals leaves two regenerations: 5 + 2 * 2 / 8.
        Assert.Equal(5.5, NaturalRegenerationEstimate.AdjustActionCount(5, 10, 2, 1000, 2000), 6);
        // Blocked for four intervals, none of the four gaps between five actions regenerates, so
        // the count stays 5.
        Assert.Equal(5, NaturalRegenerationEstimate.AdjustActionCount(5, 10, 2, 1000, 4000));

        // Damage no greater than regeneration never lowers health, so no count suffices.
        Assert.Equal(double.PositiveInfinity, NaturalRegenerationEstimate.AdjustActionCount(5, 2, 2, 1000, 0));
        // A single action has no gap in which to regenerate, so even regeneration above the damage
        // leaves the count at 1.
        Assert.Equal(1, NaturalRegenerationEstimate.AdjustActionCount(1, 2, 5, 1000, 0));
    }
}
