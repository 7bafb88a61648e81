/*
 * Replaces a file by writing a uniquely named temporary file beside it and then swapping it into
 * place, so readers see either the old or the new file in full.
 */
namespace PrivoRa.Shared;

using System.IO;

/// <summary>Publishes server-owned configuration atomically.</summary>
public static class AtomicFilePublisher
{
    public static void WriteAllBytes(string path, ReadOnlySpan<byte> data)
    {
        // The span is copied because a span cannot be captured by the lambda.
        byte[] owned = data.ToArray();
        Publish(path, temporaryPath =>
        {
            using FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough);
            stream.Write(owned);
            stream.Flush(flushToDisk: true);
        });
    }

    public static void Publish(string path, Action<string> writeTemporary)
    {
        string destination = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(directory);
        // Keeping the temporary file in the destination directory keeps the replace or move on one
        // volume.
        string temporary = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            writeTemporary(temporary);
            if (!File.Exists(temporary))
                throw new InvalidOperationException("The atomic publisher did not create its temporary file.");
            // File.Replace needs an existing destination, so a new file is moved into place
            // instead.
            if (File.Exists(destination))
                File.Replace(temporary, destination, destinationBackupFileName: null);
            else
                File.Move(temporary, destination);
        }
        finally { File.Delete(temporary); }
    }
}
