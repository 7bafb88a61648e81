/*
 * Tests equipping, using, belt shortcuts, dropping and picking up, sorting and storage against a
 * StandInServer through bare Connections, plus pure rule checks. Each Enter wraps a new Mir3
 * Wizard's Connection in a Player. The Player's Next reads frames strictly in order and applies
 * item definitions, inventory and belt snapshots, stats and safe-zone access as it passes them. A
 * test's Inventory, Stats and CanUseServices are therefore only as current as the last Next or
 * Pump. Each request waits for its result frame before the next one goes out.
 */
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// The item jobs against the stand-in game server, through the client's own network client, the
/// client's CharacterInventory taking the definitions and snapshots, and the requests made as the
/// client's windows and planners make them.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class ItemTests : IDisposable
{
    private readonly StandInServer _server = new();
    /// <summary>
    /// Every Enter's connection is kept here so that Dispose closes it before the server.
    /// </summary>
    private readonly List<Connection> _connections = [];

    public void Dispose()
    {
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void Equip_AWeaponFromTheBagIsWorn_AddingItsStatsToTheLevelsOwnAndALookOthersSee_WhileAnotherClasssWeaponIsRefused()
    {
        var wearer = Enter("eve@example.com", "Eve");
        var watcher = Enter("wat@example.com", "Wat");
        // The wearer's bag holds at least two weapons: one a level-1 Wizard may use and one it may
        // not.
        var weapons = wearer.Inventory.Items.Where(item => wearer.Definition(item).Type == ItemType.Weapon).ToArray();
        var sword = weapons.First(item => ItemUseRules.MeetsRequirements(wearer.Definition(item), CharacterClass.Wizard, 1));
        var warriors = weapons.First(item => !ItemUseRules.MeetsRequirements(wearer.Definition(item), CharacterClass.Wizard, 1));
        // The whole stats from entering: the level's own health and mana among them.
        var before = wearer.Stats;
        // Before anything is equipped, the entry stats' Health and Mana must equal GameReady's
        // maxima.
        Assert.Equal((wearer.Ready.MaxHealth, wearer.Ready.MaxMana), (before[StatType.Health], before[StatType.Mana]));

        // The inventory window's double-click: the first free slot the rules pick for the type.
        var slot = EquipmentRules.SelectDestination(MirProfile.Mir3, ItemType.Weapon, wearer.Inventory.Equipment.Select(item => item.Slot));
        Assert.True(ItemProfileRules.CanEquip(wearer.Definition(sword), MirProfile.Mir3, slot));
        Assert.Equal(ItemMoveResult.Success, wearer.Move(sword.Id, ItemOwnerType.CharacterEquipment, (int)slot));
        // The snapshot must come before PlayerStats, since the next assert reads the equipment
        // before stats are awaited.
        wearer.Next(NetworkMessageId.InventorySnapshot);
        Assert.True(wearer.Inventory.TryGetEquipment(EquipmentSlot.Weapon, out var worn) && worn.Id == sword.Id);
        wearer.Next(NetworkMessageId.PlayerStats);
        // MaxDC must grow by exactly the sword's own MaxDC.
        Assert.Equal(before[StatType.MaxDC] + wearer.Definition(sword).Stats[StatType.MaxDC], wearer.Stats[StatType.MaxDC]);
        // The watcher's Next passes over earlier frames, such as the wearer's spawn, until the
        // appearance change arrives.
        var seen = PlayerAppearanceMessage.Read(watcher.Next(NetworkMessageId.PlayerAppearance));
        Assert.Equal((wearer.Ready.ObjectId, wearer.Definition(sword).Shape), (seen.ObjectId, seen.WeaponShape));

        // The client lets any weapon onto the slot; the class is the server's check.
        Assert.Equal(ItemMoveResult.RequirementNotMet, wearer.Move(warriors.Id, ItemOwnerType.CharacterEquipment, (int)slot));
    }

    [Fact]
    public void Use_APotionIsDrunkAndCoolsDown_ThenIsRefusedUntilReady_AndATimedItemShowsItsEffectAndAddsItToTheStats()
    {
        var player = Enter("pia@example.com", "Pia");
        // Carried returns the first bag item whose definition has the subtype. Every test that
        // uses it needs such an item in a fresh character's bag.
        var potion = player.Carried(ItemSubType.HealthPotion);

        var drunk = player.Use(potion.Id);
        Assert.Equal((ItemUseResult.Success, ItemSubType.HealthPotion), (drunk.Result, drunk.CooldownType));
        player.Next(NetworkMessageId.InventorySnapshot);
        // The stack shrinks by one.
        Assert.Equal(potion.Amount - 1, player.Item(potion.Id).Amount);
        var vitals = PlayerVitalsMessage.Read(player.Next(NetworkMessageId.PlayerVitals));
        // Drinking leaves current health equal to max health in the vitals that follow.
        Assert.Equal(vitals.MaxHealth, vitals.CurrentHealth);
        var again = player.Use(potion.Id);
        Assert.Equal(ItemUseResult.OnCooldown, again.Result);
        // The second refusal's remaining cooldown lies between 1 ms and the first reply's full
        // cooldown.
        Assert.InRange(again.CooldownRemainingMilliseconds, 1, drunk.CooldownRemainingMilliseconds);

        var elixir = player.Carried(ItemSubType.TemporaryStatBoost);
        Assert.True(TemporaryStatBoostRules.TryGetEffects(player.Definition(elixir), out var effects, out var duration));
        var before = player.Stats;
        // A timed item succeeds with no cooldown kind.
        Assert.Equal((ItemUseResult.Success, ItemSubType.None), player.Use(elixir.Id) is var boosted ? (boosted.Result, boosted.CooldownType) : default);
        var running = ActiveItemEffectsMessage.Read(player.Next(NetworkMessageId.ActiveItemEffects)).Effects;
        // The running effects must list the definition's effects in the same order, each tagged
        // with the elixir's definition id.
        Assert.Equal(effects.Select(effect => (elixir.ItemDefinitionId, effect.Type, effect.Amount)),
            running.Select(effect => (effect.ItemDefinitionId, effect.Stat, effect.Amount)));
        Assert.All(running, effect => Assert.InRange(effect.RemainingMilliseconds, 1, duration));
        player.Next(NetworkMessageId.PlayerStats);
        // Each boosted stat rises by exactly its effect amount over the stats before the use.
        Assert.All(effects, effect => Assert.Equal(before[effect.Type] + effect.Amount, player.Stats[effect.Type]));
    }

    [Fact]
    public void Belt_APotionPutOnTheBeltIsKeptAndUsedByItsKey_AndAnItemTheBeltRefusesChangesNothing()
    {
        var player = Enter("bel@example.com", "Bel");
        var potion = player.Carried(ItemSubType.ManaPotion);

        // The belt window's drop: a copy of the belt with the definition in the slot.
        var belt = player.Inventory.BeltShortcuts.ToArray();
        belt[2] = potion.ItemDefinitionId;
        Assert.Equal(BeltShortcutConfigureResult.Success, player.ConfigureBelt(belt));
        player.Next(NetworkMessageId.BeltShortcutSnapshot);
        // The belt slot resolves to the potion's definition once the snapshot has been applied.
        Assert.True(player.Inventory.TryGetBeltDefinition(2, out var onBelt) && onBelt.Id == potion.ItemDefinitionId);

        player.Connection.Send(NetworkMessageId.BeltUseRequest, new BeltUseRequestMessage(2).Write);
        // Using a belt slot sends only the slot index, and the reply names the mana potion's
        // cooldown kind.
        Assert.Equal((ItemUseResult.Success, ItemSubType.ManaPotion), ItemUseResultMessage.Read(player.Next(NetworkMessageId.ItemUseResult)) is var used ? (used.Result, used.CooldownType) : default);
        player.Next(NetworkMessageId.InventorySnapshot);
        // GetInventoryAmount counts by definition, not by the single stack.
        Assert.Equal(potion.Amount - 1, player.Inventory.GetInventoryAmount(potion.ItemDefinitionId));

        var sword = player.Inventory.Items.First(item => player.Definition(item).Type == ItemType.Weapon);
        Assert.False(ItemUseRules.CanAssignToBelt(player.Definition(sword)));
        belt[3] = sword.ItemDefinitionId;
        // The array still holds the potion in slot 2. Refusing it leaves slot 3 empty on the
        // client as well.
        Assert.Equal(BeltShortcutConfigureResult.Unsupported, player.ConfigureBelt(belt));
        Assert.False(player.Inventory.TryGetBeltDefinition(3, out _));
    }

    [Fact]
    public void DropAndPickUp_PartOfAStackLiesWhereTheDropperStandsForEveryone_AndComesBack_ButALockedItemStays()
    {
        var dropper = Enter("dot@example.com", "Dot");
        var watcher = Enter("val@example.com", "Val");
        var potion = dropper.Carried(ItemSubType.HealthPotion);

        Assert.Equal(ItemDropResult.Success, dropper.Drop(potion.Id, 2));
        dropper.Next(NetworkMessageId.InventorySnapshot);
        Assert.Equal(potion.Amount - 2, dropper.Item(potion.Id).Amount);
        var floor = FloorItemSpawnMessage.Read(dropper.Next(NetworkMessageId.FloorItemSpawn));
        // The floor stack lies on the dropper's entry cell, since the dropper has not moved, and
        // is flagged as a player drop.
        Assert.Equal((potion.ItemDefinitionId, 2, dropper.Ready.X, dropper.Ready.Y, true), (floor.ItemDefinitionId, floor.Amount, floor.X, floor.Y, floor.IsPlayerDrop));
        // The watcher's message must equal the dropper's in every field, object id included.
        Assert.Equal(floor, FloorItemSpawnMessage.Read(watcher.Next(NetworkMessageId.FloorItemSpawn)));

        // Tab with no pickup radius: what lies on the player's own cell.
        Assert.True(dropper.Inventory.CanGainFloorItem(floor.ItemDefinitionId, floor.Amount));
        dropper.Connection.Send(NetworkMessageId.FloorItemPickupRequest, new FloorItemPickupRequestMessage(floor.ObjectId).Write);
        Assert.Equal((floor.ObjectId, FloorItemPickupResult.Success), FloorItemPickupResultMessage.Read(dropper.Next(NetworkMessageId.FloorItemPickupResult)) is var picked ? (picked.ObjectId, picked.Result) : default);
        // The pickup also removes the stack from the watcher's view by the same object id.
        Assert.Equal(floor.ObjectId, ObjectRemoveMessage.Read(watcher.Next(NetworkMessageId.ObjectRemove)).ObjectId);
        dropper.Next(NetworkMessageId.InventorySnapshot);
        Assert.Equal(potion.Amount, dropper.Item(potion.Id).Amount);

        // The inventory window's middle click toggles the lock.
        dropper.Connection.Send(NetworkMessageId.ItemLockChange, new ItemLockChangeMessage(potion.Id, !potion.IsLocked).Write);
        dropper.Next(NetworkMessageId.InventorySnapshot);
        Assert.True(dropper.Item(potion.Id).IsLocked);
        Assert.Equal(ItemDropResult.CannotDrop, dropper.Drop(potion.Id, 1));
    }

    [Fact]
    public void Sort_ThePlannersMovesPutTheBagInOrder_OneAnsweredMoveAtATime()
    {
        var player = Enter("sol@example.com", "Sol");
        // Out of order first: the first item to the last slot.
        var first = player.Inventory.Items.OrderBy(item => item.Slot).First();
        // Moves the lowest-slot item to the last slot, Capacity − 1, so the bag starts out of
        // order.
        Assert.Equal(ItemMoveResult.Success, player.Move(first.Id, ItemOwnerType.CharacterInventory, player.Inventory.Capacity - 1));
        player.Next(NetworkMessageId.InventorySnapshot);

        var moves = 0;
        // Each move is planned from the latest applied snapshot, sent, and answered before the
        // next is planned. The loop ends when the planner returns null.
        while (ItemSortPlanner.NextMove(player.Inventory.Items.Select(item => new CarriedItemSnapshot(item.Id, item.ItemDefinitionId, item.Slot, item.Amount)),
                   ItemOwnerType.CharacterInventory, player.Inventory.Capacity, player.Inventory.GetDefinition) is { } move)
        {
            Assert.Equal(ItemMoveResult.Success, player.Move(move.ItemId, move.DestinationOwnerType, move.DestinationSlot));
            player.Next(NetworkMessageId.InventorySnapshot);
            // The number of moves may not exceed the item count.
            Assert.InRange(++moves, 1, player.Inventory.Items.Count);
        }
        var sorted = player.Inventory.Items.OrderBy(item => item.Slot).Select(item => player.Definition(item)).ToArray();
        // After sorting the slots are packed from 0. For example, five items fill slots 0 to 4.
        Assert.Equal(Enumerable.Range(0, sorted.Length), player.Inventory.Items.Select(item => item.Slot).OrderBy(slot => slot));
        // Definitions must run by type, then by name ignoring case.
        Assert.Equal(sorted.OrderBy(definition => definition.Type).ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase), sorted);
    }

    [Fact]
    public void Storage_TakesItemsInsideTheSafeZone_AndGivesThemBackOnlyThere()
    {
        var player = Enter("sto@example.com", "Sto");
        // Access to services comes from a SafeZoneAccess frame applied while Enter read its
        // frames.
        Assert.True(player.CanUseServices);
        var gem = player.Inventory.Items.First(item => player.Definition(item).Type == ItemType.Gem);

        // The storage window's quick transfer: the first matching stack, else the lowest free slot.
        var slot = player.Inventory.GetQuickTransferSlot(gem.Id, ItemOwnerType.AccountStorage);
        // GetQuickTransferSlot returns a nullable slot, and this test needs it to be set.
        Assert.Equal(ItemMoveResult.Success, player.Move(gem.Id, ItemOwnerType.AccountStorage, slot!.Value));
        player.Next(NetworkMessageId.InventorySnapshot);
        Assert.True(player.Inventory.TryGetStorage(gem.Id, out var stored) && stored.Slot == slot);

        // Walking out of the zone closes the services; the server refuses a move past the client.
        for (var sequence = 1; player.CanUseServices; sequence++)
        {
            player.Connection.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(sequence, MapDirection.Down, 1).Write);
            Assert.Equal(MovementResult.Accepted, MovementResultMessage.Read(player.Next(NetworkMessageId.MovementResult)).Result);
            player.Pump();
        }
        var back = player.Inventory.GetQuickTransferSlot(gem.Id, ItemOwnerType.CharacterInventory);
        // The client still plans a slot, so this refusal comes from the server.
        Assert.Equal(ItemMoveResult.StorageUnavailable, player.Move(gem.Id, ItemOwnerType.CharacterInventory, back!.Value));
    }

    [Fact]
    public void Rules_PotionsScaleWithMastery_TimedItemsNeedADuration_AndAUseResultPairsItsCooldown()
    {
        // A Health=200 potion definition built in memory, so no server is involved below.
        var potion = new ItemDefinition(1, MirProfile.Mir3, "Potion", ItemType.Consumable, ItemSubType.HealthPotion, ItemRarity.Common,
            ItemRestrictions.None, CharacterClassFlags.All, 0, 0, 0, 10, 0, false, 10, default, Stats.Parse("Health=200"));
        // Mastery raises recovery: 0 gives 200 and 50 gives 300.
        Assert.Equal((200, 300), (PotionRecoveryRules.GetEffectiveRecovery(potion, 0), PotionRecoveryRules.GetEffectiveRecovery(potion, 50)));
        // Asking a timed-item subtype for potion recovery throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => PotionRecoveryRules.GetEffectiveRecovery(potion with { SubType = ItemSubType.TemporaryStatBoost }, 0));

        var elixir = potion with { SubType = ItemSubType.TemporaryStatBoost, Stats = Stats.Parse("MaxDC=2;DurationMilliseconds=60000") };
        Assert.True(TemporaryStatBoostRules.TryGetEffects(elixir, out var effects, out var duration));
        Assert.Equal([new ItemStat(StatType.MaxDC, 2)], effects);
        Assert.Equal(60000, duration);
        // A timed item without DurationMilliseconds yields no effects.
        Assert.False(TemporaryStatBoostRules.TryGetEffects(elixir with { Stats = Stats.Parse("MaxDC=2") }, out _, out _));
        // Adding Luck=1 next to the duration also yields no effects.
        Assert.False(TemporaryStatBoostRules.TryGetEffects(elixir with { Stats = Stats.Parse("MaxDC=2;DurationMilliseconds=60000;Luck=1") }, out _, out _));

        // A cooldown goes with a success or OnCooldown of a kind that cools down, and OnCooldown needs one.
        Assert.Equal(ItemUseResult.OnCooldown, ReadUse(ItemUseResult.OnCooldown, ItemSubType.ManaPotion, 400).Result);
        // OnCooldown without a cooldown kind is rejected on reading.
        Assert.Throws<InvalidDataException>(() => ReadUse(ItemUseResult.OnCooldown, ItemSubType.None, 0));
        Assert.Throws<InvalidDataException>(() => ReadUse(ItemUseResult.Dead, ItemSubType.HealthPotion, 400));
        Assert.Throws<InvalidDataException>(() => ReadUse(ItemUseResult.Success, ItemSubType.TemporaryStatBoost, 400));
    }

    /// <summary>
    /// Writes the message and reads it back, so the checks run on reading, not on building.
    /// </summary>
    private static ItemUseResultMessage ReadUse(ItemUseResult result, ItemSubType type, int milliseconds) =>
        ItemUseResultMessage.Read(PrivoRa.Tests.Shared.Wire.Bytes(new ItemUseResultMessage(result, type, milliseconds).Write));

    /// <summary>A new account and Mir3 Wizard, entered into the game as the client enters it.</summary>
    private Player Enter(string account, string name)
    {
        var connection = new Connection(_server);
        _connections.Add(connection);
        // The steps mirror the combat tests' Enter, but for a Mir3 Wizard, and the start-game
        // result must be Success.
        connection.SignIn(account);
        connection.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir3, CharacterClass.Wizard, CharacterGender.Female).Write);
        connection.Expect(NetworkMessageId.CreateCharacterResponse);
        var character = CharacterListMessage.Read(connection.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        connection.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        Assert.Equal(StartGameResult.Success, StartGameResponseMessage.Read(connection.Expect(NetworkMessageId.StartGameResponse)).Result);
        connection.Client.SetStage(ConnectionStage.GameLoading);
        var player = new Player(connection);
        // GameReady and the belt snapshot are read through Next, so item definitions and snapshots
        // that come before them are applied.
        player.Ready = GameReadyMessage.Read(player.Next(NetworkMessageId.GameReady));
        player.Next(NetworkMessageId.BeltShortcutSnapshot);
        connection.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(player.Ready.LoadId).Write);
        connection.Client.SetStage(ConnectionStage.Game);
        // Returns once AttackModeState has been passed, with every earlier frame applied.
        player.Next(NetworkMessageId.AttackModeState);
        return player;
    }

    /// <summary>
    /// One player: the frames it is sent, read in order, with the item definitions, inventory and
    /// belt snapshots, stats and safe-zone access that pass applied as the game scene applies them.
    /// </summary>
    private sealed class Player(Connection connection)
    {
        public Connection Connection { get; } = connection;
        /// <summary>
        /// Filled only by Apply: definitions merge in, inventory snapshots replace the contents,
        /// and belt snapshots update the shortcuts.
        /// </summary>
        public CharacterInventory Inventory { get; } = new();
        public GameReadyMessage Ready { get; set; }
        /// <summary>
        /// Replaced whole by each PlayerStats frame.
        /// </summary>
        public Stats Stats { get; private set; } = new();
        public bool CanUseServices { get; private set; }

        /// <summary>The next frame of this message, the frames before it applied and passed over.</summary>
        public byte[] Next(NetworkMessageId messageId)
        {
            while (true)
            {
                // Any event that is not a frame fails the assert, and every frame is applied
                // before it is compared.
                var frame = Assert.IsType<ServerFrameReceived>(Connection.NextEvent()).Frame;
                Apply(frame);
                if (frame.MessageId == messageId) return frame.Payload;
            }
        }

        /// <summary>Applies what has arrived so far.</summary>
        public void Pump()
        {
            // The 100 ms pause lets frames arrive before the queue is drained. Events that are not
            // frames are dropped.
            Thread.Sleep(100);
            while (Connection.Client.TryDequeue(out var networkEvent))
                if (networkEvent is ServerFrameReceived received) Apply(received.Frame);
        }

        public ItemDefinition Definition(InventoryItemSnapshot item) => Inventory.GetDefinition(item.ItemDefinitionId);

        public InventoryItemSnapshot Carried(ItemSubType subType) => Inventory.Items.First(item => Definition(item).SubType == subType);

        /// <summary>
        /// An unknown item id gives the default snapshot instead of throwing.
        /// </summary>
        public InventoryItemSnapshot Item(long itemId) => Inventory.TryGetItem(itemId, out var item) ? item : default;

        public ItemMoveResult Move(long itemId, ItemOwnerType owner, int slot)
        {
            Connection.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(itemId, owner, slot).Write);
            return ItemMoveResultMessage.Read(Next(NetworkMessageId.ItemMoveResult)).Result;
        }

        public ItemUseResultMessage Use(long itemId)
        {
            Connection.Send(NetworkMessageId.ItemUseRequest, new ItemUseRequestMessage(itemId).Write);
            return ItemUseResultMessage.Read(Next(NetworkMessageId.ItemUseResult));
        }

        public ItemDropResult Drop(long itemId, int amount)
        {
            Connection.Send(NetworkMessageId.ItemDropRequest, new ItemDropRequestMessage(itemId, amount).Write);
            return ItemDropResultMessage.Read(Next(NetworkMessageId.ItemDropResult)).Result;
        }

        public BeltShortcutConfigureResult ConfigureBelt(long[] definitionIds)
        {
            Connection.Send(NetworkMessageId.BeltShortcutConfigure, new BeltShortcutConfigureMessage(definitionIds).Write);
            return BeltShortcutConfigureResultMessage.Read(Next(NetworkMessageId.BeltShortcutConfigureResult)).Result;
        }

        private void Apply(InboundFrame frame)
        {
            // Message ids not listed here pass through without effect.
            switch (frame.MessageId)
            {
                case NetworkMessageId.ItemDefinitionBatch:
                    Inventory.Apply(ItemDefinitionBatchMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.InventorySnapshot:
                    Inventory.Replace(InventorySnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.BeltShortcutSnapshot:
                    Inventory.Apply(BeltShortcutSnapshotMessage.Read(frame.Payload));
                    break;
                case NetworkMessageId.PlayerStats:
                    Stats = PlayerStatsMessage.Read(frame.Payload).Stats;
                    break;
                case NetworkMessageId.SafeZoneAccess:
                    CanUseServices = SafeZoneAccessMessage.Read(frame.Payload).CanUseServices;
                    break;
            }
        }
    }
}
