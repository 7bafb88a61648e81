/*
 * Keeps at most one TLS connection to a server running at a time and passes its traffic to a
 * polling caller through a thread-safe event queue. Connect starts a background session that opens
 * TCP and authenticates TLS. It then runs a sender, a receiver and a heartbeat loop together until
 * any one of them ends, cancels the rest, and reports any error in a TransportDisconnected event.
 * Send, ping replies and heartbeats all write to one bounded outbound channel, and at most 512
 * inbound frames can wait in the queue. Every event carries its session's generation, so
 * TryDequeue can drop leftovers from earlier sessions.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Channels;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Networking;

internal sealed class LoginNetworkClient : IDisposable
{
    /// <summary>
    /// The TCP connect and the TLS handshake each get this limit separately, so reaching an
    /// authenticated stream can take up to twice this long.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// IdleTimeout and this value are only passed on to ProtocolFrame.ReadAllAsync, which decides
    /// how they apply.
    /// </summary>
    private static readonly TimeSpan PayloadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Checked once per HeartbeatInterval, so a silent server is detected somewhere between 90 and
    /// about 120 seconds after the missing reply.
    /// </summary>
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Caps the ServerFrameReceived events waiting in _events; ReceiveAsync blocks on _frameSlots
    /// once this many are unread.
    /// </summary>
    internal const int MaximumQueuedFrames = 512;

    /// <summary>
    /// Holds every event kind, including ones from older generations, until TryDequeue discards
    /// them.
    /// </summary>
    private readonly ConcurrentQueue<ClientNetworkEvent> _events = [];
    /// <summary>
    /// Starts full; each queued inbound frame takes a slot and TryDequeue returns it, so reading
    /// from the socket pauses while the consumer lags.
    /// </summary>
    private readonly SemaphoreSlim _frameSlots = new(MaximumQueuedFrames, MaximumQueuedFrames);
    private readonly object _lifetimeLock = new();
    private readonly GameplayNetworkDiagnostics? _networkDiagnostics;
    private readonly LoginSelectionDiagnostics _loginDiagnostics = new();
    private readonly string _host;
    private readonly int _port;
    private CancellationTokenSource? _stop;
    private Channel<OutboundClientFrame>? _outbound;
    /// <summary>
    /// Incremented under _lifetimeLock on each Connect; events and outbound frames are stamped with
    /// it so stale ones can be recognised.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set by Disconnect(true) and cleared only by the next Connect; while set, TryDequeue keeps
    /// only TransportDisconnected events.
    /// </summary>
    private volatile bool _discardPendingEvents;
    /// <summary>
    /// Stored as an int so it can be read and written with Volatile; 1 from Connect until the
    /// session's finally block.
    /// </summary>
    private int _running;
    private int _stage;
    /// <summary>
    /// Stopwatch timestamp of TLS completion, with 0 meaning no authenticated connection.
    /// </summary>
    private long _connectedAt;
    private long _latencyMilliseconds;
    /// <summary>
    /// Counts every event in _events, stale or not; raised before the enqueue and lowered on each
    /// dequeue.
    /// </summary>
    private long _queuedEventCount;
    /// <summary>
    /// Raised when a frame is offered to the channel and lowered after its write attempt, so it
    /// counts frames queued or being written.
    /// </summary>
    private long _queuedOutboundFrameCount;
    private long _receivedPacketNumber;

    /// <summary>
    /// QueuedAt is a Stopwatch timestamp used later to measure how long the frame waited before
    /// writing.
    /// </summary>
    private readonly record struct OutboundClientFrame(
        byte[] Frame,
        NetworkMessageId MessageId,
        int Generation,
        long QueuedAt);

    public LoginNetworkClient(string host = "127.0.0.1", int port = 7000, GameplayNetworkDiagnostics? networkDiagnostics = null)
    {
        _host = host;
        _port = port;
        _networkDiagnostics = networkDiagnostics;
    }

    public bool IsRunning => Volatile.Read(ref _running) != 0;
    public ConnectionStage Stage => (ConnectionStage)Volatile.Read(ref _stage);
    public long LatencyMilliseconds => Volatile.Read(ref _latencyMilliseconds);
    public long QueuedEventCount => Volatile.Read(ref _queuedEventCount);
    /// <summary>
    /// A zero _connectedAt yields (false, zero elapsed); otherwise the elapsed time runs from TLS
    /// completion to the caller's timestamp, with the running received-packet count.
    /// </summary>
    public ClientNetworkDiagnosticSnapshot CaptureDiagnosticSnapshot(long timestamp)
    {
        var connectedAt = Volatile.Read(ref _connectedAt);
        return new(
            connectedAt != 0,
            connectedAt == 0 ? TimeSpan.Zero : System.Diagnostics.Stopwatch.GetElapsedTime(connectedAt, timestamp),
            Volatile.Read(ref _receivedPacketNumber));
    }
    /// <summary>
    /// These members only forward to _loginDiagnostics; ReceiveAsync also feeds it each
    /// non-heartbeat frame through RecordReceived.
    /// </summary>
    public void BeginLoginDiagnostics(int requestBytes)
        => _loginDiagnostics.Begin(requestBytes);
    public void RecordLoginFrameDispatched(NetworkMessageId messageId, long receivedAt, long dispatchedAt)
        => _loginDiagnostics.RecordDispatched(messageId, receivedAt, dispatchedAt);
    public void RecordSelectionSceneShown()
        => _loginDiagnostics.RecordSelectionSceneShown();
    public void CompleteLoginDiagnostics(
        int characterCount,
        long populationStartedAt,
        long populationCompletedAt,
        long presentedAt)
        => _loginDiagnostics.Complete(
            characterCount,
            populationStartedAt,
            populationCompletedAt,
            presentedAt);
    public void CancelLoginDiagnostics() => _loginDiagnostics.Cancel();

    public void Connect()
    {
        int generation;
        CancellationToken stop;
        lock (_lifetimeLock)
        {
            // A second Connect while a session runs does nothing, so there is only ever one
            // RunAsync per live generation.
            if (IsRunning)
                return;
            _discardPendingEvents = false;
            // The previous source is disposed here because its session has finished, as IsRunning
            // is already false.
            _stop?.Dispose();
            _stop = new CancellationTokenSource();
            // Clearing the channel makes Send reject frames until the new session finishes TLS and
            // publishes its own.
            _outbound = null;
            Volatile.Write(ref _connectedAt, 0);
            Volatile.Write(ref _queuedOutboundFrameCount, 0);
            Volatile.Write(ref _stage, (int)ConnectionStage.Handshake);
            Volatile.Write(ref _running, 1);
            // Raising the generation before the session starts marks every event still queued from
            // earlier sessions as stale.
            generation = ++_generation;
            _networkDiagnostics?.RecordTransport(
                "connection.begin",
                generation,
                ConnectionStage.Handshake,
                System.Diagnostics.Stopwatch.GetTimestamp());
            stop = _stop.Token;
            // Nothing awaits this task; RunAsync catches every exception itself and reports the
            // result as a TransportDisconnected event.
            _ = Task.Run(() => RunAsync(generation, stop));
        }
    }

    public void SetStage(ConnectionStage stage)
    {
        // Exchange returns the old stage, so the change is recorded only when the value actually
        // differs.
        var previous = (ConnectionStage)Interlocked.Exchange(ref _stage, (int)stage);
        if (previous != stage)
            _networkDiagnostics?.RecordStageChanged(
                Volatile.Read(ref _generation),
                previous,
                stage,
                System.Diagnostics.Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Returns false without queuing when no session has an open channel or when the channel is
    /// full or closed; the frame is then dropped, not retried.
    /// </summary>
    public bool Send(byte[] immutableFrame)
    {
        var outbound = Volatile.Read(ref _outbound);
        var generation = Volatile.Read(ref _generation);
        if (outbound is null)
        {
            _networkDiagnostics?.RecordOutboundRejected(
                generation,
                GetMessageId(immutableFrame),
                immutableFrame.Length,
                Stage,
                System.Diagnostics.Stopwatch.GetTimestamp(),
                Volatile.Read(ref _queuedOutboundFrameCount),
                "not-connected");
            return false;
        }

        return TryQueueOutbound(outbound, immutableFrame, generation);
    }

    public bool TryDequeue(out ClientNetworkEvent networkEvent, bool deferFrames = false)
    {
        // While connected, a caller that defers frames receives nothing at all, and the queue is
        // left intact for a later call.
        if (deferFrames && IsRunning)
        {
            networkEvent = null!;
            return false;
        }

        while (_events.TryDequeue(out networkEvent!))
        {
            Interlocked.Decrement(ref _queuedEventCount);
            // The slot is released before the filters below, so discarded stale frames also free
            // room for ReceiveAsync.
            if (networkEvent is ServerFrameReceived)
                _frameSlots.Release();
            if (networkEvent.Generation != Volatile.Read(ref _generation))
                continue;
            if (_discardPendingEvents && networkEvent is not TransportDisconnected)
                continue;
            // Reached only once the session has stopped, so frames skipped here are removed for
            // good.
            if (deferFrames && networkEvent is ServerFrameReceived)
                continue;
            return true;
        }

        networkEvent = null!;
        return false;
    }

    public void Disconnect(bool discardPendingEvents = false)
    {
        lock (_lifetimeLock)
        {
            // Passing false never clears an earlier request to discard; only Connect resets the
            // flag.
            if (discardPendingEvents)
                _discardPendingEvents = true;
            // Cancelling only signals RunAsync; IsRunning stays true until its finally block runs.
            _stop?.Cancel();
        }
    }

    public void Dispose()
    {
        Disconnect();
        _stop?.Dispose();
    }

    private async Task RunAsync(int generation, CancellationToken cancellationToken)
    {
        string? error = null;
        // A linked source lets RunAsync stop its own three loops without cancelling the caller's
        // token.
        using var sessionStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var sessionToken = sessionStop.Token;
        try
        {
            using TcpClient client = new() { NoDelay = true };
            // ConnectAsync returns a ValueTask, so AsTask is needed before WaitAsync can apply the
            // timeout, which surfaces as TimeoutException.
            await client.ConnectAsync(_host, _port, sessionToken).AsTask().WaitAsync(ConnectTimeout, sessionToken);
            _networkDiagnostics?.RecordTransport(
                "transport.tcp-connected",
                generation,
                Stage,
                System.Diagnostics.Stopwatch.GetTimestamp());

            using SslStream stream = new(
                client.GetStream(),
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, certificate, _, errors)
                    => NetworkProtocol.IsServerCertificateAllowed(_host, certificate, errors));
            // No client certificate is supplied and revocation checking is off; acceptance of the
            // server certificate rests on NetworkProtocol.IsServerCertificateAllowed.
            await stream.AuthenticateAsClientAsync(_host, null, SslProtocols.Tls12 | SslProtocols.Tls13, false)
                .WaitAsync(ConnectTimeout, sessionToken);
            var tlsAuthenticatedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            Volatile.Write(ref _connectedAt, tlsAuthenticatedAt);
            _networkDiagnostics?.RecordTransport(
                "transport.tls-authenticated",
                generation,
                Stage,
                tlsAuthenticatedAt);

            // With FullMode.Wait, TryWrite returns false once 64 frames are buffered, which
            // TryQueueOutbound reports as a rejection.
            var outbound = Channel.CreateBounded<OutboundClientFrame>(new BoundedChannelOptions(64)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
            // Publishing the channel only after TLS ensures Send never queues bytes onto an
            // unauthenticated stream.
            Volatile.Write(ref _outbound, outbound);
            EnqueueEvent(new TransportConnected(generation));

            var heartbeatState = new HeartbeatTracker();
            var sender = SendAsync(stream, outbound, sessionToken);
            var receiver = ReceiveAsync(stream, outbound, heartbeatState, generation, sessionToken);
            var heartbeat = HeartbeatAsync(outbound, heartbeatState, generation, sessionToken);
            // The first loop to finish, by ending, failing or being cancelled, ends the whole
            // session.
            await Task.WhenAny(sender, receiver, heartbeat);
            sessionStop.Cancel();
            // Completing the writer makes later TryWrite calls fail instead of filling a channel
            // nobody reads.
            outbound.Writer.TryComplete();
            try
            {
                // Cancellation from the sibling loops is expected and ignored, but any other
                // failure still reaches the outer handlers.
                await Task.WhenAll(sender, receiver, heartbeat);
            }
            catch (OperationCanceledException)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or AuthenticationException or InvalidDataException or TimeoutException)
        {
            // Expected transport failures report only their message; unexpected ones below keep
            // the full stack trace.
            error = exception.Message;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            error = exception.ToString();
        }
        finally
        {
            Volatile.Write(ref _connectedAt, 0);
            Volatile.Write(ref _outbound, null);
            // _running is cleared before the event is queued, so a reconnect may already have
            // raised the generation, and TryDequeue then drops this event as stale.
            Volatile.Write(ref _running, 0);
            _networkDiagnostics?.RecordTransport(
                "connection.end",
                generation,
                Stage,
                System.Diagnostics.Stopwatch.GetTimestamp());
            EnqueueEvent(new TransportDisconnected(generation, error));
        }
    }

    private async Task SendAsync(
        SslStream stream,
        Channel<OutboundClientFrame> outbound,
        CancellationToken cancellationToken)
    {
        // Being the channel's only reader, this loop writes frames one at a time in queue order.
        await foreach (var outboundFrame in outbound.Reader.ReadAllAsync(cancellationToken))
        {
            var writeStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            var succeeded = false;
            try
            {
                await stream.WriteAsync(outboundFrame.Frame, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                succeeded = true;
            }
            finally
            {
                var completedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                // Runs even when the write throws, so the outbound count drops for every frame
                // taken from the channel.
                var remainingQueuedFrames = Interlocked.Decrement(ref _queuedOutboundFrameCount);
                _networkDiagnostics?.RecordOutboundWritten(
                    outboundFrame.Generation,
                    outboundFrame.MessageId,
                    outboundFrame.Frame.Length,
                    Stage,
                    outboundFrame.QueuedAt,
                    writeStartedAt,
                    completedAt,
                    remainingQueuedFrames,
                    succeeded);
            }
        }
    }

    private async Task ReceiveAsync(
        SslStream stream,
        Channel<OutboundClientFrame> outbound,
        HeartbeatTracker heartbeatState,
        int generation,
        CancellationToken cancellationToken)
    {
        // Maximum payload sizes come from the registry per message id, in the server-to-client
        // direction.
        await foreach (var frame in ProtocolFrame.ReadAllAsync(
            stream,
            messageId => ProtocolMessageRegistry.GetMaximumPayloadLength(
                messageId,
                MessageDirection.ServerToClient),
            IdleTimeout,
            PayloadTimeout,
            cancellationToken))
        {
            var receivedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            // Heartbeat frames also advance the packet number, so numbers seen by the consumer can
            // skip values.
            var packetNumber = Interlocked.Increment(ref _receivedPacketNumber);
            var queuedEventCount = Volatile.Read(ref _queuedEventCount);
            _networkDiagnostics?.RecordInboundReceived(
                generation,
                packetNumber,
                frame.MessageId,
                6 + frame.Payload.Length,
                Stage,
                Volatile.Read(ref _connectedAt),
                receivedAt,
                queuedEventCount);
            // Pings are answered here and never reach the event queue; a full outbound queue ends
            // the session with an IOException.
            if (frame.MessageId == NetworkMessageId.ServerPing)
            {
                var request = HeartbeatMessage.Read(frame.Payload);
                var response = new HeartbeatMessage(request.Nonce);
                if (!TryQueueOutbound(
                    outbound,
                    ProtocolFrame.Encode(NetworkMessageId.ClientPong, response.Write),
                    generation))
                    throw new IOException("The client heartbeat response queue is full.");
            }
            else if (frame.MessageId == NetworkMessageId.ServerPong)
            {
                // Pongs update the tracker and published latency only; they are not queued as
                // events either.
                heartbeatState.Acknowledge(HeartbeatMessage.Read(frame.Payload).Nonce);
                Volatile.Write(ref _latencyMilliseconds, heartbeatState.LatencyMilliseconds);
                _networkDiagnostics?.RecordLatency(
                    generation,
                    packetNumber,
                    Stage,
                    receivedAt,
                    heartbeatState.LatencyMilliseconds);
            }
            else
            {
                _loginDiagnostics.RecordReceived(
                    frame.MessageId,
                    6 + frame.Payload.Length,
                    receivedAt);
                // Waiting for a slot is what applies backpressure: with 512 frames unread, this
                // loop stops reading the socket.
                await EnqueueFrameAsync(new ServerFrameReceived(
                    generation,
                    packetNumber,
                    frame,
                    receivedAt), cancellationToken);
            }
        }
    }

    private async Task HeartbeatAsync(
        Channel<OutboundClientFrame> outbound,
        HeartbeatTracker state,
        int generation,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Task.Delay throws when the session is cancelled, which ends this loop through
            // cancellation.
            await Task.Delay(HeartbeatInterval, cancellationToken);
            if (state.IsTimedOut(HeartbeatTimeout))
                throw new TimeoutException("The server did not answer the client heartbeat.");
            // A ping is queued only when TryBegin yields one; failing to queue it is treated as a
            // broken connection.
            if (state.TryBegin(out var heartbeat)
                && !TryQueueOutbound(
                    outbound,
                    ProtocolFrame.Encode(NetworkMessageId.ClientPing, heartbeat.Write),
                    generation))
                throw new IOException("The client heartbeat queue is full.");
        }
    }

    private bool TryQueueOutbound(
        Channel<OutboundClientFrame> outbound,
        byte[] immutableFrame,
        int generation)
    {
        var messageId = GetMessageId(immutableFrame);
        var queuedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // Counting before TryWrite means the recorded depth includes this frame, and the failure
        // path undoes it.
        var queuedFrameCount = Interlocked.Increment(ref _queuedOutboundFrameCount);
        if (outbound.Writer.TryWrite(new OutboundClientFrame(
            immutableFrame,
            messageId,
            generation,
            queuedAt)))
        {
            _networkDiagnostics?.RecordOutboundQueued(
                generation,
                messageId,
                immutableFrame.Length,
                Stage,
                queuedAt,
                queuedFrameCount);
            return true;
        }

        queuedFrameCount = Interlocked.Decrement(ref _queuedOutboundFrameCount);
        _networkDiagnostics?.RecordOutboundRejected(
            generation,
            messageId,
            immutableFrame.Length,
            Stage,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            queuedFrameCount,
            "queue-full-or-closed");
        return false;
    }

    /// <summary>
    /// Byte offsets 4 and 5 hold the id in little-endian order, so bytes 05 00 give id 5; frames
    /// shorter than 6 bytes yield the default id.
    /// </summary>
    private static NetworkMessageId GetMessageId(ReadOnlySpan<byte> frame)
        => frame.Length < 6
            ? default
            : (NetworkMessageId)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(4, 2));

    internal async Task EnqueueFrameAsync(ServerFrameReceived frame, CancellationToken cancellationToken)
    {
        // Callers must hand every frame queued here back through TryDequeue, since that is the
        // only place a slot is released.
        await _frameSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
        EnqueueEvent(frame);
    }

    private void EnqueueEvent(ClientNetworkEvent networkEvent)
    {
        // Incrementing before the enqueue keeps the count from dropping below zero when a dequeue
        // runs at once.
        Interlocked.Increment(ref _queuedEventCount);
        _events.Enqueue(networkEvent);
    }
}
