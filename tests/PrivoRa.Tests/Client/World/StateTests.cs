/*
 * Tests the client's world-state caches with hand-built snapshots and messages. The first group
 * covers the character inventory: where an item sits, which slot a quick transfer picks, how much
 * floor loot fits, and how a snapshot replaces the current one. The rest covers the monster and
 * world knowledge caches. Both follow one call order: Begin with a revision, then Apply any number
 * of batches, then Complete with that same revision. The tests check that staged data is neither
 * visible nor kept until Complete succeeds.
 */
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;
using static PrivoRa.Tests.Client.World.World;

namespace PrivoRa.Tests.Client.World;

public sealed class CharacterInventoryTests
{
    /// <summary>
    /// Potion and Scroll stack to ten each, so a stack of 10 is full and a stack of 4 still has
    /// room.
    /// </summary>
    private static readonly ItemDefinition Potion = Item(1, ItemType.Consumable, stackSize: 10);
    private static readonly ItemDefinition Scroll = Item(2, ItemType.Scroll, stackSize: 10);
    private static readonly ItemDefinition Sword = Item(3, ItemType.Weapon);

    [Fact]
    public void Placement_NamesTheContainerAndSlotHoldingAnItem()
    {
        // One item sits in each of the four containers, ids 1 to 4. Id 5 is in none of them, so
        // the lookup fails with ItemOwnerType.None and slot -1. An equipped item reports its
        // EquipmentSlot value cast to int as its slot.
        var inventory = Inventory([Potion, Sword], [Carried(1, 1, 3)],
            equipment: [new EquipmentItemSnapshot(2, 3, EquipmentSlot.Weapon, 1, 0, 0, new Stats(), new Stats(), false)],
            storage: [new StorageItemSnapshot(3, 1, 2, 1, 0, 0, new Stats(), new Stats(), false)],
            bag: [new CompanionBagItemSnapshot(4, 1, 1, 1, 0, 0, new Stats(), new Stats(), false)]);

        (bool, ItemOwnerType, int) Place(long id) => (inventory.TryGetPlacement(id, out var owner, out var slot), owner, slot);

        Assert.Equal((true, ItemOwnerType.CharacterInventory, 3), Place(1));
        Assert.Equal((true, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Weapon), Place(2));
        Assert.Equal((true, ItemOwnerType.AccountStorage, 2), Place(3));
        Assert.Equal((true, ItemOwnerType.CompanionBag, 1), Place(4));
        Assert.Equal((false, ItemOwnerType.None, -1), Place(5));
    }

    [Fact]
    public void QuickTransfer_FillsTheFirstMatchingPartialStack_ElseTheLowestFreeSlotBelowCapacity()
    {
        // Potions sit in slots 0, 2, 3 and 7, with capacity 5. Slot 0 is full at 10, slot 2 is
        // locked, and slot 7 lies past the capacity. Storage item 10 holds three Potions and lands
        // on slot 3, the first open unlocked stack. Storage item 11 holds three Scrolls, matches
        // no stack, and takes slot 1, the lowest empty slot under 5.
        var inventory = Inventory([Potion, Scroll],
            [Carried(1, 1, 0, amount: 10), Carried(2, 1, 2, amount: 4, locked: true), Carried(3, 1, 3, amount: 4), Carried(4, 1, 7, amount: 1)],
            capacity: 5,
            storage:
            [
                new StorageItemSnapshot(10, 1, 0, 3, 0, 0, new Stats(), new Stats(), false),
                new StorageItemSnapshot(11, 2, 1, 3, 0, 0, new Stats(), new Stats(), false),
            ]);

        Assert.Equal(3, inventory.GetQuickTransferSlot(10, ItemOwnerType.CharacterInventory));
        Assert.Equal(1, inventory.GetQuickTransferSlot(11, ItemOwnerType.CharacterInventory));
        // An item never merges into itself, nor into a stack kept past the capacity.
        Assert.Equal(1, inventory.GetQuickTransferSlot(3, ItemOwnerType.CharacterInventory));

        // Capacity 2 with both slots taken leaves the Scrolls nowhere to go, so the result is
        // null. The second argument names the destination container. The locked Potion in slot 1
        // can still be sent to storage, where slot 0 is taken and slot 1 is the lowest free slot.
        var full = Inventory([Potion, Scroll], [Carried(1, 1, 0), Carried(2, 1, 1, locked: true)], capacity: 2,
            storage: [new StorageItemSnapshot(11, 2, 0, 3, 0, 0, new Stats(), new Stats(), false)]);
        Assert.Null(full.GetQuickTransferSlot(11, ItemOwnerType.CharacterInventory));
        Assert.Equal(1, full.GetQuickTransferSlot(2, ItemOwnerType.AccountStorage));
    }

