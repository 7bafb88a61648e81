/*
 * Installs a staged update by placing checksum-validated files from Patch\Staged into the program
 * root and recording them as installed, undoing every file move and state write if any step fails.
 * Apply reads the entry list from the ready state, or from the staged state when fallback is
 * allowed, and validates all of it before changing anything. Each outdated target is moved into
 * Trash, and the staged file is moved or copied into its place. Only after every file is placed
 * are the install and staged states saved and the ready state deleted. InvalidateReadyUpdate
 * separately discards a ready update on a best-effort basis.
 */
using PrivoRa.Shared.Patching;
using System.IO;
using System.Security.Cryptography;

namespace PrivoRa.Patcher;

internal static class UpdateInstaller
{
    private const string PatcherName = "PrivoRa.Patcher";
    private const string WorkDirectoryName = "Patch";
    private const string StagedDirectoryName = "Staged";
    private const string TrashDirectoryName = "Trash";
    private const string InstallStateFileName = "InstallState.bin";
    private const string StagedStateFileName = "StagedState.bin";
    private const string ReadyStateFileName = "ReadyState.bin";

    public static void Apply(string root, bool allowStagedStateFallback)
    {
        string workDirectory = Path.Combine(root, WorkDirectoryName);
        string stagedDirectory = Path.Combine(workDirectory, StagedDirectoryName);
        string trashDirectory = Path.Combine(workDirectory, TrashDirectoryName);
        string installStatePath = Path.Combine(workDirectory, InstallStateFileName);
        string stagedStatePath = Path.Combine(workDirectory, StagedStateFileName);
        string readyStatePath = Path.Combine(workDirectory, ReadyStateFileName);
        bool readyPresent = File.Exists(readyStatePath);
        // With no ready state and fallback off, the ready path is still passed, so the result
        // depends on how Load handles a missing file.
        PatchState stagedState = PatchState.Load(readyPresent
            ? readyStatePath
            : allowStagedStateFallback
                ? stagedStatePath
                : readyStatePath, true);
        PatchStateEntry[] entries = stagedState.Snapshot();
        if (entries.Length == 0)
        {
            throw new InvalidDataException("The staged update contains no program files.");
        }

        Directory.CreateDirectory(trashDirectory);
        // Validation runs before any move, so a bad name or checksum throws while the installation
        // is still untouched.
        ValidatedFile[] files = Validate(root, stagedDirectory, entries);
        // True when the process runs from the staged directory itself. Its own files are then
        // copied rather than moved, leaving the staged copies in place.
        bool patcherUpdate = PathsEqual(AppContext.BaseDirectory, stagedDirectory);
        // The raw bytes, or null when a file is absent, let the catch block rewrite each state
        // file exactly or delete files that did not exist before.
        byte[]? originalInstallState = ReadOptionalFile(installStatePath);
        byte[]? originalStagedState = ReadOptionalFile(stagedStatePath);
        byte[]? originalReadyState = ReadOptionalFile(readyStatePath);
        PatchState installState = LoadOrEmpty(installStatePath);
        PatchState pendingState = LoadOrEmpty(stagedStatePath);
        List<InstalledFile> operations = new(files.Length);
        try
        {
            foreach (ValidatedFile file in files)
            {
                // An already-matching target gets no backup and no operation entry. Its staged
                // source is deleted only after the state has been saved.
                if (file.TargetCurrent)
                {
                    continue;
                }

                string? backup = null;
                if (File.Exists(file.Target))
                {
                    // A random 32-hex-digit name keeps backups of same-named files from colliding
                    // in Trash.
                    backup = Path.Combine(trashDirectory, Guid.NewGuid().ToString("N"));
                    File.Move(file.Target, backup);
                }

                bool copied = patcherUpdate && IsPatcherFile(file.Entry.FileName);
                try
                {
                    if (copied) File.Copy(file.Source, file.Target);
                    else File.Move(file.Source, file.Target);
                }
                catch
                {
                    // Put the old file back if the install rename fails.
                    if (backup != null) File.Move(backup, file.Target);
                    // This file is not yet in operations, so the outer rollback only undoes
                    // earlier files.
                    throw;
                }
                operations.Add(new InstalledFile(file.Source, file.Target, backup, copied));
            }

            // Persist the complete state before touching the ready recovery
            // state. If power is lost after this point, the next launch can
            // move every file forward instead of rolling back.
            foreach (ValidatedFile file in files)
            {
                // Every entry is recorded, including already-current ones, so the install state
                // covers the whole update.
                installState.Record(file.Entry);
                pendingState.Remove(file.Entry.FileName);
            }
            installState.Save();
            pendingState.Save();
            if (readyPresent)
            {
                File.Delete(readyStatePath);
            }

            // Moved sources no longer exist. Only sources of targets that already matched remain,
            // and they are removed after the state is durable.
            foreach (ValidatedFile file in files.Where(static file => file.TargetCurrent))
            {
                TryDelete(file.Source);
            }
        }
        catch
        {
            // Files are restored before the state files, so the bytes written back describe the
            // restored files.
            RollBack(operations);
            RestoreFile(installStatePath, originalInstallState);
            RestoreFile(stagedStatePath, originalStagedState);
            RestoreFile(readyStatePath, originalReadyState);
            throw;
        }

        // Deleting old files is cleanup, not part of update correctness.
        // If Windows rejects deletion, the installed state remains valid and
        // the file can be removed on a later launch.
        foreach (InstalledFile operation in operations)
        {
            // Backups are only discarded on success, because rollback needs them until the states
            // are saved.
            if (operation.Backup != null) TryDelete(operation.Backup);
        }
    }

