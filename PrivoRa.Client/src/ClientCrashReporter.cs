using System.Windows.Forms;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

/// <summary>
/// Last-resort error reporting. Errors are appended to this process's log in the diagnostics
/// folder and handed to the incident reporter; a fatal one is also shown to the player. Nothing
/// here throws.
/// </summary>
internal static class ClientCrashReporter
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoRa", "Diagnostics",
        $"Errors-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");

    /// <summary>Set while the main form's reporter is alive; null before and after.</summary>
    public static ClientIncidentReporter? Incidents { get; set; }

    public static void LogRecoverable(Exception exception, string context)
    {
        Write("recoverable", context, exception);
        Incidents?.Capture(ClientIncidentKind.Error, context, exception);
    }

    /// <summary>
    /// For an error that no live window can report: the incident is saved at once, since the
    /// process may be ending, and a message tells the player where the details are.
    /// </summary>
    public static void ReportFatal(Exception exception)
    {
        Write("fatal", "Unhandled exception.", exception);
        if (Incidents is { } incidents)
        {
            incidents.Capture(ClientIncidentKind.Crash, "Unhandled exception.", exception);
            try { incidents.FlushAsync().Wait(TimeSpan.FromMilliseconds(250)); } catch { }
        }
        try
        {
            MessageBox.Show($"PrivoRa stopped because of an unexpected error:\n{exception.Message}\n\nThe details were saved to {LogPath}.",
                "PrivoRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }

    private static void Write(string severity, string context, Exception exception)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, FormattableString.Invariant(
                    $"{DateTimeOffset.UtcNow:O} {severity} {context}{Environment.NewLine}{exception}{Environment.NewLine}"));
            }
        }
        catch { }
    }
}
