// Stand-in for the PrivoRa game server: the maps (read from the client's own map files, which the
// stand-in's build copies beside it), the monsters and NPCs that stand on them, and what each
// player sees: everything on its own map. Helpers for other jobs: FindMonster(objectId),
// MonstersOn(mapId), OnMap(mapId) (the players there), SendToMap(mapId, except, ...) (to those
// players, and their observers).
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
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

    /// <summary>What a player who arrives on the map sees there: its NPCs, monsters and the other players.</summary>
    private IEnumerable<(NetworkMessageId MessageId, Action<PacketWriter> Write)> View(long mapId, Session viewer)
    {
        foreach (var npc in _npcs.Values.Where(npc => npc.Placement.MapId == mapId))
            yield return (NetworkMessageId.NpcSpawn, npc.Spawn().Write);
        foreach (var monster in MonstersOn(mapId))
            yield return (NetworkMessageId.MonsterSpawn, monster.Spawn().Write);
        foreach (var other in OnMap(mapId, viewer).Where(other => SeesPlayer(viewer, other)))
            yield return (NetworkMessageId.PlayerSpawn, Spawn(other).Write);
    }

    /// <summary>Whether the viewer is shown the other player.</summary>
    private static bool SeesPlayer(Session viewer, Session player) => true;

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
