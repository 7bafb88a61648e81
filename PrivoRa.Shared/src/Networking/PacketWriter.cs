/*
 * Builds a message in a growable buffer by appending little-endian integers, raw bytes and
 * strings. Each string is preceded by its UTF-8 byte count as an Int32, the same layout
 * PacketReader decodes. Each write asks for a span at least as large as needed, fills it, then
 * advances by the exact size. ToArray copies only the bytes written so far.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace PrivoRa.Shared.Networking;

public sealed class PacketWriter
{
    private static readonly UTF8Encoding Encoding = new(false, true);
    private readonly ArrayBufferWriter<byte> _buffer = new();

    public void WriteByte(byte value)
    {
        _buffer.GetSpan(1)[0] = value;
        _buffer.Advance(1);
    }

    public void WriteUInt16(ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.GetSpan(2), value);
        _buffer.Advance(2);
    }

    public void WriteInt32(int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.GetSpan(4), value);
        _buffer.Advance(4);
    }

    public void WriteInt64(long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_buffer.GetSpan(8), value);
        _buffer.Advance(8);
    }

    public void WriteString(string value)
    {
        var byteCount = Encoding.GetByteCount(value);
        // checked makes a string whose byte count is near int.MaxValue throw OverflowException
        // instead of asking for a wrapped-around size.
        var destination = _buffer.GetSpan(checked(4 + byteCount));
        BinaryPrimitives.WriteInt32LittleEndian(destination, byteCount);
        Encoding.GetBytes(value.AsSpan(), destination[4..]);
        _buffer.Advance(4 + byteCount);
    }

    public void WriteBytes(ReadOnlySpan<byte> value)
    {
        value.CopyTo(_buffer.GetSpan(value.Length));
        _buffer.Advance(value.Length);
    }

    public int WrittenLength => _buffer.WrittenCount;

    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();
}
