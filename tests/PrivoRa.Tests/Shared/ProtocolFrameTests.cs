/*
 * Checks the length-prefixed frame format and the message registry that bounds it. Encode writes a
 * header with the payload length and then the message id, followed by the payload. ReadAllAsync
 * reads frames back in order, asks a per-id limit function for the largest allowed payload, and
 * enforces separate idle and payload timeouts. The registry tests cover which connection stages
 * allow each id and how payload limits depend on direction and stage.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class ProtocolFrameTests
{
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gives the reader server-to-client limits only; ids with no such limit get null, which the
    /// reader rejects, as the ClientPing case shows.
    /// </summary>
    private static int? ServerLimit(NetworkMessageId id) =>
        ProtocolMessageRegistry.GetMaximumPayloadLength(id, MessageDirection.ServerToClient);

    private static async Task<List<InboundFrame>> ReadAll(Stream stream, TimeSpan? idle = null, TimeSpan? payload = null)
    {
        var frames = new List<InboundFrame>();
        // The ten-second defaults keep one timeout out of the way when a test shortens only the
        // other.
        await foreach (var frame in ProtocolFrame.ReadAllAsync(stream, ServerLimit, idle ?? Long, payload ?? Long))
            frames.Add(frame);
        return frames;
    }

    private static byte[] Header(int length, NetworkMessageId id) =>
        BitConverter.GetBytes(length).Concat(BitConverter.GetBytes((ushort)id)).ToArray();

    [Fact]
    public async Task Frames_RoundTripInOrder_AndACleanEndStopsTheReader()
    {
        var movement = new ObjectMovementMessage(7, 10, 12, MapDirection.DownLeft, 2, false);
        var stream = new MemoryStream(ProtocolFrame.Encode(NetworkMessageId.ObjectMovement, movement.Write)
            .Concat(ProtocolFrame.Encode(NetworkMessageId.ServerPong, new HeartbeatMessage(5).Write)).ToArray());

        var frames = await ReadAll(stream);

        Assert.Equal("ObjectMovement ServerPong", string.Join(" ", frames.Select(frame => frame.MessageId)));
        Assert.Equal(movement, ObjectMovementMessage.Read(frames[0].Payload));
        Assert.Equal(5, HeartbeatMessage.Read(frames[1].Payload).Nonce);
        // An empty stream ends the reader with no frames and no exception.
        Assert.Empty(await ReadAll(new MemoryStream()));
    }

    [Fact]
    public void Encode_PutsTheLengthBeforeTheMessageId()
    {
        var frame = ProtocolFrame.Encode(NetworkMessageId.ServerPong, new HeartbeatMessage(1).Write);

        // The length field holds 8, the single long, without counting the header; an empty payload
        // gives a frame exactly FrameHeaderLength long.
        Assert.Equal(Header(8, NetworkMessageId.ServerPong), frame.Take(NetworkProtocol.FrameHeaderLength));
        Assert.Equal(NetworkProtocol.FrameHeaderLength, ProtocolFrame.Encode(NetworkMessageId.ServerHello, static _ => { }).Length);
    }

    [Theory]
    [InlineData(9, NetworkMessageId.ServerPong)]            // ping and pong carry exactly one long
    [InlineData(-1, NetworkMessageId.ServerHello)]
    [InlineData(4, NetworkMessageId.ClientPing)]            // client-to-server id: no server limit
    [InlineData(4, (NetworkMessageId)9)]                    // unknown id
    public async Task Reader_RejectsLengthsOutsideTheMessageLimit(int length, NetworkMessageId id)
    {
        // The body is zero-filled to the stated length, so only the length check can fail.
        var stream = new MemoryStream(Header(length, id).Concat(new byte[Math.Max(0, length)]).ToArray());

        await Assert.ThrowsAsync<InvalidDataException>(() => ReadAll(stream));
    }

    [Fact]
    public async Task Reader_RejectsAStreamThatEndsInsideAFrame()
    {
        var frame = ProtocolFrame.Encode(NetworkMessageId.ServerPong, new HeartbeatMessage(1).Write);

        // Dropping the last byte ends the stream inside the payload; keeping 3 bytes ends it
        // inside the six-byte header.
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadAll(new MemoryStream(frame, 0, frame.Length - 1)));
        await Assert.ThrowsAsync<InvalidDataException>(() => ReadAll(new MemoryStream(frame, 0, 3)));
    }

    [Fact]
    public async Task Reader_TimesOutOnAnIdleConnectionAndOnALatePayload()
    {
        var header = Header(8, NetworkMessageId.ServerPong);
        var shortWait = TimeSpan.FromMilliseconds(50);

        // No bytes at all trips the idle timeout; a header with no payload trips the payload
        // timeout.
        await Assert.ThrowsAsync<TimeoutException>(() => ReadAll(new StalledStream([]), idle: shortWait));
        await Assert.ThrowsAsync<TimeoutException>(() => ReadAll(new StalledStream(header), payload: shortWait));
    }

    [Fact]
    public void Messages_CarryTheLongestCharacterNameInTwoByteLetters()
    {
        // A maximum-length name made of a non-ASCII letter must survive both message types intact.
        var name = new string('Ж', NetworkProtocol.MaximumCharacterNameLength);
        var appearance = new PlayerAppearanceMessage(7, 3, 0, 1, 0, 0, 0, name, 1, 0);
        var companion = new CompanionInstanceEntry(1, 1, name, "Pip", 1, 0, 0, new Stats(), new Stats(), new Stats(), new Stats());

        Assert.Equal(appearance, PlayerAppearanceMessage.Read(Wire.Bytes(appearance.Write)));
        Assert.Equal(name, CompanionStateMessage.Read(Wire.Bytes(new CompanionStateMessage(0, 1, [], [companion]).Write)).OwnedCompanions.Single().AssignedCharacterName);
    }

    /// <summary>Hands out its bytes, then never answers again, like a silent peer.</summary>
    private sealed class StalledStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Once drained, it returns a task that never completes and ignores the token, so only the
        /// reader's own timeout can end the wait.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            Position < Length ? base.ReadAsync(buffer, offset, count, cancellationToken) : new TaskCompletionSource<int>().Task;
    }
}

public sealed class ProtocolMessageRegistryTests
{
    [Fact]
    public void Descriptors_AllowOnlyTheirOwnStages()
    {
        var hello = ProtocolMessageRegistry.Get(NetworkMessageId.ServerHello);
        var mail = ProtocolMessageRegistry.Get(NetworkMessageId.MailboxPage);

        Assert.True(hello.Allows(ConnectionStage.Handshake));
        Assert.False(hello.Allows(ConnectionStage.Login));
        Assert.True(mail.Allows(ConnectionStage.Game));
        Assert.False(mail.Allows(ConnectionStage.GameLoading));
        Assert.True(ProtocolMessageRegistry.Get(NetworkMessageId.Disconnect).Allows(ConnectionStage.Observing));
        // TryGet reports an unknown id with false instead of throwing.
        Assert.False(ProtocolMessageRegistry.TryGet((NetworkMessageId)9, out _));
    }

    [Fact]
    public void PayloadLimits_DependOnDirectionStageAndMessage()
    {
        // Picks the stage-aware overload only when a stage is passed.
        static int? Limit(NetworkMessageId id, MessageDirection direction, ConnectionStage? stage = null) => stage is { } value
            ? ProtocolMessageRegistry.GetMaximumPayloadLength(id, direction, value)
            : ProtocolMessageRegistry.GetMaximumPayloadLength(id, direction);

        Assert.Equal(8, Limit(NetworkMessageId.ClientPing, MessageDirection.ClientToServer));
        Assert.Equal(4 * 1024, Limit(NetworkMessageId.LoginRequest, MessageDirection.ClientToServer));
        Assert.Equal(64 * 1024, Limit(NetworkMessageId.NpcSellItems, MessageDirection.ClientToServer));
        Assert.Equal(16 * 1024, Limit(NetworkMessageId.LoginResponse, MessageDirection.ServerToClient));
        Assert.Equal(64 * 1024, Limit(NetworkMessageId.InventorySnapshot, MessageDirection.ServerToClient));
        // LoginRequest has no server-to-client limit and none in the Game stage, yet gets 4 KiB in
        // Login, the same as without a stage.
        Assert.Null(Limit(NetworkMessageId.LoginRequest, MessageDirection.ServerToClient));
        Assert.Null(Limit(NetworkMessageId.LoginRequest, MessageDirection.ClientToServer, ConnectionStage.Game));
        Assert.Equal(4 * 1024, Limit(NetworkMessageId.LoginRequest, MessageDirection.ClientToServer, ConnectionStage.Login));
    }
}
