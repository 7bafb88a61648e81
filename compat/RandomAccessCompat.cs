// Compatibility for netstandard2.0 and net48, which lack File.OpenHandle and RandomAccess: the
// handle is the one of a FileStream kept beside it, and reads at an offset go through that stream.
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace System.IO;

internal static class RandomAccess
{
    private static readonly ConditionalWeakTable<SafeFileHandle, FileStream> Streams = new();

    extension(File)
    {
        public static SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            var stream = new FileStream(path, mode, access, share, 1, options);
            Streams.Add(stream.SafeFileHandle, stream);
            return stream.SafeFileHandle;
        }
    }

    public static long GetLength(SafeFileHandle handle) => StreamOf(handle).Length;

    public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
    {
        var stream = StreamOf(handle);

        lock (stream)
        {
            stream.Position = fileOffset;
            return stream.Read(buffer);
        }
    }

    private static FileStream StreamOf(SafeFileHandle handle)
    {
        if (handle.IsClosed || !Streams.TryGetValue(handle, out var stream))
            throw new ObjectDisposedException(nameof(SafeFileHandle));

        return stream;
    }
}
