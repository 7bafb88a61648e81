/*
 * Moves authoring metadata into and out of a PNG by walking its chunk chain. Write copies every
 * chunk of MainPng and inserts a single miRA chunk just before IEND. That chunk holds a 32-byte
 * little-endian header followed by the shadow and overlay PNG bytes. Read walks the same chain,
 * drops the miRA chunk and returns the remaining bytes as MainPng together with the decoded
 * fields, so Write followed by Read gives back the same main PNG. Both walks parse through
 * ReadChunk and need IHDR first, at least one IDAT, and an empty IEND with nothing after it.
 */
using System.Buffers.Binary;
using System.IO;

namespace PrivoRa.AssetLibrary.Authoring;

/// <summary>
/// Reads and writes authoring images in PNG format.
/// The authoring metadata is stored in one private PNG chunk.
/// </summary>
public static class AuthoringPngFile
{
    /// <summary>
    /// Stored as the first header field; Read rejects any other value, so changing it makes files
    /// written with the old value unreadable.
    /// </summary>
    public const uint CurrentVersion = 1;

    private const int SignatureLength = 8;
    private const int ChunkTypeLength = 4;
    private const int ChunkCrcLength = 4;
    /// <summary>
    /// Bytes each chunk adds around its data: a 4-byte big-endian length, a 4-byte type and a
    /// 4-byte CRC, 12 in all.
    /// </summary>
    private const int ChunkOverhead = sizeof(uint) + ChunkTypeLength + ChunkCrcLength;
    /// <summary>
    /// Fixed miRA header: version, X, Y, ShadowType, ShadowX, ShadowY, shadow length and overlay
    /// length, 4 bytes each at offsets 0 through 28.
    /// </summary>
    private const int HeaderLength = 32;

    private static ReadOnlySpan<byte> PngSignature =>
        [137, 80, 78, 71, 13, 10, 26, 10];

    private static ReadOnlySpan<byte> HeaderChunk =>
        "IHDR"u8;

    private static ReadOnlySpan<byte> ImageChunk =>
        "IDAT"u8;

    /// <summary>
    /// Type of the metadata chunk; its lowercase first letter marks it ancillary under the PNG
    /// rules, so decoders that don't know it can skip it.
    /// </summary>
    private static ReadOnlySpan<byte> AmetrineChunk =>
        "miRA"u8;

    private static ReadOnlySpan<byte> EndChunk =>
        "IEND"u8;

    /// <summary>
    /// Loads the whole file into memory before parsing.
    /// </summary>
    public static AuthoringImage Read(string path) =>
        Read(File.ReadAllBytes(path));

    public static AuthoringImage Read(ReadOnlySpan<byte> png)
    {
        ValidateSignature(png);
        // Output starts with the signature and receives every chunk except miRA, so it ends up as
        // the input minus the miRA chunk.
        using var stream = new MemoryStream(png.Length);
        stream.Write(PngSignature);

        AuthoringImage? metadata = null;
        var offset = SignatureLength;
        var hasImageData = false;
        var hasEndChunk = false;
        var chunkIndex = 0;

        while (offset < png.Length)
        {
            var chunk = ReadChunk(png, offset);
            if (chunkIndex == 0 && !chunk.Type.SequenceEqual(HeaderChunk))
            {
                throw new InvalidDataException("The first PNG chunk is not IHDR.");
            }

            if (chunk.Type.SequenceEqual(ImageChunk))
            {
                hasImageData = true;
            }

            // Only this chunk's CRC is checked; every other chunk is copied byte for byte.
            if (chunk.Type.SequenceEqual(AmetrineChunk))
            {
                // Requires an IDAT earlier in the file, which is where Write places the chunk.
                if (!hasImageData)
                {
                    throw new InvalidDataException(
                        "The miRA chunk must follow the main PNG image data.");
                }

                if (metadata is not null)
                {
                    throw new InvalidDataException(
                        "The PNG contains more than one miRA chunk.");
                }

                metadata = ReadAmetrineChunk(chunk);
            }
            else
            {
                stream.Write(png.Slice(offset, chunk.TotalLength));
            }

            offset += chunk.TotalLength;
            chunkIndex++;

            // These checks run after IEND has already been copied; any failure throws, so the
            // partial output is discarded.
            if (chunk.Type.SequenceEqual(EndChunk))
            {
                if (chunk.Data.Length != 0)
                {
                    throw new InvalidDataException("The IEND chunk is not empty.");
                }

                if (offset != png.Length)
                {
                    throw new InvalidDataException("The PNG contains data after IEND.");
                }

                hasEndChunk = true;
                break;
            }
        }

        // Running out of input without meeting IEND leaves hasEndChunk false and ends here.
        if (!hasImageData || !hasEndChunk)
        {
            throw new InvalidDataException("The PNG is incomplete.");
        }

        if (metadata is null)
        {
            throw new InvalidDataException(
                "The PNG does not contain PrivoRa authoring data.");
        }

        // ReadAmetrineChunk returns an image with an empty main array, so its fields are copied
        // onto a new image built from the rebuilt PNG.
        return new AuthoringImage(stream.ToArray())
        {
            X = metadata.X,
            Y = metadata.Y,
            ShadowType = metadata.ShadowType,
            ShadowX = metadata.ShadowX,
            ShadowY = metadata.ShadowY,
            ShadowPng = metadata.ShadowPng,
            OverlayPng = metadata.OverlayPng
        };
    }

