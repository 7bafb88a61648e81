// Stand-in for the PrivoRa game server: the game-master controls. The account named by the
// --admin start option gets GameMasterStatus with IsAdmin on entering each map; its five controls
// are kept per character and answered with GameMasterStatus. Invisible: the others on the map are
// not shown the game master. MapMonsters: it sees every monster of its map, not only those in
// view. MapPlayers: it is sent the map's players (GameMasterMapPlayers) as they come, go and move.
// Immortal and Targetable are kept for the combat jobs (Character.GameMaster). A teleport (Ctrl-click
// on the map window, middle click on the minimap) moves it on its map (ForcedPlayerMovement) or to
// another (GameReady). Anyone else's control or teleport is refused with a notice.
using System.Drawing;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>The account (e-mail address) named by --admin, or null for none.</summary>
    public string? AdminAccount { get; init; }

    private bool IsAdmin(Session session) =>
        AdminAccount is not null && string.Equals(session.Account?.Email, AdminAccount, StringComparison.OrdinalIgnoreCase);

    private GameMasterStatusMessage GameMasterStatus(Session session) => session.Character!.GameMaster with { IsAdmin = true };

    /// <summary>Whether the viewer is shown the player: an invisible game master is shown to no one.</summary>
    private bool SeesPlayer(Session viewer, Session player) => !(player.Character!.GameMaster.Invisible && IsAdmin(player));

    private void ChangeGameMasterControl(Session session, GameMasterControlChangeMessage request)
    {
        if (!IsAdmin(session))
        {
            session.Log($"game-master control {request.Control} refused");
            Notice(session, "Only game masters may use the game-master controls.");
            return;
        }
        var character = session.Character!;
        var before = character.GameMaster;
        character.GameMaster = request.Control switch
        {
            GameMasterControl.Invisible => before with { Invisible = request.Enabled },
            GameMasterControl.Immortal => before with { Immortal = request.Enabled },
            GameMasterControl.Targetable => before with { Targetable = request.Enabled },
            GameMasterControl.MapMonsters => before with { RevealMapMonsters = request.Enabled },
            _ => before with { RevealMapPlayers = request.Enabled }
        };
        session.Log($"game-master {request.Control}: {request.Enabled}");
        session.Send(NetworkMessageId.GameMasterStatus, GameMasterStatus(session).Write);
        if (before.Invisible != character.GameMaster.Invisible)
            foreach (var other in OnMap(character.MapId, session))
                if (character.GameMaster.Invisible) other.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(session.ObjectId).Write);
                else other.Send(NetworkMessageId.PlayerSpawn, Spawn(session).Write);
        RefreshView(session);
        if (character.GameMaster.RevealMapPlayers && !before.RevealMapPlayers) SendMapPlayers(session);
    }

    /// <summary>On entering a map: the game master's status and, when it reveals them, the map's players.</summary>
    private void SendGameMasterStatus(Session session)
    {
        if (!IsAdmin(session)) return;
        session.Send(NetworkMessageId.GameMasterStatus, GameMasterStatus(session).Write);
        if (session.Character!.GameMaster.RevealMapPlayers) SendMapPlayers(session);
    }

    private void SendMapPlayers(Session session)
    {
        var mapId = session.Character!.MapId;
        session.Send(NetworkMessageId.GameMasterMapPlayers, new GameMasterMapPlayersMessage(mapId,
            OnMap(mapId, session).Select(other => new GameMasterMapPlayer(other.ObjectId, other.Character!.Name, other.Character.X, other.Character.Y)).ToArray()).Write);
    }

    /// <summary>A player came, went or moved on the map: the (other) game masters there who reveal its players are told.</summary>
    private void UpdateMapPlayers(long mapId, Session? player = null)
    {
        foreach (var master in OnMap(mapId, player).Where(master => master.Character!.GameMaster.RevealMapPlayers && IsAdmin(master)))
            SendMapPlayers(master);
    }

    private void Teleport(Session session, GameMasterTeleportRequestMessage request)
    {
        if (!IsAdmin(session))
        {
            session.Log("teleport refused");
            Notice(session, "Only game masters may teleport.");
            return;
        }
        var character = session.Character!;
        if (!MapCells.TryGetValue(request.MapId, out var map))
        {
            Notice(session, $"There is no map {request.MapId}.");
            return;
        }
        if (!IsInside(map, request.X, request.Y) || map.IsBlocked(request.X, request.Y) || IsOccupied(request.MapId, request.X, request.Y, session))
        {
            session.Log($"teleport to map {request.MapId} ({request.X}, {request.Y}): not an open cell");
            Notice(session, $"You cannot teleport to ({request.X}, {request.Y}).");
            return;
        }
        if (request.MapId != character.MapId)
        {
            ChangeMap(session, request.MapId, new Point(request.X, request.Y));
            return;
        }
        session.Log($"teleport to ({request.X}, {request.Y})");
        SendToOthers(session, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(session.ObjectId).Write);
        (character.X, character.Y) = (request.X, request.Y);
        session.Send(NetworkMessageId.ForcedPlayerMovement, new ForcedPlayerMovementMessage(character.X, character.Y, character.Direction, 1).Write);
        SendToOthers(session, NetworkMessageId.PlayerSpawn, Spawn(session).Write);
        RefreshView(session);
        UpdateSafeZone(session);
        UpdateMapPlayers(character.MapId, session);
    }
}
