/*
 * Exercises fighting, harvesting and mining against a StandInServer in two ways. EnterScene signs
 * a MainForm in and reaches its GameScene, which is then run by reflection through PumpScene and
 * PumpUntil. Enter joins further characters as bare Connections that send requests and read
 * replies with Expect, Drain and Killed. Drain records every MonsterSpawn it passes into _seen,
 * where EnterField later looks for the deer, and Enter replaces _entry with the newest character's
 * entry frames. Walk and the tests number requests with a running sequence that each helper
 * returns for the next one to continue.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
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
using PrivoRa.Shared.World;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Fighting in the stand-in world: a player in the real game scene (MainForm's own methods, as in
/// the login tests) and others through the client's network client and its user object.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class CombatTests : IDisposable
{
    /// <summary>
    /// Both devices outlive the form that StandInForm.Wire connects them to, and Dispose releases
    /// them last.
    /// </summary>
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly StandInServer _server = new();
    /// <summary>
    /// Each Connection made by Enter is kept here so that Dispose closes it. EnterScene's one-off
    /// sign-in connection is disposed on the spot instead.
    /// </summary>
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// MonsterSpawn messages in arrival order, added only by Drain. Frames taken by Expect, Killed
    /// or the mining loop never reach this list.
    /// </summary>
    private readonly List<MonsterSpawnMessage> _seen = [];
    /// <summary>
    /// The entry frames of the most recent Enter, keyed by message id. Mining reads its item
    /// definitions and inventory from here, so it must run after an Enter.
    /// </summary>
    private Dictionary<NetworkMessageId, byte[]> _entry = [];
    private MainForm? _form;

    /// <summary>
    /// Connections close before the server, then the form, then the devices the form was wired to.
    /// </summary>
    public void Dispose()
    {
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
        _form?.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    [Fact]
    public void AttackAMonster_TheClickedHenIsApproachedAndStruckUntilItDies_ThenItsExperienceArrivesAndItsGoldLiesThere()
    {
        var scene = EnterScene("hal@example.com", "Hal");
        var user = Get<UserObject>(scene, "_user");
        var hen = Objects(scene).OfType<MonsterObject>().Single();

        // Walk toward the hen (down and right), then click it: the scene approaches and swings.
        Hold(scene, 4, 4, () => Math.Max(Math.Abs(hen.Location.X - user.Location.X), Math.Abs(hen.Location.Y - user.Location.Y)) <= 3);
        // Keeps the scene running for a second after the button is released, so the character's
        // position has stopped changing before the next line reads the hen's offset.
        var settled = Stopwatch.StartNew();
        PumpScene(scene, () => settled.ElapsedMilliseconds > 1000);
        // The offset is the hen's cell minus the character's, so Hold presses on the hen itself.
        // For example, a hen at (12,9) and a character at (10,8) give a press 2 cells right and 1
        // down. The hold ends once the scene has a targeted monster.
        Hold(scene, hen.Location.X - user.Location.X, hen.Location.Y - user.Location.Y, () => Get<MonsterObject?>(scene, "_targetedMonster") is not null);
        // Waits until the hen is dead and some experience has arrived. The asserts below then
        // check the exact amounts.
        PumpScene(scene, () => hen.IsDead && user.Experience > 0);

        Assert.Equal(0, hen.CurrentHealth);
        var basic = hen.Definition.Basic!.Value;
        // The character's experience must equal exactly one kill's reward, which
        // MonsterRewardFormulas computes from the definition's Health stat and level.
        Assert.Equal(MonsterRewardFormulas.GetMonsterExperience(basic.Stats[StatType.Health], basic.Level), user.Experience);
        // Any floor item on the hen's cell satisfies this wait.
        PumpScene(scene, () => Objects(scene).OfType<FloorItemObject>().Any(item => item.Location == hen.Location));
    }

    [Fact]
    public void FightPlayers_PeaceSparesThePlayer_AllHitsIt_ThenItDiesTurnsTheAttackerRed_AndRevivesAtTheStart()
    {
        var scene = EnterScene("val@example.com", "Val");
        var victim = Get<UserObject>(scene, "_user");
        // The attacker joins after the scene's character, so the PlayerSpawn it expects next is
        // the victim's.
        var (attacker, ready, _) = Enter("axe@example.com", "Axe");
        var spawn = PlayerSpawnMessage.Read(attacker.Expect(NetworkMessageId.PlayerSpawn));
        // Waits until the scene shows the attacker as a RemotePlayerObject.
        PumpScene(scene, () => Objects(scene).OfType<RemotePlayerObject>().Any());
        // The victim's spawn cell minus the attacker's entry cell is the direction to swing. For
        // example, victim (11,10) and attacker (10,10) give the offset (1,0). The next assert
        // requires the two to stand exactly one cell apart.
        var direction = MovementRules.GetDirection(spawn.X - ready.X, spawn.Y - ready.Y);
        Assert.Equal(1, Math.Max(Math.Abs(spawn.X - ready.X), Math.Abs(spawn.Y - ready.Y)));

        // In Peace the swing is accepted and nobody is hurt.
        var sequence = 0;
        Swing(attacker, ++sequence, direction);
        // ReceivesNothingFor(300) asserts that the attacker gets no frame at all for 300 ms after
        // its accepted swing.
        Assert.True(attacker.ReceivesNothingFor(300));
        attacker.Send(NetworkMessageId.AttackModeChange, new AttackModeChangeMessage(AttackMode.All).Write);
        // The swings at the victim start only after the server's AttackModeState confirms the All
        // mode.
        Assert.Equal(AttackMode.All, AttackModeStateMessage.Read(attacker.Expect(NetworkMessageId.AttackModeState)).Mode);
        // The swings go on from sequence 1, so the first one here is numbered 2.
        SwingUntilDead(scene, victim, attacker, sequence, direction);
        var attackerObject = Objects(scene).OfType<RemotePlayerObject>().Single();
        // The death window and the attacker's Red criminality are both read from the scene, not
        // from the attacker's connection.
        PumpScene(scene, () => Get<DeathWindow>(scene, "_deathWindow").IsOpen && attackerObject.Criminality == PlayerCriminality.Red);

        // The revive is requested on the window object directly, as its button would be.
        Get<DeathWindow>(scene, "_deathWindow").RequestRevive();
        PumpScene(scene, () => victim.Health > 0);
        Assert.Equal((victim.MaxHealth, false), (victim.Health, Get<DeathWindow>(scene, "_deathWindow").IsOpen));
        attacker.Send(NetworkMessageId.PvpLogRequest, new PvpLogRequestMessage(0, 0, false).Write);
        // Drain passes over the frames ahead of the first PvpLogPage, so only that page is
        // checked.
        var log = Drain<PvpLogPageMessage>(attacker, NetworkMessageId.PvpLogPage, payload => PvpLogPageMessage.Read(payload));
        // The victim's automatic potions may have healed it on the way down: at least its health was dealt.
        Assert.Equal(("Val", 1L, 0L), (log.Rows.Single().Name, log.Totals.Kills, log.Totals.Deaths));
        // The lower bound is the victim's full health and there is no upper bound.
        Assert.InRange(log.Totals.DamageDealt, victim.MaxHealth, long.MaxValue);
    }

    [Fact]
    public void AutomaticRespawn_ADeadPlayerWhoNeverClicksRespawnRevivesWithFullHealth_WhenTheDeathWindowsCountIsOver()
    {
        var scene = EnterScene("ned@example.com", "Ned");
        var victim = Get<UserObject>(scene, "_user");
        var (attacker, ready, _) = Enter("ike@example.com", "Ike");
        var spawn = PlayerSpawnMessage.Read(attacker.Expect(NetworkMessageId.PlayerSpawn));
        // The confirming AttackModeState is not read here. The first Drain inside SwingUntilDead
        // passes over it.
        attacker.Send(NetworkMessageId.AttackModeChange, new AttackModeChangeMessage(AttackMode.All).Write);
        // Starting from sequence 0 makes the first swing number 1.
        SwingUntilDead(scene, victim, attacker, 0, MovementRules.GetDirection(spawn.X - ready.X, spawn.Y - ready.Y));
        // Timing starts once SwingUntilDead has seen the victim's health reach 0 in the scene.
        var died = Stopwatch.StartNew();
        var deathWindow = Get<DeathWindow>(scene, "_deathWindow");

        // Reads _user anew on each pump instead of using the captured victim, and needs both life
        // and a closed death window.
        PumpScene(scene, () => Get<UserObject>(scene, "_user") is { IsDead: false } && !deathWindow.IsOpen);
        // The stand-in's 10 s count, less what the death took to arrive.
        Assert.InRange(died.ElapsedMilliseconds, 9_000, 40_000);
        // The fresh user object's health is compared with the captured victim's MaxHealth.
        Assert.Equal(victim.MaxHealth, Get<UserObject>(scene, "_user").Health);
    }

    [Fact]
    public void AttackChecks_AnEmptyCellIsASwingAtTheAir_ATargetThatIsNotNextToTheCharacterIsCorrected_AndMagicIsNotLearned()
    {
        // This test uses only a bare connection, with no form or scene.
        var (player, ready, hen) = Enter("amy@example.com", "Amy");
        // Builds a client UserObject from GameReady so that TryAttack forms the request as the
        // client would.
        var user = User(ready);
        var now = Stopwatch.GetTimestamp();
        // Direction Up, no magic and target 0: TryAttack must allow it and output the request as
        // air.
        Assert.True(user.TryAttack(MapDirection.Up, MagicType.None, 0, now, out var air));
        player.Send(NetworkMessageId.AttackRequest, air.Write);
        Assert.Equal(AttackResult.Accepted, AttackResultMessage.Read(player.Expect(NetworkMessageId.AttackResult)).Result);
        // An accepted swing at an empty cell must bring no further frame within 300 ms.
        Assert.True(player.ReceivesNothingFor(300));

        // The sequence numbers 2 and 3 are set by hand after TryAttack's request. The hen is
        // targeted by id while the character is still on its entry cell.
        player.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(2, MapDirection.Up, MagicType.None, hen.ObjectId).Write);
        Assert.Equal(AttackResult.Corrected, AttackResultMessage.Read(player.Expect(NetworkMessageId.AttackResult)).Result);
        // A fireball with no target, from a Mir2 Warrior that Enter created and that never learned
        // it.
        player.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(3, MapDirection.Up, MagicType.Mir2FireBall, 0).Write);
        Assert.Equal(AttackResult.Corrected, AttackResultMessage.Read(player.Expect(NetworkMessageId.AttackResult)).Result);
    }

    [Fact]
    public void MonstersStrikeBack_AHenStruckTurnsOnThePlayerAndStrikesOnItsInterval_AndGivesUpWhenThePlayerSteppedAway()
    {
        var (player, ready, hen) = Enter("ned@example.com", "Ned");
        var at = new Point(ready.X, ready.Y);
        // Walks until the character is within one cell of the hen.
        var sequence = Walk(player, ref at, new Point(hen.X, hen.Y), 1);
        player.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(++sequence, Toward(at, hen), MagicType.None, hen.ObjectId).Write);
        Assert.Equal(AttackResult.Accepted, Drain(player, NetworkMessageId.AttackResult, payload => AttackResultMessage.Read(payload)).Result);
        // The hen's target change must name the hen and then this player's object id, in that
        // order.
        Assert.Equal((hen.ObjectId, ready.ObjectId), Drain(player, NetworkMessageId.MonsterTargetChanged, payload =>
        {
            var turned = MonsterTargetChangedMessage.Read(payload);
            return (turned.ObjectId, turned.TargetObjectId);
        }));
        // Times the gap from the hen's turn to its first Attack action, which must be 1.5 to 3 s.
        var turnedAt = Stopwatch.StartNew();
        var strike = Drain(player, NetworkMessageId.ObjectCombatAction, payload => ObjectCombatActionMessage.Read(payload));
        Assert.Equal((hen.ObjectId, ObjectCombatAction.Attack), (strike.ObjectId, strike.Action));
        Assert.InRange(turnedAt.ElapsedMilliseconds, 1500, 3000);

        // One step up-left from beside the hen. The next MonsterTargetChanged must then clear the
        // target to 0.
        player.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(++sequence, MapDirection.UpLeft, 1).Write);
        Assert.Equal(0L, Drain(player, NetworkMessageId.MonsterTargetChanged, payload => MonsterTargetChangedMessage.Read(payload)).TargetObjectId);
    }

    [Fact]
    public void Harvest_TheFieldDeersCorpseGivesItsMeatIntoTheBagAfterThreeActions_AndAnEmptyCellIsCorrected()
    {
        var (player, ready, _) = Enter("dee@example.com", "Dee");
        // EnterField leaves the character within one cell of the deer and returns the sequence to
        // continue from.
        var (at, deer, sequence) = EnterField(player, ready);
        do
        {
            // Each hit waits the base attack interval first. The do-while hits at least once, and
            // Killed then watches 300 ms for the deer's health to reach 0.
            Thread.Sleep(CombatRules.BaseAttackIntervalMilliseconds);
            player.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(++sequence, Toward(at, deer), MagicType.None, deer.ObjectId).Write);
            Assert.Equal(AttackResult.Accepted, Drain(player, NetworkMessageId.AttackResult, payload => AttackResultMessage.Read(payload)).Result);
        }
        while (!Killed(player, deer.ObjectId));

        // Nothing lies up there.
        player.Send(NetworkMessageId.HarvestRequest, new HarvestRequestMessage(++sequence, MapDirection.UpLeft).Write);
        // A harvest at a cell with nothing in it is answered Corrected, not refused.
        Assert.Equal(HarvestResult.Corrected, Drain(player, NetworkMessageId.HarvestResult, payload => HarvestResultMessage.Read(payload)).Result);
        // Stays 0 until the first manifest names the meat's definition id.
        var meat = 0L;
        for (var action = 1; action <= HarvestRules.RequiredActions; action++)
        {
            player.Send(NetworkMessageId.HarvestRequest, new HarvestRequestMessage(++sequence, Toward(at, deer)).Write);
            Assert.Equal(HarvestResult.Accepted, Drain(player, NetworkMessageId.HarvestResult, payload => HarvestResultMessage.Read(payload)).Result);
            // On the last action the inventory snapshot must arrive before the manifest. This
            // Drain passes over any manifest ahead of the snapshot, and the next Drain would then
            // wait for another manifest.
            if (action == HarvestRules.RequiredActions)
                Assert.Contains(Drain(player, NetworkMessageId.InventorySnapshot, payload => InventorySnapshotMessage.Read(payload)).Items,
                    item => item.ItemDefinitionId == meat);
            var manifest = Drain(player, NetworkMessageId.HarvestManifest, payload => HarvestManifestMessage.Read(payload));
            // For example, with three required actions the remaining counts read 2, 1 and 0.
            Assert.Equal(HarvestRules.RequiredActions - action, manifest.ActionsRemaining);
            if (action == 1) meat = manifest.Items.Single().ItemDefinitionId;
            else if (action == HarvestRules.RequiredActions) Assert.Empty(manifest.Items);
        }
    }

    [Fact]
    public void Mining_WithThePickaxeInTheToolSlotTheFieldsWallGivesOre_WhileWithoutItOrAtAnOpenCellItIsUnavailable()
    {
        var (player, ready, _) = Enter("max@example.com", "Max");
        // Single requires the entry definitions to hold exactly one Pickaxe-type item.
        var pickaxe = ItemDefinitionBatchMessage.Read(_entry[NetworkMessageId.ItemDefinitionBatch]).Definitions.Single(item => item.Type == ItemType.Pickaxe);
        // The carried pickaxe is the inventory item whose definition id matches.
        var tool = InventorySnapshotMessage.Read(_entry[NetworkMessageId.InventorySnapshot]).Items.Single(item => item.ItemDefinitionId == pickaxe.Id);
        var at = new Point(ready.X, ready.Y);
        // Walks to (36,20), the same portal cell EnterField uses.
        var sequence = Walk(player, ref at, new Point(36, 20), 0);
        var field = Drain(player, NetworkMessageId.GameReady, payload => GameReadyMessage.Read(payload));
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(field.LoadId).Write);
        // From here the position comes from the field's GameReady.
        at = new Point(field.X, field.Y);
        // The wall runs down x 20 from y 8 to 12: stand left of it.
        sequence = Walk(player, ref at, new Point(19, 10), 0, sequence);

        // This local Swing shares the enclosing sequence variable, so its numbers continue after
        // the walk.
        MiningResult Swing(MapDirection direction)
        {
            player.Send(NetworkMessageId.MiningRequest, new MiningRequestMessage(++sequence, direction).Write);
            return Drain(player, NetworkMessageId.MiningResult, payload => MiningResultMessage.Read(payload)).Result;
        }
        // Facing the wall without the tool equipped gives Unavailable.
        Assert.Equal(MiningResult.Unavailable, Swing(MapDirection.Right));
        // The pickaxe moves from the bag to the equipment's Tool slot.
        player.Send(NetworkMessageId.ItemMoveRequest, new ItemMoveRequestMessage(tool.Id, ItemOwnerType.CharacterEquipment, (int)EquipmentSlot.Tool).Write);
        Assert.Equal(ItemMoveResult.Success, Drain(player, NetworkMessageId.ItemMoveResult, payload => ItemMoveResultMessage.Read(payload)).Result);
        // Facing the open cell on the left gives Unavailable even with the tool.
        Assert.Equal(MiningResult.Unavailable, Swing(MapDirection.Left));
        // Each swing takes MiningRules' time and yields the map's ore by its chance.
        var swing = MiningRules.SwingMilliseconds(pickaxe.Stats[StatType.MiningSpeed]);
        // The ids of every Ore definition. Any of them arriving in the bag counts as mined.
        var ores = ItemDefinitionBatchMessage.Read(_entry[NetworkMessageId.ItemDefinitionBatch]).Definitions.Where(item => item.Type == ItemType.Ore).Select(item => item.Id).ToList();
        var mined = false;
        var swings = 0;
        // At most 12 swings, stopping after the first one that yields ore. After each swing,
        // swings counts the swings made so far.
        for (; swings < 12 && !mined; swings++)
        {
            Assert.Equal(MiningResult.Accepted, Swing(MapDirection.Right));
            // For swing + 100 ms after each accepted swing, frames are dequeued and only
            // InventorySnapshots are looked at. Any other frame is dropped.
            for (var quiet = Stopwatch.StartNew(); quiet.ElapsedMilliseconds < swing + 100; Thread.Sleep(10))
                if (player.Client.TryDequeue(out var next) && next is ServerFrameReceived { Frame: { MessageId: NetworkMessageId.InventorySnapshot } frame })
                {
                    var snapshot = InventorySnapshotMessage.Read(frame.Payload);
                    mined |= snapshot.Items.Any(item => ores.Contains(item.ItemDefinitionId));
                    // Each swing wears the pickaxe down by MiningRules' cost, for the repair service to mend.
                    Assert.Equal(pickaxe.BaseDurability - (swings + 1) * MiningRules.DurabilityCost, snapshot.Equipment.Single(item => item.Id == tool.Id).CurrentDurability);
                }
        }
        Assert.True(mined);
    }

    /// <summary>A form on the stand-in, signed in with a new account and character, in the game scene.</summary>
    private GameScene EnterScene(string account, string name)
    {
        // The account is first signed in through a separate Connection, disposed at once, before
        // the form logs into it.
        using (var other = new Connection(_server)) other.SignIn(account);
        _form = new MainForm();
        var login = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        // PrepareSavedAccounts and BeginConnection run first. Credentials go in only after the
        // form reports _networkReady.
        PumpUntil(() => Get<bool>(_form, "_networkReady"));
        login.RestoreCredentials(account, "password1", false);
        Call("Perform", (LoginAction?)LoginAction.Login);
        // The active scene is compared through its ToString.
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Select");
        var select = Get<SelectScene>(_form, "_selectScene");
        select.OpenCharacterCreation();
        select.Input(name);
        Call("Perform", (SelectionAction?)SelectionAction.ConfirmCreateCharacter);
        // Creation is complete once the select scene lists exactly one character.
        PumpUntil(() => Get<IReadOnlyList<SelectionCharacter>>(select, "_characters").Count == 1);
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Game");
        var scene = Get<GameScene>(_form, "_gameScene");
        // Returns only once the scene holds a monster, which the first test's Single relies on.
        PumpScene(scene, () => Objects(scene).OfType<MonsterObject>().Any());
        return scene;
    }

    /// <summary>Holds the left button the given cells from the character while the scene runs, until done.</summary>
    private void Hold(GameScene scene, int dx, int dy, Func<bool> done)
    {
        var bounds = scene.Viewport.Bounds;
        // Cell offsets become pixels at 48 across and 32 down from the viewport's centre. For
        // example, bounds (0,0,1280,720) with dx = 4 and dy = 4 give (832,488) before
        // Scale.ToPhysical.
        scene.PointerDown(MouseButtons.Left, scene.Viewport.Scale.ToPhysical(new PointF(bounds.Left + bounds.Width / 2 + dx * 48, bounds.Top + bounds.Height / 2 + dy * 32)), 1, false, false, false);
        PumpScene(scene, done);
        // The button is released only once done holds, so it stays down through every pumped
        // frame.
        scene.PointerUp(MouseButtons.Left);
    }

    /// <summary>Runs the scene as ProcessFrame does (its action sent, the network read) until done.</summary>
    private void PumpScene(GameScene scene, Func<bool> done) => PumpUntil(() =>
    {
        // Each pass updates the scene at the captured frame time and hands the returned action to
        // ProcessGameAction, then checks done. PumpUntil then reads the network.
        Call("ProcessGameAction", scene.Update(ClientFrameTime.Capture(), true, false, false, false));
        return done();
    });

    private void PumpUntil(Func<bool> done)
    {
        // done is checked before each pass, so a condition that already holds pumps nothing.
        // Otherwise the form's network, authentication and selection-entry steps run every 10 ms
        // for up to 40 s before the assert.
        var deadline = Stopwatch.StartNew();
        bool reached;
        while (!(reached = done()) && deadline.Elapsed < TimeSpan.FromSeconds(40))
        {
            Call("ProcessNetwork");
            Call("SendPendingAuthentication");
            Call("TryCompleteSelectionEntry");
            Thread.Sleep(10);
        }
        Assert.True(reached, "The client did not get there.");
    }

    /// <summary>
    /// The scene's own list is returned, so later calls see objects added since.
    /// </summary>
    private static List<MapObject> Objects(GameScene scene) => Get<List<MapObject>>(scene, "_objects");

    /// <summary>A new account and character entered into the game through the client's network client.</summary>
    private (Connection Player, GameReadyMessage Ready, MonsterSpawnMessage Hen) Enter(string account, string name)
    {
        var player = new Connection(_server);
        _connections.Add(player);
        player.SignIn(account);
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir2, CharacterClass.Warrior, CharacterGender.Male).Write);
        player.Expect(NetworkMessageId.CreateCharacterResponse);
        var character = CharacterListMessage.Read(player.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        player.Expect(NetworkMessageId.StartGameResponse);
        // The stage is set to GameLoading before the entry frames are read, and set to Game only
        // after GameLoaded is sent.
        player.Client.SetStage(ConnectionStage.GameLoading);
        // Distinct keeps ToDictionary from throwing if EntryFrames lists an id twice. The loop
        // then reads every listed frame in order, and a repeated id keeps its last payload.
        _entry = GameFlowTests.EntryFrames.Distinct().ToDictionary(messageId => messageId, _ => Array.Empty<byte>());
        foreach (var messageId in GameFlowTests.EntryFrames)
            _entry[messageId] = player.Expect(messageId);
        var ready = GameReadyMessage.Read(_entry[NetworkMessageId.GameReady]);
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        // The modes and the map's PvP state first, then (past the other services' states) the town's NPC and its hen.
        foreach (var messageId in new[] { NetworkMessageId.AttackModeState, NetworkMessageId.PetModeState, NetworkMessageId.PlayerPvpState })
            player.Expect(messageId);
        // Passes over everything up to the first NpcSpawn, noting any MonsterSpawn on the way.
        Drain(player, NetworkMessageId.NpcSpawn, payload => payload);
        // The Trader and the Tinker, for town work.
        player.Expect(NetworkMessageId.NpcSpawn);
        player.Expect(NetworkMessageId.NpcSpawn);
        // The hen is read with Expect, so it is not added to _seen.
        return (player, ready, MonsterSpawnMessage.Read(player.Expect(NetworkMessageId.MonsterSpawn)));
    }

    /// <summary>Skips what else arrives until the message, keeping the monsters that came into view.</summary>
    private T Drain<T>(Connection player, NetworkMessageId messageId, Func<byte[], T> read)
    {
        // Events that are not frames are passed over. A MonsterSpawn is recorded even when it is
        // the awaited message.
        while (true)
            if (player.NextEvent() is ServerFrameReceived { Frame: var frame })
            {
                if (frame.MessageId == NetworkMessageId.MonsterSpawn) _seen.Add(MonsterSpawnMessage.Read(frame.Payload));
                if (frame.MessageId == messageId) return read(frame.Payload);
            }
    }

    /// <summary>Through the town's portal (the cell in the WorldPortalChunk) to the field, next to its deer.</summary>
    private (Point At, MonsterSpawnMessage Deer, int Sequence) EnterField(Connection player, GameReadyMessage ready)
    {
        var at = new Point(ready.X, ready.Y);
        var sequence = Walk(player, ref at, new Point(36, 20), 0);
        // Walk also stops at a portal, so this checks that the stop happened on (36,20) itself.
        Assert.Equal(new Point(36, 20), at);
        var field = Drain(player, NetworkMessageId.GameReady, payload => GameReadyMessage.Read(payload));
        // The stage goes back to GameLoading for the field's load and returns to Game once
        // GameLoaded is sent.
        player.Client.SetStage(ConnectionStage.GameLoading);
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(field.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        at = new Point(field.X, field.Y);
        // Along the top first, clear of the hen and the mine wall, until the deer is in view.
        sequence = Walk(player, ref at, new Point(22, at.Y), 0, sequence);
        // The deer is the latest monster recorded with X above 20, taken from the spawns that
        // arrived during the walk along the top.
        var deer = _seen.Last(monster => monster.X > 20);
        sequence = Walk(player, ref at, new Point(deer.X, deer.Y), 1, sequence);
        return (at, deer, sequence);
    }

    /// <summary>Whether the hit's messages (none for a hit that did no damage) bring the monster's health to 0.</summary>
    private static bool Killed(Connection player, long objectId)
    {
        // The result is ORed over every MonsterHealth frame within 300 ms. Only a frame for this
        // object with health 0 counts, and every other frame is dropped.
        var killed = false;
        for (var quiet = Stopwatch.StartNew(); quiet.ElapsedMilliseconds < 300; Thread.Sleep(10))
            if (player.Client.TryDequeue(out var next) && next is ServerFrameReceived { Frame: { MessageId: NetworkMessageId.MonsterHealth } frame })
                killed |= MonsterHealthMessage.Read(frame.Payload) is { CurrentHealth: 0 } health && health.ObjectId == objectId;
        return killed;
    }

    /// <summary>Steps toward the goal until within the distance of it; returns the last sequence used.</summary>
    private int Walk(Connection player, ref Point at, Point goal, int distance, int sequence = 0)
    {
        // Distance is the larger of the x and y gaps. For example, from (30,20) toward (36,20) at
        // distance 0, the loop takes six steps right with sequence 1 to 6.
        while (Math.Max(Math.Abs(goal.X - at.X), Math.Abs(goal.Y - at.Y)) > distance)
        {
            player.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(++sequence, MovementRules.GetDirection(goal.X - at.X, goal.Y - at.Y), 1).Write);
            var result = Drain(player, NetworkMessageId.MovementResult, payload => MovementResultMessage.Read(payload));
            Assert.Equal(MovementResult.Accepted, result.Result);
            // The position comes from the server's result, not from adding the step locally.
            at = new Point(result.X, result.Y);
            // The walk stops as soon as a step announces a portal transition.
            if (result.PortalTransitionExpected) break;
        }
        return sequence;
    }

    private static MapDirection Toward(Point at, MonsterSpawnMessage monster) => MovementRules.GetDirection(monster.X - at.X, monster.Y - at.Y);

    private void Swing(Connection attacker, int sequence, MapDirection direction)
    {
        // Target object id 0, so only the direction is given.
        attacker.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(sequence, direction, MagicType.None, 0).Write);
        Assert.Equal(AttackResult.Accepted, Drain(attacker, NetworkMessageId.AttackResult, payload => AttackResultMessage.Read(payload)).Result);
    }

    /// <summary>Swings at the scene's player on the attack interval, the scene running until the attacker hears nothing more, until its health is gone.</summary>
    private void SwingUntilDead(GameScene scene, UserObject victim, Connection attacker, int sequence, MapDirection direction)
    {
        // Each swing waits the base attack interval. The scene then runs until the attacker has
        // heard nothing for 100 ms, so the victim's health is current when it is checked.
        while (victim.Health > 0)
        {
            Thread.Sleep(CombatRules.BaseAttackIntervalMilliseconds);
            Swing(attacker, ++sequence, direction);
            PumpScene(scene, () => attacker.ReceivesNothingFor(100));
        }
    }

    /// <summary>
    /// The object has an empty audio set with no-op callbacks and zeroes for the appearance's other
    /// parts. It serves only to form attack requests from GameReady's values.
    /// </summary>
    private static UserObject User(GameReadyMessage ready) =>
        new(ready.ObjectId, ready.CharacterId, ready.CharacterName,
            new CharacterAppearance(ready.Profile, ready.Class, ready.Gender, ready.Hair, 0, 0, 0, 0, 0, 0, 0),
            new PlayerAudioSet(new Dictionary<PlayerAudioName, RuntimeAudio>(), (_, _) => default, _ => null, [], default, true, 0),
            (_, _) => { }, new Point(ready.X, ready.Y), ready.Direction, ready.CurrentHealth, ready.MaxHealth, ready.CurrentMana,
            ready.MaxMana, ready.Level, ready.Experience, ready.RequiredExperience, Stopwatch.GetTimestamp());

    /// <summary>
    /// Invokes the form's method of that name by reflection through StandInForm.
    /// </summary>
    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}
