/*
 * Drives two kinds of end-to-end test against a StandInServer. The first builds a real MainForm
 * with graphics and audio devices, logs in and creates a character by calling the form's private
 * members by name, then steps the form's loop by hand. The others speak the wire protocol directly
 * through Connection objects and read the replies frame by frame. PumpUntil is the shared clock
 * for the form tests, and Until is the shared reader for the protocol tests. The test instance
 * owns the server, every connection and the devices, and Dispose releases them all;
 * AutoPlayRuleTests checks the pure rules and message validation with no server at all.
 */
using System.Reflection;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Automatic hunting through MainForm and GameScene as the program joins them (the A key's toggle,
/// each request sent by ProcessGameAction, each reply taken by ProcessServerFrame), and the
/// automatic-play settings, town work, item filters and target preferences through the client's
/// own network client and messages.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class AutoPlayStandInTests : IDisposable
{
    private readonly StandInServer _server = new();
    /// <summary>
    /// Holds every connection opened through Connect so Dispose can close the ones a test leaves
    /// open; the settings test removes the one it disposes itself.
    /// </summary>
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// EnterGame is the only place that sets these and _form, so the protocol-only tests leave them
    /// null and Dispose has to use null-conditional calls.
    /// </summary>
    private GraphicsDevice? _graphics;
    private AudioDevice? _audio;
    private MainForm? _form;
    /// <summary>
    /// Stays null until EnterGame assigns it, which is why PumpUntil checks it for null: PumpUntil
    /// runs before the game scene exists.
    /// </summary>
    private GameScene _scene = null!;

    public void Dispose()
    {
        // Connections are closed first, then the server they talk to, then the form, and only then
        // the audio and graphics devices the form was wired to.
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
        _form?.Dispose();
        _audio?.Dispose();
        _graphics?.Dispose();
    }

    [Fact]
    public void AutoHunting_ATogglesIt_TheCharacterKillsTheTownHenAndPicksUpItsGold_TheBestiaryCountsIt_AndAStopsIt()
    {
        EnterGame("hunt@example.com");
        var inventory = Get<CharacterInventory>(_scene, "_inventory");
        var gold = inventory.Gold;
        var knowledge = Get<MonsterKnowledgeCache>(_form!, "_monsterKnowledge");
        // The bestiary has no entry for monster 1 at the start, so any entry that appears later
        // must come from this hunt.
        Assert.False(knowledge.TryGetBestiary(1, out _));

        // The same shortcut turns automatic play on here and off again further down.
        _scene.ActivateShortcut(ClientShortcutAction.AutoHunting);
        Assert.True(Get<bool>(_scene, "_autoPlayEnabled"));
        // A rise in gold shows that the hen died and its drop was picked up. The hunt gets 60
        // seconds instead of the default 15.
        PumpUntil(() => inventory.Gold > gold, seconds: 60);
        Assert.True(knowledge.TryGetBestiary(1, out var hen));
        Assert.Equal(1, hen.KillCount);

        _scene.ActivateShortcut(ClientShortcutAction.AutoHunting);
        Assert.False(Get<bool>(_scene, "_autoPlayEnabled"));
    }

    [Fact]
    public void AutoHunting_AWizardCastsTheFireBallItAutoUses_AtTheTownHen()
    {
        // A Wizard makes the hunt choose a spell rather than a melee attack.
        EnterGame("mage@example.com", CharacterClass.Wizard);
        var user = Get<UserObject>(_scene, "_user");
        // The toggle is only queued, so the test pumps until the server's magic state reports a
        // learned entry with AutoUse switched on.
        Assert.True(Get<MagicWindow>(_scene, "_magicWindow").QueueAutoUseToggle(MagicType.Mir3FireBall));
        PumpUntil(() => Get<MagicStateMessage?>(_scene, "_magicState")!.Value.Entries.Any(entry => entry.Learned is { AutoUse: true }));

        // The hunt takes the hen ten cells off, within the Fire Ball's reach, and casts it there.
        _scene.ActivateShortcut(ClientShortcutAction.AutoHunting);
        // The test passes as soon as Fire Ball becomes the user's outstanding magic, that is, once
        // the cast has been issued.
        PumpUntil(() => Get<MagicType>(user, "_outstandingMagic") == MagicType.Mir3FireBall);
    }

    [Fact]
    public void Settings_EachChangeIsAnsweredWithItsSnapshot_AndKeptForTheNextEntry()
    {
        var player = Enter("set@example.com", out var characterId);
        var potion = new AutoPotionSettings(true, 30, 20, AutoPotionStyle.BestFit);
        player.Send(NetworkMessageId.AutoPotionSettingsChange, new AutoPotionSettingsChangeMessage(potion).Write);
        // Each change is answered with the matching snapshot, and the potion snapshot also carries
        // the character id.
        Assert.Equal(new AutoPotionSettingsSnapshotMessage(characterId, potion),
            AutoPotionSettingsSnapshotMessage.Read(Until(player, NetworkMessageId.AutoPotionSettingsSnapshot)));
        var back = AutoReturnSettings.Default with { Enabled = false, MaximumAttempts = 5 };
        player.Send(NetworkMessageId.AutoReturnSettingsChange, new AutoReturnSettingsChangeMessage(back).Write);
        Assert.Equal(back, AutoReturnSettingsSnapshotMessage.Read(Until(player, NetworkMessageId.AutoReturnSettingsSnapshot)).Settings);
        var town = AutoTownSettings.Default with { CanAutoBuy = false };
        player.Send(NetworkMessageId.AutoTownSettingsChange, new AutoTownSettingsChangeMessage(town).Write);
        var snapshot = AutoTownSettingsSnapshotMessage.Read(Until(player, NetworkMessageId.AutoTownSettingsSnapshot));
        // The start point is inside the Town's safe zone, the town the client travels to for town work.
        Assert.Equal((town, 2L, true), (snapshot.Settings, snapshot.Town.MapId, snapshot.IsInTown));

        // The first connection is taken out of the list before it is disposed, so Dispose does not
        // handle it a second time.
        _connections.Remove(player);
        player.Dispose();
        var again = Connect();
        again.SignIn("set@example.com");
        // The stand-in may not have seen the first connection go yet: the second takes the character over.
        again.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(characterId, true).Write);
        // The stage is set to GameLoading by hand straight after the start request, the same step
        // Enter takes.
        again.Client.SetStage(ConnectionStage.GameLoading);
        // Until throws away every frame it passes over. The three snapshots are read as town, then
        // potion, then return, so they must arrive in that order, or a later read would wait past
        // its own snapshot.
        Assert.Equal(town, AutoTownSettingsSnapshotMessage.Read(Until(again, NetworkMessageId.AutoTownSettingsSnapshot)).Settings);
        Assert.Equal(potion, AutoPotionSettingsSnapshotMessage.Read(Until(again, NetworkMessageId.AutoPotionSettingsSnapshot)).Settings);
        Assert.Equal(back, AutoReturnSettingsSnapshotMessage.Read(Until(again, NetworkMessageId.AutoReturnSettingsSnapshot)).Settings);
    }

    [Fact]
    public void TownWork_SellsWhatTheQuickSellFilterMarks_AtTheTrader_AndEachActionIsAnswered_EvenWhenTheSettingsForbidIt()
    {
        var player = Enter("town@example.com", out _);
        // The match predicate picks the spawn named Trader out of all the NPC spawns.
        var trader = NpcSpawnMessage.Read(Until(player, NetworkMessageId.NpcSpawn, spawn => NpcSpawnMessage.Read(spawn).Name == "Trader"));
        player.Send(NetworkMessageId.ItemFilterOpen, new ItemFilterOpenMessage().Write);
        var state = ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState));
        var ironSword = state.Items.Single(item => item.ItemId == 12);
        Assert.Equal(QuickSellMode.Never, ironSword.QuickSellMode);

        // The change is made on the active quick-sell filter, so it governs the Sell that follows.
        player.Send(NetworkMessageId.QuickSellFilterChange, new QuickSellFilterChangeMessage(state.ActiveQuickSellFilterId, 12, QuickSellMode.Always).Write);
        Assert.Equal(QuickSellMode.Always, ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState)).Items.Single(item => item.ItemId == 12).QuickSellMode);
        player.Send(NetworkMessageId.NpcTownWorkAction, new NpcTownWorkActionMessage(trader.ObjectId, NpcTownWorkAction.Sell).Write);
        // Sell is answered first with an inventory snapshot and then with the action result.
        // Because Until discards frames, the reads follow that order, and the sword must be
        // missing from the snapshot.
        var sold = InventorySnapshotMessage.Read(Until(player, NetworkMessageId.InventorySnapshot));
        Assert.DoesNotContain(sold.Items, item => item.ItemDefinitionId == 12);
        Assert.Equal(NpcTownWorkAction.Sell, NpcTownWorkActionResultMessage.Read(Until(player, NetworkMessageId.NpcTownWorkActionResult)).Action);

        // With CanAutoRepair switched off, Repair is refused with a chat line, but a result naming
        // Repair still follows.
        player.Send(NetworkMessageId.AutoTownSettingsChange, new AutoTownSettingsChangeMessage(AutoTownSettings.Default with { CanAutoRepair = false }).Write);
        Until(player, NetworkMessageId.AutoTownSettingsSnapshot);
        player.Send(NetworkMessageId.NpcTownWorkAction, new NpcTownWorkActionMessage(trader.ObjectId, NpcTownWorkAction.Repair).Write);
        Assert.Equal("Your town settings do not allow that.", ChatReceivedMessage.Read(Until(player, NetworkMessageId.ChatReceived)).Text);
        Assert.Equal(NpcTownWorkAction.Repair, NpcTownWorkActionResultMessage.Read(Until(player, NetworkMessageId.NpcTownWorkActionResult)).Action);
    }

    [Fact]
    public void DropFilters_CreateRenameSelectChangeDelete_EachAnsweredWithTheState_ADuplicateNameRefused_AndTheActiveFilterDecidesPickups()
    {
        var player = Enter("drop@example.com", out _);
        player.Send(NetworkMessageId.ItemFilterOpen, new ItemFilterOpenMessage().Write);
        var state = ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState));
        // The filter that is active before any change is kept so the test can select it again and
        // try to delete it later.
        var defaultId = state.ActiveDropFilterId;

        player.Send(NetworkMessageId.DropFilterCreate, new DropFilterCreateMessage("No potions", 0).Write);
        state = ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState));
        var created = state.DropFilters.Single(filter => filter.Name == "No potions");
        // Creating a filter also makes it the active one.
        Assert.Equal(created.Id, state.ActiveDropFilterId);
        // Names are compared without regard to case: "no POTIONS" clashes with "No potions". The
        // refusal is followed by a state that still lists two filters.
        player.Send(NetworkMessageId.DropFilterCreate, new DropFilterCreateMessage("no POTIONS", 0).Write);
        Assert.Equal("A filter named no POTIONS already exists.", ChatReceivedMessage.Read(Until(player, NetworkMessageId.ChatReceived)).Text);
        Assert.Equal(2, ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState)).DropFilters.Count);
        player.Send(NetworkMessageId.DropFilterRename, new DropFilterRenameMessage(created.Id, "Keep clean").Write);
        Assert.Contains(ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState)).DropFilters, filter => filter.Name == "Keep clean");
        // Item 4 is the same definition whose bag entry Enter recorded in _potionId, so the
        // rejected item is the potion that gets dropped below.
        player.Send(NetworkMessageId.DropFilterChange, new DropFilterChangeMessage(created.Id, 4, DropFilterRule.Reject).Write);
        Assert.Equal(DropFilterRule.Reject, ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState)).Items.Single(item => item.ItemId == 4).DropRule);

        // A health potion dropped at the feet cannot be picked up again while the filter rejects it.
        player.Send(NetworkMessageId.ItemDropRequest, new ItemDropRequestMessage(_potionId, 1).Write);
        var floor = FloorItemSpawnMessage.Read(Until(player, NetworkMessageId.FloorItemSpawn));
        player.Send(NetworkMessageId.FloorItemPickupRequest, new FloorItemPickupRequestMessage(floor.ObjectId).Write);
        // The pickup fails with ItemUnavailable while the rejecting filter is active. Selecting
        // the default filter again lets the same floor item be picked up.
        Assert.Equal(FloorItemPickupResult.ItemUnavailable, FloorItemPickupResultMessage.Read(Until(player, NetworkMessageId.FloorItemPickupResult)).Result);
        player.Send(NetworkMessageId.DropFilterSelect, new DropFilterSelectMessage(defaultId).Write);
        Until(player, NetworkMessageId.ItemFilterState);
        player.Send(NetworkMessageId.FloorItemPickupRequest, new FloorItemPickupRequestMessage(floor.ObjectId).Write);
        Assert.Equal(FloorItemPickupResult.Success, FloorItemPickupResultMessage.Read(Until(player, NetworkMessageId.FloorItemPickupResult)).Result);

        player.Send(NetworkMessageId.DropFilterDelete, new DropFilterDeleteMessage(defaultId).Write);
        // The default filter refuses to be deleted, and the refusal comes as a chat line.
        Assert.Equal("The default filter cannot be deleted.", ChatReceivedMessage.Read(Until(player, NetworkMessageId.ChatReceived)).Text);
        player.Send(NetworkMessageId.DropFilterDelete, new DropFilterDeleteMessage(created.Id).Write);
        // The test skips one state frame and checks the next one: only the default filter remains,
        // and it is active again.
        Until(player, NetworkMessageId.ItemFilterState);
        state = ItemFilterStateMessage.Read(Until(player, NetworkMessageId.ItemFilterState));
        Assert.Equal((defaultId, 1), (state.ActiveDropFilterId, state.DropFilters.Count));
    }

    [Fact]
    public void TargetPreferences_AreKeptPerMonster_AndNormalClearsThem()
    {
        var player = Enter("prefs@example.com", out var characterId);
        // Ignore is stored as a single preference. Setting Normal removes the entry instead of
        // storing it, which leaves the list empty.
        player.Send(NetworkMessageId.MonsterTargetPreferenceChange, new MonsterTargetPreferenceChangeMessage(1, MonsterAutoTargetMode.Ignore).Write);
        Assert.Equal([new MonsterTargetPreference(1, MonsterAutoTargetMode.Ignore)],
            MonsterTargetPreferencesSnapshotMessage.Read(Until(player, NetworkMessageId.MonsterTargetPreferencesSnapshot)).Preferences);
        player.Send(NetworkMessageId.MonsterTargetPreferenceChange, new MonsterTargetPreferenceChangeMessage(1, MonsterAutoTargetMode.Normal).Write);
        var snapshot = MonsterTargetPreferencesSnapshotMessage.Read(Until(player, NetworkMessageId.MonsterTargetPreferencesSnapshot));
        Assert.Equal((characterId, 0), (snapshot.CharacterId, snapshot.Preferences.Count));
        // The client keeps automatic hunting off an ignored monster, and off an avoided one unless it fights back.
        Assert.False(MonsterAutoTargetRules.AllowsAutomaticTarget(MonsterAutoTargetMode.Ignore, true));
        Assert.False(MonsterAutoTargetRules.AllowsAutomaticTarget(MonsterAutoTargetMode.Avoid, false));
        Assert.True(MonsterAutoTargetRules.AllowsAutomaticTarget(MonsterAutoTargetMode.Avoid, true));
    }

    /// <summary>
    /// Each call to Enter sets this to the id of the first bag item with definition 4; the
    /// drop-filter test drops that item.
    /// </summary>
    private long _potionId;

    private Connection Connect()
    {
        // Every connection is registered so that Dispose closes it.
        var connection = new Connection(_server);
        _connections.Add(connection);
        return connection;
    }

    /// <summary>A new account and Warrior, entered into the game in the Town; the bag's health potion is noted.</summary>
    private Connection Enter(string account, out long characterId)
    {
        var player = Connect();
        player.SignIn(account);
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage("Ada" + account.Length, MirProfile.Mir2, CharacterClass.Warrior, CharacterGender.Female).Write);
        Until(player, NetworkMessageId.CreateCharacterResponse);
        // Single requires the fresh account to list exactly one character.
        characterId = CharacterListMessage.Read(Until(player, NetworkMessageId.CharacterList)).Characters.Single().Id;
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(characterId, false).Write);
        player.Client.SetStage(ConnectionStage.GameLoading);
        // The loading frames are read as inventory, GameReady, then target preferences. Since
        // Until drops what it passes over, the server must send them in that order.
        var bag = InventorySnapshotMessage.Read(Until(player, NetworkMessageId.InventorySnapshot));
        _potionId = bag.Items.First(item => item.ItemDefinitionId == 4).Id;
        var ready = GameReadyMessage.Read(Until(player, NetworkMessageId.GameReady));
        Until(player, NetworkMessageId.MonsterTargetPreferencesSnapshot);
        // GameLoaded echoes the load id from GameReady. After that the stage moves to Game, and
        // the AttackModeState frame marks the end of entry.
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        Until(player, NetworkMessageId.AttackModeState);
        return player;
    }

    /// <summary>The next frame with this id (and matching), passing over the frames before it.</summary>
    private static byte[] Until(Connection connection, NetworkMessageId messageId, Func<byte[], bool>? match = null)
    {
        // The loop has no limit of its own. It ends when the wanted frame arrives or when the
        // IsType assertion fails on an event that is not a received server frame.
        while (true)
        {
            var frame = Assert.IsType<ServerFrameReceived>(connection.NextEvent()).Frame;
            if (frame.MessageId == messageId && (match is null || match(frame.Payload))) return frame.Payload;
        }
    }

    private void EnterGame(string account, CharacterClass characterClass = CharacterClass.Warrior)
    {
        _graphics = new(0, new Size(1280, 720));
        _audio = new();
        _form = new();
        // Wire joins the form to the devices and to the server's port, and returns the login
        // object whose credentials are filled in below.
        var login = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => Get<bool>(_form, "_networkReady"));
        // A separate connection signs the account in and is disposed at once, before the form logs
        // in with the same account and "password1".
        using (var other = new Connection(_server)) other.SignIn(account);
        login.RestoreCredentials(account, "password1", false);
        Call("Perform", (LoginAction?)LoginAction.Login);
        // Scenes are told apart by their ToString text, first "Select" and later "Game".
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Select");
        var select = Get<SelectScene>(_form, "_selectScene");
        select.OpenCharacterCreation();
        select.Input("Hunter");
        select.FocusNext(false);
        select.FocusNext(false);
        // The class selection moves by the class's numeric value, after the name "Hunter" is
        // entered and focus has moved forward twice.
        select.MoveCreationSelection((int)characterClass);
        Call("Perform", (SelectionAction?)SelectionAction.ConfirmCreateCharacter);
        PumpUntil(() => Get<IReadOnlyList<SelectionCharacter>>(select, "_characters").Count == 1);
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Game");
        _scene = Get<GameScene>(_form, "_gameScene");
        // Entry is complete only once at least one monster is among the scene's objects, so a hunt
        // has something to target.
        PumpUntil(() => Get<List<MapObject>>(_scene, "_objects").OfType<MonsterObject>().Any());
    }

    private void PumpUntil(Func<bool> done, int seconds = 15)
    {
        // The loop makes at most seconds × 100 passes with a 10 ms sleep each; the default 15
        // gives 1500 passes, or at least 15 seconds. done is tested before each pass.
        for (var wait = 0; wait < seconds * 100 && !done(); wait++)
        {
            Call("ProcessNetwork");
            // The scene is updated only while the active scene is Game and _scene has been set;
            // before that, only the network is processed.
            if (Get<object>(_form!, "_activeScene").ToString() == "Game" && _scene is not null)
            {
                // The output of Update goes straight into ProcessGameAction, the same path the
                // program takes, and the scene is drawn after each update.
                Call("ProcessGameAction", _scene.Update(ClientFrameTime.Capture(), true, false, false, false));
                _scene.Draw(_graphics!);
            }
            Thread.Sleep(10);
        }
        // done is tested once more after the loop, so a condition met on the last pass still
        // counts.
        Assert.True(done(), "The client did not get there.");
    }

    /// <summary>
    /// Call and Set always act on _form; Get takes an owner, so it can also read the scene, the
    /// select scene and the user.
    /// </summary>
    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}

