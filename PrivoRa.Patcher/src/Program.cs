/*
 * Runs the updater as its own process, which installs a staged update into an application root and
 * can relaunch the client. Main picks one of three paths. A --wait-client helper waits for a given
 * patcher to exit, then either joins a live update transaction or starts the client itself. A
 * coordinated apply waits until no clients run, installs once and relaunches each enrolled
 * participant. A direct apply waits for one client process to exit before installing. Every path
 * reads or changes the stored transaction only inside an InstallationUpdate.Enter scope and writes
 * failures to the update log under the root. Exit code 0 is success and 1 is failure.
 */
using PrivoRa.Shared.Patching;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace PrivoRa.Patcher;

internal static class Program
{
    /// <summary>
    /// WaitForInstallation and ApplyCoordinated always launch this file, and Parse uses it when no
    /// --restart-executable is given.
    /// </summary>
    private const string DefaultClientExecutableName = "PrivoRa.Client.exe";

    [STAThread]
    private static int Main(string[] arguments)
    {
        // This is checked before Parse because the six positional arguments of --wait-client do
        // not fit the --apply form that Parse accepts.
        if (arguments.Length > 0 && arguments[0] == "--wait-client")
            return WaitForInstallation(arguments);
        UpdateOptions options;
        try
        {
            options = UpdateOptions.Parse(arguments);
        }
        catch
        {
            // A parse failure returns 1 without logging, because there is no validated root to
            // write the log under.
            return 1;
        }
        try
        {
            // A coordinated run skips the process wait, since ApplyCoordinated polls until no
            // clients are running.
            if (options.Coordinated)
                return ApplyCoordinated(options.Root);
            WaitForApplication(options.ApplicationProcessId);
        }
        catch (Exception exception)
        {
            UpdateLog.Write(options.Root, exception);
            return 1;
        }

        try
        {
            // The discard keeps the Enter scope open across the read, the liveness check and the
            // install, so all three happen inside one scope.
            using var _ = InstallationUpdate.Enter(options.Root);
            var pending = InstallationUpdate.Read(options.Root);
            // An unfinished transaction whose patcher is still alive belongs to another patcher,
            // so this run leaves without installing.
            if (pending is not null && !pending.Completed &&
                InstallationUpdate.IsAlive(pending.PatcherId, pending.PatcherStartedUtcTicks))
            {
                return 1;
            }
            UpdateInstaller.Apply(options.Root, options.AllowStagedStateFallback);
            UpdateLog.Clear(options.Root);
        }
        catch (Exception exception)
        {
            UpdateLog.Write(options.Root, exception);
            // After a failed install the ready update is invalidated. When a restart was
            // requested, a failure bypass is written before relaunching, and a failed relaunch is
            // only logged.
            UpdateInstaller.InvalidateReadyUpdate(options.Root);
            if (options.RestartApplication)
            {
                try
                {
                    UpdateLog.WriteFailureBypass(
                        options.Root, options.RestartExecutableName);
                    RestartApplication(options.Root, options.RestartExecutableName);
                }
                catch (Exception restartException)
                {
                    UpdateLog.Write(options.Root, restartException);
                }
            }
            return 1;
        }

        // With --no-restart the run ends here with success.
        if (!options.RestartApplication)
            return 0;
        try
        {
            RestartApplication(options.Root, options.RestartExecutableName);
            return 0;
        }
        catch (Exception exception)
        {
            UpdateLog.Write(options.Root, exception);
            return 1;
        }
    }

    /// <summary>
    /// Expects exactly six arguments: --wait-client, the root, a patcher process id and its start
    /// ticks, then a recovery id and a transaction token. Each of the last two is either '-' or a
    /// GUID in N format. It polls every 50 ms until that patcher is gone. Then, under Enter, it
    /// either enrolls in a live unfinished transaction or starts the client itself. Any failure is
    /// logged and the recovery data is removed.
    /// </summary>
    private static int WaitForInstallation(string[] arguments)
    {
        if (arguments.Length != 6 ||
            !int.TryParse(arguments[2], out var patcherId) ||
            !long.TryParse(arguments[3], out var patcherStarted))
            return 1;
        var root = Path.GetFullPath(arguments[1]);
        // A dash marks an absent value. For example, '--wait-client C:\Game 4120 5000 - -' waits
        // on process 4120 with start ticks 5000 and passes no --recovery argument.
        var recovery = arguments[4] == "-" ? null : arguments[4];
        var token = arguments[5] == "-" ? null : arguments[5];
        if ((recovery is not null && !Guid.TryParseExact(recovery, "N", out _)) ||
            (token is not null && !Guid.TryParseExact(token, "N", out _)))
            return 1;
        try
        {
            while (InstallationUpdate.IsAlive(patcherId, patcherStarted))
                Thread.Sleep(50);
            ProcessStartInfo start;
            using (InstallationUpdate.Enter(root))
            {
                var transaction = InstallationUpdate.Read(root);
                // While another live patcher runs an unfinished transaction, no client is started
                // here. The participant record, with its recovery id, is saved so that
                // ApplyCoordinated launches the client after the install.
                if (transaction is not null && !transaction.Completed &&
                    InstallationUpdate.IsAlive(
                        transaction.PatcherId, transaction.PatcherStartedUtcTicks))
                {
                    InstallationUpdate.Enroll(
                        transaction,
                        new InstallationUpdate.Participant(
                            patcherId, patcherStarted, recovery));
                    InstallationUpdate.Save(root, transaction);
                    return 0;
                }
                // With no token given, the client gets the stored transaction's id, even if that
                // transaction is completed. With neither a token nor a transaction, no
                // --update-transaction argument is added.
                token ??= transaction?.Id;
            }
            start = new ProcessStartInfo(
                Path.Combine(root, DefaultClientExecutableName))
            {
                WorkingDirectory = root,
                UseShellExecute = false
            };
            if (recovery is not null)
            {
                start.ArgumentList.Add("--recovery");
                start.ArgumentList.Add(recovery);
            }
            if (token is not null)
            {
                start.ArgumentList.Add("--update-transaction");
                start.ArgumentList.Add(token);
            }
            // Disposing the Process object releases only the handle; the started client keeps
            // running.
            using var started = Process.Start(start) ??
                throw new InvalidOperationException("The waiting client could not start.");
            return 0;
        }
        catch (Exception exception)
        {
            UpdateLog.Write(root, exception);
            // A failed launch deletes the recovery credential and file for the id, since no client
            // was started with them.
            if (recovery is not null)
                DeleteRecovery(root, recovery);
            return 1;
        }
    }

