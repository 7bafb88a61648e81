/*
 * Starts a StandInServer with an admin account and drives it through Connection objects, checking
 * what it sends against the client's caches, map files, movement prediction and travel planner.
 * Enter signs in, creates and starts a character, and feeds the entry frames into
 * WorldKnowledgeCache and MonsterKnowledgeCache. Next then reads later frames strictly in order,
 * failing on any frame not named. Each connection Enter opens is kept so that Dispose can close it
 * before the server.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// The stand-in game server's world against the client's own code: its knowledge read by the
/// client's caches, its map files read as the client reads them, the user's movement prediction
/// and the client's travel planner; the game master is the account named by --admin.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class StandInWorldTests : IDisposable
{
    private const string Admin = "gm@example.com";
    /// <summary>
    /// 0.7 s in Stopwatch ticks, multiplied before dividing so the integer division loses at most a
    /// fraction of a tick. Each simulated step advances the clock by this much before TryMove.
    /// </summary>
    private static readonly long Step = Stopwatch.Frequency * 7 / 10;
    private readonly StandInServer _server = new("--admin", Admin);
    /// <summary>
    /// Filled by Enter and emptied by nothing; Dispose closes each connection before the server it
    /// talks to.
    /// </summary>
    private readonly List<Connection> _connections = [];

    public void Dispose()
    {
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
    }

    [Fact]
    public void Entering_TellsTheWorldAsTheClientsCachesKeepIt_ThenShowsTheMapsNpcAndMonstersByName()
    {
        var anna = Enter("ann@example.com", "Anna");

        // The world knowledge names two maps, one of them the map the character entered on.
        var maps = anna.World.Histories.Select(history => history.MapId).ToArray();
        Assert.Contains(anna.Ready.MapId, maps);
        Assert.Equal(2, maps.Length);
        // One portal each way, each landing on open cells of the other map's file.
        var portals = anna.World.Portals.ToArray();
        Assert.Equal(2, portals.Length);
        // Looks for the reverse of the first portal, so the pair links the two maps both ways.
        Assert.Contains(portals, portal => portal.SourceMapId == portals[0].DestinationMapId && portal.DestinationMapId == portals[0].SourceMapId);
        foreach (var portal in portals)
            Assert.All(portal.ExitPoints, point => Assert.False(Map(anna, portal.DestinationMapId).IsBlocked(point.X, point.Y)));
        // Every known map has at least one known monster.
        Assert.All(maps, mapId => Assert.Contains(anna.World.MapMonsters, monster => monster.MapId == mapId));

        var npc = NpcSpawnMessage.Read(anna.Npc);
        var placement = anna.World.NpcPlacements.Single(value => value.PlacementId == npc.PlacementId);
        Assert.Equal((placement.PlacementId, placement.Name, placement.MapId), (npc.PlacementId, npc.Name, anna.Ready.MapId));
        Assert.NotEqual(0, placement.TownSafeZoneId);
        var monster = MonsterSpawnMessage.Read(anna.Monster);
        // The monster cache, filled only from the entry frames, already knows the spawned
        // monster's name.
        Assert.False(string.IsNullOrWhiteSpace(anna.Monsters.GetDefinition(monster.MonsterId).Basic!.Value.Name));
    }

    [Fact]
    public void Travel_APointOnTheOtherMap_IsPlannedThroughThePortal_WalkedThere_AndTheFieldIsLoadedAtTheExit()
    {
        var anna = Enter("ann@example.com", "Anna");
        var bert = Enter("bert@example.com", "Bert");
        // Anna is told of Bert's arrival first; consuming it here keeps it from failing a later
        // Next.
        Next(anna, NetworkMessageId.PlayerSpawn);
        var field = anna.World.Histories.Single(history => history.MapId != anna.Ready.MapId);
        using var maps = new MapCollisionCache(ClientAssetPaths.DataDirectory);
        using var diagnostics = new MapTravelDiagnostics();
        var planner = new MapTravelPlanner(maps, diagnostics);
        // Plans from Anna's entry cell to a goal on the field map and returns null when TryPlan
        // fails. Bert's entry cell goes in as the extra point, the same cell the walk below treats
        // as occupied.
        MapTravelPlan? Plan(Point goal) =>
            planner.TryPlan(new MapTravelPlanRequest(anna.World.NavigationRevision, anna.Ready.MapId, new Point(anna.Ready.X, anna.Ready.Y),
                new MapTravelGoal(field.MapId, goal, false, MapTravelGoalSource.Manual), 1, [.. anna.World.Histories], [.. anna.World.Portals],
                [new Point(Spawned(bert).X, Spawned(bert).Y)]), CancellationToken.None, 1, "test", out var plan) ? plan : null;

        // A point beyond the map is brought onto it, to the nearest open cell inside the blocked border.
        Assert.Equal(new Point(38, 38), Plan(new Point(500, 500))!.ResolvedDestination);
        // The route runs through exactly two segments: the town, then the field.
        var plan = Plan(new Point(30, 24))!;
        Assert.Equal([anna.Ready.MapId, field.MapId], plan.Segments.Select(segment => segment.MapId));
        // The plan names the portal it will use; its key must match exactly one known portal.
        var portal = anna.World.Portals.Single(value => value.Key == plan.CurrentPortal);

        // Each step of the route is accepted where the client predicts it; the last one is the portal.
        var user = User(anna.Ready);
        var town = Map(anna, anna.Ready.MapId);
        var now = Stopwatch.GetTimestamp();
        MovementResultMessage result = default;
        // The route's first cell is the start, so only the cells after it are walked.
        foreach (var cell in plan.CurrentRoute.Skip(1))
        {
            var offset = new Point(cell.X - user.Location.X, cell.Y - user.Location.Y);
            // Finds the one direction whose offset reaches the next cell; Single fails if a route
            // step is not such a move.
            var direction = Enum.GetValues(typeof(MapDirection)).Cast<MapDirection>().Single(value => MovementRules.GetOffset(value) == offset);
            // Bert's entry cell is reported as occupied, and each step is stamped one Step after
            // the previous one.
            Assert.True(user.TryMove(town, (x, y) => x == Spawned(bert).X && y == Spawned(bert).Y, direction, false, now += Step, out var request));
            anna.Connection.Send(NetworkMessageId.MovementRequest, request.Write);
            // Crossing the town's safe-zone edge can bring a SafeZoneAccess frame first, so it is
            // passed over.
            result = MovementResultMessage.Read(Next(anna, NetworkMessageId.MovementResult, NetworkMessageId.SafeZoneAccess));
            Assert.Equal((MovementResult.Accepted, cell), (result.Result, new Point(result.X, result.Y)));
            // Feeding the server's answer back keeps the user's location current for the next
            // offset.
            user.Apply(result, now);
        }
        // The last accepted cell is one of the portal's source cells, and the server announces the
        // map change.
        Assert.True(result.PortalTransitionExpected);
        Assert.Contains(new MovementPoint(result.X, result.Y), portal.SourcePoints);

        // GameReady for the field places Anna on one of the portal's exit cells.
        var ready = GameReadyMessage.Read(Next(anna, NetworkMessageId.GameReady));
        Assert.Equal(field.MapId, ready.MapId);
        Assert.Contains(new MovementPoint(ready.X, ready.Y), portal.ExitPoints);
        // Bert sees Anna removed; spawns and movements arriving before that are passed over.
        Assert.Equal(anna.Ready.ObjectId, ObjectRemoveMessage.Read(Next(bert, NetworkMessageId.ObjectRemove, NetworkMessageId.PlayerSpawn, NetworkMessageId.ObjectMovement)).ObjectId);
        // The client stage is set to GameLoading before reading the field's loading frames, as
        // Enter does for the first map.
        anna.Connection.Client.SetStage(ConnectionStage.GameLoading);
        // The field has no safe-zone areas, so services are closed there.
        Assert.Empty(SafeZoneGeometryMessage.Read(Next(anna, NetworkMessageId.SafeZoneGeometry)).Areas);
        Assert.False(SafeZoneAccessMessage.Read(Next(anna, NetworkMessageId.SafeZoneAccess)).CanUseServices);
        // Answering with the load id from GameReady completes the map change.
        anna.Connection.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        anna.Connection.Client.SetStage(ConnectionStage.Game);
        // The field's monsters within view appear; the town's hen is gone with the town.
        var seen = MonsterSpawnMessage.Read(Next(anna, NetworkMessageId.MonsterSpawn));
        Assert.Contains(new KnownMapMonster(field.MapId, seen.MonsterId), anna.World.MapMonsters);
        // The first monster shown lies at most 16 cells away on either axis.
        Assert.InRange(Math.Max(Math.Abs(seen.X - ready.X), Math.Abs(seen.Y - ready.Y)), 0, 16);
    }

    [Fact]
    public void SafeZone_ServicesOpenInsideTheNpcsZone_AndCloseOnceTheCharacterStepsOut()
    {
        var anna = Enter("ann@example.com", "Anna");
        // Anna enters inside the NPC's single safe zone.
        Assert.True(anna.SafeZone.CanUseServices);
        var area = Assert.Single(anna.Geometry.Areas);
        Assert.Equal(anna.Ready.MapId, anna.Geometry.MapId);

        var user = User(anna.Ready);
        var map = Map(anna, anna.Ready.MapId);
        var now = Stopwatch.GetTimestamp();
        // Next is given no extra ids here, so a SafeZoneAccess frame arriving before a step's
        // MovementResult fails the walk. That proves access does not change while Anna is still
        // inside.
        void Walk(MapDirection direction)
        {
            Assert.True(user.TryMove(map, (_, _) => false, direction, false, now += Step, out var request));
            anna.Connection.Send(NetworkMessageId.MovementRequest, request.Write);
            user.Apply(MovementResultMessage.Read(Next(anna, NetworkMessageId.MovementResult)), now);
        }
        // Walking down, the access changes only on leaving the zone (more than Size cells from its point).
        while (user.Location.Y <= area.Y + area.Size) Walk(MapDirection.Down);
        // The access change arrives after the movement result of the step that left.
        Assert.False(SafeZoneAccessMessage.Read(Next(anna, NetworkMessageId.SafeZoneAccess)).CanUseServices);
        Walk(MapDirection.Up);
        // One step back is inside again, and services reopen.
        Assert.True(SafeZoneAccessMessage.Read(Next(anna, NetworkMessageId.SafeZoneAccess)).CanUseServices);
    }

    [Fact]
    public void GameMaster_TheControlsAreKeptAndAct_TheTeleportChecksTheCell_AndAnyoneElseIsRefused()
    {
        var master = Enter(Admin, "Gamma");
        // The admin account is sent its game-master status on entering, visible by default.
        var status = GameMasterStatusMessage.Read(Next(master, NetworkMessageId.GameMasterStatus));
        Assert.Equal((true, false), (status.IsAdmin, status.Invisible));
        var pia = Enter("pia@example.com", "Pia");
        // Pia sees Gamma already on the map; Gamma is then told of Pia.
        Assert.Equal("Gamma", PlayerSpawnMessage.Read(Next(pia, NetworkMessageId.PlayerSpawn)).Name);
        Next(master, NetworkMessageId.PlayerSpawn);

        // Invisible: the others see the master go; MapPlayers: the master is told who is on the map.
        Assert.True(Control(master, GameMasterControl.Invisible, true).Invisible);
        Assert.Equal(master.Ready.ObjectId, ObjectRemoveMessage.Read(Next(pia, NetworkMessageId.ObjectRemove)).ObjectId);
        Assert.True(Control(master, GameMasterControl.MapPlayers, true).RevealMapPlayers);
        // The list names only the other player, not the master.
        Assert.Equal("Pia", Assert.Single(GameMasterMapPlayersMessage.Read(Next(master, NetworkMessageId.GameMasterMapPlayers)).Players).Name);

        // A cell taken by the NPC is refused; an open one moves the master on its map, and another map loads.
        var npc = master.World.NpcPlacements.Single(placement => placement.Name == "Merchant");
        // The NPC's cell counts as taken, so the teleport is refused with a chat line.
        Teleport(master, npc.MapId, npc.X, npc.Y);
        Assert.Equal($"You cannot teleport to ({npc.X}, {npc.Y}).", ChatReceivedMessage.Read(Next(master, NetworkMessageId.ChatReceived)).Text);
        // Two cells along on the same map is expected to be open, and gives a forced movement
        // rather than a map load.
        Teleport(master, npc.MapId, npc.X + 2, npc.Y);
        Assert.Equal((npc.X + 2, npc.Y), ForcedPlayerMovementMessage.Read(Next(master, NetworkMessageId.ForcedPlayerMovement)) is var forced ? (forced.X, forced.Y) : default);
        var field = master.World.Histories.Single(history => history.MapId != npc.MapId).MapId;
        // Another map gives a full GameReady. A map-players update may come first, since
        // MapPlayers is on.
        Teleport(master, field, 30, 30);
        Assert.Equal((field, 30, 30), GameReadyMessage.Read(Next(master, NetworkMessageId.GameReady, NetworkMessageId.GameMasterMapPlayers)) is var ready ? (ready.MapId, ready.X, ready.Y) : default);
        // Pia, left on the town map, is sent nothing about the invisible master leaving.
        Assert.True(pia.Connection.ReceivesNothingFor(300));

        // The same requests from an ordinary player are each refused by a chat message.
        Teleport(pia, field, 30, 31);
        Assert.Equal("Only game masters may teleport.", ChatReceivedMessage.Read(Next(pia, NetworkMessageId.ChatReceived)).Text);
        pia.Connection.Send(NetworkMessageId.GameMasterControlChange, new GameMasterControlChangeMessage(GameMasterControl.Invisible, true).Write);
        Assert.Equal("Only game masters may use the game-master controls.", ChatReceivedMessage.Read(Next(pia, NetworkMessageId.ChatReceived)).Text);
    }

    /// <summary>One entered player: its connection, its GameReady, its knowledge, and what it was first sent.</summary>
    private sealed class Player(Connection connection, GameReadyMessage ready, WorldKnowledgeCache world, MonsterKnowledgeCache monsters,
        SafeZoneGeometryMessage geometry, SafeZoneAccessMessage safeZone, byte[] npc, byte[] monster)
    {
        public Connection Connection { get; } = connection;
        public GameReadyMessage Ready { get; } = ready;
        public WorldKnowledgeCache World { get; } = world;
        public MonsterKnowledgeCache Monsters { get; } = monsters;
        public SafeZoneGeometryMessage Geometry { get; } = geometry;
        public SafeZoneAccessMessage SafeZone { get; } = safeZone;
        public byte[] Npc { get; } = npc;
        public byte[] Monster { get; } = monster;
    }

    /// <summary>A new account and character entered into the game, its knowledge kept as MainForm keeps it.</summary>
    private Player Enter(string account, string name)
    {
        // Kept at once, so Dispose closes it even if a later step fails.
        var connection = new Connection(_server);
        _connections.Add(connection);
        connection.SignIn(account);
        connection.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir2, CharacterClass.Warrior, CharacterGender.Male).Write);
        connection.Expect(NetworkMessageId.CreateCharacterResponse);
        var character = CharacterListMessage.Read(connection.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        // The new account has exactly one character, and that character is started.
        connection.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        connection.Expect(NetworkMessageId.StartGameResponse);
        // The stage is GameLoading while the entry frames arrive, and becomes Game only after
        // GameLoaded is sent.
        connection.Client.SetStage(ConnectionStage.GameLoading);
        var world = new WorldKnowledgeCache();
        var monsters = new MonsterKnowledgeCache(KnowledgeGrade.Details);
        // One entry per distinct id; an id repeated in EntryFrames keeps its last payload.
        var frames = GameFlowTests.EntryFrames.Distinct().ToDictionary(messageId => messageId, _ => Array.Empty<byte>());
        // Entry frames are expected in exactly the listed order. Each knowledge frame goes to its
        // cache as it arrives, so Begin, the batches and Complete reach the cache in the server's
        // order.
        foreach (var messageId in GameFlowTests.EntryFrames)
        {
            var payload = frames[messageId] = connection.Expect(messageId);
            switch (messageId)
            {
                case NetworkMessageId.WorldKnowledgeBegin: world.Begin(WorldKnowledgeBeginMessage.Read(payload)); break;
                case NetworkMessageId.WorldMapHistoryBatch: world.Apply(WorldMapHistoryBatchMessage.Read(payload)); break;
                case NetworkMessageId.WorldPortalChunk: world.Apply(WorldPortalChunkMessage.Read(payload)); break;
                case NetworkMessageId.WorldNpcPlacementBatch: world.Apply(WorldNpcPlacementBatchMessage.Read(payload)); break;
                case NetworkMessageId.WorldMapMonsterBatch: world.Apply(WorldMapMonsterBatchMessage.Read(payload)); break;
                case NetworkMessageId.WorldKnowledgeReady: world.Complete(WorldKnowledgeReadyMessage.Read(payload)); break;
                case NetworkMessageId.MonsterKnowledgeBegin: monsters.Begin(MonsterKnowledgeBeginMessage.Read(payload)); break;
                case NetworkMessageId.MonsterDefinitionBatch: monsters.Apply(MonsterDefinitionBatchMessage.Read(payload)); break;
                case NetworkMessageId.MonsterKnowledgeReady: monsters.Complete(MonsterKnowledgeReadyMessage.Read(payload)); break;
            }
        }
        var ready = GameReadyMessage.Read(frames[NetworkMessageId.GameReady]);
        connection.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        connection.Client.SetStage(ConnectionStage.Game);
        // State messages that follow the load, read in this order and discarded.
        foreach (var messageId in new[] { NetworkMessageId.AttackModeState, NetworkMessageId.PetModeState, NetworkMessageId.PlayerPvpState, NetworkMessageId.MagicState,
                     NetworkMessageId.TradeAllowState, NetworkMessageId.MailboxSummary, NetworkMessageId.GuildSettingsState })
            connection.Expect(messageId);
        // Three NPCs spawn after those states; only the first one's payload is kept.
        var npc = connection.Expect(NetworkMessageId.NpcSpawn);
        // The Trader and the Tinker, for town work.
        connection.Expect(NetworkMessageId.NpcSpawn);
        connection.Expect(NetworkMessageId.NpcSpawn);
        // The entry's monster spawn is read last, after the NPCs.
        return new Player(connection, ready, world, monsters, SafeZoneGeometryMessage.Read(frames[NetworkMessageId.SafeZoneGeometry]),
            SafeZoneAccessMessage.Read(frames[NetworkMessageId.SafeZoneAccess]), npc, connection.Expect(NetworkMessageId.MonsterSpawn));
    }

    /// <summary>Where the player stood when it entered.</summary>
    private static Point Spawned(Player player) => new(player.Ready.X, player.Ready.Y);

    /// <summary>The map as the client reads it: the file its world knowledge names.</summary>
    private static MapData Map(Player player, long mapId)
    {
        // Resolves the file through the history's profile and file name under the client's data
        // directory.
        var history = player.World.GetHistory(mapId);
        return MapFile.Read(File.ReadAllBytes(MapAssetPaths.GetMapPath(ClientAssetPaths.DataDirectory, history.Profile, history.FileName)));
    }

    /// <summary>
    /// A user object built only for movement prediction, with no audio and a callback that does
    /// nothing; its cell and facing come from GameReady.
    /// </summary>
    private static UserObject User(GameReadyMessage ready) =>
        new(ready.ObjectId, ready.CharacterId, ready.CharacterName,
            new CharacterAppearance(ready.Profile, ready.Class, ready.Gender, ready.Hair, 0, 0, 0, 0, 0, 0, 0),
            new PlayerAudioSet(new Dictionary<PlayerAudioName, RuntimeAudio>(), (_, _) => default, _ => null, [], default, true, 0),
            (_, _) => { }, new Point(ready.X, ready.Y), ready.Direction, 20, 20, 10, 10, 1, 0, 100, Stopwatch.GetTimestamp());

    /// <summary>
    /// Sends the change and returns the status the server answers with; any other frame arriving
    /// first fails.
    /// </summary>
    private static GameMasterStatusMessage Control(Player player, GameMasterControl control, bool enabled)
    {
        player.Connection.Send(NetworkMessageId.GameMasterControlChange, new GameMasterControlChangeMessage(control, enabled).Write);
        return GameMasterStatusMessage.Read(Next(player, NetworkMessageId.GameMasterStatus));
    }

    /// <summary>
    /// Only sends; the caller reads the server's answer.
    /// </summary>
    private static void Teleport(Player player, long mapId, int x, int y) =>
        player.Connection.Send(NetworkMessageId.GameMasterTeleportRequest, new GameMasterTeleportRequestMessage(mapId, x, y).Write);

    /// <summary>The next frame of the given message, passing over only the messages named.</summary>
    private static byte[] Next(Player player, NetworkMessageId messageId, params NetworkMessageId[] passing)
    {
        // Reads event by event; any event other than a received server frame fails the test.
        while (true)
        {
            var frame = Assert.IsType<ServerFrameReceived>(player.Connection.NextEvent()).Frame;
            if (frame.MessageId == messageId) return frame.Payload;
            // Automatic play's town snapshot follows each step into or out of a zone, and each map.
            if (frame.MessageId != NetworkMessageId.AutoTownSettingsSnapshot) Assert.Contains(frame.MessageId, passing);
        }
    }
}