/// <summary>The rules and message checks automatic play's filters and settings rest on.</summary>
public sealed class AutoPlayRuleTests
{
    [Fact]
    public void QuickSell_SellsEligibleStacksBeyondTheQuickBuyTarget_AndSpecialOnlyKeepsPlainDrops()
    {
        QuickSellStack[] stacks = [new(1, 4, 30, true), new(2, 4, 50, true), new(3, 12, 1, false)];
        // 80 potions against a target of 60: 20 may go, all from the first eligible stack.
        Assert.Equal(new Dictionary<long, int> { [1] = 20 }, LootPreferenceRules.GetQuickSellAmounts(stacks, new Dictionary<long, int> { [4] = 60 }));
        // Under NormalOnly, an item with MaxDC stats is not quick-sold. SpecialOnly rejects an
        // item with empty stats, and NormalOnly is not a valid mode for a consumable.
        Assert.False(LootPreferenceRules.QuickSells(QuickSellMode.NormalOnly, Stats.Parse("MaxDC=1")));
        Assert.False(LootPreferenceRules.Accepts(DropFilterRule.SpecialOnly, new Stats()));
        Assert.False(LootPreferenceRules.IsQuickSellModeValid(ItemType.Consumable, QuickSellMode.NormalOnly));
    }

    [Fact]
    public void ItemFilterState_RefusesNamesThatDifferOnlyInCase_AndAnActiveFilterNotListed()
    {
        // Builds a state payload in which only the first active id and its filter list vary; the
        // remaining arguments are fixed.
        byte[] Write(long active, params ItemFilterSummary[] filters) => Payload(writer =>
            new ItemFilterStateMessage(active, filters, 1, [new ItemFilterSummary(1, "Default", true)], []).Write(writer));
        // Read refuses "Default" listed next to "default", an active id of 3 that none of the
        // listed filters has, and a create name that is only blank.
        Assert.Throws<InvalidDataException>(() => ItemFilterStateMessage.Read(Write(1, new ItemFilterSummary(1, "Default", true), new ItemFilterSummary(2, "default", false))));
        Assert.Throws<InvalidDataException>(() => ItemFilterStateMessage.Read(Write(3, new ItemFilterSummary(1, "Default", true))));
        Assert.Throws<InvalidDataException>(() => DropFilterCreateMessage.Read(Payload(new DropFilterCreateMessage("  ", 0).Write)));
    }

