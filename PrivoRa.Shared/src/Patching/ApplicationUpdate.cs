/*
 * Hands a staged update to an external updater process and coordinates client processes that share
 * one installation. TryLaunch runs under the installation lock from InstallationUpdate. With
 * coordination on, it first joins or revives an existing update transaction. Otherwise it checks
 * each file in the ready state against its MD5 checksum in the staged folder, moves any updater
 * files into the root itself, and starts the updater with --apply. The install, staged and ready
 * state files under the work folder are edited together, and are restored from byte copies if
 * moving updater files fails.
 */
namespace PrivoRa.Shared.Patching;

using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

public static class ApplicationUpdate {
    /// <summary>
    /// Passing any other name to TryLaunch adds --restart-executable; this name adds no argument.
    /// HasRunningClients also uses it to find client processes.
    /// </summary>
    public const string DefaultClientExecutableName = "PrivoRa.Client.exe";
    public const string WorkDirectoryName = "Patch";
    public const string InstallStateFileName = "InstallState.bin";
    public const string StagedStateFileName = "StagedState.bin";
    public const string ReadyStateFileName = "ReadyState.bin";
    public const string FailureLogFileName = "UpdateFailure.log";
    /// <summary>
    /// ConsumeFailureBypass deletes this file when it names the executable, so one bypass file is
    /// used up by one matching launch.
    /// </summary>
    public const string FailureBypassFileName = "SkipUpdateOnce.txt";

    const string PatcherName = "PrivoRa.Patcher";
    const string StagedDirectoryName = "Staged";
    const string TrashDirectoryName = "Trash";
    // The updater is a .NET Framework program: its exe and the config holding its binding
    // redirects.
    static readonly string[] RequiredPatcherFiles = {
        "PrivoRa.Patcher.exe",
        "PrivoRa.Patcher.exe.config",
    };

    /// <summary>
    /// One completed move from the staged folder into the root. Backup is the trash path the old
    /// target was renamed to, or null when the root had no such file. RollBack undoes these in
    /// reverse order.
    /// </summary>
    sealed record ProgramFileMove(string Source, string Target, string? Backup);

    /// <summary>
    /// Returns true when this process has an updater to hand off to: the coordinated transaction it
    /// joined, or the updater it just started. Returns false when another process holds the lock,
    /// nothing valid is ready, or only updater files were ready.
    /// </summary>
    public static bool TryLaunch(
        string root,
        string restartExecutableName,
        bool coordinateClients = false,
        string? recoveryId = null) {
        ValidateRoot(root);
        ValidateProgramFileName(restartExecutableName);
        using IDisposable? installationLock = InstallationUpdate.TryEnter(root);
        // The lock stays held until the method returns, which covers starting the updater and
        // saving the transaction. When the lock is busy, the method returns false at once instead
        // of waiting.
        if (installationLock is null) return false;
        InstallationUpdate.Transaction? transaction =
            InstallationUpdate.Read(root);
        // A completed transaction that still lists participants is left to its updater. A new
        // coordinator is started for it only when that updater is no longer alive. In both cases
        // no new update is launched.
        if (coordinateClients && transaction is { Completed: true,
            Participants: { Count: > 0 } }) {
            if (!InstallationUpdate.IsAlive(transaction.PatcherId,
                transaction.PatcherStartedUtcTicks))
                RestartCoordinator(root, transaction);
            return false;
        }
        // An unfinished transaction means an update is under way. If its updater is dead, Failure
        // is set and a new coordinator is started. This process then enrolls, replacing its
        // earlier entry if it had one, and returns true.
        if (coordinateClients && transaction is { Completed: false }) {
            if (!InstallationUpdate.IsAlive(transaction.PatcherId,
                transaction.PatcherStartedUtcTicks)) {
                transaction.Failure = "The updater was interrupted. Please restart the game to retry the update.";
                RestartCoordinator(root, transaction);
            }
            InstallationUpdate.Enroll(transaction,
                InstallationUpdate.CurrentParticipant(recoveryId));
            InstallationUpdate.Save(root, transaction);
            return true;
        }

        string workDirectory = Path.Combine(root, WorkDirectoryName);
        string stagedDirectory = Path.Combine(workDirectory, StagedDirectoryName);
        string readyPath = Path.Combine(workDirectory, ReadyStateFileName);
        if (!File.Exists(readyPath)) return false;

        PatchState ready = PatchState.Load(readyPath);
        // An empty ready state is deleted so later launches skip it.
        if (ready.Count == 0) {
            File.Delete(readyPath);
            return false;
        }
        // Any entry with a path-like name, a missing staged file or an MD5 mismatch invalidates
        // the whole ready set. Its staged files and entries are dropped and the ready file is
        // deleted.
        if (!ValidateReadyState(ready, stagedDirectory)) {
            InvalidateReadyState(workDirectory, stagedDirectory, ready);
            return false;
        }
        // Updater files are moved into the root before the updater starts and are removed from the
        // ready set. If that empties the set, no updater is started.
        ApplyPatcherFiles(root, workDirectory, stagedDirectory, ready);
        if (ready.Count == 0) return false;

        // This check runs after ApplyPatcherFiles, so updater files that were just moved in count
        // as present.
        foreach (string file in RequiredPatcherFiles) {
            string path = Path.Combine(root, file);
            if (!File.Exists(path))
                throw new FileNotFoundException("The staged update is ready, but required updater file '" +
                    file + "' is missing.");
        }

        var startInfo = new ProcessStartInfo {
            FileName = Path.Combine(root, PatcherName + ".exe"),
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("--apply");
        startInfo.ArgumentList.Add(root);
        // The updater receives the launching process id; RestartCoordinator passes 0 in this
        // position instead.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        if (!restartExecutableName.Equals(DefaultClientExecutableName, StringComparison.OrdinalIgnoreCase)) {
            startInfo.ArgumentList.Add("--restart-executable");
            startInfo.ArgumentList.Add(restartExecutableName);
        }
        if (coordinateClients) startInfo.ArgumentList.Add("--coordinated");
        using Process patcher = Process.Start(startInfo) ??
            throw new InvalidOperationException("The staged update patcher did not start.");
        // The transaction is created only after Process.Start. It therefore records the real
        // updater id and the start time in UTC ticks that IsAlive later compares.
        if (coordinateClients) {
            transaction = new InstallationUpdate.Transaction {
                PatcherId = patcher.Id,
                PatcherStartedUtcTicks = patcher.StartTime.ToUniversalTime().Ticks,
            };
            InstallationUpdate.Enroll(transaction,
                InstallationUpdate.CurrentParticipant(recoveryId));
            InstallationUpdate.Save(root, transaction);
        }
        return true;
    }

