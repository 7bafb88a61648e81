// Stand-in for the PrivoRa game server: rankings of its own characters, the per-character
// permission to be watched, and observation: a second connection that receives the watched
// player's world as ObservationFrame messages.
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>Every character, highest level first, then most experience, then the oldest.</summary>
    private IEnumerable<Character> Ranked() =>
        _accounts.Values.SelectMany(account => account.Characters)
            .OrderByDescending(character => character.Level)
            .ThenByDescending(character => character.Experience)
            .ThenBy(character => character.Id);

    private bool IsTopRanked(Character character) => Ranked().First() == character;

    private void SendRankings(Session session, RankingRequestMessage request)
    {
        var pageSize = Math.Clamp(settings.RankingPageSize, 1, RankingProtocol.MaximumPageSize);
        var rows = Ranked()
            .Where(character => request.Profile is not { } profile || character.Profile == profile)
            .Where(character => request.CharacterClass is not { } characterClass || character.Class == characterClass)
            .Where(character => !request.OnlineOnly || character.Session is not null)
            .Select((character, index) => new RankingRow(index + 1, character.Id, character.Name, character.Profile,
                character.Class, character.Level, character.Experience, 0, character.Session is not null,
                character.Observable, IsTopRanked(character)))
            .ToArray();
        var page = rows.Skip(request.PageIndex * pageSize).Take(pageSize).ToArray();
        session.Send(NetworkMessageId.RankingPage, new RankingPageMessage(request.ProfileFilter, request.ClassFilter,
            request.OnlineOnly, request.PageIndex, rows.Length, pageSize, settings.RankingRefreshSeconds, page).Write);
    }

    private ObservableStateMessage ObservableState(Character character) =>
        new(settings.ObservationEnabled, character.Observable, true, settings.ObservableExperienceBonusPercent,
            settings.ObservableDropBonusPercent, settings.ObservableGoldBonusPercent);

    private void ChangeObservable(Session session, ObservableChangeMessage request)
    {
        var character = session.Character!;
        character.Observable = request.Observable;
        session.Log($"{character.Name} may {(request.Observable ? "" : "not ")}be watched");
        session.Send(NetworkMessageId.ObservableState, ObservableState(character).Write);
        if (!request.Observable) EndObservations(session, ObservationEndReason.PermissionRevoked);
    }

    private void StartObservation(Session session, ObservationStartMessage request)
    {
        var target = Playing().FirstOrDefault(other => other.Character!.Id == request.CharacterId);
        var result = !settings.ObservationEnabled ? ObservationStartResult.Disabled
            : target is null ? ObservationStartResult.Offline
            : !target.Character!.Observable ? ObservationStartResult.NotObservable
            : ObservationStartResult.Success;
        session.Log($"observe {request.CharacterId}: {result}");
        session.Send(NetworkMessageId.ObservationStartResult, new ObservationStartResultMessage(result).Write);
        if (result != ObservationStartResult.Success) return;
        session.Stage = ConnectionStage.ObservationLoading;
        session.Target = target;
        session.LoadId = ++_nextLoadId;
        target!.Observers.Add(session);
        // The observer's own caches start empty: it is told the world before it loads the watched map.
        foreach (var (messageId, write) in KnowledgeFrames())
            session.Send(NetworkMessageId.ObservationFrame, new ObservationFrameMessage(messageId, Payload(write)).Write);
        session.Send(NetworkMessageId.ObservationReady, new ObservationReadyMessage(Ready(target, session.LoadId)).Write);
    }

    /// <summary>
    /// The observer has loaded the watched world: it gets the item definitions, the watched player's
    /// public inventory and stats and what is on the map, then everything the protocol lets it see.
    /// </summary>
    private void ObservationLoaded(Session session, ObservationLoadedMessage message)
    {
        // The watch may have ended while the world was loading; ObservationEnded is on its way.
        if (session.Target is not { } target) return;
        if (message.LoadId != session.LoadId) throw new InvalidDataException("ObservationLoaded names another load.");
        session.Stage = ConnectionStage.Observing;
        session.SendObserved(NetworkMessageId.ItemDefinitionBatch, Payload(ItemDefinitions().Write));
        var inventory = ObservationProtocol.CreatePublicInventorySnapshot(Inventory(target.Character!));
        session.SendObserved(NetworkMessageId.InventorySnapshot, Payload(inventory.Write));
        session.SendObserved(NetworkMessageId.PlayerStats, Payload(Stats(target.Character!).Write));
        foreach (var (messageId, write) in View(target))
            session.SendObserved(messageId, Payload(write));
    }

    /// <summary>What the watched player does itself, which its own connection is not sent.</summary>
    private static void SendToObservers(Session target, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        if (target.Observers.Count == 0) return;
        var payload = Payload(write);
        foreach (var observer in target.Observers)
            observer.SendObserved(messageId, payload);
    }

    private static void EndObservations(Session target, ObservationEndReason reason)
    {
        foreach (var observer in target.Observers)
        {
            observer.Log($"observation ended: {reason}");
            observer.Send(NetworkMessageId.ObservationEnded, new ObservationEndedMessage(reason).Write);
            observer.Target = null;
        }
        target.Observers.Clear();
    }

    private static byte[] Payload(Action<PacketWriter> write)
    {
        var writer = new PacketWriter();
        write(writer);
        return writer.ToArray();
    }
}
