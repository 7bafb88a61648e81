// Stand-in for the PrivoRa game server: entering the world (map 0, the client's built-in open map),
// movement resolved with the shared MovementRules, the answers to the other sequenced actions,
// leaving the world, and the client's incident reports.
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>Map 0: 100 by 100 cells and none blocked, as the client builds it (VoidMap).</summary>
    private static readonly MapData VoidMap = new(100, 100, new MapCell[100 * 100]);
    private const int BagCapacity = 40;

    private void StartGame(Session session, StartGameRequestMessage request)
    {
        var character = session.Account!.Characters.FirstOrDefault(value => value.Id == request.CharacterId);
        StartGameResult result = character is null ? StartGameResult.CharacterNotFound
            : character.Session is not null && !request.Force ? StartGameResult.CharacterInUse
            : StartGameResult.Success;
        if (result == StartGameResult.Success && character!.Session is { } holder)
        {
            // Taking over: the connection that plays the character is told why and closed.
            holder.Send(NetworkMessageId.Disconnect, new DisconnectMessage(DisconnectReason.CharacterTakenOver, "The character was taken over from another connection.").Write);
            LeaveWorld(holder);
            holder.Close(immediately: false);
        }
        Point? start = result == StartGameResult.Success ? FindFreeCell(character!.X, character.Y) : null;
        if (result == StartGameResult.Success && start is null) result = StartGameResult.StartPointUnavailable;
        session.Log($"start game {request.CharacterId}{(request.Force ? " (force)" : "")}: {result}");
        session.Send(NetworkMessageId.StartGameResponse, new StartGameResponseMessage(result).Write);
        if (result != StartGameResult.Success) return;

        (character!.X, character.Y) = (start!.Value.X, start.Value.Y);
        character.Session = session;
        session.Character = character;
        session.ObjectId = ++_nextObjectId;
        session.LoadId = ++_nextLoadId;
        session.Stage = ConnectionStage.GameLoading;
        session.Send(NetworkMessageId.InventorySnapshot, Inventory(character).Write);
        session.Send(NetworkMessageId.GameReady, Ready(session, session.LoadId).Write);
        session.Send(NetworkMessageId.PlayerStats, Stats().Write);
        session.Send(NetworkMessageId.ObservableState, ObservableState(character).Write);
        session.Send(NetworkMessageId.GroupAllowState, new GroupAllowStateMessage(character.AllowGroup).Write);
    }

    private void GameLoaded(Session session, GameLoadedMessage message)
    {
        if (message.LoadId != session.LoadId) throw new InvalidDataException("GameLoaded names another load.");
        session.Stage = ConnectionStage.Game;
        SendQuickBuyTargets(session);
        // The newcomer sees everyone already on the map, and everyone sees the newcomer.
        foreach (var other in Playing(session))
        {
            session.Send(NetworkMessageId.PlayerSpawn, Spawn(other).Write);
            other.Send(NetworkMessageId.PlayerSpawn, Spawn(session).Write);
        }
    }

    private void Move(Session session, MovementRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        MovementResultMessage result;
        if (request.Distance == MovementRules.TurnDistance)
        {
            character.Direction = request.Direction;
            result = new(request.Sequence, MovementResult.Accepted, character.X, character.Y, character.Direction, 0);
        }
        else if (MovementRules.TryResolvePlayerInput(VoidMap, (x, y) => IsOccupied(x, y, session), character.X, character.Y,
            request.Direction, request.Distance, out var direction, out var distance, out var destination))
        {
            (character.X, character.Y, character.Direction) = (destination.X, destination.Y, direction);
            result = new(request.Sequence, MovementResult.Accepted, character.X, character.Y, direction, distance);
        }
        else
            result = new(request.Sequence, MovementResult.Corrected, character.X, character.Y, character.Direction, 0);
        session.Send(NetworkMessageId.MovementResult, result.Write);
        if (result.Result == MovementResult.Accepted)
            Broadcast(session, NetworkMessageId.ObjectMovement,
                new ObjectMovementMessage(session.ObjectId, character.X, character.Y, character.Direction, result.Distance, false).Write);
        CheckNpcRange(session);
    }

    /// <summary>A swing at the air: there is nothing to hit on map 0, and no magic is learned.</summary>
    private void Attack(Session session, AttackRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var accepted = request.Magic == MagicType.None;
        if (accepted && character.Direction != request.Direction)
        {
            character.Direction = request.Direction;
            Broadcast(session, NetworkMessageId.ObjectMovement,
                new ObjectMovementMessage(session.ObjectId, character.X, character.Y, character.Direction, 0, false).Write);
        }
        session.Send(NetworkMessageId.AttackResult, new AttackResultMessage(request.Sequence,
            accepted ? AttackResult.Accepted : AttackResult.Corrected, character.X, character.Y, character.Direction,
            CombatElement.None, MagicType.None, false).Write);
    }

    private void CastMagic(Session session, MagicCastRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        session.Send(NetworkMessageId.MagicCastResult, new MagicCastResultMessage(request.Sequence, MagicCastResult.Unavailable,
            request.Magic, character.X, character.Y, character.Direction, 0, 0).Write);
    }

    private void ChargeMagic(Session session, MagicChargeRequestMessage request)
    {
        if (session.Stage == ConnectionStage.Game)
            session.Send(NetworkMessageId.MagicChargeResult, new MagicChargeResultMessage(request.RequestId, MagicChargeResult.Unavailable, request.Magic, 0).Write);
    }

    /// <summary>Nothing lies on map 0 to harvest.</summary>
    private void Harvest(Session session, HarvestRequestMessage request)
    {
        if (session.Stage == ConnectionStage.Game)
            session.Send(NetworkMessageId.HarvestResult, new HarvestResultMessage(request.Sequence, HarvestResult.Corrected,
                session.Character!.X, session.Character.Y, session.Character.Direction).Write);
    }

    private void Mine(Session session, MiningRequestMessage request)
    {
        if (session.Stage == ConnectionStage.Game)
            session.Send(NetworkMessageId.MiningResult, new MiningResultMessage(request.Sequence, MiningResult.Unavailable,
                session.Character!.X, session.Character.Y, session.Character.Direction).Write);
    }

    private void ToggleMount(Session session, MountToggleMessage request)
    {
        if (session.Stage == ConnectionStage.Game)
            session.Send(NetworkMessageId.MountToggleResult, new MountToggleResultMessage(request.Sequence, MountToggleResult.NoMountEquipped, false).Write);
    }

    private void ChangeGroupAllow(Session session, GroupAllowChangeMessage request)
    {
        session.Character!.AllowGroup = request.Allow;
        session.Send(NetworkMessageId.GroupAllowState, new GroupAllowStateMessage(request.Allow).Write);
    }

    /// <summary>Back to character selection (Alt+X), or the logout before the window closes.</summary>
    private void Logout(Session session)
    {
        LeaveWorld(session);
        session.Send(NetworkMessageId.GameLogoutResponse, default(GameLogoutMessage).Write);
        session.Stage = ConnectionStage.CharacterSelection;
        SendCharacterList(session);
    }

    /// <summary>The character leaves the map: the others see it go and its observers are told.</summary>
    private void LeaveWorld(Session session)
    {
        if (session.Character is not { } character) return;
        // The observers are told first: the watched player's own removal is not for their view.
        EndObservations(session, ObservationEndReason.TargetOffline);
        if (session.Stage == ConnectionStage.Game)
            Broadcast(session, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(session.ObjectId).Write);
        _npcVisits.Remove(character);
        character.Session = null;
        session.Character = null;
    }

    private void ReceiveIncident(Session session, ClientIncident report)
    {
        session.Log($"incident {report.Id}: {report.Kind} {report.ErrorType} x{report.Occurrences} ({report.Context})");
        session.Send(NetworkMessageId.ClientIncidentReceipt, new ClientIncidentReceiptMessage(report.Id, report.Occurrences, ClientIncidentReceipt.Stored).Write);
    }

    /// <summary>Sends to everyone else on the map; the sender's observers see it too.</summary>
    private void Broadcast(Session sender, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        foreach (var other in Playing(sender))
            other.Send(messageId, write);
        SendToObservers(sender, messageId, write);
    }

    private bool IsOccupied(int x, int y, Session? except) =>
        _sessions.Any(session => session != except && session.Character is { } other && other.X == x && other.Y == y);

    /// <summary>The nearest free cell, searching square rings around the wanted one.</summary>
    private Point? FindFreeCell(int x, int y)
    {
        for (var radius = 0; radius < VoidMap.Width; radius++)
            for (var dy = -radius; dy <= radius; dy++)
                for (var dx = -radius; dx <= radius; dx++)
                {
                    int cellX = x + dx, cellY = y + dy;
                    if ((Math.Abs(dx) == radius || Math.Abs(dy) == radius)
                        && cellX >= 0 && cellY >= 0 && cellX < VoidMap.Width && cellY < VoidMap.Height
                        && !VoidMap.IsBlocked(cellX, cellY) && !IsOccupied(cellX, cellY, null))
                        return new Point(cellX, cellY);
                }
        return null;
    }

    /// <summary>The stand-in keeps no items or gold.</summary>
    private static InventorySnapshotMessage Inventory(Character character) =>
        new(character.Id, 0, BagCapacity, StorageRules.Capacity, CompanionRules.BagCapacity, [], [], [], []);

    /// <summary>No equipment or Hermit bonuses add to the stats.</summary>
    private static PlayerStatsMessage Stats() => new(new Stats(), new Stats());

    private GameReadyMessage Ready(Session session, long loadId)
    {
        var character = session.Character!;
        return new(loadId, session.ObjectId, character.Id, character.Name, character.Profile, character.Class, character.Gender,
            character.Hair, 0, -1, 0, 0, 0, 0, 0, character.Health, character.MaxHealth, character.Mana, character.MaxMana,
            character.Level, character.Experience, character.RequiredExperience, character.Direction, 0, character.X, character.Y,
            IsTopRanked(character));
    }

    private PlayerSpawnMessage Spawn(Session session)
    {
        var character = session.Character!;
        return new(session.ObjectId, character.Name, character.Profile, character.Class, character.Gender, character.Hair, 0,
            -1, 0, 0, 0, 0, -1, 0, character.X, character.Y, character.Direction, false, PlayerCriminality.Innocent,
            string.Empty, IsTopRanked(character));
    }
}
