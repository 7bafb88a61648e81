// Stand-in for the PrivoRa game server: the maps (read from the client's own map files, which the
// stand-in's build copies beside it), the monsters and NPCs that stand on them, and what each
// player sees: the NPCs and players of its map, and the monsters within ViewRange cells (all of the
// map's for a game master who reveals them). Helpers for other jobs: FindMonster(objectId),
// MonstersOn(mapId), Viewers(monster) (the players who see it: send its moves, damage, death to
// them), ShowMonster(monster) (after it appears or moves), HideMonster(monster) (when it goes),
// OnMap(mapId) (the players there), SendToMap(mapId, except, ...).
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>How far a player sees monsters, in cells on both axes.</summary>
    public const int ViewRange = 16;

    private static readonly Dictionary<long, MapData> MapCells = Content.Maps.ToDictionary(map => map.Id, map =>
        MapFile.Read(File.ReadAllBytes(MapAssetPaths.GetMapPath(Path.Combine(AppContext.BaseDirectory, "Data"), map.Profile, map.FileName))));

    /// <summary>Every monster on every map, by object id.</summary>
    private readonly Dictionary<long, Monster> _monsters = [];
    private readonly Dictionary<long, Npc> _npcs = [];

    /// <summary>Places the NPCs and the monsters of each respawn; called once at start.</summary>
    public void Populate()
    {
        foreach (var placement in Content.NpcPlacements.Where(placement => placement.Enabled))
        {
            var npc = new Npc(++_nextObjectId, Content.Npcs.Single(definition => definition.Id == placement.NpcId), placement);
            _npcs.Add(npc.ObjectId, npc);
        }
        foreach (var respawn in Content.Respawns.Where(respawn => respawn.Enabled))
            for (var count = 0; count < respawn.Count; count++)
                Place(respawn);
    }

    /// <summary>A monster of the respawn on a free cell within its range (or nearest to its point).</summary>
    private Monster? Place(RespawnDefinition respawn)
    {
        var definition = Content.Monsters.Single(monster => monster.Id == respawn.MonsterId);
        if (FindFreeCell(respawn.MapId, respawn.X, respawn.Y) is not { } cell) return null;
        var monster = new Monster
        {
            ObjectId = ++_nextObjectId, Definition = definition, Respawn = respawn, MapId = respawn.MapId,
            X = cell.X, Y = cell.Y, Direction = respawn.Direction ?? MapDirection.Down, Health = definition.Health
        };
        _monsters.Add(monster.ObjectId, monster);
        return monster;
    }

    public Monster? FindMonster(long objectId) => _monsters.GetValueOrDefault(objectId);

    public IEnumerable<Monster> MonstersOn(long mapId) => _monsters.Values.Where(monster => monster.MapId == mapId);

    /// <summary>The players in the game on the map.</summary>
    private IEnumerable<Session> OnMap(long mapId, Session? except = null) =>
        Playing(except).Where(session => session.Character!.MapId == mapId);

    /// <summary>Sends to the players on the map (but the one excepted).</summary>
    private void SendToMap(long mapId, Session? except, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        foreach (var other in OnMap(mapId, except))
            other.Send(messageId, write);
    }

    /// <summary>What a player who arrives on the map sees there: its NPCs, monsters, the other players and the floor items.</summary>
    private IEnumerable<(NetworkMessageId MessageId, Action<PacketWriter> Write)> View(Session viewer)
    {
        var mapId = viewer.Character!.MapId;
        foreach (var npc in _npcs.Values.Where(npc => npc.Placement.MapId == mapId))
            yield return (NetworkMessageId.NpcSpawn, npc.Spawn().Write);
        foreach (var monster in viewer.SeenMonsters.Select(FindMonster).OfType<Monster>())
            yield return (NetworkMessageId.MonsterSpawn, monster.Spawn().Write);
        foreach (var other in OnMap(mapId, viewer).Where(other => SeesPlayer(viewer, other)))
            yield return (NetworkMessageId.PlayerSpawn, Spawn(other).Write);
        foreach (var floorItem in _floorItems.Where(floorItem => floorItem.MapId == mapId))
            yield return (NetworkMessageId.FloorItemSpawn, FloorSpawn(floorItem).Write);
    }

    private bool Sees(Session viewer, Monster monster) =>
        viewer.Character is { } character && monster.MapId == character.MapId
        && (character.GameMaster.RevealMapMonsters && IsAdmin(viewer)
            || Math.Max(Math.Abs(monster.X - character.X), Math.Abs(monster.Y - character.Y)) <= ViewRange);

    /// <summary>Which monsters the player sees now (after GameLoaded), without telling it.</summary>
    private void Look(Session session) =>
        session.SeenMonsters.UnionWith(MonstersOn(session.Character!.MapId).Where(monster => Sees(session, monster)).Select(monster => monster.ObjectId));

    /// <summary>After the player moved: the monsters that came into view spawn, those out of it are removed.</summary>
    private void RefreshView(Session session)
    {
        if (session.Stage != ConnectionStage.Game) return;
        foreach (var objectId in session.SeenMonsters.ToArray())
            if (FindMonster(objectId) is not { } monster || !Sees(session, monster))
            {
                session.SeenMonsters.Remove(objectId);
                session.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(objectId).Write);
            }
        foreach (var monster in MonstersOn(session.Character!.MapId).Where(monster => !session.SeenMonsters.Contains(monster.ObjectId) && Sees(session, monster)).ToArray())
        {
            session.SeenMonsters.Add(monster.ObjectId);
            session.Send(NetworkMessageId.MonsterSpawn, monster.Spawn().Write);
        }
    }

    /// <summary>The players who see the monster.</summary>
    public IEnumerable<Session> Viewers(Monster monster) => Playing().Where(session => session.SeenMonsters.Contains(monster.ObjectId));

    /// <summary>After a monster appeared or moved: it spawns for the players it came in view of, and goes for those it left.</summary>
    public void ShowMonster(Monster monster)
    {
        foreach (var session in Playing().Where(session => session.SeenMonsters.Contains(monster.ObjectId) != Sees(session, monster)))
            RefreshView(session);
    }

    /// <summary>The monster leaves the world: its viewers see it go.</summary>
    public void HideMonster(Monster monster)
    {
        _monsters.Remove(monster.ObjectId);
        foreach (var session in Playing().Where(session => session.SeenMonsters.Remove(monster.ObjectId)))
            session.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(monster.ObjectId).Write);
    }

    /// <summary>Players, live monsters and NPCs block a cell, as the client's movement prediction counts them.</summary>
    private bool IsOccupied(long mapId, int x, int y, Session? except) =>
        _sessions.Any(session => session != except && session.Character is { } other && other.MapId == mapId && other.X == x && other.Y == y)
        || _monsters.Values.Any(monster => monster.MapId == mapId && !monster.Dead && monster.X == x && monster.Y == y)
        || _npcs.Values.Any(npc => npc.Placement.MapId == mapId && npc.Placement.X == x && npc.Placement.Y == y);

    private static bool IsInside(MapData map, int x, int y) => x >= 0 && y >= 0 && x < map.Width && y < map.Height;

    /// <summary>The nearest open, unoccupied cell, searching square rings around the wanted one.</summary>
    private Point? FindFreeCell(long mapId, int x, int y)
    {
        var map = MapCells[mapId];
        for (var radius = 0; radius < Math.Max(map.Width, map.Height); radius++)
            for (var dy = -radius; dy <= radius; dy++)
                for (var dx = -radius; dx <= radius; dx++)
                {
                    int cellX = x + dx, cellY = y + dy;
                    if ((Math.Abs(dx) == radius || Math.Abs(dy) == radius) && IsInside(map, cellX, cellY)
                        && !map.IsBlocked(cellX, cellY) && !IsOccupied(mapId, cellX, cellY, null))
                        return new Point(cellX, cellY);
                }
        return null;
    }
}
