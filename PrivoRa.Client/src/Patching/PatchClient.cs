/*
 * Keeps an installation under a root directory in line with a patch list from a server, using a
 * background thread started by Start that runs repeated cycles. Each cycle reserves a scan
 * revision, downloads the list, records it as the active manifest, and sorts out-of-date entries
 * into program, demand and content queues under one lock. It then runs four worker threads until
 * the queues drain, a refresh arrives or a transfer fails; a failure triggers jittered doubling
 * backoff. Program files are verified and staged, and once all are staged a ready-state file is
 * written and the supplied callback runs. Content files are verified and moved into place at once.
 * Static members expose progress, per-asset revision counters, on-demand promotion and
 * queue-everything to callers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PrivoRa.Shared.Patching;
using SharpCompress.Compressors.Xz;

namespace PrivoRa.Client.Patching;

internal sealed class PatchClient : IDisposable
{
	/// <summary>
	/// Subdirectory of the root that holds the temp, trash and staged directories and every state
	/// file this class reads or writes.
	/// </summary>
	private const string WorkDirectoryName = "Patch";
	/// <summary>
	/// Number of worker threads started per cycle, which is also the most transfers that can run at
	/// once.
	/// </summary>
	private const int MaximumConcurrentTransfers = 4;
	/// <summary>
	/// Backoff after a failed cycle starts here and doubles each further failure (1000, 2000, 4000
	/// …) until capped by the maximum below.
	/// </summary>
	private const int InitialRetryDelayMilliseconds = 1000;
	private const int MaximumRetryDelayMilliseconds = 30000;

	/// <summary>
	/// Shared buffer size for the network copy, the decompression loop and both file streams.
	/// </summary>
	private const int CopyBufferLength = 128 * 1024;

	/// <summary>
	/// Download reports copied bytes at most once per this interval, which keeps lock traffic on
	/// _queueSync low.
	/// </summary>
	private const int ProgressIntervalMilliseconds = 250;

	/// <summary>
	/// Counts installs per absolute target path; Install increments it and GetAssetRevision returns
	/// 0 for a path never installed in this process.
	/// </summary>
	private static readonly ConcurrentDictionary<string, long> AssetRevisions =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Set by Start; every static accessor returns a default when it is null.
	/// </summary>
	private static PatchClient? _instance;
	/// <summary>
	/// Incremented with Interlocked in Install and read with Volatile.Read, so readers on other
	/// threads see the latest count.
	/// </summary>
	private static long _installedRevision;

	private readonly Uri _address;
	private readonly string _root;
	private readonly Action _programUpdateReady;
	private readonly HttpClient _http;
	private readonly string _tempDirectory;
	private readonly string _trashDirectory;
	private readonly string _stagedDirectory;
	private readonly string _installStatePath;
	private readonly string _stagedStatePath;
	private readonly string _readyStatePath;
	/// <summary>
	/// Stays false until the first cycle publishes its queues; until then Promote keeps demands in
	/// _earlyDemands because _pendingContent is not filled yet.
	/// </summary>
	private bool _catalogued;
	/// <summary>
	/// Set by RequestRefresh and cleared at the top of each Run iteration; while set,
	/// TryDequeueOrWait returns false, so the workers end the cycle.
	/// </summary>
	private bool _refreshRequested;
	/// <summary>
	/// Written by PublishReadyState and cleared by RequestRefresh; starts false, so CoreReady
	/// reports false until a cycle publishes.
	/// </summary>
	private volatile bool _coreReady;
	private volatile bool _stopping;
	/// <summary>
	/// Wakes Run when it is waiting after a cycle or during backoff; set by refresh, demand and
	/// Dispose.
	/// </summary>
	private readonly ManualResetEventSlim _retryRequested = new();

	// One gate owns queues, the catalogue, dedupe, and worker completion decisions. Separating these fields would
	// make them appear independently safe while actually sharing one invariant.
	private readonly object _queueSync = new();
	/// <summary>
	/// Program entries still to be fetched; TryDequeueOrWait drains this before any other queue.
	/// </summary>
	private readonly List<PatchEntry> _programQueue = [];
	private readonly List<PatchEntry> _demandQueue = [];
	private readonly List<PatchEntry> _contentQueue = [];
	/// <summary>
	/// Content entries not yet current, keyed by patch-relative name; workers remove an entry when
	/// its fetch completes, and an empty map lets idle workers exit.
	/// </summary>
	private readonly Dictionary<string, PatchEntry> _pendingContent = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Demands received before _catalogued; RunCycle replays them through EnqueueDemand.
	/// </summary>
	private readonly HashSet<string> _earlyDemands = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Names a worker has taken but not finished, so a demand cannot queue the same file twice.
	/// </summary>
	private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, PatchTransferProgress> _activeTransfers = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Counters behind the published progress; RunCycle resets them, and demands or QueueEverything
	/// can raise the queued totals mid-cycle.
	/// </summary>
	private int _queuedCount;
	private long _queuedBytes;
	private int _completedCount;
	private long _completedBytes;
	/// <summary>
	/// Replaced whole by PublishProgressLocked and never mutated, so the volatile reference gives
	/// readers a consistent snapshot without taking the lock.
	/// </summary>
	private volatile PatchProgress _progress = new(0, 0, 0, 0, new Dictionary<string, PatchTransferProgress>(StringComparer.OrdinalIgnoreCase), false);
	/// <summary>
	/// Program transfers not yet finished, including in-flight ones; while above zero no content is
	/// handed out, and its drop to zero triggers ready-state publication.
	/// </summary>
	private int _programDownloadsRemaining;
	/// <summary>
	/// First exception from any worker; other workers see it and stop, and RunCycle rethrows it
	/// after joining them.
	/// </summary>
	private Exception? _cycleFailure;

	// The HTTP handler is injectable; production uses the default handler.
	internal PatchClient(Uri address, string root, Action programUpdateReady, HttpMessageHandler? handler = null)
	{
		_http = handler is null ? new HttpClient() : new HttpClient(handler);
		_http.Timeout = TimeSpan.FromSeconds(30);
		_address = address;
		_root = root;
		_programUpdateReady = programUpdateReady;
		var directory = Path.Combine(root, WorkDirectoryName);
		// The process id and a fresh GUID make the temp directory unique per instance, so
		// ClearDirectory only removes this instance's partial files.
		_tempDirectory = Path.Combine(directory, "Temp", $"{Environment.ProcessId}-{Guid.NewGuid():N}");
		_trashDirectory = Path.Combine(directory, "Trash");
		_stagedDirectory = Path.Combine(directory, "Staged");
		_installStatePath = Path.Combine(directory, "InstallState.bin");
		_stagedStatePath = Path.Combine(directory, "StagedState.bin");
		_readyStatePath = Path.Combine(directory, "ReadyState.bin");
	}

	/// <summary>
	///     Re-reads the patch list and reconciles the content queue — the client side of a server content push. A
	///     request arriving mid-cycle is kept (never lost): the cycle restarts once it is caught up.
	/// </summary>
	public static void RefreshManifest() => _instance?.RequestRefresh();

	/// <summary>True once every pending content queue has been reconciled since the last server push.</summary>
	public static bool CoreReady => _instance?._coreReady ?? true;

	internal bool CoreAvailable => _coreReady;

	/// <summary>
	/// Works under the same lock as Run's reset of these flags, so a request cannot be cleared
	/// before Run waits. PulseAll wakes workers in Monitor.Wait so they see the flag and leave the
	/// cycle.
	/// </summary>
	internal void RequestRefresh()
	{
		lock (_queueSync)
		{
			// Once refresh is requested, the core is not complete again until the fresh manifest publishes.
			_coreReady = false;
			_refreshRequested = true;
			_retryRequested.Set();
			Monitor.PulseAll(_queueSync);
		}
	}

	/// <summary>
	/// Aborts content sweeps and in-flight transfers when the app shuts down.
	/// </summary>
	public void Dispose()
	{
		// _stopping is set before the waits are released, so every woken thread sees it and exits.
		// Disposing the HttpClient makes in-flight requests fail, and Run then breaks instead of
		// retrying.
		_stopping = true;
		_http.Dispose();
		_retryRequested.Set();
		lock (_queueSync) Monitor.PulseAll(_queueSync);
	}

	public static bool Active => _instance is not null;

	/// <summary>
	/// Monotonic counter bumped on every successful install.
	/// </summary>
	public static long InstalledRevision => Volatile.Read(ref _installedRevision);

	public static long GetAssetRevision(string path) => AssetRevisions.GetValueOrDefault(path);

	public static PatchProgress? Progress => _instance?._progress;

	/// <summary>
	/// Does nothing when no patch address resolves, which leaves _instance null and every static
	/// accessor at its default. The thread is a background thread, so it does not keep the process
	/// alive.
	/// </summary>
	public static void Start(Action programUpdateReady)
	{
		// Source-mode development must never read shared assets or replace them from a mutable network manifest.
		if (ClientAssetPaths.UsesDevelopmentRoot)
			return;

		try
		{
			var address = PatchAddress.Resolve(ClientSettingsStore.Load().PatchAddress);
			if (address is null)
				return;

			_instance = new PatchClient(address, ClientAssetPaths.Root, programUpdateReady);
			var thread = new Thread(_instance.Run) { IsBackground = true, Name = "Patch Download" };
			thread.Start();
		}
		catch (Exception exception)
		{
			// A complete patch-client startup failure leaves the installed client usable, so it is reported rather than
			// treated as fatal.
			ClientCrashReporter.LogRecoverable(exception, "Starting the patch client.");
		}
	}


	public static void DownloadEverything() => _instance?.QueueEverything();

	/// <summary>
	///     The compressed download size of the pending content patch behind <paramref name="assetPath" /> (absolute
	///     path), or null when nothing is pending for it.
	/// </summary>
	public static long? PendingSize(string assetPath) => _instance?.MeasurePending(assetPath);

	/// <summary>
	///     Raises <paramref name="assetPath" />'s pending patch (if any) to the front of the download queue, so a
	///     screen that needs it right now transfers in seconds. No-op when nothing is pending for that asset.
	/// </summary>
	public static void Demand(string assetPath) => _instance?.Promote(assetPath);

	/// <summary>
	/// The directories are created first because ClearDirectory enumerates the temp directory and
	/// would throw if it were missing.
	/// </summary>
	private void PrepareWorkDirectories()
	{
		Directory.CreateDirectory(_tempDirectory);
		Directory.CreateDirectory(_trashDirectory);
		Directory.CreateDirectory(_stagedDirectory);

		// Partial downloads abandoned by a failed cycle are no longer reachable by any future work.
		ClearDirectory(_tempDirectory);
	}

	/// <summary>
	/// Deletes only top-level files. Files that are locked or denied are skipped, so clearing never
	/// fails a cycle.
	/// </summary>
	private static void ClearDirectory(string directory)
	{
		foreach (var file in Directory.EnumerateFiles(directory))
		{
			try { File.Delete(file); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// A successful cycle resets the delay and then blocks until a refresh, a demand or Dispose
	/// sets the event. A failed cycle marks progress faulted and waits out the backoff before
	/// trying again.
	/// </summary>
	internal void Run()
	{
		var delayMilliseconds = InitialRetryDelayMilliseconds;
		while (!_stopping)
		{
			lock (_queueSync)
			{
				_retryRequested.Reset();
				_refreshRequested = false;
			}

			try
			{
				RunCycle();
				delayMilliseconds = InitialRetryDelayMilliseconds;
				_retryRequested.Wait();
			}
			catch (Exception exception)
			{
				if (_stopping)
					break;

				_progress = _progress with { Faulted = true };
				ClientCrashReporter.LogRecoverable(exception, "The patch cycle failed; retrying with bounded backoff.");
				// A demand queued during the failed cycle must not cut the backoff short.
				_retryRequested.Reset();
				// Jitter scales the wait to between 80% and 100% of the delay; for example, a 4000
				// ms delay waits 3200–4000 ms, and the next delay becomes 8000 ms.
				_retryRequested.Wait((int)(delayMilliseconds * (0.8 + (0.2 * Random.Shared.NextDouble()))));
				delayMilliseconds = Math.Min(delayMilliseconds * 2, MaximumRetryDelayMilliseconds);
			}
		}
	}

	/// <summary>
	/// Runs one pass over the patch list: plans the work under the installation lock, publishes the
	/// queues under _queueSync, runs the workers and rethrows the first worker failure.
	/// </summary>
	private void RunCycle()
	{
		PrepareWorkDirectories();

		// Reserve a scan revision before downloading the list; a newer applied scan supersedes this one.
		long expectedRevision;
		var scanRevisionPath = Path.Combine(_root, WorkDirectoryName, "NextManifestScan.txt");
		using (InstallationUpdate.Enter(_root))
		{
			// The counter file lives under the shared root. If it holds 7, this cycle expects 8; a
			// corrupt value throws from Parse and an overflow throws from checked.
			expectedRevision = File.Exists(scanRevisionPath)
				? checked(long.Parse(File.ReadAllText(scanRevisionPath)) + 1)
				: 1;
			File.WriteAllText(scanRevisionPath, expectedRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		var manifest = DownloadList();
		var programManifest = manifest.Where(entry => entry.IsProgramFile).ToArray();
		PatchState installed;
		PatchState staged;
		using (InstallationUpdate.Enter(_root))
		{
			var pending = InstallationUpdate.Read(_root);
			// While an earlier program install is pending and incomplete, program files are
			// neither queued nor pruned, and the ready state is left alone.
			var pendingCompletion = pending is not null && !pending.Completed;
			var appliedScanRevisionPath = Path.Combine(_root, WorkDirectoryName, "AppliedManifestScan.txt");
			// Another cycle that reserved a later revision has already applied its list, so this
			// older list is dropped and a fresh cycle is requested.
			if (File.Exists(appliedScanRevisionPath)
				&& long.Parse(File.ReadAllText(appliedScanRevisionPath)) > expectedRevision)
			{
				RequestRefresh();
				return;
			}

			File.WriteAllText(appliedScanRevisionPath, expectedRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// Fetch checks each entry against this saved manifest before installing, so a download
			// that belongs to a superseded list is discarded.
			var manifestState = PatchState.Create(Path.Combine(_root, WorkDirectoryName, "ActiveManifest.bin"));
			foreach (var planned in manifest)
				manifestState.Record(planned);

			manifestState.Save();
			installed = PatchState.Load(_installStatePath);
			staged = PatchState.Load(_stagedStatePath);
			if (!pendingCompletion)
				PruneStagedState(programManifest, staged);

			var programDownloads = new List<PatchEntry>();
			var readyPrograms = new List<PatchEntry>();
			var contentDownloads = new List<PatchEntry>();
			foreach (var entry in manifest)
			{
				if (IsCurrent(entry, installed, staged))
					continue;

				if (entry.IsProgramFile)
				{
					if (!pendingCompletion)
						programDownloads.Add(entry);
					continue;
				}

				// Every stale content entry becomes pending, but only entries whose target file
				// already exists are queued now; new files wait for a demand or QueueEverything.
				contentDownloads.Add(entry);
				if (File.Exists(TargetPath(entry.FileName)))
					readyPrograms.Add(entry);
			}

			// Saves records that IsCurrent adopted after a checksum match, so those files are not
			// hashed again next cycle.
			installed.Save();
			// Smallest first, so the most files finish early.
			programDownloads.Sort(BySize);
			readyPrograms.Sort(BySize);

			if (!pendingCompletion)
			{
				// With nothing to download, the staged set may already be complete. Otherwise an
				// older ready-state file is deleted so a partly replaced staged set is not offered
				// for install.
				if (programDownloads.Count == 0)
					PublishReadyState(programManifest, staged);
				else
					File.Delete(_readyStatePath);
			}

			lock (_queueSync)
			{
				_pendingContent.Clear();
				foreach (var entry in contentDownloads)
					_pendingContent[entry.FileName] = entry;

				_programQueue.Clear();
				_programQueue.AddRange(programDownloads);
				_demandQueue.Clear();
				_contentQueue.Clear();
				_contentQueue.AddRange(readyPrograms);
				// Only the queued entries are counted here; pending content that is not queued is
				// added to the counts later by EnqueueDemand or QueueEverything.
				_queuedCount = programDownloads.Count + readyPrograms.Count;
				_queuedBytes = programDownloads.Sum(entry => entry.CompressedSize) + readyPrograms.Sum(entry => entry.CompressedSize);
				_completedCount = 0;
				_completedBytes = 0;
				_programDownloadsRemaining = programDownloads.Count;
				_cycleFailure = null;
				_inFlight.Clear();
				_activeTransfers.Clear();
				_catalogued = true;
				// Move every demand that arrived before the catalogue was ready into the demand queue.
				foreach (var file in _earlyDemands)
					EnqueueDemand(file);

				_earlyDemands.Clear();
				PublishProgressLocked();
			}
		}

		Thread[] workers = new Thread[MaximumConcurrentTransfers];
		for (var id = 0; id < workers.Length; id++)
		{
			// Workers use the caller's state objects only for planning; Fetch reloads both from
			// disk before it records anything.
			workers[id] = new Thread(() => RunWorker(installed, staged, programManifest)) { IsBackground = true, Name = $"Patch Download {id + 1}" };
			workers[id].Start();
		}

		foreach (var worker in workers)
			worker.Join();

		if (_cycleFailure is { } failure)
			throw new InvalidOperationException("A concurrent patch transfer failed.", failure);
	}

	/// <summary>
	/// Takes entries until TryDequeueOrWait returns false. Completion bookkeeping happens under the
	/// lock, so exactly one worker sees the program count reach zero and publishes the ready state
	/// under the installation lock.
	/// </summary>
	private void RunWorker(PatchState installed, PatchState staged, PatchEntry[] programManifest)
	{
		try
		{
			while (TryDequeueOrWait(out var entry))
			{
				Fetch(entry, installed, staged, copied => ReportCopied(entry, copied));
				var stageComplete = false;
				lock (_queueSync)
				{
					_pendingContent.Remove(entry.FileName);
					_inFlight.Remove(entry.FileName);
					_activeTransfers.Remove(entry.FileName);
					if (entry.IsProgramFile)
					{
						_programDownloadsRemaining--;
						stageComplete = _programDownloadsRemaining == 0;
					}

					_completedCount++;
					_completedBytes += entry.CompressedSize;
					PublishProgressLocked();
					Monitor.PulseAll(_queueSync);
				}

				if (stageComplete)
				{
					using var installationLock = InstallationUpdate.Enter(_root);
					PublishReadyState(programManifest, PatchState.Load(_stagedStatePath));
				}
			}
		}
		catch (Exception exception)
		{
			// Records only the first failure, then publishes the faulted flag and wakes the
			// waiting workers so they exit.
			lock (_queueSync)
			{
				_cycleFailure ??= exception;
				PublishProgressLocked();
				Monitor.PulseAll(_queueSync);
			}
		}
	}

	private void ReportCopied(PatchEntry entry, long copied)
	{
		lock (_queueSync)
		{
			// A late progress notification must not bring back a transfer that has already finished or been cleared.
			if (!_activeTransfers.ContainsKey(entry.FileName))
				return;
			// Clamped so a response longer than the listed compressed size cannot push a transfer
			// past 100%.
			_activeTransfers[entry.FileName] = new(entry.CompressedSize, Math.Min(copied, entry.CompressedSize));
			PublishProgressLocked();
		}
	}

	/// <summary>
	/// Copies the active transfers so the snapshot does not change later. The byte total includes
	/// partial copies and is capped; for example, 60 completed plus 50 in flight against 100 queued
	/// reports 100.
	/// </summary>
	private void PublishProgressLocked()
	{
		var active = new Dictionary<string, PatchTransferProgress>(_activeTransfers, StringComparer.OrdinalIgnoreCase);
		long activeCopied = active.Values.Sum(transfer => transfer.CopiedBytes);
		_progress = new(
			_queuedCount,
			_completedCount,
			_queuedBytes,
			Math.Min(_completedBytes + activeCopied, _queuedBytes),
			active,
			_cycleFailure is not null);
	}

	private static int BySize(PatchEntry first, PatchEntry second) => first.CompressedSize.CompareTo(second.CompressedSize);

	/// <summary>
	/// A program entry counts as current when its staged copy is recorded and present. Otherwise
	/// the target must exist and either match the installed record or match by an MD5 hash of its
	/// bytes.
	/// </summary>
	private bool IsCurrent(PatchEntry entry, PatchState installed, PatchState staged)
	{
		if (entry.IsProgramFile
			&& staged.Matches(entry)
			&& File.Exists(Path.Combine(_stagedDirectory, entry.FileName)))
		{
			return true;
		}

		var path = TargetPath(entry.FileName);
		if (!File.Exists(path))
			return false;

		if (installed.Matches(entry))
			return true;

		// Files without a record are checked by content once before adoption.
		using var stream = File.OpenRead(path);
		if (!MD5.HashData(stream).AsSpan().SequenceEqual(entry.Checksum))
			return false;

		// Adopts a matching file into the installed record; RunCycle saves this afterwards.
		installed.Record(entry);
		return true;
	}

	/// <summary>
	/// Drops staged records whose name fails the program-name check, whose entry is gone from the
	/// list, whose checksum differs, or whose file is missing. The state is saved only when at
	/// least one record was dropped.
	/// </summary>
	private void PruneStagedState(PatchEntry[] programManifest, PatchState staged)
	{
		var current = programManifest.ToDictionary(entry => entry.FileName, StringComparer.OrdinalIgnoreCase);
		var changed = false;
		foreach (var record in staged.Snapshot())
		{
			// A changed manifest can otherwise leave a verified but obsolete program behind.
			if (!ProgramUpdate.IsSafeProgramFileName(record.FileName)
				|| !current.TryGetValue(record.FileName, out var entry)
				|| !record.Checksum.AsSpan().SequenceEqual(entry.Checksum)
				|| !File.Exists(Path.Combine(_stagedDirectory, record.FileName)))
			{
				staged.Remove(record.FileName);
				if (ProgramUpdate.IsSafeProgramFileName(record.FileName))
					File.Delete(Path.Combine(_stagedDirectory, record.FileName));
				changed = true;
			}
		}

		if (changed)
			staged.Save();
	}

	/// <summary>
	/// Writes the ready state only when no install is pending and the saved active manifest still
	/// lists exactly these program files. Every program file must also be installed, or staged with
	/// its file present.
	/// </summary>
	private void PublishReadyState(PatchEntry[] programManifest, PatchState staged)
	{
		var pending = InstallationUpdate.Read(_root);
		if (pending is not null && !pending.Completed)
			return;

		var active = PatchState.Load(Path.Combine(_root, WorkDirectoryName, "ActiveManifest.bin"));
		if (active.Snapshot().Count(entry => ProgramUpdate.IsSafeProgramFileName(entry.FileName)) != programManifest.Length
			|| programManifest.Any(entry => !active.Matches(entry)))
		{
			return;
		}

		var installed = PatchState.Load(_installStatePath);
		if (programManifest.Any(entry => !installed.Matches(entry)
			&& (!staged.Matches(entry) || !File.Exists(Path.Combine(_stagedDirectory, entry.FileName)))))
		{
			return;
		}

		// Only staged files go into the ready set; files already installed need no update.
		var ready = PatchState.Create(_readyStatePath);
		foreach (var entry in programManifest)
		{
			if (staged.Matches(entry) && File.Exists(Path.Combine(_stagedDirectory, entry.FileName)))
				ready.Record(entry);
		}

		// Nothing is staged (every program file already current): the core is ready unless a refresh is pending.
		if (ready.Count == 0)
		{
			File.Delete(_readyStatePath);
			_coreReady = !_refreshRequested;
			return;
		}
		_coreReady = false;
		ready.Save();
		_programUpdateReady();
	}

	/// <summary>
	/// Priority order is program, demand, then content. Once the program queue is empty, nothing is
	/// handed out while program transfers are still in flight, because the null queue makes the
	/// worker wait.
	/// </summary>
	private bool TryDequeueOrWait([NotNullWhen(true)] out PatchEntry? entry)
	{
		lock (_queueSync)
		{
			while (true)
			{
				if (_cycleFailure is not null || _refreshRequested || _stopping)
				{
					entry = null;
					return false;
				}

				// Program files must finish before any content, including explicit demand.
				var queue = _programQueue.Count > 0 ? _programQueue
					: _programDownloadsRemaining > 0 ? null
					: _demandQueue.Count > 0 ? _demandQueue
					: _contentQueue;
				if (queue is null)
				{
					Monitor.Wait(_queueSync);
					continue;
				}
				if (queue.Count > 0)
				{
					entry = queue[0];
					queue.RemoveAt(0);
					_inFlight.Add(entry.FileName);
					_activeTransfers[entry.FileName] = new(entry.CompressedSize, 0);
					PublishProgressLocked();
					return true;
				}

				// With empty queues the worker exits only when no content is pending; otherwise it
				// keeps waiting so a later demand or QueueEverything can still be served in this
				// cycle.
				if (_pendingContent.Count == 0)
				{
					entry = null;
					return false;
				}

				Monitor.Wait(_queueSync);
			}
		}
	}

	/// <summary>
	/// Converts an absolute path into the patch key; for example, root /game and asset
	/// /game/Data/a.bin give "Data/a.bin". Returns null for relative or empty paths and for paths
	/// with nothing pending.
	/// </summary>
	private long? MeasurePending(string assetPath)
	{
		if (string.IsNullOrEmpty(assetPath) || !Path.IsPathFullyQualified(assetPath))
			return null;

		var relative = Path.GetRelativePath(_root, assetPath).Replace('\\', '/');
		lock (_queueSync)
			return _pendingContent.TryGetValue(relative, out var entry) ? entry.CompressedSize : null;
	}

	/// <summary>
	/// Setting the event when something was queued also starts a new cycle if Run is waiting after
	/// one, so a late demand is not left pending.
	/// </summary>
	private void Promote(string assetPath)
	{
		// Loaders key their caches by absolute path; queue keys are patch-relative
		// with forward slashes. Anything else (embedded data) is not patchable.
		if (string.IsNullOrEmpty(assetPath) || !Path.IsPathFullyQualified(assetPath))
			return;

		var relative = Path.GetRelativePath(_root, assetPath).Replace('\\', '/');
		var wakeWorker = false;
		lock (_queueSync)
		{
			if (!_catalogued)
				wakeWorker = _earlyDemands.Add(relative);
			else
				wakeWorker = EnqueueDemand(relative);
		}

		if (wakeWorker)
			_retryRequested.Set();
	}

	/// <summary>
	/// Returns false when the name is not pending, is already being fetched or is already demanded.
	/// An entry moved out of the content queue keeps its existing counts; any other entry adds to
	/// the queued totals.
	/// </summary>
	private bool EnqueueDemand(string relative)
	{
		if (!_pendingContent.TryGetValue(relative, out var entry)
			|| _inFlight.Contains(relative)
			|| _demandQueue.Contains(entry))
		{
			return false;
		}

		if (_contentQueue.IndexOf(entry) is var index and >= 0)
		{
			// Moving an entry already in the queue: it is already counted and sized.
			_contentQueue.RemoveAt(index);
		}
		else
		{
			_queuedCount++;
			_queuedBytes += entry.CompressedSize;
		}

		_demandQueue.Add(entry);
		Monitor.PulseAll(_queueSync);
		return true;
	}

	/// <summary>
	/// Queues every pending entry not already queued or in flight, smallest first, and wakes
	/// waiting workers.
	/// </summary>
	private void QueueEverything()
	{
		lock (_queueSync)
		{
			List<PatchEntry> additions = [];
			foreach (var entry in _pendingContent.Values)
			{
				if (_inFlight.Contains(entry.FileName) || _demandQueue.Contains(entry) || _contentQueue.Contains(entry))
					continue;

				additions.Add(entry);
			}

			if (additions.Count == 0)
				return;

			additions.Sort(BySize);
			_contentQueue.AddRange(additions);
			_queuedCount += additions.Count;
			_queuedBytes += additions.Sum(entry => entry.CompressedSize);
			Monitor.PulseAll(_queueSync);
		}
	}

	/// <summary>
	/// Blocks the calling patch thread and reads the whole list into memory before parsing.
	/// </summary>
	private PatchEntry[] DownloadList()
	{
		using var response = _http.GetAsync(PatchLocations.CreatePatchListRequestUri(_address)).GetAwaiter().GetResult();
		response.EnsureSuccessStatusCode();
		using var content = new MemoryStream(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
		return PatchList.Read(content);
	}

	/// <summary>
	/// Downloads to one temp file, then decompresses XZ to a second while computing MD5, so the
	/// whole file is verified before anything is placed. Both temp files are deleted on any
	/// failure.
	/// </summary>
	private void Fetch(PatchEntry entry, PatchState installed, PatchState staged, Action<long> reportCopied)
	{
		var compressed = Path.Combine(_tempDirectory, Guid.NewGuid().ToString("N"));
		var temporary = Path.Combine(_tempDirectory, Guid.NewGuid().ToString("N"));
		byte[] actual;
		try
		{
			Download(entry, compressed, reportCopied);

			// Decompress and hash in one pass, writing the uncompressed bytes to a temporary file.
			using (var source = File.OpenRead(compressed))
			using (var decompressed = new XZStream(source))
			using (var incremental = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
			using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferLength, FileOptions.SequentialScan))
			{
				var buffer = GC.AllocateUninitializedArray<byte>(CopyBufferLength);
				while (decompressed.Read(buffer, 0, buffer.Length) is var copied && copied > 0)
				{
					incremental.AppendData(buffer, 0, copied);
					output.Write(buffer, 0, copied);
				}

				actual = incremental.GetHashAndReset();
			}
		}
		catch
		{
			File.Delete(compressed);
			File.Delete(temporary);
			throw;
		}

		File.Delete(compressed);
		if (!actual.AsSpan().SequenceEqual(entry.Checksum))
		{
			File.Delete(temporary);
			throw new InvalidDataException($"Downloaded '{entry.FileName}' failed its checksum.");
		}

		// Under the installation lock it checks again that the entry is still in the active
		// manifest and, for program files, that no install is pending. If not, the verified file
		// is discarded.
		using var installationLock = InstallationUpdate.Enter(_root);
		if (PatchState.Load(Path.Combine(_root, WorkDirectoryName, "ActiveManifest.bin")).Matches(entry)
			&& (!entry.IsProgramFile || InstallationUpdate.Read(_root) is not { Completed: false }))
		{
			// The state is reloaded from disk rather than taken from the cycle's copies, so the
			// save below is based on the current file.
			installed = PatchState.Load(_installStatePath);
			staged = PatchState.Load(_stagedStatePath);
			if (entry.IsProgramFile)
			{
				// Program files are staged and installed together after publication.
				if (!ProgramUpdate.IsSafeProgramFileName(entry.FileName))
				{
					File.Delete(temporary);
					throw new InvalidDataException($"Program file name '{entry.FileName}' is not valid.");
				}

				// Overwrites any earlier staged copy of the same name.
				File.Move(temporary, Path.Combine(_stagedDirectory, entry.FileName), true);
				staged.Record(entry);
				staged.Save();
			}
			else
			{
				Install(entry, temporary, installed);
			}
		}
		else
		{
			File.Delete(temporary);
		}
	}

	/// <summary>
	/// Headers-only completion lets the body stream to disk. A final report is not guaranteed,
	/// because RunWorker removes the transfer once it finishes.
	/// </summary>
	private void Download(PatchEntry entry, string compressed, Action<long> reportCopied)
	{
		using var response = _http.GetAsync(new Uri(_address, Uri.EscapeDataString(entry.UploadName)), HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
		response.EnsureSuccessStatusCode();
		using var source = response.Content.ReadAsStream();
		using var output =
			new FileStream(compressed, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferLength, FileOptions.SequentialScan);
		var buffer = GC.AllocateUninitializedArray<byte>(CopyBufferLength);
		var stopwatch = Stopwatch.StartNew();
		long copied = 0;
		while (source.Read(buffer, 0, buffer.Length) is var read && read > 0)
		{
			output.Write(buffer, 0, read);
			copied += read;
			if (stopwatch.ElapsedMilliseconds >= ProgressIntervalMilliseconds)
			{
				stopwatch.Restart();
				reportCopied(copied);
			}
		}
	}

	/// <summary>
	/// An existing target is moved into the trash under a random name rather than overwritten. The
	/// per-path and global revision counters are then bumped.
	/// </summary>
	private void Install(PatchEntry entry, string temporary, PatchState installed)
	{
		var target = TargetPath(entry.FileName);
		Directory.CreateDirectory(Path.GetDirectoryName(target)!);
		if (File.Exists(target))
			File.Move(target, Path.Combine(_trashDirectory, Guid.NewGuid().ToString("N")));

		File.Move(temporary, target);
		installed.Record(entry);
		installed.Save();
		AssetRevisions.AddOrUpdate(target, 1, (_, revision) => revision + 1);
		Interlocked.Increment(ref _installedRevision);
	}

	/// <summary>
	/// Throws when the name resolves to the root itself or outside it; for example, "../x" gives a
	/// relative path starting with "..", while "Data/a.bin" is accepted.
	/// </summary>
	private string TargetPath(string fileName)
	{
		var target = Path.Combine(_root, fileName.Replace('/', Path.DirectorySeparatorChar));
		var root = Path.GetFullPath(_root);
		var relative = Path.GetRelativePath(root, Path.GetFullPath(target));
		if (relative == "." || relative == ".."
			|| relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
			|| relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
			|| Path.IsPathRooted(relative))
		{
			throw new InvalidDataException($"Patch file name '{fileName}' is outside the installation.");
		}

		return target;
	}
}
