/*
 * Serializes lists of BC1-compressed runtime images into a library file, either indexed by
 * position (format version 1) or by name (version 2). Each image is validated and measured first,
 * so a bad payload throws before any output is written. The size plan feeds the atomic writer,
 * which receives the total file length and a callback that emits the header, the index, any names,
 * and then the records in list order. Each record is a fixed 36-byte prefix followed by the main,
 * shadow and overlay payloads.
 */
using System.Buffers.Binary;
using System.IO;

namespace PrivoRa.AssetLibrary.Runtime;

public static class RuntimeImageLibraryWriter
{
    public static void Write(string path, IReadOnlyList<RuntimeImage> images)
    {
        // A null image yields a null length here and is skipped by the record loop below, so both
        // stay in step.
        var plan = RuntimeLibraryContainer.CreateNumericPlan(images, image => image is null ? null : ValidateAndGetRecordLength(image), "image");
        RuntimeLibraryContainer.WriteAtomic(path, plan.FileLength, output =>
        {
            RuntimeLibraryContainer.WriteHeader(output, RuntimeImageFormat.Magic, 1u, images.Count);
            RuntimeLibraryContainer.WriteIndex(output, plan.Entries);
            // Records must be written in the same order the plan measured them, or the index
            // offsets would point at the wrong bytes.
            foreach (var image in images)
                if (image is not null)
                    WriteImage(output, image);
        });
    }

    public static void WriteNamed(string path, IReadOnlyList<NamedRuntimeImage> images)
    {
        var plan = RuntimeLibraryContainer.CreateNamedPlan(images, item => item.Name, item => ValidateAndGetRecordLength(item.Image), "image");
        RuntimeLibraryContainer.WriteAtomic(path, plan.FileLength, output =>
        {
            RuntimeLibraryContainer.WriteHeader(output, RuntimeImageFormat.Magic, 2u, images.Count);
            RuntimeLibraryContainer.WriteIndex(output, plan.Entries);
            // In version 2, the name table sits between the index and the first record.
            foreach (var name in plan.Names)
                output.Write(name);
            foreach (var image in images)
                WriteImage(output, image.Image);
        });
    }

    private static void WriteImage(Stream output, RuntimeImage image)
    {
        // The prefix holds nine 4-byte little-endian fields: X, Y, Width, Height, ShadowType,
        // ShadowX, ShadowY, ShadowWidth, ShadowHeight.
        Span<byte> prefix = stackalloc byte[36];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, image.X);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[4..], image.Y);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[8..], (uint)image.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[12..], (uint)image.Height);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[16..], image.ShadowType);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[20..], image.ShadowX);
        BinaryPrimitives.WriteInt32LittleEndian(prefix[24..], image.ShadowY);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[28..], (uint)image.ShadowWidth);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix[32..], (uint)image.ShadowHeight);
        output.Write(prefix);
        // The payload order main, shadow, overlay matches the length sum in
        // ValidateAndGetRecordLength.
        output.Write(image.MainData.Span);
        output.Write(image.ShadowData.Span);
        output.Write(image.OverlayData.Span);
    }

    private static int ValidateAndGetRecordLength(RuntimeImage image)
    {
        var mainLength = Bc1.GetDataLength(image.Width, image.Height);
        if (image.MainData.Length != mainLength)
            throw new InvalidDataException("The main BC1 payload length does not match its dimensions.");

        var shadowLength = ValidateShadow(image);
        // The overlay is optional, but when present it must cover exactly the main image's
        // dimensions.
        if (!image.OverlayData.IsEmpty && image.OverlayData.Length != mainLength)
            throw new InvalidDataException("The overlay BC1 payload length does not match the main image dimensions.");

        // For example, a 512-byte main payload with no shadow and a 512-byte overlay gives 36 +
        // 512 + 0 + 512 = 1060; checked makes an oversized sum throw instead of wrapping.
        return checked(36 + mainLength + shadowLength + image.OverlayData.Length);
    }

    private static int ValidateShadow(RuntimeImage image)
    {
        if (image.ShadowData.IsEmpty)
        {
            // An absent shadow must also have zero dimensions, so the prefix never describes a
            // shadow that has no data.
            if (image.ShadowWidth != 0 || image.ShadowHeight != 0)
                throw new InvalidDataException("A missing shadow payload must have zero dimensions.");
            return 0;
        }

        var shadowLength = Bc1.GetDataLength(image.ShadowWidth, image.ShadowHeight);
        if (image.ShadowData.Length != shadowLength)
            throw new InvalidDataException("The shadow BC1 payload length does not match its dimensions.");
        return shadowLength;
    }
}