    /// <summary>
    /// Starts a new updater in coordinated mode for an existing transaction and saves its id and
    /// start time, including any Failure set by the caller. IsAlive then checks the new process.
    /// The only caller, TryLaunch, holds the installation lock.
    /// </summary>
    static void RestartCoordinator(string root,
        InstallationUpdate.Transaction transaction) {
        var startInfo = new ProcessStartInfo {
            FileName = Path.Combine(root, PatcherName + ".exe"),
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string argument in new[] { "--apply", root, "0", "--coordinated" })
            startInfo.ArgumentList.Add(argument);
        using Process process = Process.Start(startInfo) ??
            throw new InvalidOperationException("The interrupted updater could not restart.");
        transaction.PatcherId = process.Id;
        transaction.PatcherStartedUtcTicks = process.StartTime
            .ToUniversalTime().Ticks;
        InstallationUpdate.Save(root, transaction);
    }

    /// <summary>
    /// Succeeds only when the file's trimmed text equals the executable name, ignoring case. For
    /// example, a file containing " PrivoRa.Client.exe" followed by a newline matches
    /// "privora.client.exe". Any other content leaves the file in place.
    /// </summary>
    public static bool ConsumeFailureBypass(string root, string executableName) {
        ValidateRoot(root);
        ValidateProgramFileName(executableName);

        string bypassPath = Path.Combine(root, WorkDirectoryName, FailureBypassFileName);
        if (!File.Exists(bypassPath) ||
            !File.ReadAllText(bypassPath).Trim()
                .Equals(executableName, StringComparison.OrdinalIgnoreCase))
            return false;
        File.Delete(bypassPath);
        return true;
    }