    public static void Write(string path, AuthoringImage image) =>
        File.WriteAllBytes(path, Write(image));

    public static byte[] Write(AuthoringImage image)
    {
        ReadOnlySpan<byte> source = image.MainPng;
        ValidateSignature(source);

        // The payload is built first so the stream can be sized exactly: input length plus payload
        // plus the 12 overhead bytes of the new chunk.
        var payload = CreateAmetrineData(image);
        using var stream = new MemoryStream(checked(source.Length + payload.Length + ChunkOverhead));
        stream.Write(PngSignature);

        var offset = SignatureLength;
        var hasImageData = false;
        var insertedAmetrineChunk = false;
        var chunkIndex = 0;

        while (offset < source.Length)
        {
            var chunk = ReadChunk(source, offset);
            if (chunkIndex == 0 && !chunk.Type.SequenceEqual(HeaderChunk))
            {
                throw new InvalidDataException("The first PNG chunk is not IHDR.");
            }

            // Rejecting an existing miRA chunk keeps the output to one, which Read requires.
            if (chunk.Type.SequenceEqual(AmetrineChunk))
            {
                throw new InvalidDataException(
                    "MainPng already contains PrivoRa authoring data.");
            }

            if (chunk.Type.SequenceEqual(ImageChunk))
            {
                hasImageData = true;
            }

            if (chunk.Type.SequenceEqual(EndChunk))
            {
                if (!hasImageData)
                {
                    throw new InvalidDataException("The PNG has no image data.");
                }

                // The metadata goes right before IEND and after all image data, which meets Read's
                // rule that it follow an IDAT.
                WriteChunk(stream, AmetrineChunk, payload);
                insertedAmetrineChunk = true;
            }

            stream.Write(source.Slice(offset, chunk.TotalLength));
            offset += chunk.TotalLength;
            chunkIndex++;

            if (chunk.Type.SequenceEqual(EndChunk))
            {
                if (chunk.Data.Length != 0)
                {
                    throw new InvalidDataException("The IEND chunk is not empty.");
                }

                if (offset != source.Length)
                {
                    throw new InvalidDataException("The PNG contains data after IEND.");
                }

                break;
            }
        }

        // Still false when the input ran out before any IEND.
        if (!insertedAmetrineChunk)
        {
            throw new InvalidDataException("The PNG is incomplete.");
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Checks the CRC over type and data, then the version, then that the header's two lengths add
    /// up exactly to the chunk size, and only then slices out the embedded PNGs.
    /// </summary>
    private static AuthoringImage ReadAmetrineChunk(PngChunk chunk)
    {
        var expectedCrc = BinaryPrimitives.ReadUInt32BigEndian(chunk.Crc);
        var actualCrc = PngCrc32.Compute(chunk.Type, chunk.Data);
        if (expectedCrc != actualCrc)
        {
            throw new InvalidDataException("The miRA chunk CRC is invalid.");
        }

        if (chunk.Data.Length < HeaderLength)
        {
            throw new InvalidDataException("The miRA chunk header is incomplete.");
        }

        var data = chunk.Data;
        var header = data[..HeaderLength];
        var version = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (version != CurrentVersion)
        {
            throw new InvalidDataException($"Unsupported miRA format version {version}.");
        }
        var shadowLength = BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
        var overlayLength = BinaryPrimitives.ReadUInt32LittleEndian(header[28..]);
        // Summed as ulong so two large uint lengths can't wrap around. Example: 132 data bytes
        // with shadow 60 and overlay 40 give 32 + 60 + 40 = 132 and pass.
        if ((ulong)HeaderLength + shadowLength + overlayLength != (ulong)chunk.Data.Length)
        {
            throw new InvalidDataException(
                "The embedded image lengths do not match the miRA chunk length.");
        }

        // Both lengths now fit inside the chunk data span, so these casts cannot overflow.
        var shadowByteCount = checked((int)shadowLength);
        var overlayByteCount = checked((int)overlayLength);
        var payload = chunk.Data[HeaderLength..];

        // A zero length yields null rather than an empty array, so an empty ShadowPng or
        // OverlayPng written by Write reads back as null.
        return new AuthoringImage([])
        {
            X = BinaryPrimitives.ReadInt32LittleEndian(header[4..]),
            Y = BinaryPrimitives.ReadInt32LittleEndian(header[8..]),
            ShadowType = BinaryPrimitives.ReadInt32LittleEndian(header[12..]),
            ShadowX = BinaryPrimitives.ReadInt32LittleEndian(header[16..]),
            ShadowY = BinaryPrimitives.ReadInt32LittleEndian(header[20..]),
            ShadowPng = shadowByteCount == 0 ? null : payload[..shadowByteCount].ToArray(),
            OverlayPng = overlayByteCount == 0
                ? null
                : payload.Slice(shadowByteCount, overlayByteCount).ToArray()
        };
    }

    /// <summary>
    /// Fills the header and appends the shadow bytes, then the overlay bytes; a null array converts
    /// to an empty span and is stored with length 0.
    /// </summary>
    private static byte[] CreateAmetrineData(AuthoringImage image)
    {
        ReadOnlySpan<byte> shadowPng = image.ShadowPng;
        ReadOnlySpan<byte> overlayPng = image.OverlayPng;
        // Uninitialized memory is acceptable because the 32 header bytes and the two copies
        // together overwrite every byte of the array.
        var payload = GC.AllocateUninitializedArray<byte>(
            checked(HeaderLength + shadowPng.Length + overlayPng.Length),
            pinned: false);
        var header = payload.AsSpan(0, HeaderLength);

        BinaryPrimitives.WriteUInt32LittleEndian(header, CurrentVersion);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], image.X);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], image.Y);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], image.ShadowType);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], image.ShadowX);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], image.ShadowY);
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], checked((uint)shadowPng.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(
            header[28..],
            checked((uint)overlayPng.Length));
        shadowPng.CopyTo(payload.AsSpan(HeaderLength));
        overlayPng.CopyTo(payload.AsSpan(HeaderLength + shadowPng.Length));
        return payload;
    }

    /// <summary>
    /// Parses one chunk at offset into spans over the input without copying. Example: length 100 at
    /// offset 8 gives the type at 12, data at 16, the CRC at 116 and a total of 112.
    /// </summary>
    private static PngChunk ReadChunk(ReadOnlySpan<byte> png, int offset)
    {
        // At least 12 bytes must remain for the length, type and CRC, even when the data is empty.
        if (png.Length - offset < ChunkOverhead)
        {
            throw new InvalidDataException("The PNG contains an incomplete chunk.");
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(png[offset..]);
        if (length > int.MaxValue)
        {
            throw new InvalidDataException("The PNG chunk is too large.");
        }

        var dataLength = (int)length;
        // A length within 11 of int.MaxValue makes this checked sum throw OverflowException
        // instead of InvalidDataException.
        var totalLength = checked(dataLength + ChunkOverhead);
        if (totalLength > png.Length - offset)
        {
            throw new InvalidDataException("The PNG chunk exceeds the available data.");
        }

        var typeOffset = offset + sizeof(uint);
        var dataOffset = typeOffset + ChunkTypeLength;
        var crcOffset = dataOffset + dataLength;
        return new PngChunk(
            png.Slice(typeOffset, ChunkTypeLength),
            png.Slice(dataOffset, dataLength),
            png.Slice(crcOffset, ChunkCrcLength),
            totalLength);
    }

    /// <summary>
    /// Emits the length, type and data, then a CRC over the type and data only, all big-endian,
    /// reusing the 4-byte buffer for the CRC.
    /// </summary>
    private static void WriteChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(length, checked((uint)data.Length));
        output.Write(length);
        output.Write(type);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(length, PngCrc32.Compute(type, data));
        output.Write(length);
    }

    private static void ValidateSignature(ReadOnlySpan<byte> png)
    {
        if (!png.StartsWith(PngSignature))
        {
            throw new InvalidDataException("The file is not a PNG.");
        }
    }

    /// <summary>
    /// Holds spans into the parsed buffer; as a ref struct it cannot be stored on the heap or
    /// outlive that buffer.
    /// </summary>
    private readonly ref struct PngChunk
    {
        public PngChunk(
            ReadOnlySpan<byte> type,
            ReadOnlySpan<byte> data,
            ReadOnlySpan<byte> crc,
            int totalLength)
        {
            Type = type;
            Data = data;
            Crc = crc;
            TotalLength = totalLength;
        }

        public ReadOnlySpan<byte> Type { get; }

        public ReadOnlySpan<byte> Data { get; }

        public ReadOnlySpan<byte> Crc { get; }

        /// <summary>
        /// Full chunk size including the 12 overhead bytes; callers add it to the offset to reach
        /// the next chunk.
        /// </summary>
        public int TotalLength { get; }
    }
}
