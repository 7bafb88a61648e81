/*
 * Decodes a payload from front to back with one cursor. Each read first checks there is room
 * through EnsureAvailable, then decodes a little-endian integer, raw bytes or a UTF-8 string
 * prefixed with its Int32 length, then advances the cursor. Running short or an oversized string
 * throws InvalidDataException, and invalid UTF-8 also throws. Callers read fields in the order
 * they were written and finish with Complete, which rejects trailing bytes.
 */
using System.Buffers.Binary;
using System.Text;


namespace PrivoRa.Shared.Networking;

public ref struct PacketReader
{
    private static readonly UTF8Encoding Encoding = new(false, true);
    private readonly ReadOnlySpan<byte> _payload;
    private int _position;

    public PacketReader(ReadOnlySpan<byte> payload) => _payload = payload;

    public byte ReadByte()
    {
        EnsureAvailable(1);
        return _payload[_position++];
    }

    public ushort ReadUInt16()
    {
        EnsureAvailable(2);
        var value = BinaryPrimitives.ReadUInt16LittleEndian(_payload.Slice(_position));
        _position += 2;
        return value;
    }

    public int ReadInt32()
    {
        EnsureAvailable(4);
        var value = BinaryPrimitives.ReadInt32LittleEndian(_payload.Slice(_position));
        _position += 4;
        return value;
    }

    public long ReadInt64()
    {
        EnsureAvailable(8);
        var value = BinaryPrimitives.ReadInt64LittleEndian(_payload.Slice(_position));
        _position += 8;
        return value;
    }

    public string ReadString(int maximumBytes)
    {
        EnsureAvailable(4);
        var length = BinaryPrimitives.ReadInt32LittleEndian(_payload.Slice(_position));
        _position += 4;
        // A zero length gives an empty string, and a negative one is refused here before Slice
        // runs; for example, with maximumBytes 80 a prefix of 81 throws.
        if (length < 0 || length > maximumBytes)
            throw new InvalidDataException("The message string exceeds its boundary limit.");
        EnsureAvailable(length);
        var value = Encoding.GetString(_payload.Slice(_position, length));
        _position += length;
        return value;
    }

    public byte[] ReadBytes(int length)
    {
        EnsureAvailable(length);
        var value = _payload.Slice(_position, length).ToArray();
        _position += length;
        return value;
    }

    public int RemainingLength => _payload.Length - _position;

    public void Complete()
    {
        if (_position != _payload.Length)
            throw new InvalidDataException("The message did not consume its complete payload.");
    }

    private void EnsureAvailable(int length)
    {
        // Subtracting from the payload length, rather than adding to the position, cannot overflow
        // int for huge lengths. For example, a 10-byte payload at position 8 asking for 4 bytes
        // gives 8 > 6, which throws.
        if (length < 0 || _position > _payload.Length - length)
            throw new InvalidDataException("The message payload is incomplete.");
    }
}
