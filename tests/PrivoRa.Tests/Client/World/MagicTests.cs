/*
 * Tests the client's magic features against a local StandInServer in two ways. Some tests drive a
 * real MainForm into its game scene by calling its private methods through StandInForm and pumping
 * its loop. Others speak the protocol directly through Connection objects prepared by Enter. Both
 * routes first create a new account and character. Drain and Walk block on a connection until the
 * wanted message arrives, skipping everything else. PumpScene and PumpUntil keep running the
 * form's network and action steps until a condition holds or 40 seconds pass.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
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
/// Magic in the stand-in world: a player in the real game scene (MainForm's own methods, as in the
/// login tests) and others through the client's network client.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class MagicTests : IDisposable
{
    /// <summary>
    /// StandInForm.Wire hands this device to the form in EnterScene, so it must outlive the form.
    /// </summary>
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    /// <summary>
    /// Every test talks to this server; EnterScene connects the form to its Port.
    /// </summary>
    private readonly StandInServer _server = new();
    /// <summary>
    /// Dispose closes the connections made by Enter that are kept here. EnterScene's temporary
    /// connection is disposed at once and is never added.
    /// </summary>
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// Only EnterScene sets this, so it is still null in tests that use Enter alone; hence the
    /// null-conditional dispose.
    /// </summary>
    private MainForm? _form;

    public void Dispose()
    {
        // Clients are closed before the server, and the form before the devices it was wired with.
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
        _form?.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    [Fact]
    public void MagicWindow_AKeyAssignedThereIsKept_AndThatKeyCastsHealingForItsMana()
    {
        // The scene's own user and magic state are read by reflection; these asserts pin the
        // starting conditions, with Healing learned and Reincarnation not.
        var scene = EnterScene("ivy@example.com", "Ivy", MirProfile.Mir2, CharacterClass.Taoist);
        var user = Get<UserObject>(scene, "_user");
        var healing = State(scene).Entries.Single(entry => entry.Definition.Type == MagicType.Mir2Healing);
        Assert.NotNull(healing.Learned);
        Assert.DoesNotContain(State(scene).Entries, entry => entry.Definition.Type == MagicType.Mir2Reincarnation && entry.Learned is not null);

        // F1 captured for Healing in the magic window: the server keeps it and the state says so.
        StandInForm.Set(Get<MagicWindow>(scene, "_magicWindow"), "_detailMagicDefinitionId", (long?)healing.Definition.Id);
        scene.CaptureMagicShortcut((int)Keys.F1, false);
        // The expected shortcut id comes from the same rule: key F1, no modifier flag.
        var f1 = MagicShortcutRules.Create((int)Keys.F1, false);
        // The id only shows up in the scene's state after the server has stored it and sent a
        // fresh magic state back.
        PumpScene(scene, () => State(scene).Entries.Single(entry => entry.Definition.Id == healing.Definition.Id).Learned!.Value.ShortcutId == f1);

        Assert.True(scene.ActivateMagicShortcut((int)Keys.F1, false));
        // The expected mana is the maximum less the rank-0 cost, which assumes mana started full.
        // The pump waits for the server's update to reach the user.
        PumpScene(scene, () => user.Mana == user.MaxMana - healing.Definition.GetManaCost(0));
        Assert.True(user.IsMagicOnCooldown(MagicType.Mir2Healing, Stopwatch.GetTimestamp()));
    }

    [Fact]
    public void MagicWindow_AnUnlearnedMagicHasNoSlider_APressAndReleaseThereQueuesNothing()
    {
        var scene = EnterScene("uma@example.com", "Uma", MirProfile.Mir2, CharacterClass.Taoist);
        var window = Get<MagicWindow>(scene, "_magicWindow");
        // The window needs the state and a layout before its slider has bounds to aim at.
        window.Apply(State(scene));
        window.Arrange(scene.Viewport);
        // The first entry with no learned record is the one selected for the detail view.
        StandInForm.Set(window, "_detailMagicDefinitionId", (long?)State(scene).Entries.First(entry => entry.Learned is null).Definition.Id);
        window.PointerMove(window.Bounds.Location);
        var slider = Get<UiSlider>(window, "_healthThresholdSlider").Bounds;

        // PointerDown returning true shows the window took the press at the slider's centre. The
        // null preference request shows that press and release changed nothing.
        Assert.True(window.PointerDown(MouseButtons.Left, new PointF(slider.Left + slider.Width / 2, slider.Top + slider.Height / 2), 1, false));
        window.PointerUp(MouseButtons.Left);
        Assert.Null(window.TakePreferenceRequest());
    }

    [Fact]
    public void Cast_FireBallsKillTheHenForItsExperience_ACastOutOfReachDuringTheCooldownOrWithoutManaIsRefusedAsSuch()
    {
        var (player, ready, hen, state) = Enter("fay@example.com", "Fay", MirProfile.Mir2, CharacterClass.Taoist);
        var at = new Point(ready.X, ready.Y);
        // Two steps back from the start, the hen is more than 10 cells off.
        var sequence = Walk(player, ref at, new Point(at.X - 2, at.Y - 2), 0, 0);
        // From beyond reach, SoulFireBall is refused as InvalidTarget, and a plain FireBall is
        // answered Unavailable for this character.
        Assert.Equal(MagicCastResult.InvalidTarget, Cast(player, ++sequence, MagicType.Mir2SoulFireBall, hen.ObjectId, new Point(hen.X, hen.Y)).Result);
        Assert.Equal(MagicCastResult.Unavailable, Cast(player, ++sequence, MagicType.Mir2FireBall, hen.ObjectId, new Point(hen.X, hen.Y)).Result);
        // Walk continues from the last sequence so request numbers keep rising, and it stops
        // within 5 cells of the hen.
        sequence = Walk(player, ref at, new Point(hen.X, hen.Y), 5, sequence);

        var result = Cast(player, ++sequence, MagicType.Mir2SoulFireBall, hen.ObjectId, new Point(hen.X, hen.Y));
        // An accepted cast reports the caster's position, which must match where the walk ended.
        Assert.Equal((MagicCastResult.Accepted, at.X, at.Y), (result.Result, result.X, result.Y));
        var effect = Drain(player, NetworkMessageId.MagicEffectEvent, payload => MagicEffectEventMessage.Read(payload));
        Assert.Equal((MagicType.Mir2SoulFireBall, hen.ObjectId), (effect.Magic, effect.ObjectId));
        // A cast sent straight after an accepted one is refused, and the remaining time lies
        // between 1 ms and the definition's full cooldown.
        var cooling = Cast(player, ++sequence, MagicType.Mir2SoulFireBall, hen.ObjectId, new Point(hen.X, hen.Y));
        Assert.Equal(MagicCastResult.OnCooldown, cooling.Result);
        Assert.InRange(cooling.CooldownRemainingMilliseconds, 1, state.Entries.Single(entry => entry.Definition.Type == MagicType.Mir2SoulFireBall).Definition.CooldownMilliseconds);

        // Two more fire balls (4-8 power each against 10 health) kill it; the third leaves 1 mana.
        PlayerProgressionMessage? progression = null;
        // At most two more casts are made, and the loop stops as soon as a progression message
        // arrives. The 2100 ms wait before each cast has to outlast the cooldown, or the Accepted
        // assertion fails.
        for (var cast = 0; cast < 2 && progression is null; cast++)
        {
            Thread.Sleep(2100);
            Assert.Equal(MagicCastResult.Accepted, Cast(player, ++sequence, MagicType.Mir2SoulFireBall, hen.ObjectId, new Point(hen.X, hen.Y)).Result);
            progression = Progression(player);
        }
        // The gained experience is compared with the shared reward formula's value rather than a
        // fixed number.
        Assert.Equal(MonsterRewardFormulas.GetMonsterExperience(10, 1), progression!.Value.ExperienceGained);
        // Healing is cast on the caster itself over and over; any refusal other than
        // InsufficientMana, such as OnCooldown, just waits and retries.
        while (Cast(player, ++sequence, MagicType.Mir2Healing, ready.ObjectId, at) is { Result: not MagicCastResult.InsufficientMana })
            Thread.Sleep(2100);
    }

    [Fact]
    public void Charge_AWarriorsFlamingSwordIsGrantedWithItsCooldown_ThenItsSwingIsAccepted_AgainAtOnceItIsCooling()
    {
        var (player, _, _, state) = Enter("rex@example.com", "Rex", MirProfile.Mir2, CharacterClass.Warrior);
        var cooldown = state.Entries.Single(entry => entry.Definition.Type == MagicType.Mir2FlamingSword).Definition.CooldownMilliseconds;
        // An accepted charge answer must echo request id 1, the magic and the definition's full
        // cooldown.
        player.Send(NetworkMessageId.MagicChargeRequest, new MagicChargeRequestMessage(1, MagicType.Mir2FlamingSword).Write);
        Assert.Equal(new MagicChargeResultMessage(1, MagicChargeResult.Accepted, MagicType.Mir2FlamingSword, cooldown),
            Drain(player, NetworkMessageId.MagicChargeResult, payload => MagicChargeResultMessage.Read(payload)));
        // The swing names the charged magic, and the result must carry it back.
        player.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(1, MapDirection.Up, MagicType.Mir2FlamingSword, 0).Write);
        var swing = Drain(player, NetworkMessageId.AttackResult, payload => AttackResultMessage.Read(payload));
        Assert.Equal((AttackResult.Accepted, MagicType.Mir2FlamingSword), (swing.Result, swing.Magic));

        // A second charge right after the swing falls inside the cooldown; the answer echoes
        // request id 2.
        player.Send(NetworkMessageId.MagicChargeRequest, new MagicChargeRequestMessage(2, MagicType.Mir2FlamingSword).Write);
        var again = Drain(player, NetworkMessageId.MagicChargeResult, payload => MagicChargeResultMessage.Read(payload));
        Assert.Equal((2, MagicChargeResult.OnCooldown), (again.RequestId, again.Result));
        // The Mir3 variant is not granted to this Mir2 warrior, so it is Unavailable.
        player.Send(NetworkMessageId.MagicChargeRequest, new MagicChargeRequestMessage(3, MagicType.Mir3FlamingSword).Write);
        Assert.Equal(MagicChargeResult.Unavailable, Drain(player, NetworkMessageId.MagicChargeResult, payload => MagicChargeResultMessage.Read(payload)).Result);
    }

    [Fact]
    public void Toggle_ThrustingSwitchesOnAndOff_AMagicThatIsNotPersistentStaysAsItIs()
    {
        var (player, _, _, state) = Enter("kit@example.com", "Kit", MirProfile.Mir2, CharacterClass.Warrior);
        // Learned reads the state captured by Enter, which is never refreshed. Each toggle
        // therefore sends the same id, and only the server's LearnedMagicChanged reply shows the
        // new flag.
        LearnedMagic Learned(MagicType type) => state.Entries.Single(entry => entry.Definition.Type == type).Learned!.Value;
        LearnedMagic Toggle(LearnedMagic magic)
        {
            player.Send(NetworkMessageId.MagicAttackToggle, new MagicAttackToggleMessage(magic.Id).Write);
            return Drain(player, NetworkMessageId.LearnedMagicChanged, payload => LearnedMagicChangedMessage.Read(payload)).Magic;
        }

        Assert.True(MagicToggleRules.IsPersistent(MagicType.Mir2Thrusting));
        // Two toggles of the persistent Thrusting flip it on, then off again.
        Assert.True(Toggle(Learned(MagicType.Mir2Thrusting)).AttackEnabled);
        Assert.False(Toggle(Learned(MagicType.Mir2Thrusting)).AttackEnabled);
        // FlamingSword is not persistent, so toggling leaves AttackEnabled false.
        Assert.False(Toggle(Learned(MagicType.Mir2FlamingSword)).AttackEnabled);
    }

    [Fact]
    public void Summon_ATaoistsSkeletonStandsUpAsItsPetAndFollows_CtrlAsPetModeIsAnswered()
    {
        var (player, ready, _, _) = Enter("zed@example.com", "Zed", MirProfile.Mir2, CharacterClass.Taoist);
        // The cast aims at ground 3 cells east of the start, with target object id 0.
        Assert.Equal(MagicCastResult.Accepted, Cast(player, 1, MagicType.Mir2SummonSkeleton, 0, new Point(ready.X + 3, ready.Y)).Result);
        var spawn = Drain(player, NetworkMessageId.MonsterSpawn, payload => MonsterSpawnMessage.Read(payload));
        Assert.Equal((ready.ObjectId, "Zed"), (spawn.OwnerObjectId, spawn.OwnerName));
        var pet = Drain(player, NetworkMessageId.OwnedPetState, payload => OwnedPetStateMessage.Read(payload)).Pets.Single();
        // The pet state must list exactly one pet: the spawned skeleton, tagged with its summoning
        // magic.
        Assert.Equal((spawn.ObjectId, MagicType.Mir2SummonSkeleton), (pet.ObjectId, pet.SourceMagic));

        // It keeps within two cells of its owner as the owner walks away.
        var at = new Point(ready.X, ready.Y);
        // The sequence starts from 1, so the first movement request is numbered 2.
        Walk(player, ref at, new Point(ready.X - 5, ready.Y), 0, 1);
        var follows = Stopwatch.StartNew();
        // The loop runs while the pet is more than two cells away on either axis. Drain blocks, so
        // the 10-second check only runs when a new pet state arrives.
        while (Drain(player, NetworkMessageId.OwnedPetState, payload => OwnedPetStateMessage.Read(payload)).Pets.Single() is var moved
               && Math.Max(Math.Abs(moved.X - at.X), Math.Abs(moved.Y - at.Y)) > 2)
            Assert.True(follows.ElapsedMilliseconds < 10_000);

        player.Send(NetworkMessageId.PetModeChange, new PetModeChangeMessage(PetMode.Rest).Write);
        Assert.Equal(PetMode.Rest, Drain(player, NetworkMessageId.PetModeState, payload => PetModeStateMessage.Read(payload)).Mode);
    }

    [Fact]
    public void Reincarnation_TheDeadPlayerIsOffered_RefusingKeepsTheDeathWindow_AcceptingRevivesItWhereItLies()
    {
        var scene = EnterScene("sol@example.com", "Sol", MirProfile.Mir2, CharacterClass.Warrior);
        var victim = Get<UserObject>(scene, "_user");
        var (caster, ready, _, _) = Enter("una@example.com", "Una", MirProfile.Mir3, CharacterClass.Taoist);
        // The caster's view of the victim's PlayerSpawn gives the victim's id and position, and
        // from it the attack direction.
        var spawn = Drain(caster, NetworkMessageId.PlayerSpawn, payload => PlayerSpawnMessage.Read(payload));
        // Attack mode All lets the caster hit another player. Its state reply is drained so later
        // Drain calls start past it.
        caster.Send(NetworkMessageId.AttackModeChange, new AttackModeChangeMessage(AttackMode.All).Write);
        Drain(caster, NetworkMessageId.AttackModeState, payload => AttackModeStateMessage.Read(payload));
        var direction = MovementRules.GetDirection(spawn.X - ready.X, spawn.Y - ready.Y);
        // Each round waits the base attack interval before attacking. It then pumps the scene
        // until caster.ReceivesNothingFor(100) holds, so the form takes in the hits before IsDead
        // is checked again.
        for (var sequence = 1; !victim.IsDead; sequence++)
        {
            Thread.Sleep(CombatRules.BaseAttackIntervalMilliseconds);
            caster.Send(NetworkMessageId.AttackRequest, new AttackRequestMessage(sequence, direction, MagicType.None, 0).Write);
            PumpScene(scene, () => caster.ReceivesNothingFor(100));
        }
        var deathWindow = Get<DeathWindow>(scene, "_deathWindow");
        // The position at death is kept to check that revival happens in place.
        var lies = victim.Location;
        PumpScene(scene, () => deathWindow.IsOpen);

        Assert.Equal(MagicCastResult.Accepted, Cast(caster, 1, MagicType.Mir3Resurrection, spawn.ObjectId, new Point(spawn.X, spawn.Y)).Result);
        // A non-zero offer id means the form has received the reincarnation offer.
        PumpScene(scene, () => Get<long>(scene, "_reincarnationOfferId") != 0);
        Call("Perform", (GameConfirmationAction?)GameConfirmationAction.DeclineReincarnation);
        var refused = Stopwatch.StartNew();
        // The scene is pumped for 500 ms after declining, so a late revival would show before the
        // assertion.
        PumpScene(scene, () => refused.ElapsedMilliseconds > 500);
        Assert.True(deathWindow.IsOpen && victim.IsDead);

        // The wait lets the resurrection cooldown from the first cast pass before the second one.
        Thread.Sleep(2100);
        Assert.Equal(MagicCastResult.Accepted, Cast(caster, 2, MagicType.Mir3Resurrection, spawn.ObjectId, new Point(spawn.X, spawn.Y)).Result);
        PumpScene(scene, () => Get<long>(scene, "_reincarnationOfferId") != 0);
        Call("Perform", (GameConfirmationAction?)GameConfirmationAction.ConfirmReincarnation);
        PumpScene(scene, () => Get<UserObject>(scene, "_user") is { IsDead: false });
        // The scene's user is read again after revival, and it must stand where it died with the
        // death window closed.
        Assert.Equal((lies, false), (Get<UserObject>(scene, "_user").Location, deathWindow.IsOpen));
    }

    /// <summary>
    /// EnterScene waits until this state is set, so reading Value here is expected to succeed.
    /// </summary>
    private static MagicStateMessage State(GameScene scene) => Get<MagicStateMessage?>(scene, "_magicState")!.Value;

    private static MagicCastResultMessage Cast(Connection player, int sequence, MagicType magic, long targetObjectId, Point target)
    {
        // Every cast faces Down; only the first MagicCastResult is returned, and other messages in
        // between are discarded.
        player.Send(NetworkMessageId.MagicCastRequest, new MagicCastRequestMessage(sequence, magic, targetObjectId, target.X, target.Y, MapDirection.Down).Write);
        return Drain(player, NetworkMessageId.MagicCastResult, payload => MagicCastResultMessage.Read(payload));
    }

    /// <summary>The PlayerProgression that arrives within a short while, if one does.</summary>
    private static PlayerProgressionMessage? Progression(Connection player)
    {
        // Polls the client's queue directly every 10 ms for up to 500 ms. Any other message
        // dequeued while waiting is consumed and lost.
        for (var quiet = Stopwatch.StartNew(); quiet.ElapsedMilliseconds < 500; Thread.Sleep(10))
            if (player.Client.TryDequeue(out var next) && next is ServerFrameReceived { Frame: { MessageId: NetworkMessageId.PlayerProgression } frame })
                return PlayerProgressionMessage.Read(frame.Payload);
        return null;
    }

    /// <summary>A form on the stand-in, signed in with a new account whose character is made first, in the game scene.</summary>
    private GameScene EnterScene(string account, string name, MirProfile profile, CharacterClass characterClass)
    {
        // The character is created on a throwaway connection, so the form's login finds it on the
        // select screen.
        using (var other = new Connection(_server))
        {
            other.SignIn(account);
            other.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, profile, characterClass, CharacterGender.Male).Write);
            other.Expect(NetworkMessageId.CreateCharacterResponse);
        }
        _form = new MainForm();
        // Wire returns the login view that RestoreCredentials fills in below.
        var login = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        // Saved accounts are prepared before connecting, then the form is pumped until its network
        // is ready for the login.
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => Get<bool>(_form, "_networkReady"));
        login.RestoreCredentials(account, "password1", false);
        Call("Perform", (LoginAction?)LoginAction.Login);
        // Scenes are told apart by the ToString of the active scene value.
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Select");
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Game");
        var scene = Get<GameScene>(_form, "_gameScene");
        // The wait covers both the magic state and at least one monster, so tests start with state
        // and the hen available.
        PumpScene(scene, () => Get<MagicStateMessage?>(scene, "_magicState") is not null && Objects(scene).OfType<MonsterObject>().Any());
        return scene;
    }

    /// <summary>Runs the scene as ProcessFrame does (its action sent, the network read) until done.</summary>
    private void PumpScene(GameScene scene, Func<bool> done) => PumpUntil(() =>
    {
        // The action returned by Update goes through ProcessGameAction, and the pump loop then
        // reads the network.
        Call("ProcessGameAction", scene.Update(ClientFrameTime.Capture(), true, false, false, false));
        return done();
    });

    private void PumpUntil(Func<bool> done)
    {
        var deadline = Stopwatch.StartNew();
        bool reached;
        // The condition is checked before each round, so one that already holds returns without
        // running the form.
        while (!(reached = done()) && deadline.Elapsed < TimeSpan.FromSeconds(40))
        {
            Call("ProcessNetwork");
            Call("SendPendingAuthentication");
            Call("TryCompleteSelectionEntry");
            Thread.Sleep(10);
        }
        // Once the 40-second deadline passes with the condition still false, the test fails with
        // this message.
        Assert.True(reached, "The client did not get there.");
    }

    private static List<MapObject> Objects(GameScene scene) => Get<List<MapObject>>(scene, "_objects");

    /// <summary>A new account and character entered into the game through the client's network client, with its magic state.</summary>
    private (Connection Player, GameReadyMessage Ready, MonsterSpawnMessage Hen, MagicStateMessage Magic) Enter(string account, string name, MirProfile profile, CharacterClass characterClass)
    {
        var player = new Connection(_server);
        _connections.Add(player);
        player.SignIn(account);
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, profile, characterClass, CharacterGender.Male).Write);
        player.Expect(NetworkMessageId.CreateCharacterResponse);
        // A new account has exactly one character, so Single picks it.
        var character = CharacterListMessage.Read(player.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        player.Expect(NetworkMessageId.StartGameResponse);
        // The stage is GameLoading while the entry frames arrive, and Game once GameLoaded is
        // sent.
        player.Client.SetStage(ConnectionStage.GameLoading);
        // Each id in GameFlowTests.EntryFrames is expected in that order, with its payload kept.
        var frames = GameFlowTests.EntryFrames.Select(messageId => (messageId, Payload: player.Expect(messageId))).ToArray();
        var ready = GameReadyMessage.Read(frames.Single(frame => frame.messageId == NetworkMessageId.GameReady).Payload);
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        // These three state messages, then MagicState, must arrive in this order.
        foreach (var messageId in new[] { NetworkMessageId.AttackModeState, NetworkMessageId.PetModeState, NetworkMessageId.PlayerPvpState })
            player.Expect(messageId);
        var state = MagicStateMessage.Read(player.Expect(NetworkMessageId.MagicState));
        // The Town's NPCs come first, then the Hen.
        return (player, ready, Drain(player, NetworkMessageId.MonsterSpawn, payload => MonsterSpawnMessage.Read(payload)), state);
    }

    /// <summary>Skips what else arrives until the message.</summary>
    private static T Drain<T>(Connection player, NetworkMessageId messageId, Func<byte[], T> read)
    {
        // There is no timeout; non-frame events and frames with other ids are discarded.
        while (true)
            if (player.NextEvent() is ServerFrameReceived { Frame: var frame } && frame.MessageId == messageId)
                return read(frame.Payload);
    }

    /// <summary>Steps toward the goal until within the distance of it; returns the last sequence used.</summary>
    private static int Walk(Connection player, ref Point at, Point goal, int distance, int sequence)
    {
        // Distance is the larger of the x and y gaps, so diagonal steps count as one. Each
        // one-cell step must be accepted, and the position is taken from the server's reply.
        while (Math.Max(Math.Abs(goal.X - at.X), Math.Abs(goal.Y - at.Y)) > distance)
        {
            player.Send(NetworkMessageId.MovementRequest, new MovementRequestMessage(++sequence, MovementRules.GetDirection(goal.X - at.X, goal.Y - at.Y), 1).Write);
            var result = Drain(player, NetworkMessageId.MovementResult, payload => MovementResultMessage.Read(payload));
            Assert.Equal(MovementResult.Accepted, result.Result);
            at = new Point(result.X, result.Y);
        }
        return sequence;
    }

    /// <summary>
    /// Calls a private MainForm method by name through StandInForm on the current form.
    /// </summary>
    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}