    [Fact]
    public void FloorPickup_FitsIntoOpenStacksAndFreeSlots()
    {
        // Room counts open stacks and free slots together. The stack of 15 takes 5 more and the
        // stack of 18 takes 2. The 3 free slots, capacity 5 minus two stacks, take 20 each. That
        // gives 7 + 60 = 67, so 67 fits and 68 does not.
        var herb = Item(5, ItemType.Consumable, stackSize: 20);
        var inventory = Inventory([herb], [Carried(1, 5, 0, amount: 15), Carried(2, 5, 1, amount: 18)], capacity: 5);

        Assert.Equal(3, inventory.FreeSlots);
        Assert.True(inventory.CanGainFloorItem(5, 67));
        Assert.False(inventory.CanGainFloorItem(5, 68));
    }

    [Fact]
    public void Replace_RefusesUnknownDefinitions_AndKeepsTheLastSnapshot()
    {
        var inventory = Inventory([Potion], [Carried(1, 1, 0)]);

        // Definition 99 is not among the inventory's definitions, so the whole snapshot is
        // refused. The items and SnapshotRevision stay as they were.
        Assert.Throws<InvalidDataException>(() => inventory.Replace(new InventorySnapshotMessage(1, 0, 10, 0, 0,
            [Carried(2, 99, 0)], [], [], [])));

        Assert.Equal([1L], inventory.Items.Select(item => item.Id));
        Assert.Equal(1, inventory.SnapshotRevision);
    }
}

public sealed class MonsterKnowledgeCacheTests
{
    private static SubscribedMonsterDefinition Definition(long id) => new(id, MirProfile.Mir2, 1, 0, false, null, [], []);
    private static AccountBestiary Bestiary(long monsterId, KnowledgeGrade grade) => new(monsterId, monsterId, grade, 0, 0, 0, 0, 0, 0);

    [Fact]
    public void Updates_AreStagedUntilComplete_AndADeltaStartsFromTheCommittedState()
    {
        // Revision 1 stages definitions 1 and 2 and a Basic grade for monster 1. Until Complete
        // runs, lookups still find nothing.
        var cache = new MonsterKnowledgeCache();
        cache.Begin(new MonsterKnowledgeBeginMessage(1, true));
        cache.Apply(new MonsterDefinitionBatchMessage(1, [new(false, Definition(1)), new(false, Definition(2))]));
        cache.Apply(new AccountBestiaryBatchMessage(1, [new(false, Bestiary(1, KnowledgeGrade.Basic))]));
        Assert.False(cache.TryGetDefinition(1, out _));
        cache.Complete(new MonsterKnowledgeReadyMessage(1));

        // Revision 2 is opened with false and builds on what revision 1 committed. The entry
        // flagged true drops definition 2, and definition 3 is added. Definition 2 stays readable
        // while the update is open, because lookups read the committed state.
        cache.Begin(new MonsterKnowledgeBeginMessage(2, false));
        cache.Apply(new MonsterDefinitionBatchMessage(2, [new(true, Definition(2)), new(false, Definition(3))]));
        Assert.True(cache.TryGetDefinition(2, out _));
        cache.Complete(new MonsterKnowledgeReadyMessage(2));

        // Monster 1 keeps its Basic grade from revision 1. Monster 3 has no bestiary row, so it
        // reads None. Definition 2 is gone, so GetDefinition throws.
        Assert.Equal(2, cache.Revision);
        Assert.Equal([(1L, KnowledgeGrade.Basic), (3L, KnowledgeGrade.None)],
            cache.Entries.OrderBy(entry => entry.Definition.Id).Select(entry => (entry.Definition.Id, entry.Knowledge)));
        Assert.Throws<InvalidDataException>(() => cache.GetDefinition(2));
    }

    [Fact]
    public void OutOfOrderOrUnopenedUpdates_AreRefused()
    {
        var cache = new MonsterKnowledgeCache();

        // A fresh cache's first Begin must name revision 1. Apply needs an open update, and a
        // second Begin while one is open is refused. Complete must name the open revision. Reset
        // discards the open update, after which revision 1 can begin again.
        Assert.Throws<InvalidDataException>(() => cache.Begin(new MonsterKnowledgeBeginMessage(2, true)));
        Assert.Throws<InvalidDataException>(() => cache.Apply(new MonsterDefinitionBatchMessage(1, [new(false, Definition(1))])));
        cache.Begin(new MonsterKnowledgeBeginMessage(1, true));
        Assert.Throws<InvalidDataException>(() => cache.Begin(new MonsterKnowledgeBeginMessage(1, true)));
        Assert.Throws<InvalidDataException>(() => cache.Complete(new MonsterKnowledgeReadyMessage(2)));

        cache.Reset();
        cache.Begin(new MonsterKnowledgeBeginMessage(1, true));
    }
}

public sealed class WorldKnowledgeCacheTests
{
    private static readonly MovementPortalKey Gate = new(1, MovementSide.Map1);

