using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace PrivoRa.Patcher.Coordination;

public static class InstallationUpdate
{
    public sealed record Participant(
        int ProcessId,
        long StartedUtcTicks,
        string? RecoveryId);

    public sealed class Transaction
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public int PatcherId { get; set; }
        public long PatcherStartedUtcTicks { get; set; }
        public bool Completed { get; set; }
        public string? Failure { get; set; }
        public List<Participant> Participants { get; set; } = [];
    }

    /// <summary>
    /// Returns null only when the lock file is held elsewhere (sharing or lock violation); any
    /// other IO error propagates.
    /// </summary>
    public static IDisposable? TryEnter(string root)
    {
        string directory = Path.Combine(Path.GetFullPath(root), "Patch");
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(
                Path.Combine(directory, "Installation.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls every 50 ms with no timeout until the lock is obtained.
    /// </summary>
    public static IDisposable Enter(string root)
    {
        while (true)
        {
            IDisposable? owner = TryEnter(root);
            if (owner != null) return owner;
            Thread.Sleep(50);
        }
    }

    public static Transaction? Read(string root)
    {
        if (!File.Exists(TransactionPath(root))) return null;
        Transaction transaction = JsonSerializer.Deserialize<Transaction>(File.ReadAllText(TransactionPath(root)))
            ?? throw new InvalidDataException("The update transaction is empty.");
        // Rejects records whose ids are not 32-digit hex GUIDs or whose participants carry
        // non-positive process ids or start ticks.
        if (!Guid.TryParseExact(transaction.Id, "N", out _)
            || transaction.Participants == null
            || transaction.Participants.Any(p => p.ProcessId <= 0 || p.StartedUtcTicks <= 0
                || (p.RecoveryId != null && !Guid.TryParseExact(p.RecoveryId, "N", out _))))
            throw new InvalidDataException("The update transaction is invalid.");
        return transaction;
    }

    public static void Save(string root, Transaction transaction)
    {
        string path = TransactionPath(root);
        // Writing to a temporary file and replacing keeps the transaction file whole if the
        // process stops mid-write.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(transaction));
        File.Move(path + ".tmp", path, true);
        if (transaction.Completed)
        {
            string resultDirectory = Path.Combine(root, "Patch", "UpdateResults");
            Directory.CreateDirectory(resultDirectory);
            string resultPath = Path.Combine(resultDirectory, transaction.Id + ".json");
            // Once written, a result is never overwritten, so later saves of the same transaction
            // cannot change it.
            if (!File.Exists(resultPath))
            {
                // The active transaction file is replaced by the next update.
                // Keep one small immutable result so a restarted client can
                // surface validation failures without exposing program files.
                File.WriteAllText(resultPath + ".tmp", JsonSerializer.Serialize(transaction));
                File.Move(resultPath + ".tmp", resultPath);
            }
        }
    }

    public static string TransactionPath(string root) =>
        Path.Combine(root, "Patch", "UpdateTransaction.json");

    public static Participant CurrentParticipant(string? recoveryId) =>
        new(Environment.ProcessId,
            Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
            recoveryId);

    public static void Enroll(Transaction transaction, Participant participant)
    {
        // A participant is keyed by process id plus start time, so a reused process id counts as a
        // different process.
        int index = transaction.Participants.FindIndex(
            p => p.ProcessId == participant.ProcessId && p.StartedUtcTicks == participant.StartedUtcTicks);
        if (index < 0) transaction.Participants.Add(participant);
        else transaction.Participants[index] = participant;
    }

    public static bool IsAlive(int id, long startedUtcTicks)
    {
        if (id <= 0) return false;
        try
        {
            using Process process = Process.GetProcessById(id);
            // Matching the start time as well as the id keeps a recycled process id from being
            // taken as the original participant.
            return !process.HasExited
                && process.StartTime.ToUniversalTime().Ticks == startedUtcTicks;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public static bool HasRunningClients(string root)
    {
        string expected = Path.GetFullPath(Path.Combine(root, "PrivoRa.Client.exe"));
        foreach (Process process in Process.GetProcessesByName("PrivoRa.Client"))
        {
            using (process)
            try
            {
                if (!process.HasExited
                    && string.Equals(process.MainModule?.FileName, expected,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                // The process exited while enumerating. It no longer occupies
                // the installation being updated.
            }
            catch (Win32Exception)
            {
                // A client whose module path cannot be read is assumed to belong to this
                // installation, so the update waits rather than replacing files in use.
                return true;
            }
        }

        return false;
    }

    public static string? FailureFor(string root, string? transactionId)
    {
        if (transactionId == null) return null;
        // The id becomes part of a path, so anything but a plain GUID is refused before the file
        // name is built.
        if (!Guid.TryParseExact(transactionId, "N", out _))
            throw new InvalidDataException("Invalid update result identifier.");
        string resultPath = Path.Combine(root, "Patch", "UpdateResults", transactionId + ".json");
        return File.Exists(resultPath)
            ? JsonSerializer.Deserialize<Transaction>(File.ReadAllText(resultPath))?.Failure
            : null;
    }
}