    /// <summary>
    /// Removes both stores of a recovery id: the credential named PrivoRa.Recovery.&lt;id&gt;, and
    /// the file Patch/Recovery/&lt;id&gt;.json under the root.
    /// </summary>
    private static void DeleteRecovery(string root, string id)
    {
        RecoveryCredentials.Delete("PrivoRa." + "Recovery." + id);
        File.Delete(Path.Combine(root, "Patch", "Recovery", id + ".json"));
    }

    /// <summary>
    /// Polls every 250 ms, each time in a fresh Enter scope, until the transaction is completed or
    /// no client is running. In the second case it installs, unless a failure is already recorded,
    /// then marks the transaction completed. A missing transaction throws, which Main logs and
    /// turns into exit code 1. Afterwards each participant is relaunched, and 0 is returned only if
    /// the install and every launch succeeded.
    /// </summary>
    private static int ApplyCoordinated(string root)
    {
        InstallationUpdate.Transaction transaction;
        while (true)
        {
            Thread.Sleep(250);
            // The using declaration ends with each loop iteration, so the scope is released before
            // the next sleep, including after continue.
            using var _ = InstallationUpdate.Enter(root);
            transaction = InstallationUpdate.Read(root) ??
                throw new InvalidDataException("The coordinated update is missing.");
            if (transaction.Completed)
                break;
            if (InstallationUpdate.HasRunningClients(root))
                continue;
            try
            {
                // A failure already stored in the transaction skips the install but still marks
                // the transaction completed, so participants are still relaunched.
                if (transaction.Failure is null)
                {
                    UpdateInstaller.Apply(root, false);
                    UpdateLog.Clear(root);
                }
            }
            catch (Exception exception)
            {
                UpdateLog.Write(root, exception);
                UpdateInstaller.InvalidateReadyUpdate(root);
                transaction.Failure =
                    "The game update could not be installed. Close the game and try again. " +
                    "See Patch/UpdateFailure.log.";
            }
            // Completed and any Failure text are written in the same Save.
            transaction.Completed = true;
            InstallationUpdate.Save(root, transaction);
            break;
        }

        var failed = false;
        // A copy is iterated because each participant is removed from the live list before its
        // launch. A removed participant is not retried if its launch fails.
        foreach (var participant in transaction.Participants.ToArray())
        {
            using (InstallationUpdate.Enter(root))
            {
                // The removal is saved under Enter before the launch, so the stored list holds
                // only participants not yet started.
                transaction.Participants.Remove(participant);
                InstallationUpdate.Save(root, transaction);
            }
            try
            {
                var start = new ProcessStartInfo(
                    Path.Combine(root, DefaultClientExecutableName))
                {
                    WorkingDirectory = root,
                    UseShellExecute = false
                };
                start.ArgumentList.Add("--update-transaction");
                start.ArgumentList.Add(transaction.Id);
                if (participant.RecoveryId is { } id)
                {
                    start.ArgumentList.Add("--recovery");
                    start.ArgumentList.Add(id);
                }
                using var restarted = Process.Start(start) ??
                    throw new InvalidOperationException("The recovered client could not start.");
            }
            catch (Exception exception)
            {
                UpdateLog.Write(root, exception);
                failed = true;
                if (participant.RecoveryId is { } id)
                    DeleteRecovery(root, id);
            }
        }
        // Exit code 1 covers both a recorded install failure and any failed relaunch.
        return transaction.Failure is null && !failed ? 0 : 1;
    }

