using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// One received frame; Payload holds the bytes after the header.
/// </summary>
public readonly record struct InboundFrame(NetworkMessageId MessageId, byte[] Payload);

/// <summary>
/// Frames on the wire are [Int32 payload length][UInt16 message id][payload], little-endian.
/// </summary>
public static class ProtocolFrame
{
    public static byte[] Encode(NetworkMessageId messageId, Action<PacketWriter> write)
    {
        var writer = new PacketWriter();
        write(writer);
        var frame = new byte[NetworkProtocol.FrameHeaderLength + writer.WrittenLength];
        BinaryPrimitives.WriteInt32LittleEndian(frame, writer.WrittenLength);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(sizeof(int)), (ushort)messageId);
        writer.ToArray().CopyTo(frame, NetworkProtocol.FrameHeaderLength);
        return frame;
    }

    /// <summary>
    /// Yields frames until the stream ends cleanly between two frames. The header must arrive
    /// within idleTimeout and the payload within payloadTimeout, or TimeoutException is thrown. A
    /// message whose limit is null, a length outside 0..limit or a stream that ends inside a frame
    /// throws InvalidDataException.
    /// </summary>
    public static async IAsyncEnumerable<InboundFrame> ReadAllAsync(
        Stream stream,
        Func<NetworkMessageId, int?> maximumPayloadLength,
        TimeSpan idleTimeout,
        TimeSpan payloadTimeout,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var header = new byte[NetworkProtocol.FrameHeaderLength];
        while (true)
        {
            if (!await ReadExactlyAsync(stream, header, idleTimeout, true, cancellationToken))
                yield break;
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            var messageId = (NetworkMessageId)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(sizeof(int)));
            if (maximumPayloadLength(messageId) is not { } maximum || length < 0 || length > maximum)
                throw new InvalidDataException($"The frame for message {messageId} has an invalid length of {length} bytes.");
            var payload = new byte[length];
            await ReadExactlyAsync(stream, payload, payloadTimeout, false, cancellationToken);
            yield return new InboundFrame(messageId, payload);
        }
    }

    /// <summary>
    /// Returns false only when endAllowed and the stream ended before the first byte.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(
        Stream stream, byte[] buffer, TimeSpan timeout, bool endAllowed, CancellationToken cancellationToken)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var expiry = Task.Delay(timeout, timer.Token);
        try
        {
            for (var offset = 0; offset < buffer.Length;)
            {
                var read = stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken);
                // Some streams ignore the token once a read is pending, so the timer races the read.
                if (await Task.WhenAny(read, expiry) != read)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("The connection timed out while waiting for a frame.");
                }
                var count = await read;
                if (count == 0)
                {
                    if (offset == 0 && endAllowed) return false;
                    throw new InvalidDataException("The connection ended inside a frame.");
                }
                offset += count;
            }
            return true;
        }
        finally
        {
            timer.Cancel();
        }
    }
}