    /// <summary>
    /// Accepts a name only if it is not blank, not "." or "..", unchanged by Path.GetFileName (so
    /// it has no directory part) and free of "/". For example, "Data/x.bin" is rejected and "a.exe"
    /// passes.
    /// </summary>
    public static bool IsSafeProgramFileName(string fileName) =>
        !string.IsNullOrWhiteSpace(fileName) && fileName is not "." and not ".." &&
        string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) &&
        !fileName.Contains(Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Each staged file is hashed in full with MD5, and the check stops at the first entry that
    /// fails.
    /// </summary>
    static bool ValidateReadyState(PatchState ready, string stagedDirectory) {
        foreach (PatchStateEntry entry in ready.Snapshot()) {
            if (!IsSafeProgramFileName(entry.FileName)) return false;
            string path = Path.Combine(stagedDirectory, entry.FileName);
            if (!File.Exists(path)) return false;
            using FileStream stream = File.OpenRead(path);
            if (!MD5.HashData(stream).AsSpan().SequenceEqual(entry.Checksum)) return false;
        }
        return true;
    }

    /// <summary>
    /// Moves each ready updater file from the staged folder into the root, keeping any replaced
    /// file in the trash folder. It then records those files as installed and removes them from the
    /// staged and ready states. On failure, the moves are undone newest first and the three state
    /// files are restored from copies read beforehand; a file that did not exist before is deleted
    /// again.
    /// </summary>
    static void ApplyPatcherFiles(string root, string workDirectory, string stagedDirectory,
        PatchState ready) {
        // Matches names that start with "PrivoRa.Patcher.", such as its dll, json files and exe.
        var patcherFiles = ready.Snapshot().Where(entry => IsPatcherFile(entry.FileName)).ToArray();
        if (patcherFiles.Length == 0) return;

        string installPath = Path.Combine(workDirectory, InstallStateFileName);
        string stagedPath = Path.Combine(workDirectory, StagedStateFileName);
        string readyPath = Path.Combine(workDirectory, ReadyStateFileName);
        string trash = Path.Combine(workDirectory, TrashDirectoryName);
        Directory.CreateDirectory(trash);

        byte[]? installBackup = ReadOptionalFile(installPath);
        byte[]? stagedBackup = ReadOptionalFile(stagedPath);
        byte[]? readyBackup = ReadOptionalFile(readyPath);
        PatchState install = PatchState.Load(installPath);
        PatchState staged = PatchState.Load(stagedPath);
        var moves = new List<ProgramFileMove>(patcherFiles.Length);

        try {
            foreach (PatchStateEntry entry in patcherFiles) {
                string source = Path.Combine(stagedDirectory, entry.FileName);
                string target = Path.Combine(root, entry.FileName);
                string? backup = null;
                // An existing target is renamed into the trash under a fresh GUID name, so the
                // move below never has to overwrite.
                if (File.Exists(target)) {
                    backup = Path.Combine(trash, Guid.NewGuid().ToString("N"));
                    File.Move(target, backup);
                }
                try {
                    File.Move(source, target);
                } catch {
                    // This move is not yet in moves, so RollBack cannot undo it. Its backup is put
                    // back here.
                    if (backup is not null) File.Move(backup, target);
                    throw;
                }
                moves.Add(new ProgramFileMove(source, target, backup));
            }

            // The state changes happen only after every move has succeeded. If a save fails part
            // way, the catch restores all three files from their byte copies.
            foreach (PatchStateEntry entry in patcherFiles) {
                install.Record(entry);
                staged.Remove(entry.FileName);
                ready.Remove(entry.FileName);
            }
            install.Save();
            staged.Save();
            // An emptied ready set is stored by deleting the file, which TryLaunch also treats as
            // nothing to launch.
            if (ready.Count == 0) File.Delete(readyPath);
            else ready.Save();
        } catch {
            RollBack(moves);
            RestoreFile(installPath, installBackup);
            RestoreFile(stagedPath, stagedBackup);
            RestoreFile(readyPath, readyBackup);
            throw;
        }

        // Backups are removed only after success, and failed deletes are ignored, so leftovers can
        // remain in the trash folder.
        foreach (ProgramFileMove move in moves)
            if (move.Backup is not null) TryDelete(move.Backup);
    }

    /// <summary>
    /// Undoes moves newest first: the new file goes back to the staged folder, then its backup goes
    /// back to the target. The existence checks let a move whose files are already gone be skipped.
    /// </summary>
    static void RollBack(List<ProgramFileMove> moves) {
        for (int i = moves.Count - 1; i >= 0; i--) {
            ProgramFileMove move = moves[i];
            if (File.Exists(move.Target)) File.Move(move.Target, move.Source, overwrite: true);
            if (move.Backup is not null && File.Exists(move.Backup))
                File.Move(move.Backup, move.Target, overwrite: true);
        }
    }

    /// <summary>
    /// Every ready entry is dropped from the staged state. The staged file is deleted only for
    /// names that pass IsSafeProgramFileName, so no path outside the staged folder is touched.
    /// </summary>
    static void InvalidateReadyState(string workDirectory, string stagedDirectory,
        PatchState ready) {
        PatchState staged = PatchState.Load(Path.Combine(workDirectory,
            StagedStateFileName));
        foreach (PatchStateEntry entry in ready.Snapshot()) {
            staged.Remove(entry.FileName);
            if (IsSafeProgramFileName(entry.FileName))
                File.Delete(Path.Combine(stagedDirectory, entry.FileName));
        }
        staged.Save();
        File.Delete(Path.Combine(workDirectory, ReadyStateFileName));
    }

    /// <summary>
    /// For example, "PrivoRa.Patcher.exe.config" and "privora.patcher.dll" match, while
    /// "PrivoRa.PatcherX.dll" does not.
    /// </summary>
    static bool IsPatcherFile(string fileName) =>
        fileName.Equals(PatcherName + ".exe", StringComparison.OrdinalIgnoreCase) ||
        fileName.StartsWith(PatcherName + ".",
            StringComparison.OrdinalIgnoreCase);

    static void ValidateRoot(string root) {
        if (!Path.IsPathFullyQualified(root))
            throw new ArgumentException(
                "The application root must be an absolute path.", nameof(root));
    }

    static void ValidateProgramFileName(string fileName) {
        if (!IsSafeProgramFileName(fileName))
            throw new ArgumentException(
                "The restart executable must be a file in the application root.",
                nameof(fileName));
    }

    static byte[]? ReadOptionalFile(string path) =>
        File.Exists(path) ? File.ReadAllBytes(path) : null;

    /// <summary>
    /// A null value means the file was absent before, so the file is deleted to return to that
    /// state.
    /// </summary>
    static void RestoreFile(string path, byte[]? contents) {
        if (contents is null) File.Delete(path);
        else File.WriteAllBytes(path, contents);
    }

    /// <summary>
    /// Only IO and access errors are ignored; any other exception propagates.
    /// </summary>
    static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException) {
        }
    }
}
