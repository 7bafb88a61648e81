/*
 * Shows a full-window loading screen that keeps asking PatchClient for missing login files and
 * shows their download progress. Once every file exists, it calls the completion callback exactly
 * once. A 250 ms UI timer drives Poll, which checks each file on disk, demands the missing ones,
 * caches their pending sizes and adds bytes copied by active transfers. Arrange lays out the label
 * and bar on every resize, and Dispose stops and releases the timer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa.Client.Patching;

internal sealed class BootstrapView : UserControl
{
    private readonly IReadOnlyList<string> _requiredFiles;
    private readonly HashSet<string> _requiredNames;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Keyed by full path and filled only while a file is missing and PatchClient reports a pending
    /// size, so files already present at the first check never get an entry.
    /// </summary>
    private readonly Dictionary<string, long> _knownSizes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action _completed;
    private bool _completionRaised;

    public BootstrapView(IReadOnlyList<string> requiredFiles, Action completed)
    {
        _requiredFiles = requiredFiles;
        _completed = completed;
        // Relative paths with forward slashes let required files be matched against the names in
        // PatchClient.Progress.ActiveFiles.
        _requiredNames = new HashSet<string>(requiredFiles.Select(file => Path.GetRelativePath(ClientAssetPaths.Root, file).Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
        Dock = DockStyle.Fill;
        BackColor = Color.Black;

        _status = new Label
        {
            AutoSize = false,
            BackColor = Color.Black,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 14),
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Starting PrivoRa..."
        };
        _bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Controls.Add(_status);
        Controls.Add(_bar);
        Arrange();

        _timer = new System.Windows.Forms.Timer { Interval = 250 };
        _timer.Tick += Poll;
        _timer.Start();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Arrange();
    }

    private void Arrange()
    {
        // The bar takes 2/5 of the width, centered, and the label sits 56 px above the vertical
        // middle. The null checks cover OnSizeChanged calls made before _status and _bar are
        // assigned.
        var barWidth = ClientSize.Width * 2 / 5;
        _status?.SetBounds(0, ClientSize.Height / 2 - 56, ClientSize.Width, 40);
        _bar?.SetBounds((ClientSize.Width - barWidth) / 2, ClientSize.Height / 2, barWidth, 16);
    }

    private void Poll(object? sender, EventArgs e)
    {
        var missing = 0;
        long knownBytes = 0, missingBytes = 0;
        foreach (var file in _requiredFiles)
        {
            var exists = File.Exists(file);
            // Demand is repeated on every tick while the file is missing.
            if (!exists) { missing++; PatchClient.Demand(file); if (!_knownSizes.ContainsKey(file) && PatchClient.PendingSize(file) is { } size) _knownSizes[file] = size; }
            if (_knownSizes.TryGetValue(file, out var bytes))
            {
                knownBytes += bytes;
                // missingBytes collects the sizes of files that now exist, plus, further below,
                // the bytes copied so far by active transfers.
                if (exists) missingBytes += bytes;
            }
        }

        if (missing == 0)
        {
            // Keeps completion from being raised twice. The timer stops first, and Refresh
            // repaints before the callback runs.
            if (_completionRaised)
                return;

            _completionRaised = true;
            _timer.Stop();
            _status.Text = "Starting PrivoRa...";
            _bar.Style = ProgressBarStyle.Marquee;
            Refresh();
            _completed();
            return;
        }

        var ready = _requiredFiles.Count - missing;
        var progress = PatchClient.Progress;
        if (progress is not null)
            foreach (var (file, transfer) in progress.ActiveFiles)
                if (_requiredNames.Contains(file)) missingBytes += transfer.CopiedBytes;
        // Clamped so the bar value stays within 0..1000; for example, 50 of 200 known bytes gives
        // 250.
        missingBytes = Math.Min(missingBytes, knownBytes);

        // Checked in priority order: inactive patching, a faulted transfer, known sizes, then a
        // waiting message while no size is known.
        if (!PatchClient.Active)
        {
            _status.Text = "Required game files are missing and patching is not active.";
            _bar.Style = ProgressBarStyle.Marquee;
        }
        else if (progress is { Faulted: true })
        {
            _status.Text = "The download failed. Retrying...";
            _bar.Style = ProgressBarStyle.Marquee;
        }
        else if (knownBytes > 0)
        {
            // Integer division by 1048576 shows whole MB, so anything under 1 MB reads 0.
            _status.Text = $"Downloading login files ({ready} of {_requiredFiles.Count} ready, {missingBytes / 1048576:N0} of {knownBytes / 1048576:N0} MB)...";
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Maximum = 1000;
            _bar.Value = (int)(missingBytes * 1000 / knownBytes);
        }
        else
        {
            _status.Text = "Contacting the patch service...";
            _bar.Style = ProgressBarStyle.Marquee;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Stop();
            _timer.Tick -= Poll;
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
