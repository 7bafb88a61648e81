/*
 * Coordinates processes that share one installation through three things: an exclusive lock file
 * in the work folder, a JSON transaction naming the running updater and the enrolled participant
 * processes, and checks of which processes are still alive. TryEnter takes the lock without
 * waiting, and Enter polls until it gets it. Read and Save load and replace the transaction, and
 * Save also keeps a per-transaction result copy once the transaction is completed, which
 * FailureFor reads back by id. A process is identified by its id plus its start time, so a reused
 * id is not taken for the same process.
 */
namespace PrivoRa.Shared.Patching;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

public static class InstallationUpdate {
    /// <summary>
    /// RecoveryId is either null or a GUID in "N" form, as Read enforces.
    /// </summary>
    public sealed record Participant(int ProcessId, long StartedUtcTicks,
        string? RecoveryId);

    /// <summary>
    /// Serialized with System.Text.Json through its public settable properties. Id defaults to a
    /// fresh 32-digit GUID, which also names the result file.
    /// </summary>
    public sealed class Transaction {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public List<Participant> Participants { get; set; } = [];
        public int PatcherId { get; set; }
        public long PatcherStartedUtcTicks { get; set; }
        public bool Completed { get; set; }
        public string? Failure { get; set; }
    }

    /// <summary>
    /// Returns the open lock stream as the handle to dispose. Returns null when another holder has
    /// the lock, shown by an HResult low word of 32 or 33 (sharing or lock violation). Any other
    /// failure closes the stream and rethrows.
    /// </summary>
    public static IDisposable? TryEnter(string root) {
        string directory = Path.Combine(Path.GetFullPath(root),
            ApplicationUpdate.WorkDirectoryName);
        Directory.CreateDirectory(directory);
        FileStream? installationLock = null;
        try {
            installationLock = new FileStream(Path.Combine(directory, "Installation.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Under Mono outside Windows the share mode binds only this process, so other
            // processes are held off by an exclusive flock on the open file; its EWOULDBLOCK (11 on
            // Linux, 35 on macOS) is reported as Windows' lock violation.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT &&
                flock((int)installationLock.SafeFileHandle.DangerousGetHandle(), 6) != 0) {
                int error = Marshal.GetLastWin32Error();
                // Mapping EWOULDBLOCK to 33 lets the catch below treat the lock as busy and return
                // null; any other errno is rethrown.
                throw new IOException("The installation lock is not free (errno " + error + ").",
                    error is 11 or 35 ? 33 : error);
            }
            return installationLock;
        } catch (IOException exception) when ((exception.HResult & 0xFFFF) is
            32 or 33) {
            installationLock?.Dispose();
            return null;
        } catch {
            installationLock?.Dispose();
            throw;
        }
    }

    // LOCK_EX | LOCK_NB = 6.
    [DllImport("libc", SetLastError = true)]
    static extern int flock(int descriptor, int operation);

    /// <summary>
    /// Blocks with no time limit, retrying every 50 ms until the lock is free.
    /// </summary>
    public static IDisposable Enter(string root) {
        while (true) {
            IDisposable? installationLock = TryEnter(root);
            if (installationLock is not null) return installationLock;
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Returns null when no transaction file exists. Throws on a JSON null, an Id that is not a
    /// 32-digit GUID, a null participant list, or any participant with a non-positive id,
    /// non-positive start ticks or a malformed RecoveryId.
    /// </summary>
    public static Transaction? Read(string root) {
        if (!File.Exists(TransactionPath(root))) return null;
        Transaction transaction = JsonSerializer.Deserialize<Transaction>(
            File.ReadAllText(TransactionPath(root))) ??
            throw new InvalidDataException("The update transaction is empty.");
        if (!Guid.TryParseExact(transaction.Id, "N", out _) ||
            transaction.Participants is null ||
            transaction.Participants.Any(participant =>
                participant.ProcessId <= 0 || participant.StartedUtcTicks <= 0 ||
                participant.RecoveryId is not null &&
                !Guid.TryParseExact(participant.RecoveryId, "N", out _)))
            throw new InvalidDataException("The update transaction is invalid.");
        return transaction;
    }

    /// <summary>
    /// The transaction is written to a .tmp file and then moved over the target, so a reader sees
    /// either the old transaction or the new one whole. Once the result copy for an Id exists,
    /// later saves leave it unchanged.
    /// </summary>
    public static void Save(string root, Transaction transaction) {
        string path = TransactionPath(root);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(transaction));
        File.Move(path + ".tmp", path, overwrite: true);
        if (transaction.Completed) {
            string results = Path.Combine(root, ApplicationUpdate.WorkDirectoryName,
                "UpdateResults");
            Directory.CreateDirectory(results);
            string resultPath = Path.Combine(results, transaction.Id + ".json");
            if (!File.Exists(resultPath)) {
                // The active transaction file is replaced by the next update.
                // Keep one small immutable result so a restarted client can
                // surface validation failures without exposing program files.
                File.WriteAllText(resultPath + ".tmp",
                    JsonSerializer.Serialize(transaction));
                File.Move(resultPath + ".tmp", resultPath);
            }
        }
    }

    public static string TransactionPath(string root) =>
        Path.Combine(root, ApplicationUpdate.WorkDirectoryName,
            "UpdateTransaction.json");

    public static Participant CurrentParticipant(string? recoveryId) {
        using Process process = Process.GetCurrentProcess();
        // The start time is converted to UTC ticks, the same form that IsAlive compares against.
        return new(Environment.ProcessId, process.StartTime.ToUniversalTime().Ticks,
            recoveryId);
    }

    /// <summary>
    /// Entries match on both id and start ticks. A process that enrolls again replaces its entry,
    /// for example with a new RecoveryId, while a new process that reuses an old id is added.
    /// </summary>
    public static void Enroll(Transaction transaction, Participant participant) {
        int index = transaction.Participants.FindIndex(p =>
            p.ProcessId == participant.ProcessId &&
            p.StartedUtcTicks == participant.StartedUtcTicks);
        if (index < 0) transaction.Participants.Add(participant);
        else transaction.Participants[index] = participant;
    }

    /// <summary>
    /// Non-positive ids count as dead without a lookup. A missing process (ArgumentException) or
    /// one that cannot be queried (InvalidOperationException) also counts as dead. For example,
    /// start ticks 0.4 s apart match, while 1.2 s apart do not.
    /// </summary>
    public static bool IsAlive(int id, long startedUtcTicks) {
        if (id <= 0) return false;
        try {
            using Process process = Process.GetProcessById(id);
            // Matching the start time keeps a process that took over the same id from counting as
            // the updater. Under Mono each process derives start times from the boot time with
            // some milliseconds of jitter, so they match within a second.
            return !process.HasExited && Math.Abs(
                process.StartTime.ToUniversalTime().Ticks - startedUtcTicks) < TimeSpan.TicksPerSecond;
        } catch (ArgumentException) {
            return false;
        } catch (InvalidOperationException) {
            return false;
        }
    }

    /// <summary>
    /// Compares the main module path of each process named like the client with the full client
    /// path in this root. A process whose module cannot be read (Win32Exception) is counted as a
    /// running client.
    /// </summary>
    public static bool HasRunningClients(string root) {
        string clientPath = Path.GetFullPath(Path.Combine(root,
            ApplicationUpdate.DefaultClientExecutableName));
        foreach (Process process in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(ApplicationUpdate.DefaultClientExecutableName))) {
            using (process) {
                try {
                    if (!process.HasExited && string.Equals(process.MainModule?.FileName,
                        clientPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch (InvalidOperationException) {
                    // The process exited while enumerating. It no longer occupies
                    // the installation being updated.
                    continue;
                } catch (System.ComponentModel.Win32Exception) {
                    return true;
                }
            }
        }
        // Under Mono a client is the runtime's process with the client's path, taken from its
        // working folder, as an argument.
        return Environment.OSVersion.Platform != PlatformID.Win32NT && Directory.Exists("/proc") &&
            Directory.EnumerateDirectories("/proc").Any(process => RunsClient(process, clientPath));
    }

    /// <summary>
    /// Checks one /proc entry. It skips names that are not numbers and skips this process, requires
    /// the first cmdline token to start with "mono", then resolves each later argument against that
    /// process's working folder. For example, a working folder "/opt/game" and the argument
    /// "PrivoRa.Client.exe" give "/opt/game/PrivoRa.Client.exe".
    /// </summary>
    static bool RunsClient(string process, string clientPath) {
        if (!int.TryParse(Path.GetFileName(process), out int id) || id == Environment.ProcessId)
            return false;
        try {
            string[] command = File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
            if (!Path.GetFileName(command[0]).StartsWith("mono", StringComparison.Ordinal))
                return false;
            var link = new byte[4096];
            int length = (int)readlink(Path.Combine(process, "cwd"), link, (IntPtr)link.Length);
            // readlink does not add a terminating null, so only the returned length is decoded; on
            // failure the working folder falls back to "/".
            string workingFolder = length > 0 ? Encoding.UTF8.GetString(link, 0, length) : "/";
            return command.Skip(1).Any(argument => argument.Length > 0 && string.Equals(
                Path.GetFullPath(Path.Combine(workingFolder, argument)), clientPath,
                StringComparison.OrdinalIgnoreCase));
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException) {
            return false;
        }
    }

    [DllImport("libc", SetLastError = true)]
    static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

    /// <summary>
    /// Returns null for a null id or when no result file exists. Throws for an id that is not a
    /// 32-digit GUID, so the id cannot name a path outside UpdateResults.
    /// </summary>
    public static string? FailureFor(string root, string? transactionId) {
        if (transactionId is null) return null;
        if (!Guid.TryParseExact(transactionId, "N", out _))
            throw new InvalidDataException("Invalid update result identifier.");
        string path = Path.Combine(root, ApplicationUpdate.WorkDirectoryName,
            "UpdateResults", transactionId + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Transaction>(
            File.ReadAllText(path))?.Failure : null;
    }
}
