/*
 * Holds one patch file's name, 16-byte checksum and compressed size; a "/" in the name marks a
 * non-program file.
 */
namespace PrivoRa.Shared.Patching;

public sealed class PatchEntry {
    public const int ChecksumLength = 16;

    public required string FileName { get; init; }
    public required byte[] Checksum { get; init; }
    public long CompressedSize { get; set; }
    public bool IsProgramFile => !FileName.Contains('/');
    public string UploadName => FileName.Replace('/', '-') + ".xz";
}
