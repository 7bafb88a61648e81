// Stand-in for the PrivoRa game server: the portals made from Content's movements (each side of a
// movement is one portal), and taking a player to another map: the players left behind see it
// go, and the player loads the other map from a new GameReady.
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>Side Map1 leads from Map1's points to Map2, side Map2 back (unless the movement is one way).</summary>
    private static MovementPortal[] Portals => _portals ??= Content.Movements.SelectMany(movement => (MovementPortal[])
    [
        new(new(movement.Id, MovementSide.Map1), movement.Map1Id, movement.Map2Id, movement.Map1Icon, movement.RequiredLevel,
            movement.Map1Points, Landings(movement, movement.Map2Id, movement.Map2Points)),
        .. movement.OneWay ? [] : (MovementPortal[])
        [
            new(new(movement.Id, MovementSide.Map2), movement.Map2Id, movement.Map1Id, movement.Map2Icon, movement.RequiredLevel,
                movement.Map2Points, Landings(movement, movement.Map1Id, movement.Map1Points))
        ]
    ]).ToArray();
    private static MovementPortal[]? _portals;

    /// <summary>
    /// Where a traveller may land: the points themselves (Exact), or the open cells around them
    /// that are no portal (Perimeter).
    /// </summary>
    private static MovementPoint[] Landings(MovementDefinition movement, long mapId, MovementPoint[] points)
    {
        if (movement.DestinationMode == MovementDestinationMode.Exact) return points;
        var map = MapCells[mapId];
        var portalCells = Content.Movements.SelectMany(other => (other.Map1Id == mapId ? other.Map1Points : [])
            .Concat(other.Map2Id == mapId ? other.Map2Points : [])).ToHashSet();
        return points.SelectMany(point => Enum.GetValues<MapDirection>().Select(MovementRules.GetOffset)
                .Select(offset => new MovementPoint(point.X + offset.X, point.Y + offset.Y)))
            .Where(cell => IsInside(map, cell.X, cell.Y) && !map.IsBlocked(cell.X, cell.Y) && !portalCells.Contains(cell))
            .Distinct().ToArray();
    }

    /// <summary>The portal whose source points hold the cell, if any.</summary>
    private static MovementPortal? PortalAt(long mapId, int x, int y) =>
        Portals.Where(portal => portal.SourceMapId == mapId && portal.SourcePoints.Contains(new MovementPoint(x, y)))
            .Select(portal => (MovementPortal?)portal).FirstOrDefault();

    /// <summary>The free landing cell of the portal nearest its first landing point.</summary>
    private Point? Landing(MovementPortal portal) =>
        portal.ExitPoints.Where(point => !IsOccupied(portal.DestinationMapId, point.X, point.Y, null))
            .Select(point => (Point?)new Point(point.X, point.Y)).FirstOrDefault()
        ?? FindFreeCell(portal.DestinationMapId, portal.ExitPoints[0].X, portal.ExitPoints[0].Y);

    /// <summary>
    /// Takes the player to a cell of another map: it leaves the view of the players there, then
    /// loads the other map as on entering (GameReady, then GameLoaded shows it that map's view).
    /// </summary>
    private void ChangeMap(Session session, long mapId, Point cell)
    {
        var character = session.Character!;
        var left = character.MapId;
        SendToOthers(session, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(session.ObjectId).Write);
        Dismiss(session, toOwner: false);
        (character.MapId, character.X, character.Y) = (mapId, cell.X, cell.Y);
        session.SeenMonsters.Clear();
        session.LoadId = ++_nextLoadId;
        session.Stage = ConnectionStage.GameLoading;
        session.Log($"to map {mapId} ({cell.X}, {cell.Y})");
        session.Send(NetworkMessageId.GameReady, Ready(session, session.LoadId).Write);
        SendSafeZone(session);
        UpdateMapPlayers(left, session);
    }
}
