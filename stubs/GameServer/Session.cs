// Stand-in for the PrivoRa game server: one client connection (TLS), its frames in and out, its
// connection stage and heartbeats.
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Channels;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed class Session
{
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PayloadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(90);

    private readonly TcpClient _client;
    private readonly SslStream _stream;
    private readonly Channel<byte[]> _outbound = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly HeartbeatTracker _heartbeat = new();

    public Session(int number, TcpClient client, SslStream stream)
    {
        Number = number;
        _client = client;
        _stream = stream;
    }

    public int Number { get; }
    /// <summary>The stage the client is in once it has read every frame sent so far.</summary>
    public ConnectionStage Stage { get; set; } = ConnectionStage.Handshake;
    public bool Closing { get; private set; }
    public ContentLanguage Language { get; set; }
    public Account? Account { get; set; }
    /// <summary>The character played, set from StartGameResponse until the character leaves.</summary>
    public Character? Character { get; set; }
    public long ObjectId { get; set; }
    public long LoadId { get; set; }
    public ExternalLoginAttempt? Attempt { get; set; }
    /// <summary>Whether this connection has been told the world, monster knowledge (once per connection).</summary>
    public bool KnowledgeSent { get; set; }
    /// <summary>The last SafeZoneAccess sent.</summary>
    public bool InSafeZone { get; set; }
    /// <summary>The object ids of the monsters this player's client holds.</summary>
    public HashSet<long> SeenMonsters { get; } = [];
    /// <summary>For an observer connection: the session it watches.</summary>
    public Session? Target { get; set; }
    /// <summary>For a player: the observer connections that watch it.</summary>
    public List<Session> Observers { get; } = [];

    public void Log(string text) => Console.WriteLine($"[#{Number}] {text}");

    /// <summary>
    /// Queues one frame, unless the client's stage does not accept the message. Frames that the
    /// protocol lets a watched player's observers see are also relayed to them as ObservationFrame.
    /// </summary>
    public bool Send(NetworkMessageId messageId, Action<PacketWriter> write)
    {
        if (Closing) return false;
        if (!ProtocolMessageRegistry.IsAllowed(messageId, MessageDirection.ServerToClient, Stage))
        {
            Log($"not sent: {messageId} is not accepted in stage {Stage}");
            return false;
        }
        var frame = ProtocolFrame.Encode(messageId, write);
        var payload = frame.AsSpan(NetworkProtocol.FrameHeaderLength).ToArray();
        if (payload.Length > ProtocolMessageRegistry.GetMaximumPayloadLength(messageId, MessageDirection.ServerToClient))
        {
            Log($"not sent: {messageId} is {payload.Length} bytes, over its limit");
            return false;
        }
        _outbound.Writer.TryWrite(frame);
        if (Observers.Count > 0 && ObservationFrameMessage.CanForwardFromTarget(messageId, payload))
            foreach (var observer in Observers)
                observer.SendObserved(messageId, payload);
        return true;
    }

    /// <summary>Relays one frame of the watched world, once the observer has loaded it.</summary>
    public void SendObserved(NetworkMessageId messageId, byte[] payload)
    {
        if (Stage == ConnectionStage.Observing)
            Send(NetworkMessageId.ObservationFrame, new ObservationFrameMessage(messageId, payload).Write);
    }

    /// <summary>Ends the connection after the frames already queued, or at once without them.</summary>
    public void Close(bool immediately)
    {
        Closing = true;
        _outbound.Writer.TryComplete();
        if (immediately) Abort();
    }

    public async Task RunAsync(GameServer server)
    {
        var writer = WriteAsync();
        var heartbeat = HeartbeatAsync(server);
        try
        {
            await foreach (var frame in ProtocolFrame.ReadAllAsync(
                _stream,
                messageId => ProtocolMessageRegistry.GetMaximumPayloadLength(messageId, MessageDirection.ClientToServer),
                IdleTimeout,
                PayloadTimeout,
                _stop.Token))
            {
                lock (server.Sync)
                {
                    if (Closing) break;
                    server.Handle(this, frame);
                }
            }
        }
        catch (InvalidDataException exception)
        {
            lock (server.Sync) server.Reject(this, DisconnectReason.InvalidProtocol, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            Log($"stand-in fault: {exception}");
        }
        finally
        {
            lock (server.Sync) server.Remove(this);
            Close(immediately: false);
            // The queued frames (a Disconnect, say) still go out before the socket closes.
            await Task.WhenAny(writer, Task.Delay(TimeSpan.FromSeconds(5)));
            Abort();
            await heartbeat;
        }
    }

    /// <summary>Answers a client heartbeat, or checks the echo of the server's own.</summary>
    public void Heartbeat(NetworkMessageId messageId, HeartbeatMessage message)
    {
        if (messageId == NetworkMessageId.ClientPing)
            Send(NetworkMessageId.ServerPong, message.Write);
        else
            _heartbeat.Acknowledge(message.Nonce);
    }

    private async Task WriteAsync()
    {
        try
        {
            await foreach (var frame in _outbound.Reader.ReadAllAsync(_stop.Token))
            {
                await _stream.WriteAsync(frame, _stop.Token);
                await _stream.FlushAsync(_stop.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            Abort();
        }
    }

    private async Task HeartbeatAsync(GameServer server)
    {
        try
        {
            while (true)
            {
                await Task.Delay(HeartbeatInterval, _stop.Token);
                if (_heartbeat.IsTimedOut(HeartbeatTimeout))
                {
                    Log("heartbeat timed out");
                    Abort();
                    return;
                }
                if (_heartbeat.TryBegin(out var ping))
                    lock (server.Sync) Send(NetworkMessageId.ServerPing, ping.Write);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Abort()
    {
        Closing = true;
        _stop.Cancel();
        _stream.Dispose();
        _client.Dispose();
    }
}
