/*
 * Records for patch progress snapshots: overall file and byte counts, bytes copied for each active
 * file, and a fault flag.
 */
namespace PrivoRa.Client.Patching;

internal readonly record struct PatchTransferProgress(long TotalBytes, long CopiedBytes);

internal sealed record PatchProgress(
    int Total,
    int Completed,
    long TotalBytes,
    long CompletedBytes,
    IReadOnlyDictionary<string, PatchTransferProgress> ActiveFiles,
    bool Faulted);
