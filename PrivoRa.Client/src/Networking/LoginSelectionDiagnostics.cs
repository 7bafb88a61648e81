using System.Diagnostics;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Networking;

/// <summary>
/// Times one sign-in from the login request to the first presented selection screen and appends
/// a one-line summary to Login-*.log in the diagnostics folder. Only timings and sizes are kept,
/// never message contents. Frames are recorded from the receive thread, the rest from the UI
/// thread.
/// </summary>
internal sealed class LoginSelectionDiagnostics
{
    private readonly object _sync = new();
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoRa", "Diagnostics",
        $"Login-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
    // Zero while no sign-in is being timed.
    private long _startedAt;
    private int _requestBytes;
    private int _framesReceived;
    private long _bytesReceived;
    private long _lastReceivedAt;
    private double _longestDispatchWaitMilliseconds;
    private long _selectionShownAt;

    public void Begin(int requestBytes)
    {
        lock (_sync)
        {
            _startedAt = Stopwatch.GetTimestamp();
            _requestBytes = requestBytes;
            _framesReceived = 0;
            _bytesReceived = 0;
            _lastReceivedAt = _startedAt;
            _longestDispatchWaitMilliseconds = 0;
            _selectionShownAt = 0;
        }
    }

    public void RecordReceived(NetworkMessageId messageId, int bytes, long receivedAt)
    {
        lock (_sync)
        {
            if (_startedAt == 0) return;
            _framesReceived++;
            _bytesReceived += bytes;
            _lastReceivedAt = receivedAt;
        }
    }

    public void RecordDispatched(NetworkMessageId messageId, long receivedAt, long dispatchedAt)
    {
        lock (_sync)
        {
            if (_startedAt == 0) return;
            _longestDispatchWaitMilliseconds = Math.Max(_longestDispatchWaitMilliseconds,
                Stopwatch.GetElapsedTime(receivedAt, dispatchedAt).TotalMilliseconds);
        }
    }

    public void RecordSelectionSceneShown()
    {
        lock (_sync)
        {
            if (_startedAt != 0 && _selectionShownAt == 0)
                _selectionShownAt = Stopwatch.GetTimestamp();
        }
    }

    public void Complete(int characterCount, long populationStartedAt, long populationCompletedAt, long presentedAt)
    {
        string line;
        lock (_sync)
        {
            if (_startedAt == 0) return;
            long startedAt = _startedAt;
            _startedAt = 0;
            line = FormattableString.Invariant(
                $"{DateTimeOffset.UtcNow:O} login.selection requestBytes={_requestBytes} frames={_framesReceived} bytes={_bytesReceived} characters={characterCount} lastReceivedMs={Milliseconds(startedAt, _lastReceivedAt):F3} longestDispatchWaitMs={_longestDispatchWaitMilliseconds:F3} sceneShownMs={(_selectionShownAt == 0 ? -1 : Milliseconds(startedAt, _selectionShownAt)):F3} populationMs={Milliseconds(populationStartedAt, populationCompletedAt):F3} presentedMs={Milliseconds(startedAt, presentedAt):F3}");
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.AppendAllText(_filePath, line + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Timing is optional; a log that cannot be written is skipped.
        }
    }

    public void Cancel()
    {
        lock (_sync) _startedAt = 0;
    }

    private static double Milliseconds(long from, long to) => Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;
}
