/*
 * Signs accounts in against a StandInServer, creates a character for each and enters it into the
 * game. It then checks movement, chat, logout and incident upload, using the client's UserObject,
 * ChatWindow and ClientIncidentReporter to build the messages. Enter expects every entry frame in
 * a fixed order and records the map histories it receives in _maps, which Map and the logout test
 * read later. Each Connection is tracked so that Dispose closes them before the server. Tests in
 * the LoginProfile collection do not run in parallel with one another, because xUnit runs a
 * collection's tests one at a time.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Xunit;

namespace PrivoRa.Tests.Client.Login;

/// <summary>
/// Entering the game and playing on the start map against the stand-in game server, through the client's
/// own network client and the client classes that make and take the game messages (the user's
/// movement prediction, the chat window, the incident reporter).
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class GameFlowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own server
    /// and connection list.
    /// </summary>
    private readonly StandInServer _server = new();
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// Map id to the history last received for it; a later batch with the same id overwrites the
    /// earlier entry.
    /// </summary>
    private readonly Dictionary<long, AccountMapHistory> _maps = [];

    /// <summary>What a new connection is sent after StartGameResponse, up to GameLoaded: its knowledge, then the entry.</summary>
    internal static readonly NetworkMessageId[] EntryFrames =
    [
        NetworkMessageId.WorldKnowledgeBegin, NetworkMessageId.WorldMapHistoryBatch, NetworkMessageId.WorldPortalChunk,
        NetworkMessageId.WorldPortalChunk, NetworkMessageId.WorldNpcPlacementBatch, NetworkMessageId.WorldMapMonsterBatch,
        NetworkMessageId.WorldKnowledgeReady, NetworkMessageId.MonsterKnowledgeBegin, NetworkMessageId.MonsterDefinitionBatch,
        NetworkMessageId.MonsterKnowledgeReady, NetworkMessageId.ItemDefinitionBatch, NetworkMessageId.InventorySnapshot,
        NetworkMessageId.GameReady, NetworkMessageId.PlayerStats, NetworkMessageId.ObservableState, NetworkMessageId.GroupAllowState,
        NetworkMessageId.SafeZoneGeometry, NetworkMessageId.SafeZoneAccess, NetworkMessageId.AutoTownSettingsSnapshot,
        NetworkMessageId.BeltShortcutSnapshot, NetworkMessageId.AutoPotionSettingsSnapshot, NetworkMessageId.AutoReturnSettingsSnapshot,
        NetworkMessageId.MonsterTargetPreferencesSnapshot
    ];

    public void Dispose()
    {
        // Connections are closed before the server they talk to.
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void StartGame_TheSnapshotThenTheReadyForTheStartMap_ThenTheGameStage()
    {
        var (_, ready) = Enter("ann@example.com", "Anna");

        // The character must stand on an open cell of the map file the client loads.
        var map = Map(ready.MapId);
        Assert.Equal("Anna", ready.CharacterName);
        // InRange is inclusive, so Width - 1 is the last column allowed.
        Assert.InRange(ready.X, 0, map.Width - 1);
        Assert.InRange(ready.Y, 0, map.Height - 1);
        Assert.False(map.IsBlocked(ready.X, ready.Y));
    }

    [Fact]
    public void Movement_WalkRunAndTurnResolveAsTheClientPredicts_AndAnotherPlayerSeesTheSpawnAndTheMoves()
    {
        var (walker, ready) = Enter("wes@example.com", "Wes");
        var (watcher, _) = Enter("una@example.com", "Una");
        // The second player is sent a spawn for the first, who was already in the game, and the
        // first is sent one for the newcomer; both must be consumed before the movement frames.
        Assert.Equal("Wes", PlayerSpawnMessage.Read(watcher.Expect(NetworkMessageId.PlayerSpawn)).Name);
        Assert.Equal("Una", PlayerSpawnMessage.Read(walker.Expect(NetworkMessageId.PlayerSpawn)).Name);

        // The user object starts from the id, appearance, cell and direction in GameReady, so its
        // prediction begins where the server placed the character; its audio set is empty and its
        // callback does nothing.
        var user = new UserObject(ready.ObjectId, ready.CharacterId, ready.CharacterName,
            new CharacterAppearance(ready.Profile, ready.Class, ready.Gender, ready.Hair, 0, 0, 0, 0, 0, 0, 0),
            new PlayerAudioSet(new Dictionary<PlayerAudioName, RuntimeAudio>(), (_, _) => default, _ => null, [], default, true, 0),
            (_, _) => { }, new Point(ready.X, ready.Y), ready.Direction, 20, 20, 10, 10, 1, 0, 100, Stopwatch.GetTimestamp());
        var map = Map(ready.MapId);
        var now = Stopwatch.GetTimestamp();
        // Seven tenths of a second in Stopwatch ticks; at 10,000,000 ticks per second that is
        // 7,000,000. Each following action is stamped one step later than the one before.
        var step = Stopwatch.Frequency * 7 / 10;
        // The blocking callback always answers false, so only the map's own cells can stop the
        // walk.
        Assert.True(user.TryMove(map, (_, _) => false, MapDirection.Left, false, now, out var walk));
        // Walking covers one cell, running two and turning none, with the new direction reported.
        Assert.True(Moves(walker, watcher, user, walk, now) is { Distance: 1 });
        Assert.True(user.TryMove(map, (_, _) => false, MapDirection.Left, true, now + step, out var run));
        Assert.True(Moves(walker, watcher, user, run, now + step) is { Distance: 2 });
        Assert.True(user.TryTurn(MapDirection.Up, now + 2 * step, out var turn));
        Assert.True(Moves(walker, watcher, user, turn, now + 2 * step) is { Distance: 0, Direction: MapDirection.Up });
    }

    [Fact]
    public void Chat_ALocalLineReachesEveryoneAndItsSender_AWhisperOnlyItsPlayer_AndAnUnknownNameGetsANotice()
    {
        // Each of the three players is sent a spawn for each of the other two, six in all, and
        // these are drained so that the next Expect reads chat.
        var (anna, _) = Enter("ann@example.com", "Anna");
        var (bert, _) = Enter("bert@example.com", "Bert");
        var (cleo, _) = Enter("cleo@example.com", "Cleo");
        anna.Expect(NetworkMessageId.PlayerSpawn);
        anna.Expect(NetworkMessageId.PlayerSpawn);
        bert.Expect(NetworkMessageId.PlayerSpawn);
        bert.Expect(NetworkMessageId.PlayerSpawn);
        cleo.Expect(NetworkMessageId.PlayerSpawn);
        cleo.Expect(NetworkMessageId.PlayerSpawn);
        // ChatWindow is built on the device's Ui, so a device is needed even though nothing is
        // drawn.
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));

        // A plain line is local chat and comes back to its sender as well as to the others.
        Say(graphics, anna, "hello all");
        foreach (var listener in new[] { anna, bert, cleo })
            Assert.Equal((ChatMessageType.Local, "Anna", "hello all"), Heard(listener));

        // A line starting with a slash and a name is a whisper; the sender's copy is outgoing and
        // names the recipient as its sender.
        Say(graphics, anna, "/Bert just you");
        Assert.Equal((ChatMessageType.WhisperIncoming, "Anna", "just you"), Heard(bert));
        Assert.Equal((ChatMessageType.WhisperOutgoing, "Bert", "just you"), Heard(anna));
        Assert.True(cleo.ReceivesNothingFor(300));

        Say(graphics, anna, "/Nobody hello?");
        // An unknown name produces a System notice with an empty sender, sent only to the speaker.
        Assert.Equal((ChatMessageType.System, "", "Nobody is not online."), Heard(anna));
        Assert.True(bert.ReceivesNothingFor(300));
    }

    [Fact]
    public void Chat_InWhisperMode_ALineWithoutTheNameGoesToTheLastWhisper()
    {
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        var input = new UiTextInputScope();
        using var chat = new ChatWindow(graphics.Ui, InterfaceLanguage.English, null, input);
        chat.OpenInput();
        input.Input("/Bert just you");
        // Submitting a whisper makes its recipient the window's whisper target.
        Assert.True(chat.TrySubmit(out _));

        // The input reopens as "/Bert "; the player clears it and types a plain line.
        chat.OpenInput();
        // Select-all followed by backspace clears the prefilled text before the plain line is
        // typed.
        input.Handle(graphics.Ui, TextCommand.SelectAll, false);
        input.Handle(graphics.Ui, TextCommand.Backspace, false);
        input.Input("and again");
        Assert.True(chat.TrySubmit(out var message));
        // The line carries no name but still goes out on the whisper channel to the last target.
        Assert.Equal(new ChatSendMessage(ChatChannel.Whisper, "Bert", "and again"), message);
    }

    [Fact]
    public void GameLogout_IsAnsweredBeforeTheRosterReturns_AndTheOthersSeeThePlayerLeave()
    {
        var (leaver, ready) = Enter("lea@example.com", "Lea");
        var (stayer, _) = Enter("sam@example.com", "Sam");
        stayer.Expect(NetworkMessageId.PlayerSpawn);
        leaver.Expect(NetworkMessageId.PlayerSpawn);

        // The logout message has no fields to set, so its default value's Write serves as the
        // payload writer.
        leaver.Send(NetworkMessageId.GameLogoutRequest, default(GameLogoutMessage).Write);
        leaver.Expect(NetworkMessageId.GameLogoutResponse);
        // The client is moved to the selection stage after the response so that the roster that
        // follows is read under that stage.
        leaver.Client.SetStage(ConnectionStage.CharacterSelection);
        // The roster shows the map name from _maps and the cell where the character stood when it
        // left.
        Assert.Equal($"{_maps[ready.MapId].Name} ({ready.X}, {ready.Y})", CharacterListMessage.Read(leaver.Expect(NetworkMessageId.CharacterList)).Characters.Single().Location);
        // The remaining player is told to remove the leaver's object.
        Assert.Equal(ready.ObjectId, ObjectRemoveMessage.Read(stayer.Expect(NetworkMessageId.ObjectRemove)).ObjectId);
    }

    [Fact]
    public async Task Incident_AReportedErrorIsUploaded_AndTheReceiptClearsIt()
    {
        var player = Connect();
        player.SignIn("ida@example.com");
        // A unique file name keeps this test's stored incidents apart from any other run.
        var path = Path.Combine(Path.GetTempPath(), "privora-incidents-" + Guid.NewGuid().ToString("N") + ".json");
        var clock = DateTime.UtcNow;
        // The clock lambda reads the local variable, so changing clock later moves the reporter's
        // time.
        using var incidents = new ClientIncidentReporter(true, path, () => clock);
        // The reporter must finish loading before it takes captures.
        await incidents.Ready;

        incidents.Capture(ClientIncidentKind.Error, "Processing a Windows UI event.", new InvalidOperationException("No active world"));
        // Pump hands the pending report to the connection's send method.
        incidents.Pump(player.Client.Send);
        var receipt = ClientIncidentReceiptMessage.Read(player.Expect(NetworkMessageId.ClientIncidentReceipt));
        // The single captured error is counted once and stored.
        Assert.Equal((1, ClientIncidentReceipt.Stored), (receipt.Occurrences, receipt.Result));
        incidents.Acknowledge(receipt);
        await incidents.FlushAsync();
        // After the receipt is acknowledged and flushed, no incident file is left on disk.
        Assert.False(File.Exists(path));

        // Nothing is left to send once the pace allows the next upload.
        clock = clock.AddMinutes(2);
        incidents.Pump(player.Client.Send);
        Assert.True(player.ReceivesNothingFor(300));
    }

    private Connection Connect()
    {
        var connection = new Connection(_server);
        // Tracked so that Dispose closes it.
        _connections.Add(connection);
        return connection;
    }

    /// <summary>A new account and character, entered into the game on its start map as the client enters it.</summary>
    private (Connection Player, GameReadyMessage Ready) Enter(string account, string name)
    {
        var player = Connect();
        player.SignIn(account);
        // Every character created here has the same profile, class and gender; only the name
        // differs.
        player.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir3, CharacterClass.Wizard, CharacterGender.Female).Write);
        Assert.Equal(CharacterCreateResult.Success, CreateCharacterResponseMessage.Read(player.Expect(NetworkMessageId.CreateCharacterResponse)).Result);
        // The account is new, so the roster holds exactly the character just created.
        var character = CharacterListMessage.Read(player.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        player.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        Assert.Equal(StartGameResult.Success, StartGameResponseMessage.Read(player.Expect(NetworkMessageId.StartGameResponse)).Result);
        // The client is moved to the loading stage before the entry frames arrive, as the client
        // does after a successful start.
        player.Client.SetStage(ConnectionStage.GameLoading);
        // Each entry frame is expected in order, so a change in the server's sending order fails
        // here.
        var frames = EntryFrames.Select(messageId => (messageId, Payload: player.Expect(messageId))).ToArray();
        foreach (var change in WorldMapHistoryBatchMessage.Read(frames.First(frame => frame.messageId == NetworkMessageId.WorldMapHistoryBatch).Payload).Changes)
            _maps[change.History.MapId] = change.History;
        var snapshot = InventorySnapshotMessage.Read(frames.First(frame => frame.messageId == NetworkMessageId.InventorySnapshot).Payload);
        var ready = GameReadyMessage.Read(frames.First(frame => frame.messageId == NetworkMessageId.GameReady).Payload);
        // The inventory snapshot and GameReady must both belong to the created character.
        Assert.Equal((character.Id, character.Id), (snapshot.CharacterId, ready.CharacterId));
        // GameLoaded echoes the load id from GameReady.
        player.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        player.Client.SetStage(ConnectionStage.Game);
        // The attack and pet modes and the map's PvP state, the magic, the trade, mail and guild states, then the start map's NPC and monster.
        foreach (var messageId in new[] { NetworkMessageId.AttackModeState, NetworkMessageId.PetModeState, NetworkMessageId.PlayerPvpState, NetworkMessageId.MagicState,
                     NetworkMessageId.TradeAllowState, NetworkMessageId.MailboxSummary, NetworkMessageId.GuildSettingsState })
            player.Expect(messageId);
        // The Merchant, the Trader and the Tinker.
        for (var npc = 0; npc < 3; npc++) player.Expect(NetworkMessageId.NpcSpawn);
        // The start map's single monster spawn is the last entry message; after it, only the
        // test's own traffic arrives.
        player.Expect(NetworkMessageId.MonsterSpawn);
        return (player, ready);
    }

    /// <summary>The map's cells as the client reads them from its map file.</summary>
    private MapData Map(long mapId) =>
        MapFile.Read(File.ReadAllBytes(MapAssetPaths.GetMapPath(ClientAssetPaths.DataDirectory, _maps[mapId].Profile, _maps[mapId].FileName)));

    /// <summary>
    /// Sends the user's request; the server's result must be where the client predicted, and the
    /// watcher sees the same move.
    /// </summary>
    private static MovementResultMessage Moves(Connection walker, Connection watcher, UserObject user, MovementRequestMessage request, long timestamp)
    {
        // The request was built by the user object, with its predicted cell already applied.
        walker.Send(NetworkMessageId.MovementRequest, request.Write);
        var result = MovementResultMessage.Read(walker.Expect(NetworkMessageId.MovementResult));
        // The server must accept the request with the same sequence, and end on the cell and
        // direction the client predicted.
        Assert.Equal((request.Sequence, MovementResult.Accepted, user.Location.X, user.Location.Y, user.Direction),
            (result.Sequence, result.Result, result.X, result.Y, result.Direction));
        // The result is handed back to the user object, as the client does, before its next
        // action.
        user.Apply(result, timestamp);
        var seen = ObjectMovementMessage.Read(watcher.Expect(NetworkMessageId.ObjectMovement));
        // The watching player sees the same object, cell, direction and distance.
        Assert.Equal((user.ObjectId, result.X, result.Y, result.Direction, result.Distance), (seen.ObjectId, seen.X, seen.Y, seen.Direction, seen.Distance));
        return result;
    }

    /// <summary>The line as the chat window turns typed text into a message.</summary>
    private static void Say(GraphicsDevice graphics, Connection speaker, string text)
    {
        // A fresh window and input are made for each line, so a whisper target never carries over
        // from one call to the next.
        var input = new UiTextInputScope();
        using var chat = new ChatWindow(graphics.Ui, InterfaceLanguage.English, null, input);
        chat.OpenInput();
        input.Input(text);
        Assert.True(chat.TrySubmit(out var message));
        speaker.Send(NetworkMessageId.ChatSend, message.Write);
    }

    /// <summary>
    /// The is var pattern always matches; it only names the read message inside an expression, so
    /// the default branch is never taken.
    /// </summary>
    private static (ChatMessageType Type, string Sender, string Text) Heard(Connection listener) =>
        ChatReceivedMessage.Read(listener.Expect(NetworkMessageId.ChatReceived)) is var heard ? (heard.Type, heard.Sender, heard.Text) : default;
}
