/*
 * Records client networking and gameplay events as timestamped text lines. Each line goes into a
 * small in-memory history for RecentTrace and, while file logging is enabled, into a bounded
 * channel. A single background task drains that channel into a log file and stops for good once
 * the size cap would be passed. Any thread may call the Record methods. Movement requests and
 * their results are paired through one pending-request slot, matched by sequence number. Dispose
 * records the session end, completes the channel and waits for the writer to drain it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Channels;

using PrivoRa.Client.World.Objects;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Networking;

internal sealed class GameplayNetworkDiagnostics : IDisposable {
	/// <summary>
	/// Channel capacity in entries; once the channel is full, new entries are counted as dropped
	/// rather than blocking the caller.
	/// </summary>
	private const int DefaultCapacity = 32768;
	/// <summary>
	/// File size cap of 64 MiB, measured in UTF-8 bytes plus newlines.
	/// </summary>
	private const long DefaultMaximumFileBytes = 64L * 1024L * 1024L;

	/// <summary>
	/// Origin for every elapsedMs value; caller timestamps must come from Stopwatch.GetTimestamp
	/// for the elapsed times to mean anything.
	/// </summary>
	private readonly long _startedAt = Stopwatch.GetTimestamp();
	private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
	private readonly Channel<string> _entries;
	private readonly long _maximumFileBytes;
	/// <summary>
	/// Last 48 entries, excluding dispatch.batch; the lock on this queue also guards _actions.
	/// </summary>
	private readonly Queue<string> _recent = new();
	/// <summary>
	/// Last 8 player.action entries, each cut to 400 characters.
	/// </summary>
	private readonly Queue<string> _actions = new();

	private readonly Task _writerTask;
	/// <summary>
	/// Holds only the latest queued movement request; a new request replaces one that has not been
	/// answered yet.
	/// </summary>
	private PendingMovementRequest? _movementRequest;
	/// <summary>
	/// 1 while entries are sent to the file; set to 0 after a setup failure, the size cap or a
	/// writer error, while the in-memory history keeps filling.
	/// </summary>
	private int _enabled = 1;
	/// <summary>
	/// Entries rejected by the channel since the writer last reported them.
	/// </summary>
	private long _droppedEntries;
	private int _disposed;

	public GameplayNetworkDiagnostics()
		: this(CreateFilePath(), DefaultCapacity, DefaultMaximumFileBytes) {
	}

	internal GameplayNetworkDiagnostics(string filePath, int capacity = DefaultCapacity, long maximumFileBytes = DefaultMaximumFileBytes) {
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
		ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(maximumFileBytes, 1L);

		FilePath = filePath;
		_maximumFileBytes = maximumFileBytes;
		// Only the writer task reads, while many threads write; Record uses TryWrite, so the Wait
		// full mode never blocks a caller and a full channel just makes TryWrite fail.
		_entries = Channel.CreateBounded<string>(new BoundedChannelOptions(capacity) {
			SingleReader = true,
			SingleWriter = false,
			FullMode = BoundedChannelFullMode.Wait
		});

		// If the directory or writer task cannot be set up, diagnostics fall back to memory only;
		// a completed task keeps Dispose from waiting forever.
		try {
			// The directory must exist before WriteEntriesAsync opens the file.
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			_writerTask = Task.Run(WriteEntriesAsync);
			Record(_startedAt, "session.start", $"process={Environment.ProcessId} maximumFileBytes={_maximumFileBytes}");
		} catch {
			Interlocked.Exchange(ref _enabled, 0);
			_entries.Writer.TryComplete();
			_writerTask = Task.CompletedTask;
		}
	}

	public string FilePath { get; }

	/// <summary>
	/// Returns up to 8 player actions, then the recent network history cut to its last 16000
	/// characters; the cut can start mid-line.
	/// </summary>
	public string RecentTrace() {
		lock (_recent) {
			var text = string.Join('\n', _recent);
			if (text.Length > 16000)
				text = text[^16000..];
			return "Recent player actions:\n" + string.Join('\n', _actions) + "\nRecent network events:\n" + text;
		}
	}

	public void RecordGameplayEvent(string details, bool playerAction = false) {
		Record(Stopwatch.GetTimestamp(), playerAction ? "player.action" : "gameplay", details);
	}

	public void RecordStageChanged(int generation, ConnectionStage previous, ConnectionStage current, long timestamp) {
		Record(timestamp, "connection.stage", $"generation={generation} previous={previous} current={current}");
	}

	public void RecordTransport(string eventName, int generation, ConnectionStage stage, long timestamp) {
		Record(timestamp, eventName, $"generation={generation} stage={stage}");
	}

	public void RecordLatency(int generation, long packetNumber, ConnectionStage stage, long timestamp, long roundTripMilliseconds) {
		Record(timestamp, "heartbeat.latency", $"generation={generation} packet={packetNumber} stage={stage} roundTripMs={roundTripMilliseconds}");
	}

	public void RecordInboundReceived(
		int generation,
		long packetNumber,
		NetworkMessageId messageId,
		int frameBytes,
		ConnectionStage stage,
		long connectedAt,
		long timestamp,
		long queuedEventsBefore) {
		Record(
			timestamp,
			"frame.received",
			string.Create(
				CultureInfo.InvariantCulture,
				$"generation={generation} packet={packetNumber} direction=in message={messageId} bytes={frameBytes} " +
				$"stage={stage} connectionElapsedMs={ElapsedMilliseconds(connectedAt, timestamp):F3} " +
				$"queuedEventsBefore={queuedEventsBefore}"));
	}

	public void RecordInboundDispatched(
		int generation,
		long packetNumber,
		NetworkMessageId messageId,
		int frameBytes,
		ConnectionStage stage,
		long receivedAt,
		long dispatchedAt,
		long queuedEvents) {
		Record(
			dispatchedAt,
			"frame.dispatched",
			string.Create(
				CultureInfo.InvariantCulture,
				$"generation={generation} packet={packetNumber} direction=in message={messageId} bytes={frameBytes} " +
				$"stage={stage} receiveToDispatchMs={ElapsedMilliseconds(receivedAt, dispatchedAt):F3} " +
				$"queuedEvents={queuedEvents}"));
	}

	public void RecordOutboundQueued(
		int generation,
		NetworkMessageId messageId,
		int frameBytes,
		ConnectionStage stage,
		long timestamp,
		long queuedFrames) {
		Record(
			timestamp,
			"frame.queued",
			$"generation={generation} direction=out message={messageId} bytes={frameBytes} " +
			$"stage={stage} queuedFrames={queuedFrames}");
	}

	public void RecordOutboundRejected(
		int generation,
		NetworkMessageId messageId,
		int frameBytes,
		ConnectionStage stage,
		long timestamp,
		long queuedFrames,
		string reason) {
		Record(
			timestamp,
			"frame.rejected",
			$"generation={generation} direction=out message={messageId} bytes={frameBytes} " +
			$"stage={stage} queuedFrames={queuedFrames} reason={reason}");
	}

	public void RecordOutboundWritten(
		int generation,
		NetworkMessageId messageId,
		int frameBytes,
		ConnectionStage stage,
		long queuedAt,
		long writeStartedAt,
		long completedAt,
		long queuedFrames,
		bool succeeded) {
		Record(
			completedAt,
			succeeded ? "frame.written" : "frame.write-failed",
			string.Create(
				CultureInfo.InvariantCulture,
				$"generation={generation} direction=out message={messageId} bytes={frameBytes} " +
				$"stage={stage} queueDelayMs={ElapsedMilliseconds(queuedAt, writeStartedAt):F3} " +
				$"writeMs={ElapsedMilliseconds(writeStartedAt, completedAt):F3} queuedFrames={queuedFrames}"));
	}

	public void RecordDispatchBatch(
		long startedAt,
		long completedAt,
		long queuedBefore,
		int processed,
		long queuedAfter,
		bool eventLimitReached,
		bool timeLimitReached) {
		// Idle batches, where nothing was processed and nothing is waiting, are not logged.
		if (processed == 0 && queuedAfter == 0L)
			return;

		Record(
			completedAt,
			"dispatch.batch",
			string.Create(
				CultureInfo.InvariantCulture,
				$"queuedBefore={queuedBefore} processed={processed} queuedAfter={queuedAfter} " +
				$"durationMs={ElapsedMilliseconds(startedAt, completedAt):F3} " +
				$"eventLimitReached={eventLimitReached} timeLimitReached={timeLimitReached}"));
	}

	public void RecordMovementRequest(
		MovementRequestMessage request,
		UserMovementDiagnosticState prediction,
		long timestamp,
		bool queued) {
		// An unqueued request clears the slot, so a later result cannot be paired with an older
		// request.
		_movementRequest = queued ? new PendingMovementRequest(request, timestamp) : null;
		Record(
			timestamp,
			"movement.request",
			string.Create(
				CultureInfo.InvariantCulture,
				$"sequence={request.Sequence} direction={request.Direction} distance={request.Distance} " +
				$"predicted={prediction.X},{prediction.Y}/{prediction.Direction}/{prediction.Action} " +
				$"outstanding={FormatSequence(prediction.OutstandingSequence)} " +
				$"actionAvailableInMs={prediction.ActionAvailableInMilliseconds:F3} " +
				$"runAvailableForMs={prediction.RunAvailableForMilliseconds:F3} " +
				$"runBlockedForMs={prediction.RunBlockedForMilliseconds:F3} queued={queued}"));
	}

	public void RecordMovementResult(
		long packetNumber,
		MovementResultMessage result,
		UserMovementDiagnosticState prediction,
		long receivedAt,
		long dispatchedAt) {
		// Pairs the result only when its sequence equals the pending one; for example, pending 5
		// and result 4 gives no pairing, the latencies read "unknown", and the slot stays set for
		// result 5.
		var pending = _movementRequest is { } current && current.Message.Sequence == result.Sequence
			? current
			: (PendingMovementRequest?)null;
		// Clearing the slot stops a second result with the same sequence from pairing again.
		if (pending.HasValue)
			_movementRequest = null;

		// A Corrected result counts as a mismatch even when position and
		// direction agree with the prediction.
		var mismatch =
			result.Result == MovementResult.Corrected ||
			result.X != prediction.X ||
			result.Y != prediction.Y ||
			result.Direction != prediction.Direction;
		// Without a paired request this stays false, since there is no requested distance to
		// compare.
		var distanceMismatch = pending is { } matchedRequest && matchedRequest.Message.Distance != result.Distance;
		var requestedDistance = pending is { } request
			? request.Message.Distance.ToString(CultureInfo.InvariantCulture)
			: "unknown";
		var receiveLatency = pending is { } sentRequest
			? ElapsedMilliseconds(sentRequest.QueuedAt, receivedAt).ToString("F3", CultureInfo.InvariantCulture)
			: "unknown";
		var dispatchLatency = pending is { } dispatchedRequest
			? ElapsedMilliseconds(dispatchedRequest.QueuedAt, dispatchedAt).ToString("F3", CultureInfo.InvariantCulture)
			: "unknown";
		Record(
			dispatchedAt,
			"movement.result",
			string.Create(
				CultureInfo.InvariantCulture,
				$"packet={packetNumber} sequence={result.Sequence} result={result.Result} " +
				$"authoritative={result.X},{result.Y}/{result.Direction} distance={result.Distance} " +
				$"predicted={prediction.X},{prediction.Y}/{prediction.Direction}/{prediction.Action} " +
				$"outstanding={FormatSequence(prediction.OutstandingSequence)} " +
				$"requestedDistance={requestedDistance} portalTransitionExpected={result.PortalTransitionExpected} " +
				$"requestToReceiveMs={receiveLatency} " +
				$"requestToDispatchMs={dispatchLatency} " +
				$"receiveToDispatchMs={ElapsedMilliseconds(receivedAt, dispatchedAt):F3} " +
				$"distanceMismatch={distanceMismatch} mismatch={mismatch}"));
	}

	public void RecordForcedMovement(
		long packetNumber,
		ForcedPlayerMovementMessage movement,
		UserMovementDiagnosticState prediction,
		long receivedAt,
		long dispatchedAt) {
		Record(
			dispatchedAt,
			"movement.forced",
			string.Create(
				CultureInfo.InvariantCulture,
				$"packet={packetNumber} authoritative={movement.X},{movement.Y}/{movement.Direction} " +
				$"distance={movement.Distance} predicted={prediction.X},{prediction.Y}/{prediction.Direction}/{prediction.Action} " +
				$"outstanding={FormatSequence(prediction.OutstandingSequence)} " +
				$"receiveToDispatchMs={ElapsedMilliseconds(receivedAt, dispatchedAt):F3}"));
	}

	public void Dispose() {
		// Only the first call does any work; later calls return at once.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;
		// session.end is queued before the channel is completed, so it can still reach the file.
		Record(Stopwatch.GetTimestamp(), "session.end", string.Empty);
		_entries.Writer.TryComplete();
		try {
			// Blocks until the writer has drained the channel; errors are ignored because the
			// writer's own catch has already disabled logging.
			_writerTask.GetAwaiter().GetResult();
		} catch {
		}
	}

	/// <summary>
	/// Formats the line with UTC wall time and elapsed time from _startedAt, then adds it to the
	/// history before the enabled check, so RecentTrace still works when file logging is off.
	/// </summary>
	private void Record(long timestamp, string eventName, string details) {
		var entry = string.Create(
			CultureInfo.InvariantCulture,
			$"{DateTimeOffset.UtcNow:O} elapsedMs={ElapsedMilliseconds(_startedAt, timestamp):F3} " +
			$"event={eventName} {details}");
		// dispatch.batch lines go only to the file, so they never push other events out of the
		// 48-entry history.
		if (eventName != "dispatch.batch") {
			lock (_recent) {
				_recent.Enqueue(entry);
				while (_recent.Count > 48)
					_recent.Dequeue();
				if (eventName == "player.action") {
					_actions.Enqueue(entry.Length > 400 ? entry[..400] : entry);
					while (_actions.Count > 8)
						_actions.Dequeue();
				}
			}
		}

		if (Volatile.Read(ref _enabled) == 0)
			return;

		// TryWrite fails when the channel is full or already completed, and both cases are counted
		// as dropped.
		if (!_entries.Writer.TryWrite(entry))
			Interlocked.Increment(ref _droppedEntries);
	}

	/// <summary>
	/// Overwrites any existing file and writes UTF-8 without a byte-order mark, with a 64 KiB
	/// buffer.
	/// </summary>
	private async Task WriteEntriesAsync() {
		try {
			using var writer = new StreamWriter(FilePath, append: false, new UTF8Encoding(false), bufferSize: 64 * 1024);
			long writtenBytes = 0L;
			var header = $"PrivoRa gameplay network diagnostics | startedUtc={_startedUtc:O}";
			await writer.WriteLineAsync(header);
			// Newline characters are ASCII, so their string length equals their byte count.
			writtenBytes += Encoding.UTF8.GetByteCount(header) + Environment.NewLine.Length;

			// Ends once the channel is completed and every entry has been read.
			while (await _entries.Reader.WaitToReadAsync()) {
				// Lost entries are reported once per wake-up, ahead of that batch, and the counter
				// is reset to zero.
				var dropped = Interlocked.Exchange(ref _droppedEntries, 0L);
				if (dropped != 0L) {
					var droppedLine =
						$"{DateTimeOffset.UtcNow:O} " +
						$"elapsedMs={Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds:F3} " +
						$"event=diagnostic.entries-dropped count={dropped}";
					await writer.WriteLineAsync(droppedLine);
					writtenBytes += Encoding.UTF8.GetByteCount(droppedLine) + Environment.NewLine.Length;
				}

				while (_entries.Reader.TryRead(out var entry)) {
					var entryBytes = Encoding.UTF8.GetByteCount(entry) + Environment.NewLine.Length;
					// Example: with a cap of 100, 90 bytes written and a 15-byte entry, 105 > 100,
					// so a session.limit line is written (not counted toward the cap) and writing
					// stops; entries still queued are discarded.
					if (writtenBytes + entryBytes > _maximumFileBytes) {
						await writer.WriteLineAsync(
							$"{DateTimeOffset.UtcNow:O} " +
							$"elapsedMs={Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds:F3} " +
							$"event=session.limit maximumFileBytes={_maximumFileBytes}");
						Interlocked.Exchange(ref _enabled, 0);
						_entries.Writer.TryComplete();
						// Returning disposes the StreamWriter through using, which flushes what
						// was written.
						return;
					}

					await writer.WriteLineAsync(entry);
					writtenBytes += entryBytes;
				}

				// Flushing after each drained batch keeps the file current between wake-ups.
				await writer.FlushAsync();
			}
		} catch {
			// Any I/O error turns off file logging for good; the in-memory history keeps working.
			Interlocked.Exchange(ref _enabled, 0);
			_entries.Writer.TryComplete();
		}
	}

	/// <summary>
	/// Builds a path under local application data from the UTC time to the second and the process
	/// ID, so separate processes write separate files.
	/// </summary>
	private static string CreateFilePath() {
		var directory = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"PrivoRa",
			"Diagnostics");
		var timestamp = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}";
		return Path.Combine(directory, $"Network-{timestamp}-{Environment.ProcessId}.log");
	}

	/// <summary>
	/// Shows a missing sequence as "none".
	/// </summary>
	private static string FormatSequence(int? sequence) {
		return sequence?.ToString(CultureInfo.InvariantCulture) ?? "none";
	}

	/// <summary>
	/// Turns the difference between two Stopwatch timestamps into milliseconds; the result is
	/// negative if to is earlier than from.
	/// </summary>
	private static double ElapsedMilliseconds(long from, long to) {
		return Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;
	}

	/// <summary>
	/// Pairs a movement request with the timestamp at which it was queued, for latency figures.
	/// </summary>
	private readonly record struct PendingMovementRequest(MovementRequestMessage Message, long QueuedAt);
}
