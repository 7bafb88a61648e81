/*
 * Checks that a saved session keeps its password out of the recovery record, and that Consume
 * returns the session once and then forgets both the record and its secret, even when the session
 * is invalid. Also checks that cleanup removes only stale sessions that no pending update still
 * names.
 */
using System.Text;
using PrivoRa.Client.Patching;
using PrivoRa.Shared.Patching;
using Xunit;

namespace PrivoRa.Tests.Client.Patching;

[Collection(nameof(PatchingFolder))]
public sealed class SessionRecoveryTests : PatchingFolder
{
    private static readonly SessionRecovery InGame = new(42, true, true, null, "127.0.0.1", 7000);

    /// <summary>
    /// Each saved session has a record named after its id under Patch/Recovery.
    /// </summary>
    private string RecordPath(string id) => RootPath("Patch", "Recovery", id + ".json");

    [Fact]
    public void Save_KeepsThePasswordProtectedAndApart_AndConsumeGivesTheSessionBackOnce()
    {
        var id = InGame.Save(Root, "player@example.com", "hunter2");

        Assert.DoesNotContain("hunter2", File.ReadAllText(RecordPath(id)));
        // The secret is found by its id anywhere under the redirected session folder.
        var secret = File.ReadAllBytes(Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!, "*" + id + "*", SearchOption.AllDirectories).Single());
        Assert.DoesNotContain("hunter2", Encoding.UTF8.GetString(secret));

        Assert.Equal((InGame, "player@example.com", "hunter2"), SessionRecovery.Consume(Root, id));
        Assert.Empty(Directory.GetFiles(RootPath("Patch", "Recovery")));
        Assert.Null(RecoveryCredentials.Read("PrivoRa.Recovery." + id));
        // A second Consume finds no record.
        Assert.Throws<FileNotFoundException>(() => SessionRecovery.Consume(Root, id));
    }

    [Fact]
    public void Consume_RejectsAnInvalidSession_AndStillForgetsIt()
    {
        // A server port of 0 makes the saved session invalid.
        var id = (InGame with { ServerPort = 0 }).Save(Root, "player@example.com", "hunter2");

        Assert.Throws<InvalidDataException>(() => SessionRecovery.Consume(Root, id));
        Assert.Empty(Directory.GetFiles(RootPath("Patch", "Recovery")));
        Assert.Null(RecoveryCredentials.Read("PrivoRa.Recovery." + id));
    }

    [Fact]
    public void CleanupAbandoned_DropsSessionsOlderThanADay_UnlessAnUpdateStillNamesThem()
    {
        var abandoned = InGame.Save(Root, "a@example.com", "one");
        var named = InGame.Save(Root, "b@example.com", "two");
        var recent = InGame.Save(Root, "c@example.com", "three");
        // Backdating two records by two days puts them past the one-day limit; the third stays
        // recent.
        File.SetLastWriteTimeUtc(RecordPath(abandoned), DateTime.UtcNow.AddDays(-2));
        File.SetLastWriteTimeUtc(RecordPath(named), DateTime.UtcNow.AddDays(-2));
        var transaction = new InstallationUpdate.Transaction();
        // Enrolling the second session in a saved update transaction keeps it despite its age.
        InstallationUpdate.Enroll(transaction, InstallationUpdate.CurrentParticipant(named));
        InstallationUpdate.Save(Root, transaction);

        SessionRecovery.CleanupAbandoned(Root);

        Assert.False(File.Exists(RecordPath(abandoned)));
        Assert.Null(RecoveryCredentials.Read("PrivoRa.Recovery." + abandoned));
        Assert.Equal("two", SessionRecovery.Consume(Root, named).Password);
        Assert.Equal("three", SessionRecovery.Consume(Root, recent).Password);
    }
}