    [Fact]
    public void AutoSettings_OutOfRangeValuesAreRefused_OnBothSidesOfTheWire()
    {
        // Validation happens on Read. A health threshold of zero, zero attempts, and a snapshot
        // that stores a Normal preference all throw; the last matches the live test, where Normal
        // clears the entry.
        Assert.Throws<InvalidDataException>(() => AutoPotionSettingsChangeMessage.Read(
            Payload(new AutoPotionSettingsChangeMessage(AutoPotionSettings.Default with { HealthThresholdPercent = 0 }).Write)));
        Assert.Throws<InvalidDataException>(() => AutoReturnSettingsSnapshotMessage.Read(
            Payload(new AutoReturnSettingsSnapshotMessage(1, AutoReturnSettings.Default with { MaximumAttempts = 0 }).Write)));
        Assert.Throws<InvalidDataException>(() => MonsterTargetPreferencesSnapshotMessage.Read(
            Payload(new MonsterTargetPreferencesSnapshotMessage(1, [new(1, MonsterAutoTargetMode.Normal)]).Write)));
    }

    /// <summary>
    /// Encodes a whole frame and cuts off its header, so Read sees only the payload.
    /// ItemFilterState is used as the id for every message because only the body matters here.
    /// </summary>
    private static byte[] Payload(Action<PacketWriter> write) =>
        ProtocolFrame.Encode(NetworkMessageId.ItemFilterState, write).AsSpan(NetworkProtocol.FrameHeaderLength).ToArray();
}
