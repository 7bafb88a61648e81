using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

/// <summary>
/// The second connection used to watch another player, with its own scene and knowledge caches.
/// Its stage follows the observer protocol: Handshake until the hello is answered, Login while
/// the start request waits, ObservationLoading while the watched world loads, and Observing once
/// the world is loaded and the watched player's inventory and stats have arrived.
/// </summary>
internal sealed class ObservationSession : IDisposable
{
    private readonly LoginNetworkClient _connection;
    private readonly long _targetCharacterId;
    private bool _loaded;
    private bool _inventoryReceived;
    private bool _statsReceived;

    public ObservationSession(
        string host,
        int port,
        long targetCharacterId,
        GameScene scene,
        WorldKnowledgeCache worldKnowledge,
        MonsterKnowledgeCache monsterKnowledge)
    {
        _connection = new LoginNetworkClient(host, port);
        _targetCharacterId = targetCharacterId;
        Scene = scene;
        WorldKnowledge = worldKnowledge;
        MonsterKnowledge = monsterKnowledge;
    }

    public GameScene Scene { get; }
    public WorldKnowledgeCache WorldKnowledge { get; }
    public MonsterKnowledgeCache MonsterKnowledge { get; }
    public ConnectionStage Stage => _connection.Stage;

    public void Connect() => _connection.Connect();

    public bool TryDequeue(out ClientNetworkEvent networkEvent) => _connection.TryDequeue(out networkEvent);

    public void SendHello(ContentLanguage language) =>
        Send(NetworkMessageId.ClientHello, new ClientHelloMessage(291, NetworkProtocol.CoreVersion, language).Write);

    public void SetLoginStage() => _connection.SetStage(ConnectionStage.Login);

    public void Start() =>
        Send(NetworkMessageId.ObservationStart, new ObservationStartMessage(_targetCharacterId).Write);

    public void AcceptStart() => _connection.SetStage(ConnectionStage.ObservationLoading);

    /// <summary>
    /// A new world is on its way, also while observing: the view waits for it again, but the
    /// watched player's inventory and stats already received still count.
    /// </summary>
    public void BeginLoad()
    {
        _loaded = false;
        _connection.SetStage(ConnectionStage.ObservationLoading);
    }

    public void CompleteLoad(long loadId)
    {
        Send(NetworkMessageId.ObservationLoaded, new ObservationLoadedMessage(loadId).Write);
        _loaded = true;
        EnterObservingWhenReady();
    }

    public void MarkBootstrapFrameReceived(NetworkMessageId messageId)
    {
        if (messageId == NetworkMessageId.InventorySnapshot)
            _inventoryReceived = true;
        else if (messageId == NetworkMessageId.PlayerStats)
            _statsReceived = true;
        EnterObservingWhenReady();
    }

    /// <summary>The session owns its connection and the scene that shows the watched world.</summary>
    public void Dispose()
    {
        _connection.Dispose();
        Scene.Dispose();
    }

    private void EnterObservingWhenReady()
    {
        if (_loaded && _inventoryReceived && _statsReceived)
            _connection.SetStage(ConnectionStage.Observing);
    }

    /// <summary>Throws when the frame cannot be queued, which only happens on a closed connection.</summary>
    private void Send(NetworkMessageId messageId, Action<PacketWriter> write)
    {
        if (!_connection.Send(ProtocolFrame.Encode(messageId, write)))
            throw new IOException($"The observation connection could not send {messageId}.");
    }
}
