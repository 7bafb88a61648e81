using System.Text;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>
/// The client's diagnostic logs as the text a player consents to send with a ticket: the newest
/// files first, each cut to its latest whole lines, within the support-log size limit.
/// </summary>
internal static class SupportLogBundle
{
    /// <summary>The folder every diagnostics writer of the client logs into.</summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrivoRa",
        "Diagnostics");

    /// <summary>Newest first; an absent folder has no logs.</summary>
    public static FileInfo[] GetLogFiles()
    {
        var directory = new DirectoryInfo(Directory);
        return directory.Exists
            ? directory.GetFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc).ToArray()
            : [];
    }

    /// <summary>
    /// Never blank and never over TicketRules.MaximumSupportLogBytes in UTF-8, so the decision that
    /// carries it passes the shared rules.
    /// </summary>
    public static string Create()
    {
        var builder = new StringBuilder();
        builder.Append("PrivoRa client logs, ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")).Append(" UTC\n");
        var remaining = TicketRules.MaximumSupportLogBytes - Encoding.UTF8.GetByteCount(builder.ToString());
        foreach (var file in GetLogFiles())
        {
            var header = $"== {file.Name} ==\n";
            var budget = remaining - Encoding.UTF8.GetByteCount(header);
            if (budget <= 0) break;
            string text;
            try
            {
                text = ReadTail(file.FullName, budget);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            if (text.Length == 0) continue;
            builder.Append(header).Append(text);
            remaining -= Encoding.UTF8.GetByteCount(header) + Encoding.UTF8.GetByteCount(text);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reads at most maximumBytes from the end of a file that its writer may still hold open. A cut
    /// file starts after its first line break, so no partial line or character is kept.
    /// </summary>
    private static string ReadTail(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var start = Math.Max(0L, stream.Length - maximumBytes);
        stream.Position = start;
        var buffer = new byte[(int)(stream.Length - start)];
        var read = 0;
        while (read < buffer.Length)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) break;
            read += count;
        }

        var offset = 0;
        if (start > 0)
        {
            offset = Array.IndexOf(buffer, (byte)'\n', 0, read) + 1;
            if (offset == 0) return string.Empty;
        }

        return Encoding.UTF8.GetString(buffer, offset, read - offset);
    }
}
