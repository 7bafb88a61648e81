namespace PrivoRa.Shared.Patching;

using System.Diagnostics;
using System.Text.Json;

public static class InstallationUpdate {
    public sealed record Participant(int ProcessId, long StartedUtcTicks,
        string? RecoveryId);

    public sealed class Transaction {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public List<Participant> Participants { get; set; } = [];
        public int PatcherId { get; set; }
        public long PatcherStartedUtcTicks { get; set; }
        public bool Completed { get; set; }
        public string? Failure { get; set; }
    }

    public static IDisposable? TryEnter(string root) {
        string directory = Path.Combine(Path.GetFullPath(root),
            ApplicationUpdate.WorkDirectoryName);
        Directory.CreateDirectory(directory);
        try {
            return new FileStream(Path.Combine(directory, "Installation.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException exception) when ((exception.HResult & 0xFFFF) is
            32 or 33) {
            return null;
        }
    }

    /// <summary>
    /// Waits without limit, polling every 50 ms, until the lock is free.
    /// </summary>
    public static IDisposable Enter(string root) {
        while (true) {
            IDisposable? installationLock = TryEnter(root);
            if (installationLock is not null) return installationLock;
            Thread.Sleep(50);
        }
    }

    public static Transaction? Read(string root) {
        if (!File.Exists(TransactionPath(root))) return null;
        Transaction transaction = JsonSerializer.Deserialize<Transaction>(
            File.ReadAllText(TransactionPath(root))) ??
            throw new InvalidDataException("The update transaction is empty.");
        // The id is also used as a result file name, so only a 32-digit "N" guid is accepted; this
        // also rules out path text.
        if (!Guid.TryParseExact(transaction.Id, "N", out _) ||
            transaction.Participants is null ||
            transaction.Participants.Any(participant =>
                participant.ProcessId <= 0 || participant.StartedUtcTicks <= 0 ||
                participant.RecoveryId is not null &&
                !Guid.TryParseExact(participant.RecoveryId, "N", out _)))
            throw new InvalidDataException("The update transaction is invalid.");
        return transaction;
    }

    public static void Save(string root, Transaction transaction) {
        string path = TransactionPath(root);
        // Writing to a temporary file and then moving it means readers never see a half-written
        // record.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(transaction));
        File.Move(path + ".tmp", path, overwrite: true);
        if (transaction.Completed) {
            string results = Path.Combine(root, ApplicationUpdate.WorkDirectoryName,
                "UpdateResults");
            Directory.CreateDirectory(results);
            string resultPath = Path.Combine(results, transaction.Id + ".json");
            // The first completed result is kept; later saves with the same id do not overwrite
            // it.
            if (!File.Exists(resultPath)) {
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
        return new(Environment.ProcessId, process.StartTime.ToUniversalTime().Ticks,
            recoveryId);
    }

    public static void Enroll(Transaction transaction, Participant participant) {
        // A participant is matched by process id and start time, so a reused id counts as a new
        // process; a match has its recovery id replaced.
        int index = transaction.Participants.FindIndex(p =>
            p.ProcessId == participant.ProcessId &&
            p.StartedUtcTicks == participant.StartedUtcTicks);
        if (index < 0) transaction.Participants.Add(participant);
        else transaction.Participants[index] = participant;
    }

    public static bool IsAlive(int id, long startedUtcTicks) {
        if (id <= 0) return false;
        try {
            using Process process = Process.GetProcessById(id);
            // Matching the start time keeps a process that took over the same id from counting as
            // the updater.
            return !process.HasExited &&
                process.StartTime.ToUniversalTime().Ticks == startedUtcTicks;
        } catch (ArgumentException) {
            return false;
        } catch (InvalidOperationException) {
            return false;
        }
    }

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
                    continue;
                } catch (System.ComponentModel.Win32Exception) {
                    return true;
                }
            }
        }
        return false;
    }

    public static string? FailureFor(string root, string? transactionId) {
        if (transactionId is null) return null;
        // Checked before use as a file name, so only guid names can be looked up in the results
        // folder.
        if (!Guid.TryParseExact(transactionId, "N", out _))
            throw new InvalidDataException("Invalid update result identifier.");
        string path = Path.Combine(root, ApplicationUpdate.WorkDirectoryName,
            "UpdateResults", transactionId + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Transaction>(
            File.ReadAllText(path))?.Failure : null;
    }
}
