/*
 * Runs the patcher's internal Main and option parser through reflection, against a fresh temporary
 * installation root for each test instance, and checks exit codes and the files left behind. Stage
 * sets up Patch/ with staged files and matching StagedState.bin and ReadyState.bin entries, and
 * can record a checksum that does not match the file. The tests cover a clean apply, a checksum
 * failure, a failed move that is rolled back, a coordinated transaction and its result file, the
 * --wait-client paths, and rejected arguments. The root directory is removed recursively in
 * Dispose.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PrivoRa.Shared.Patching;
using Xunit;

namespace PrivoRa.Tests.Patcher;

public sealed class PatcherTests : IDisposable
{
    /// <summary>
    /// This value is given to --wait-client as the recovery argument, and it also names the record
    /// file under Patch/Recovery.
    /// </summary>
    private const string Recovery = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own root, named with
    /// a new GUID.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privora-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// With no names, this returns the Patch directory itself.
    /// </summary>
    private string PatchPath(params string[] names) => Path.Combine([_root, "Patch", .. names]);

    // The patcher's types are internal, so its entry point and option parser are reached by name.
    private static readonly Type Program = Type.GetType("PrivoRa.Patcher.Program, PrivoRa.Patcher", true)!;

    /// <summary>
    /// Any exception thrown inside Main reaches the caller wrapped in a TargetInvocationException.
    /// </summary>
    private static int Main(params string[] arguments) =>
        (int)Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [arguments])!;

    /// <summary>
    /// Returns null when Parse accepts the arguments, and otherwise the exception that Parse threw,
    /// unwrapped.
    /// </summary>
    private static Exception? ParseError(params string[] arguments)
    {
        try
        {
            Program.GetNestedType("UpdateOptions", BindingFlags.NonPublic)!.GetMethod("Parse")!.Invoke(null, [arguments]);
            return null;
        }
        catch (TargetInvocationException exception)
        {
            return exception.InnerException;
        }
    }

    /// <summary>Lays out Patch/ as the client does: staged files, StagedState.bin and ReadyState.bin; a
    /// "corrupt" file is recorded with the checksum of other bytes.</summary>
    private void Stage(params (string Name, string Content, bool Corrupt)[] files)
    {
        Directory.CreateDirectory(PatchPath("Staged"));
        var staged = PatchState.Create(PatchPath("StagedState.bin"));
        var ready = PatchState.Create(PatchPath("ReadyState.bin"));
        foreach (var (name, content, corrupt) in files)
        {
            File.WriteAllText(PatchPath("Staged", name), content);
            // For a corrupt file the hash is taken over the content plus "!", so "v2" is recorded
            // as the MD5 of "v2!" and no longer matches the bytes on disk.
            var entry = new PatchStateEntry(name, MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(corrupt ? content + "!" : content)));
            // The same entry is recorded in both state files, so they agree.
            staged.Record(entry);
            ready.Record(entry);
        }
        staged.Save();
        ready.Save();
    }

    private string Installed(string name) => File.ReadAllText(Path.Combine(_root, name));

    [Fact]
    public void Apply_MovesTheCheckedStagedFileIntoPlace_AndClearsTheReadyState()
    {
        File.WriteAllText(Path.Combine(_root, "Game.dll"), "v1");
        Stage(("Game.dll", "v2", false));

        // The arguments are the mode, the root, a process id of 0, and --no-restart; exit code 0
        // means success.
        Assert.Equal(0, Main("--apply", _root, "0", "--no-restart"));

        Assert.Equal("v2", Installed("Game.dll"));
        Assert.False(File.Exists(PatchPath("ReadyState.bin")));
        Assert.False(File.Exists(PatchPath("Staged", "Game.dll")));
        // The install state ends up with exactly one entry, and it names the file that was
        // applied.
        Assert.Equal("Game.dll", Assert.Single(PatchState.Load(PatchPath("InstallState.bin")).Snapshot()).FileName);
        Assert.Equal(0, PatchState.Load(PatchPath("StagedState.bin")).Count);
    }

    [Fact]
    public void Apply_WithABadChecksum_LeavesTheInstallation_LogsAndInvalidatesTheUpdate()
    {
        File.WriteAllText(Path.Combine(_root, "A.dll"), "v1");
        // Only B.dll has a bad checksum, but A.dll must still read v1, so one bad file fails the
        // whole update.
        Stage(("A.dll", "v2", false), ("B.dll", "v2", true));

        Assert.Equal(1, Main("--apply", _root, "0", "--no-restart"));

        Assert.Equal("v1", Installed("A.dll"));
        Assert.False(File.Exists(Path.Combine(_root, "B.dll")));
        // The failure log names the bad file in single quotes.
        Assert.Contains("'B.dll'", File.ReadAllText(PatchPath("UpdateFailure.log")));
        Assert.False(File.Exists(PatchPath("ReadyState.bin")));
        // Both the staged files and the state records are cleared, so a failed update cannot be
        // applied again.
        Assert.Empty(Directory.GetFiles(PatchPath("Staged")));
        Assert.Equal(0, PatchState.Load(PatchPath("StagedState.bin")).Count);
        Assert.False(File.Exists(PatchPath("InstallState.bin")));
    }

    [Fact]
    public void Apply_PutsBackMovedFiles_WhenALaterMoveFails()
    {
        File.WriteAllText(Path.Combine(_root, "A.dll"), "v1");
        Stage(("A.dll", "v2", false), ("B.dll", "v2", false));
        // A directory already named B.dll at the root makes the move of B.dll fail. A.dll must
        // then be put back to v1, and an IOException is logged.
        Directory.CreateDirectory(Path.Combine(_root, "B.dll"));

        Assert.Equal(1, Main("--apply", _root, "0", "--no-restart"));

        Assert.Equal("v1", Installed("A.dll"));
        Assert.Contains("IOException", File.ReadAllText(PatchPath("UpdateFailure.log")));
        Assert.False(File.Exists(PatchPath("InstallState.bin")));
    }

    [Fact]
    public void Coordinated_AppliesAndRecordsTheTransactionResult()
    {
        File.WriteAllText(Path.Combine(_root, "Game.dll"), "v1");
        Stage(("Game.dll", "v2", false));
        // The transaction is saved before --coordinated runs, and its Id names the result file
        // under Patch/UpdateResults.
        var transaction = new InstallationUpdate.Transaction();
        InstallationUpdate.Save(_root, transaction);

        Assert.Equal(0, Main("--apply", _root, "0", "--coordinated"));

        Assert.Equal("v2", Installed("Game.dll"));
        var result = File.ReadAllText(PatchPath("UpdateResults", transaction.Id + ".json"));
        Assert.Contains("\"Completed\":true", result);
        // A completed transaction has no failure recorded.
        Assert.Null(InstallationUpdate.FailureFor(_root, transaction.Id));
    }

    [Fact]
    public void WaitClient_EnrolsInALiveUpdate_ElseStartsTheClient()
    {
        // Describes the current process as a participant.
        var self = InstallationUpdate.CurrentParticipant(null);
        // The waiting client is this process under another start time, so it counts as exited.
        string[] arguments = ["--wait-client", _root, self.ProcessId.ToString(), "1", Recovery, "-"];
        // The saved transaction names this process as its patcher, so the update counts as live
        // while Main runs.
        var transaction = new InstallationUpdate.Transaction { PatcherId = self.ProcessId, PatcherStartedUtcTicks = self.StartedUtcTicks };
        Directory.CreateDirectory(PatchPath());
        InstallationUpdate.Save(_root, transaction);

        Assert.Equal(0, Main(arguments));
        // Exactly one participant is enrolled, with the given process id, the value 1 and the
        // recovery argument.
        Assert.Equal(new InstallationUpdate.Participant(self.ProcessId, 1, Recovery),
            Assert.Single(InstallationUpdate.Read(_root)!.Participants));

        // Once the update has completed the client is started instead; here it is missing, so its
        // recovery record is dropped.
        transaction.Completed = true;
        InstallationUpdate.Save(_root, transaction);
        Directory.CreateDirectory(PatchPath("Recovery"));
        File.WriteAllText(PatchPath("Recovery", Recovery + ".json"), "{}");

        // Exit code 1 comes from the missing client executable, whose name appears in the failure
        // log.
        Assert.Equal(1, Main(arguments));
        Assert.Contains(ApplicationUpdate.DefaultClientExecutableName, File.ReadAllText(PatchPath("UpdateFailure.log")));
        Assert.False(File.Exists(PatchPath("Recovery", Recovery + ".json")));
    }

    [Fact]
    public void WaitClient_WaitsWhileAnotherProcessHoldsTheInstallationLock()
    {
        var self = InstallationUpdate.CurrentParticipant(null);
        Process waiter;
        // The installation lock is held only inside this using block, while a separate patcher
        // process is started.
        using (InstallationUpdate.Enter(_root))
        {
            waiter = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrivoRa.Patcher.exe"),
                $"--wait-client {_root} {self.ProcessId} 1 - -") { UseShellExecute = false })!;
            // While the lock is held, the process must still be running after 1.5 seconds and must
            // not have written a failure log.
            Assert.False(waiter.WaitForExit(1500));
            Assert.False(File.Exists(PatchPath("UpdateFailure.log")));
        }

        // With the lock free it goes on to start the client, which is missing here.
        Assert.True(waiter.WaitForExit(30000));
        Assert.Equal(1, waiter.ExitCode);
        Assert.True(File.Exists(PatchPath("UpdateFailure.log")));
    }

    [Fact]
    public void Arguments_RejectANonNumberPidAndAMissingRoot()
    {
        // A process id that is not a number, or that is negative, gives an ArgumentException.
        Assert.IsType<ArgumentException>(ParseError("--apply", _root, "12x"));
        Assert.IsType<ArgumentException>(ParseError("--apply", _root, "-1"));
        // A root that does not exist gives DirectoryNotFoundException, while a relative root gives
        // ArgumentException.
        Assert.IsType<DirectoryNotFoundException>(ParseError("--apply", Path.Combine(_root, "missing"), "0"));
        Assert.IsType<ArgumentException>(ParseError("--apply", "relative", "0"));
        // Both optional flags can be given together after a valid process id.
        Assert.Null(ParseError("--apply", _root, "12", "--coordinated", "--no-restart"));
        // When Main gets a bad process id or too few arguments, it returns 1.
        Assert.Equal(1, Main("--wait-client", _root, "12x", "1", "-", "-"));
        Assert.Equal(1, Main("--apply", _root));
        // Argument errors write no failure log.
        Assert.False(File.Exists(PatchPath("UpdateFailure.log")));
    }
}
