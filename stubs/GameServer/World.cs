// Stand-in for the PrivoRa game server: entering the world (the character's map of Content, with its
// knowledge, the item definitions and the view of the map), movement resolved with the shared
// MovementRules on the map's cells (and portals), the answers to the other sequenced actions,
// leaving the world, and the client's incident reports.
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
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
        Point? start = result == StartGameResult.Success ? FindFreeCell(character!.MapId, character.X, character.Y) : null;
        if (result == StartGameResult.Success && start is null) result = StartGameResult.StartPointUnavailable;
        session.Log($"start game {request.CharacterId}{(request.Force ? " (force)" : "")}: {result}");
        session.Send(NetworkMessageId.StartGameResponse, new StartGameResponseMessage(result).Write);
        if (result != StartGameResult.Success) return;

        (character!.X, character.Y) = (start!.Value.X, start.Value.Y);
        character.Session = session;
        session.Character = character;
        character.Combat.Entered = false;
        session.ObjectId = ++_nextObjectId;
        session.LoadId = ++_nextLoadId;
        session.Stage = ConnectionStage.GameLoading;
        session.SeenMonsters.Clear();
        if (!session.KnowledgeSent)
            foreach (var (messageId, write) in KnowledgeFrames())
                session.Send(messageId, write);
        session.KnowledgeSent = true;
        session.Send(NetworkMessageId.ItemDefinitionBatch, ItemDefinitions().Write);
        session.Send(NetworkMessageId.InventorySnapshot, Inventory(character).Write);
        session.Send(NetworkMessageId.GameReady, Ready(session, session.LoadId).Write);
        session.Send(NetworkMessageId.PlayerStats, Stats(character).Write);
        session.Send(NetworkMessageId.ObservableState, ObservableState(character).Write);
        session.Send(NetworkMessageId.GroupAllowState, new GroupAllowStateMessage(character.AllowGroup).Write);
        SendSafeZone(session);
        session.Send(NetworkMessageId.BeltShortcutSnapshot, Belt(character).Write);
        SendAutoPlaySettings(session);
    }

    private void GameLoaded(Session session, GameLoadedMessage message)
    {
        if (message.LoadId != session.LoadId) throw new InvalidDataException("GameLoaded names another load.");
        session.Stage = ConnectionStage.Game;
        var entering = !session.Character!.Combat.Entered;
        EnterCombat(session);
        if (entering) SendMagic(session);
        EnterTogether(session);
        // The newcomer sees what is on its map, and everyone there sees the newcomer.
        Look(session);
        foreach (var (messageId, write) in View(session))
            session.Send(messageId, write);
        SendToOthers(session, NetworkMessageId.PlayerSpawn, Spawn(session).Write);
        SendGameMasterStatus(session);
        UpdateMapPlayers(session.Character!.MapId, session);
        EnteredWorld(session);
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
        else if (MovementRules.TryResolvePlayerInput(MapCells[character.MapId], (x, y) => IsOccupied(character.MapId, x, y, session), character.X, character.Y,
            request.Direction, AllowedDistance(character, request.Distance), out var direction, out var distance, out var destination))
        {
            (character.X, character.Y, character.Direction) = (destination.X, destination.Y, direction);
            result = new(request.Sequence, MovementResult.Accepted, character.X, character.Y, direction, distance);
        }
        else
            result = new(request.Sequence, MovementResult.Corrected, character.X, character.Y, character.Direction, 0);
        // A step that ends on a portal takes the player to the other map once this result is sent.
        var portal = result.Distance > 0 ? PortalAt(character.MapId, character.X, character.Y) : null;
        var landing = portal is { } found ? Landing(found) : null;
        session.Send(NetworkMessageId.MovementResult, (result with { PortalTransitionExpected = landing is not null }).Write);
        if (result.Result != MovementResult.Accepted) return;
        CheckNpcRange(session);
        if (landing is { } cell)
        {
            SendGroupLocation(character, true);
            EndTradeOf(character, TradeCloseReason.OutOfRange);
            ChangeMap(session, portal!.Value.DestinationMapId, cell);
            SendGroupLocation(character, false);
            return;
        }
        Broadcast(session, NetworkMessageId.ObjectMovement,
            new ObjectMovementMessage(session.ObjectId, character.X, character.Y, character.Direction, result.Distance, false).Write);
        if (result.Distance == 0) return;
        RefreshView(session);
        UpdateSafeZone(session);
        UpdateMapPlayers(character.MapId, session);
        SendGroupLocation(character, false);
        FollowOwner(session);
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
        LeftWorld(session);
        _npcVisits.Remove(character);
        character.Session = null;
        session.Character = null;
        UpdateMapPlayers(character.MapId);
        LeaveTogether(character);
    }

    private void ReceiveIncident(Session session, ClientIncident report)
    {
        session.Log($"incident {report.Id}: {report.Kind} {report.ErrorType} x{report.Occurrences} ({report.Context})");
        session.Send(NetworkMessageId.ClientIncidentReceipt, new ClientIncidentReceiptMessage(report.Id, report.Occurrences, ClientIncidentReceipt.Stored).Write);
    }

    /// <summary>What the sender does itself: sent to the others on its map who see it; its observers see it too.</summary>
    private void Broadcast(Session sender, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        SendToOthers(sender, messageId, write);
        SendToObservers(sender, messageId, write);
    }

    /// <summary>To the others on the sender's map who see it (not its observers, who watch it from its own place).</summary>
    private void SendToOthers(Session sender, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        foreach (var other in OnMap(sender.Character!.MapId, sender).Where(other => SeesPlayer(other, sender)))
            other.Send(messageId, write);
    }

    private GameReadyMessage Ready(Session session, long loadId)
    {
        var character = session.Character!;
        var looks = Appearance(character);
        return new(loadId, session.ObjectId, character.Id, character.Name, character.Profile, character.Class, character.Gender,
            character.Hair, character.HairColour, looks.WeaponShape, looks.WeaponColour, looks.ArmourShape, looks.ArmourColour, 0, looks.Light,
            character.Health, character.MaxHealth, character.Mana, character.MaxMana,
            character.Level, character.Experience, character.RequiredExperience, character.Direction, character.MapId, character.X, character.Y,
            IsTopRanked(character));
    }

    private PlayerSpawnMessage Spawn(Session session)
    {
        var character = session.Character!;
        var looks = Appearance(character);
        return new(session.ObjectId, character.Name, character.Profile, character.Class, character.Gender, character.Hair, character.HairColour,
            looks.WeaponShape, looks.WeaponColour, looks.ArmourShape, looks.ArmourColour, 0, MountShape(character), looks.Light,
            character.X, character.Y, character.Direction, false, character.Combat.Criminality,
            GuildOf(character)?.Guild.Name ?? string.Empty, IsTopRanked(character));
    }
}