    private static WorldMapHistoryChange Map(long id, string name = "map") =>
        new(false, new AccountMapHistory(id, id, MirProfile.Mir2, name, "file" + id, 0, TimeSpan.Zero, 0, 0, 0, 0, 0, 0));

    /// <summary>
    /// sourceStart and exitStart give where this chunk's points begin in the portal's full lists.
    /// The destination defaults to map 2, a map that Known discovers.
    /// </summary>
    private static WorldPortalChunkMessage Chunk(long revision, int sourceStart, MovementPoint[] sources, int exitStart,
        MovementPoint[] exits, long destination = 2) =>
        new(revision, Gate, 1, destination, default, 0, sourceStart, 3, sources, exitStart, 1, exits);

    private static WorldKnowledgeCache Known()
    {
        // Revision 1 commits maps 1 and 2 and one portal split over two chunks. The first chunk
        // carries source points 0 and 1 and the only exit. The second carries source point 2 and
        // no exits.
        var cache = new WorldKnowledgeCache();
        cache.Begin(new WorldKnowledgeBeginMessage(1, true));
        cache.Apply(new WorldMapHistoryBatchMessage(1, [Map(1), Map(2)]));
        cache.Apply(Chunk(1, 0, [new(1, 1), new(1, 2)], 0, [new(5, 5)]));
        cache.Apply(Chunk(1, 2, [new(1, 3)], 1, []));
        cache.Complete(new WorldKnowledgeReadyMessage(1));
        return cache;
    }

    [Fact]
    public void Portals_AreAssembledFromTheirChunks_AndMarkBothMapsForNavigation()
    {
        var cache = Known();

        var portal = Assert.Single(cache.Portals);
        Assert.Equal([new MovementPoint(1, 1), new MovementPoint(1, 2), new MovementPoint(1, 3)], portal.SourcePoints);
        Assert.Equal([new MovementPoint(5, 5)], portal.ExitPoints);
        // Committing the portal sets NavigationRevision to 1 and lists both maps, 1 and 2, as
        // changed for navigation.
        Assert.Equal((1L, true), (cache.NavigationRevision, cache.DashboardContentChanged));
        Assert.Equal([1L, 2L], cache.NavigationChangedMapIds.OrderBy(id => id));

        // A chunk must start where the last one ended.
        cache.Begin(new WorldKnowledgeBeginMessage(2, false));
        // This chunk holds one source point, so the next chunk must start at index 1. Starting at
        // 2 leaves a gap and is refused.
        cache.Apply(Chunk(2, 0, [new(1, 1)], 0, []));
        Assert.Throws<InvalidDataException>(() => cache.Apply(Chunk(2, 2, [new(1, 3)], 0, [])));
    }

    [Fact]
    public void Renaming_ChangesTheDashboardButNotNavigation()
    {
        var cache = Known();
        cache.Begin(new WorldKnowledgeBeginMessage(2, false));
        cache.Apply(new WorldMapHistoryBatchMessage(2, [Map(1, "renamed")]));
        cache.Complete(new WorldKnowledgeReadyMessage(2));

        // The rename commits in revision 2, yet NavigationRevision stays 1 and no map is listed as
        // changed. Only the dashboard flag and the stored name change.
        Assert.Equal((1L, true), (cache.NavigationRevision, cache.DashboardContentChanged));
        Assert.Empty(cache.NavigationChangedMapIds);
        Assert.Equal("renamed", cache.GetHistory(1).Name);
    }

    [Fact]
    public void Complete_RefusesAnIncompletePortalOrAnUndiscoveredMap_AndKeepsTheLastRevision()
    {
        var incomplete = Known();
        incomplete.Begin(new WorldKnowledgeBeginMessage(2, false));
        // Only one source point arrives, too few to finish the portal, so Complete throws.
        // Revision stays 1, and the committed portal still starts at (1, 1), not at the staged (2,
        // 2).
        incomplete.Apply(Chunk(2, 0, [new(2, 2)], 0, [new(6, 6)]));
        Assert.Throws<InvalidDataException>(() => incomplete.Complete(new WorldKnowledgeReadyMessage(2)));
        Assert.Equal(1, incomplete.Revision);
        Assert.Equal(new MovementPoint(1, 1), incomplete.Portals.Single().SourcePoints[0]);

        var undiscovered = Known();
        undiscovered.Begin(new WorldKnowledgeBeginMessage(2, false));
        // The points are complete here, but destination map 9 was never discovered, so Complete
        // throws. The committed destination stays map 2.
        undiscovered.Apply(Chunk(2, 0, [new(1, 1), new(1, 2), new(1, 3)], 0, [new(5, 5)], destination: 9));
        Assert.Throws<InvalidDataException>(() => undiscovered.Complete(new WorldKnowledgeReadyMessage(2)));
        Assert.Equal(2L, undiscovered.Portals.Single().DestinationMapId);
    }
}