    private static void WaitForApplication(int processId)
    {
        // Process id 0 means there is no client to wait for; FromCurrentDirectory always passes 0.
        if (processId == 0)
            return;
        try
        {
            using var process = Process.GetProcessById(processId);
            // Polled, because Mono's WaitForExit returns at once for a process it did not start.
            var waited = Stopwatch.StartNew();
            while (!process.HasExited)
            {
                // The limit of 120000 ms is checked once per 50 ms sleep, so the timeout can fire
                // up to one sleep late.
                if (waited.ElapsedMilliseconds >= 120000)
                    throw new TimeoutException(
                        $"The client process {processId} did not exit within two minutes.");
                Thread.Sleep(50);
            }
        }
        catch (ArgumentException)
        {
            // A closed client already satisfies the wait.
        }
    }

    /// <summary>
    /// Starts the named file from the root, with the root as working directory. Throws if the file
    /// is missing or Process.Start returns null.
    /// </summary>
    private static void RestartApplication(string root, string executableName)
    {
        var executable = Path.Combine(root, executableName);
        if (!File.Exists(executable))
            throw new FileNotFoundException(
                "The updated application executable is missing.", executable);
        var started = Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = root,
            UseShellExecute = false
        });
        if (started is null)
            throw new InvalidOperationException("The updated application did not restart.");
    }

    /// <summary>
    /// Settings for one run: the validated root, the client process to wait for (0 for none),
    /// whether and which executable to restart, the flag passed to UpdateInstaller.Apply, and
    /// whether the run is coordinated.
    /// </summary>
    internal sealed record UpdateOptions(string Root,
        int ApplicationProcessId,
        bool RestartApplication,
        bool AllowStagedStateFallback,
        string RestartExecutableName,
        bool Coordinated = false)
    {
        public static UpdateOptions Parse(string[] arguments)
        {
            if (arguments.Length == 0)
                return FromCurrentDirectory();
            if (arguments.Length < 3 || !arguments[0].Equals("--apply", StringComparison.Ordinal) ||
                !int.TryParse(arguments[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var processId) ||
                processId < 0)
                throw new ArgumentException("Expected '--apply <application root> <process id> " +
                    "[--restart-executable <file>] [--no-restart]'.");
            var restart = true;
            var coordinated = false;
            var executable = DefaultClientExecutableName;
            // Unknown flags fall to the error branch, and so does a trailing --restart-executable
            // with no file after it. Flags may repeat, and a later file name replaces an earlier
            // one.
            for (var index = 3; index < arguments.Length; ++index)
            {
                if (arguments[index].Equals(
                    "--coordinated", StringComparison.Ordinal))
                    coordinated = true;
                else if (arguments[index].Equals(
                    "--no-restart", StringComparison.Ordinal))
                    restart = false;
                else if (arguments[index].Equals(
                             "--restart-executable", StringComparison.Ordinal) &&
                         index + 1 < arguments.Length)
                    executable = ValidateExecutableName(arguments[++index]);
                else
                    throw new ArgumentException("Expected '--apply <application root> " +
                        "<process id> [--restart-executable <file>] [--no-restart]'.");
            }
            // AllowStagedStateFallback is always false when arguments are given.
            return new(ValidateRoot(arguments[1]), processId, restart, false, executable,
                coordinated);
        }

        /// <summary>
        /// When the patcher's directory is &lt;root&gt;/Patch/Staged (names compared
        /// case-insensitively), the root is two levels up and the fallback flag is set. For
        /// example, C:\Game\Patch\Staged\ gives root C:\Game. Otherwise the patcher's own directory
        /// is the root. No process is waited for, and the client is restarted.
        /// </summary>
        private static UpdateOptions FromCurrentDirectory()
        {
            // The trailing separator is trimmed so that DirectoryInfo.Name returns the last folder
            // instead of an empty name.
            var directory = new DirectoryInfo(
                Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var fallback = directory.Name.Equals("Staged", StringComparison.OrdinalIgnoreCase) &&
                directory.Parent?.Name.Equals("Patch", StringComparison.OrdinalIgnoreCase) == true &&
                directory.Parent.Parent is not null;
            return new(
                ValidateRoot(fallback ? directory.Parent!.Parent!.FullName : directory.FullName),
                0,
                true,
                fallback,
                DefaultClientExecutableName);
        }

        /// <summary>
        /// Requires a fully qualified path, normalises it with GetFullPath (C:\Game\..\Game becomes
        /// C:\Game), and requires the directory to exist.
        /// </summary>
        private static string ValidateRoot(string root)
        {
            if (!Path.IsPathFullyQualified(root))
                throw new ArgumentException("The application root must be an absolute path.");
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full))
                throw new DirectoryNotFoundException($"The application root '{full}' does not exist.");
            return full;
        }

        /// <summary>
        /// Only a bare file name passes, because GetFileName must return the name unchanged; on
        /// Windows 'bin\Client.exe' fails. Blank names, '.', '..' and names containing the
        /// alternate separator are also rejected.
        /// </summary>
        private static string ValidateExecutableName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
                !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal) ||
                name.Contains(Path.AltDirectorySeparatorChar))
                throw new ArgumentException(
                    "The restart executable must be a file in the application root.");
            return name;
        }
    }
}
