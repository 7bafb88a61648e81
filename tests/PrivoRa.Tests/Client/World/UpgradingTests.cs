/*
 * Runs the upgrading, gem, oil and Hermit flows against a StandInServer. Enter gives each test a
 * fresh Mir2 warrior, reads the game-entry frames and fills the shared CharacterInventory with
 * item definitions and the starting bag. Upgrade, UseGem and Until then send one request at a time
 * and read the replies in the order the server emits them, replacing the inventory from each
 * snapshot. Window tests draw UpgradingWindow or HermitWindow on a 1280 by 720 device, click
 * controls found from their drawn layout bounds, and apply the returned state. The last three
 * tests call the Shared rule classes directly with fixed inputs.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Upgrading against the stand-in game server: the upgrading window's requests and its state, gems,
/// the oil run and the Hermit window, through the client's network client and windows; then the
/// Shared rules the server computes them with.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class UpgradingTests : IDisposable
{
    private readonly StandInServer _server = new();
    /// <summary>
    /// Every connection opened by Enter is kept here so Dispose can close it before the server it
    /// talks to.
    /// </summary>
    private readonly List<Connection> _connections = [];
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    /// <summary>
    /// xUnit builds a new instance for each Fact, so each test starts with an empty inventory that
    /// Enter fills.
    /// </summary>
    private readonly CharacterInventory _inventory = new();

    public void Dispose()
    {
        // Connections are disposed before the server, then the graphics device.
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
        _graphics.Dispose();
    }

    [Fact]
    public void UpgradingWindow_ItsStateThenDismantling_AreChargedAsTheRulesSay_TheDismantledItemLeavesTheWindow_AndAConversionBeyondTheGoldIsRefused()
    {
        var (player, _) = Enter("uma@example.com");
        using var window = new UpgradingWindow(_graphics.Ui, InterfaceLanguage.English, _inventory,
            new ItemTextureCatalog(_graphics, ClientAssetPaths.DataDirectory), new UiTextInputScope());
        // Toggle opens the window and RequestRefresh queues a state request.
        window.Toggle();
        window.RequestRefresh();
        // changes: false because a refresh is answered with UpgradingState alone, with no snapshot
        // or stats before it.
        var state = Upgrade(player, window.TakeRequest()!.Value, changes: false);
        // A new character has no points, the server reports the same gold the inventory holds, and
        // there is no result text yet.
        Assert.Equal((0L, _inventory.Gold, ""), (state.PointsTenths, state.Gold, state.Result));
        window.Apply(state);

        // These baselines are taken after entry, so the later asserts measure only what
        // dismantling and converting changed.
        var gold = _inventory.Gold;
        var bracelet = Carried(ItemType.Bracelet).Single();
        var fragments = Count(ItemSubType.RefineFragment1);
        // Fragments, the bracelet placed, then Fragment items and Confirm, where the window draws them at 1280 by 720.
        Click(window, "_tabs", 0.9f);
        // The bracelet must be accepted into the window before the two clicks on _refine produce a
        // request.
        Assert.True(window.SelectFragmentItem(bracelet.Id));
        Click(window, "_refine");
        Click(window, "_refine");
        state = Upgrade(player, window.TakeRequest()!.Value);
        Assert.StartsWith("Dismantled", state.Result);
        // Dismantling the one bracelet costs FragmentGold and adds exactly one RefineFragment1.
        Assert.Equal((gold - WeaponRefineRules.FragmentGold, fragments + 1), (state.Gold, Count(ItemSubType.RefineFragment1)));
        Assert.Empty(Carried(ItemType.Bracelet));
        // The window's next draw sees the bag without the bracelet: Items to fragment (0).
        window.Apply(state);
        window.Draw(_graphics, Viewport, InterfacePalette.Ametrine);
        // After the redraw every slot of _fragmentItems is null, so the window has dropped the
        // dismantled bracelet's id.
        Assert.All(StandInForm.Get<long?[]>(window, "_fragmentItems"), Assert.Null);

        // Enough fragments for one Fragment II, but a new character's gold does not pay for it.
        state = Upgrade(player, new UpgradeRequestMessage(UpgradeOperation.Convert, 0, 0, WeaponRefineType.DC, 0, 0, false, 1, 1));
        Assert.Equal($"You need {WeaponRefineRules.ConversionGold(1, 1):N0} Gold for this conversion.", state.Result);
        // The refusal leaves gold and grade 1 fragments where dismantling left them, and no
        // Fragment II appears.
        Assert.Equal((gold - WeaponRefineRules.FragmentGold, fragments + 1, 0), (state.Gold, Count(ItemSubType.RefineFragment1), Count(ItemSubType.RefineFragment2)));
        window.Apply(state);
    }

    [Fact]
    public void UpgradingWindow_RefiningWithoutTheGold_TooFewFragments_OrAnItemThatCannotBeDismantled_AreRefusedAndChangeNothing()
    {
        var (player, _) = Enter("ray@example.com");
        var weapon = Carried(ItemType.Weapon).First();
        // Gold, ore and fragments are captured together so one tuple compare after the three
        // refusals proves none of them moved.
        var before = (_inventory.Gold, Count(ItemSubType.BlackIronOre), Count(ItemSubType.RefineFragment1));

        // Each request fails for a different reason: refining without the gold, converting more
        // fragments than the bag holds, and dismantling a weapon.
        var refused = new[]
        {
            new UpgradeRequestMessage(UpgradeOperation.Refine, weapon.Id, weapon.Progress.Level, WeaponRefineType.DC, 1, 1, false),
            new UpgradeRequestMessage(UpgradeOperation.Convert, 0, 0, WeaponRefineType.DC, 0, 0, false, 1, 2),
            new UpgradeRequestMessage(UpgradeOperation.Fragment, 0, 0, WeaponRefineType.DC, 0, 0, false, 1, 1, [weapon.Id])
        }.Select(request => Upgrade(player, request).Result).ToArray();

        Assert.Equal($"You need {WeaponRefineRules.GoldRequired(0):N0} Gold for this attempt.", refused[0]);
        // The refused conversion asks for 2 times FragmentRatio grade 1 fragments, which the new
        // character does not have.
        Assert.Equal($"You need {2 * WeaponRefineRules.FragmentRatio} fragments of grade 1.", refused[1]);
        Assert.Equal("Those items cannot be dismantled.", refused[2]);
        // None starts with "Refine", so none holds refining back in the window.
        Assert.DoesNotContain(refused, result => result.StartsWith("Refine"));
        // None of the three refusals moved gold, ore or fragments.
        Assert.Equal(before, (_inventory.Gold, Count(ItemSubType.BlackIronOre), Count(ItemSubType.RefineFragment1)));
        // The weapon named in the refused dismantle is still in the bag.
        Assert.True(_inventory.TryGetItem(weapon.Id, out _));
    }

    [Fact]
    public void Gem_OnAWeaponItFits_IsRolledAndUsedUp_AndOnArmourItDoesNotFitItIsKept()
    {
        var (player, _) = Enter("gil@example.com");
        var gem = Carried(ItemType.Gem).Single();
        var armour = Carried(ItemType.MaleArmour).Single();
        var weapon = Carried(ItemType.Weapon).First();

        // A gem that does not fit its target comes back Incompatible and stays in the bag.
        Assert.Equal(GemResult.Incompatible, UseGem(player, gem.Id, armour.Id));
        Assert.True(_inventory.TryGetItem(gem.Id, out _));

        // The roll is random, so the expected outcome is picked from the result: success adds one
        // gem upgrade and one point on the gem's stat, Failed changes neither, and any other
        // result leaves them at zero and blocks further gemming.
        var result = UseGem(player, gem.Id, weapon.Id);
        Assert.False(_inventory.TryGetItem(gem.Id, out _));
        Assert.True(_inventory.TryGetItem(weapon.Id, out var gemmed));
        // GemRules.Stat turns the gem definition's Shape into the stat the gem raises.
        var stat = GemRules.Stat(_inventory.GetDefinition(gem.ItemDefinitionId).Shape);
        Assert.Equal(result switch
        {
            GemResult.Success => (1, 1, false),
            GemResult.Failed => (0, 0, false),
            _ => (0, 0, true)
        }, (gemmed.Progress.GemUpgrades, gemmed.AddedStats[stat], gemmed.Progress.GemmingBlocked));
    }

    [Fact]
    public void Oil_TheOilRunsUseOnTheWornWeapon_RollsItsLuck_AndTheRunStopsAtItsLimit()
    {
        var (player, _) = Enter("oli@example.com");
        var weapon = Carried(ItemType.Weapon).First();
        // The weapon is equipped first; Until skips frames ahead of the snapshot, and
        // PlayerAppearance is drained so the next Expect meets the item-use reply.
        player.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(weapon.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Weapon).Write);
        _inventory.Replace(InventorySnapshotMessage.Read(Until(player, NetworkMessageId.InventorySnapshot)));
        Until(player, NetworkMessageId.PlayerAppearance);
        // The oil is the first consumable that WeaponOilRun.IsOil accepts.
        var oil = _inventory.GetDefinition(Carried(ItemType.Consumable).First(item => WeaponOilRun.IsOil(_inventory.GetDefinition(item.ItemDefinitionId))).ItemDefinitionId);
        var run = new WeaponOilRun(new WeaponOilPlan(weapon.Id, oil.Id, 0, OilEnhancementRules.MaximumEnhancement, 1));

        // TakeNext builds the next use request from the current inventory, and Complete hands the
        // server's result back to the run before the bag is refreshed.
        player.Send(NetworkMessageId.ItemUseRequest, run.TakeNext(_inventory)!.Value.Write);
        run.Complete(ItemUseResultMessage.Read(player.Expect(NetworkMessageId.ItemUseResult)).Result);
        _inventory.Replace(InventorySnapshotMessage.Read(player.Expect(NetworkMessageId.InventorySnapshot)));

        // From 0 the luck rises, or drops one time in twenty.
        Assert.True(_inventory.TryGetEquipment(EquipmentSlot.Weapon, out var oiled));
        // From luck 0 one oil moves the stat by exactly one, either way.
        Assert.Contains(oiled.EnhancementStats[WeaponOilRun.Stat(oil)], new[] { -1, 1 });
        // No item with the oil's id remains, so that single use consumed all the oil carried.
        Assert.DoesNotContain(_inventory.Items, item => item.ItemDefinitionId == oil.Id);
        // After one completed use the run yields no further request and reports LimitReached.
        Assert.Null(run.TakeNext(_inventory));
        Assert.Equal(WeaponOilStopReason.LimitReached, run.StopReason);
    }

    [Fact]
    public void Hermit_TheWindowInspects_AndAPointBeforeLevel40IsRefused()
    {
        var (player, ready) = Enter("hal@example.com");
        // A UserObject is built from the GameReady fields with an empty audio set, so HermitWindow
        // has a player whose progression and stats can be applied.
        var user = new UserObject(ready.ObjectId, ready.CharacterId, ready.CharacterName,
            new CharacterAppearance(ready.Profile, ready.Class, ready.Gender, ready.Hair, 0, 0, 0, 0, 0, 0, 0),
            new PlayerAudioSet(new Dictionary<PlayerAudioName, RuntimeAudio>(), (_, _) => default, _ => null, [], default, true, 0),
            (_, _) => { }, new Point(ready.X, ready.Y), ready.Direction, 20, 20, 10, 10, 1, 0, 100, Stopwatch.GetTimestamp());
        using var window = new HermitWindow(_graphics.Ui, InterfaceLanguage.English, user, new UiTextInputScope());

        window.Open();
        // Opening the window queues a reroll request; the server answers with progression, stats,
        // then the reroll state, in that order.
        player.Send(NetworkMessageId.HermitRerollRequest, window.TakeRequest()!.Value.Write);
        user.ApplyHermitProgression(HermitProgressionMessage.Read(player.Expect(NetworkMessageId.HermitProgression)));
        user.ApplyStats(PlayerStatsMessage.Read(player.Expect(NetworkMessageId.PlayerStats)));
        var state = HermitRerollStateMessage.Read(player.Expect(NetworkMessageId.HermitRerollState));
        window.Apply(state);
        // A new character below level 40 has no total, spent or unspent points, and nothing has
        // been rolled.
        Assert.Equal((0, 0, 0, HermitRerollOutcome.None), (state.TotalPoints, state.Spent, user.HermitUnspentPoints, state.Outcome));

        player.Send(NetworkMessageId.HermitAllocationRequest, new HermitAllocationRequestMessage(HermitAllocationType.DC).Write);
        // Allocating a point with none unspent is refused with NoPoints.
        Assert.Equal(HermitAllocationResult.NoPoints, HermitAllocationResultMessage.Read(player.Expect(NetworkMessageId.HermitAllocationResult)).Result);
        // Nothing else, such as a stats update, follows the refusal.
        Assert.True(player.ReceivesNothingFor(300));
    }

    [Fact]
    public void WeaponRefineRules_ChanceIsCappedWithoutRefinerOre_AndCutOnCooldown()
    {
        // Without refiner ore the chance is capped at 90; with it the same inputs reach 100.
        Assert.Equal(90m, WeaponRefineRules.Chance(0, 10, 5, false, false));
        Assert.Equal(100m, WeaponRefineRules.Chance(0, 10, 5, true, false));
        // On cooldown the capped 90 is cut to 76.5, which is 90 times 0.85.
        Assert.Equal(76.5m, WeaponRefineRules.Chance(0, 10, 5, false, true));
        // Ore beyond the requirement adds nothing: 3 of the 5 fragments give 30 + 42.
        Assert.Equal(72m, WeaponRefineRules.Chance(0, 100, 3, false, false));
        // Five fragments give grade 2, six need 10 fragments, and level 1 costs 200,000 gold.
        Assert.Equal((2, 10, 200_000L), (WeaponRefineRules.FragmentGrade(5), WeaponRefineRules.FragmentsRequired(6), WeaponRefineRules.GoldRequired(1)));
    }

    [Fact]
    public void GemRules_AGemFitsOnlyItsTargets_AndAFailedRollIsCriticalOnlyUnprotected()
    {
        var gem = Definition(ItemType.Gem, shape: 4);
        Assert.True(GemRules.CanUpgrade(gem, Definition(ItemType.Weapon)));
        Assert.False(GemRules.CanUpgrade(gem, Definition(ItemType.MaleArmour)));
        // A target with a stack size of 2 cannot take the gem even though it is a weapon.
        Assert.False(GemRules.CanUpgrade(gem, Definition(ItemType.Weapon, stackSize: 2)));
        // The durability gem needs a target with durability.
        Assert.False(GemRules.CanUpgrade(Definition(ItemType.Gem, shape: 7), Definition(ItemType.Weapon, durability: 0)));
        // A Gem-type definition with shape 0 is not counted as a gem.
        Assert.False(GemRules.IsGem(Definition(ItemType.Gem, shape: 0)));

        // At a 5000 chance, rolls below 5000 succeed, rolls up to 8499 fail, and an unprotected
        // roll from 8500 is a critical failure.
        Assert.Equal(GemResult.Success, GemRules.Roll(5000, false, 4999));
        Assert.Equal(GemResult.Failed, GemRules.Roll(5000, false, 8499));
        Assert.Equal(GemResult.CriticalFailure, GemRules.Roll(5000, false, 8500));
        // With protection even a roll of 9999 is only Failed.
        Assert.Equal(GemResult.Failed, GemRules.Roll(5000, true, 9999));
        // A target already at MaximumUpgrades has zero chance.
        Assert.Equal(0, GemRules.Chance(gem, ItemType.Weapon, GemRules.MaximumUpgrades, 0));
    }

    [Fact]
    public void OilAndHermitRules_OilsStopAtTheMaximum_AndHermitPointsStartAtLevel40()
    {
        // Both oil rolls throw when the enhancement has already reached MaximumEnhancement.
        Assert.Throws<ArgumentOutOfRangeException>(() => OilEnhancementRules.RollBenediction(OilEnhancementRules.MaximumEnhancement, new Random(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => OilEnhancementRules.RollConservation(OilEnhancementRules.MaximumEnhancement, new Random(1)));
        // Luck at the floor cannot drop, and luck at or below zero always rises.
        Assert.Equal(OilEnhancementRules.MinimumLuck + 1, OilEnhancementRules.RollBenediction(OilEnhancementRules.MinimumLuck, new Random(1)));
        // Points start at level 40: none at 39, one at 40 with none spent, none once that one is
        // spent.
        Assert.Equal((0, 1, 0), (HermitRules.GetUnspentPoints(39, 0), HermitRules.GetUnspentPoints(40, 0), HermitRules.GetUnspentPoints(40, 1)));
        // The first Health point draws from 1 to 10.
        Assert.Equal((1, 10), HermitRules.Range(HermitAllocationType.Health, 0));
    }

    /// <summary>
    /// Scale 1 over the full 1280 by 720 area, so drawn layout bounds and pointer coordinates are
    /// the same numbers.
    /// </summary>
    private static UiViewport Viewport => new(new UiScale(1), new RectangleF(0, 0, 1280, 720));

    /// <summary>Clicks the window's control of this name, this far across it, where the window draws it.</summary>
    private void Click(UpgradingWindow window, string control, float across = 0.5f)
    {
        // Drawing first lays the window out, so the control's Bounds are current before they are
        // read.
        window.Draw(_graphics, Viewport, InterfacePalette.Ametrine);
        var bounds = StandInForm.Get<UiLayoutNode>(window, control).Bounds;
        // The click lands at the given fraction of the width and half the height; PointerDown
        // returning true means the window took it.
        Assert.True(window.PointerDown(MouseButtons.Left, new PointF(bounds.Left + (bounds.Width * across), bounds.Top + (bounds.Height / 2)), 1, false));
        window.PointerUp(MouseButtons.Left);
    }

    /// <summary>
    /// Only type, shape, stack size and durability vary; every other field is fixed, with
    /// durability 1000 by default.
    /// </summary>
    private static ItemDefinition Definition(ItemType type, int shape = 0, int stackSize = 1, int durability = 1000) =>
        new(1, MirProfile.Mir2, type.ToString(), type, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None,
            CharacterClassFlags.All, 0, 0, shape, stackSize, durability, false, 10, CombatElement.None, new Stats());

    private IEnumerable<InventoryItemSnapshot> Carried(ItemType type) =>
        _inventory.Items.Where(item => _inventory.GetDefinition(item.ItemDefinitionId).Type == type);

    /// <summary>
    /// Amounts are summed, so a stack counts per unit rather than per item.
    /// </summary>
    private int Count(ItemSubType subType) =>
        _inventory.Items.Where(item => _inventory.GetDefinition(item.ItemDefinitionId).SubType == subType).Sum(item => item.Amount);

    /// <summary>The gem's result, then the bag as it changed.</summary>
    private GemResult UseGem(Connection player, long gemId, long targetId)
    {
        // The server replies with the gem result, then a snapshot, then stats, and each is read in
        // that order.
        player.Send(NetworkMessageId.GemUseRequest, new GemUseRequestMessage(gemId, targetId).Write);
        var result = GemUseResultMessage.Read(player.Expect(NetworkMessageId.GemUseResult));
        // The result must name the same gem and target that were sent.
        Assert.Equal((gemId, targetId), (result.GemId, result.TargetId));
        _inventory.Replace(InventorySnapshotMessage.Read(player.Expect(NetworkMessageId.InventorySnapshot)));
        player.Expect(NetworkMessageId.PlayerStats);
        return result.Result;
    }

    /// <summary>The next frame of this message, past the others the change sends first.</summary>
    private static byte[] Until(Connection player, NetworkMessageId messageId)
    {
        // Frames are read and discarded until one with this id arrives; any event other than a
        // received frame fails the assert.
        while (true)
            if (Assert.IsType<ServerFrameReceived>(player.NextEvent()).Frame is { } frame && frame.MessageId == messageId)
                return frame.Payload;
    }

    /// <summary>Sends the window's request; an operation first changes the bag (snapshot, stats), then the state comes.</summary>
    private UpgradingStateMessage Upgrade(Connection player, UpgradeRequestMessage request, bool changes = true)
    {
        player.Send(NetworkMessageId.UpgradeRequest, request.Write);
        // An operation that changes the bag sends a snapshot and stats before the state, so both
        // are consumed first.
        if (changes)
        {
            _inventory.Replace(InventorySnapshotMessage.Read(player.Expect(NetworkMessageId.InventorySnapshot)));
            player.Expect(NetworkMessageId.PlayerStats);
        }
        return UpgradingStateMessage.Read(player.Expect(NetworkMessageId.UpgradingState));
    }

    /// <summary>A new account and Mir2 warrior entered into the game, its item definitions and bag in the client's inventory.</summary>
    private (Connection Player, GameReadyMessage Ready) Enter(string account)
    {
        var player = new Connection(_server);
        _connections.Add(player);
        player.SignIn(account);
        // The character is named after the first three letters of the account, such as "uma".
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(account.Substring(0, 3), MirProfile.Mir2, CharacterClass.Warrior, CharacterGender.Male).Write);
        Assert.Equal(CharacterCreateResult.Success, CreateCharacterResponseMessage.Read(player.Expect(NetworkMessageId.CreateCharacterResponse)).Result);
        var character = CharacterListMessage.Read(player.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        Assert.Equal(StartGameResult.Success, StartGameResponseMessage.Read(player.Expect(NetworkMessageId.StartGameResponse)).Result);
        // The client is moved to GameLoading before the entry frames are read, then to Game once
        // GameLoaded is sent.
        player.Client.SetStage(ConnectionStage.GameLoading);
        // The entry frames are read in the order GameFlowTests.EntryFrames lists them, and the
        // local Frame picks a payload by id.
        var frames = GameFlowTests.EntryFrames.Select(messageId => (messageId, Payload: player.Expect(messageId))).ToArray();
        byte[] Frame(NetworkMessageId messageId) => frames.First(frame => frame.messageId == messageId).Payload;
        // Definitions are applied before the snapshot so GetDefinition can resolve every bag item.
        _inventory.Apply(ItemDefinitionBatchMessage.Read(Frame(NetworkMessageId.ItemDefinitionBatch)));
        _inventory.Replace(InventorySnapshotMessage.Read(Frame(NetworkMessageId.InventorySnapshot)));
        var ready = GameReadyMessage.Read(Frame(NetworkMessageId.GameReady));
        // GameLoaded echoes the LoadId from GameReady.
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        // The other services' states, then the start map's NPC and monster.
        Until(player, NetworkMessageId.MonsterSpawn);
        // Having drained up to MonsterSpawn, each test's first Expect meets a reply to its own
        // request.
        return (player, ready);
    }
}