    /// <summary>
    /// Uses the ready state's entries when that file exists, otherwise every pending entry. Names
    /// that fail the safety check are dropped from the state without deleting any file. The ready
    /// state is deleted last, and any exception silently stops the sequence midway.
    /// </summary>
    public static void InvalidateReadyUpdate(string root)
    {
        try
        {
            string workDirectory = Path.Combine(root, WorkDirectoryName);
            string stagedDirectory = Path.Combine(workDirectory, StagedDirectoryName);
            string stagedStatePath = Path.Combine(workDirectory, StagedStateFileName);
            string readyStatePath = Path.Combine(workDirectory, ReadyStateFileName);
            PatchState pendingState = LoadOrEmpty(stagedStatePath);
            IEnumerable<PatchStateEntry> entries = File.Exists(readyStatePath)
                ? PatchState.Load(readyStatePath, false).Snapshot()
                : pendingState.Snapshot();
            foreach (PatchStateEntry entry in entries)
            {
                pendingState.Remove(entry.FileName);
                if (IsSafeProgramFileName(entry.FileName))
                {
                    TryDelete(Path.Combine(stagedDirectory, entry.FileName));
                }
            }

            pendingState.Save();
            File.Delete(readyStatePath);
        }
        catch
        {
            // Invalidation is best effort. Staged files are validated again
            // before any later install.
        }
    }

    /// <summary>
    /// Returns one ValidatedFile per entry, in entry order. A target that already matches skips the
    /// source check. Otherwise the staged source must match, and a missing or altered source
    /// throws.
    /// </summary>
    private static ValidatedFile[] Validate(string root, string stagedDirectory, PatchStateEntry[] entries)
    {
        ValidatedFile[] files = new ValidatedFile[entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            PatchStateEntry entry = entries[i];
            if (!IsSafeProgramFileName(entry.FileName))
            {
                throw new InvalidDataException($"Invalid staged program name '{entry.FileName}'.");
            }
            string source = Path.Combine(stagedDirectory, entry.FileName);
            string target = Path.Combine(root, entry.FileName);
            bool targetCurrent = Matches(target, entry.Checksum);
            if (!targetCurrent && !Matches(source, entry.Checksum))
            {
                throw new InvalidDataException($"Staged program file '{entry.FileName}' is missing or failed validation.");
            }
            files[i] = new ValidatedFile(entry, source, target, targetCurrent);
        }
        return files;
    }

    /// <summary>
    /// Hashes the whole file with MD5 and compares the bytes. A missing file, or a checksum of a
    /// different length, never matches.
    /// </summary>
    private static bool Matches(string path, byte[] checksum)
    {
        if (!File.Exists(path)) return false;
        using FileStream stream = File.OpenRead(path);
        return MD5.HashData(stream).AsSpan().SequenceEqual(checksum);
    }

    /// <summary>
    /// Any load failure yields a fresh state bound to the same path, so a later Save overwrites an
    /// unreadable file.
    /// </summary>
    private static PatchState LoadOrEmpty(string path)
    {
        try
        {
            return PatchState.Load(path, false);
        }
        catch (Exception)
        {
            return PatchState.Create(path);
        }
    }

    /// <summary>
    /// Walks operations newest-first. A copied target is deleted, since its source was never moved.
    /// A moved target is moved back over its source. The backup, if any, then returns to the
    /// target.
    /// </summary>
    private static void RollBack(List<InstalledFile> operations)
    {
        for (int i = operations.Count - 1; i >= 0; i--)
        {
            InstalledFile operation = operations[i];
            if (operation.Copied) File.Delete(operation.Target);
            else if (File.Exists(operation.Target)) File.Move(operation.Target, operation.Source, true);
            if (operation.Backup != null && File.Exists(operation.Backup)) File.Move(operation.Backup, operation.Target, true);
        }
    }

    /// <summary>
    /// TargetCurrent marks a target whose contents already match the entry's checksum.
    /// </summary>
    private sealed record ValidatedFile(
        PatchStateEntry Entry,
        string Source,
        string Target,
        bool TargetCurrent);

    /// <summary>
    /// Holds enough to reverse one placement: where the file came from, where it went, and the
    /// displaced original.
    /// </summary>
    private sealed record InstalledFile(string Source, string Target, string? Backup, bool Copied);

    /// <summary>
    /// Accepts only a bare file name. For "sub\a.dll", GetFileName returns "a.dll", which differs
    /// from the input, so the name is rejected.
    /// </summary>
    private static bool IsSafeProgramFileName(string fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName)
            && fileName is not "." and not ".."
            && string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
            && !fileName.Contains(Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// "PrivoRa.Patcher.dll" matches regardless of case. "PrivoRa.Client.exe" does not.
    /// </summary>
    private static bool IsPatcherFile(string fileName)
    {
        return fileName.Equals("PrivoRa.Patcher.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("PrivoRa.Patcher.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators, so
    /// "C:\App\Patch\Staged\" equals "c:\app\patch\staged".
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        return Path.GetFullPath(first)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    private static byte[]? ReadOptionalFile(string path)
    {
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// Null means the file did not exist originally, so it is deleted instead of written.
    /// </summary>
    private static void RestoreFile(string path, byte[]? contents)
    {
        if (contents == null)
        {
            File.Delete(path);
            return;
        }

        File.WriteAllBytes(path, contents);
    }

    /// <summary>
    /// Only I/O and access errors are swallowed. Other exceptions still propagate to the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Leaving a stale program file is safe because the saved state
            // identifies the new files and future updates reconcile them.
        }
    }
}
