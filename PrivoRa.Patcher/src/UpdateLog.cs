namespace PrivoRa.Patcher;

internal static class UpdateLog
{
    private const string FileName = "UpdateFailure.log";
    private const string FailureBypassFileName = "SkipUpdateOnce.txt";

    /// <summary>
    /// Appends with a timestamp so repeated failures accumulate rather than overwrite one another.
    /// </summary>
    public static void Write(string root, Exception exception)
    {
        try
        {
            string path = Path.Combine(root, "Patch", FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {exception}\n\n");
        }
        catch
        {
            // Failure reporting must not make a partially updated installation
            // unavailable. The client still starts with the installed state.
        }
    }

    /// <summary>
    /// Clears both the failure log and the one-time bypass marker; other exceptions still
    /// propagate.
    /// </summary>
    public static void Clear(string root)
    {
        try
        {
            File.Delete(Path.Combine(root, "Patch", FileName));
            File.Delete(Path.Combine(root, "Patch", FailureBypassFileName));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // A stale failure record is safe because successful launch and a
            // successful check still validate the installed state directly.
        }
    }

    /// <summary>
    /// The name is written to a temporary file and renamed over the target, so a reader never sees
    /// a partly written bypass file.
    /// </summary>
    public static void WriteFailureBypass(string root, string executableName)
    {
        try
        {
            string path = Path.Combine(root, "Patch", FailureBypassFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, executableName);
            File.Move(temporary, path, true);
        }
        catch
        {
            // The installed client is still usable. This only affects a retry
            // when the bypass cannot be recorded.
        }
    }
}
