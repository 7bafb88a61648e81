/*
 * Exercises the on-disk patch state and the named recovery credential store. Each test instance
 * gets its own temporary folder, which Dispose removes. The credential test works in a shared
 * store instead, so it uses a random name prefix and deletes its entries in a finally block.
 */
using PrivoRa.Shared.Patching;
using Xunit;

namespace PrivoRa.Tests.Shared;

public sealed class PatchStateTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privora-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The checksum is one byte repeated to the full checksum length, so the fill byte alone tells
    /// entries apart.
    /// </summary>
    private static PatchEntry Entry(string name, byte fill) => new() { FileName = name, Checksum = Enumerable.Repeat(fill, PatchEntry.ChecksumLength).ToArray() };

    [Fact]
    public void State_SavesAndLoads_MatchingNamesWithoutCase()
    {
        // The Patch subfolder does not exist yet, so Create or Save must make it.
        var path = Path.Combine(_folder, "Patch", "InstallState.bin");
        var state = PatchState.Create(path);
        state.Record(Entry("PrivoRa.Client.exe", 1));
        state.Record(Entry("Data/Shared/Interface.maim", 2));
        state.Remove("PrivoRa.Client.exe");
        state.Save();

        var loaded = PatchState.Load(path);

        Assert.Equal(1, loaded.Count);
        // Name case is ignored, but a checksum filled with 3 instead of 2 fails to match.
        Assert.True(loaded.Matches(Entry("data/shared/interface.MAIM", 2)));
        Assert.False(loaded.Matches(Entry("Data/Shared/Interface.maim", 3)));
        Assert.False(loaded.Matches(Entry("PrivoRa.Client.exe", 1)));
    }

    [Fact]
    public void Load_TreatsAMissingFileAsEmptyUnlessRequired_AndRejectsTrailingData()
    {
        var path = Path.Combine(_folder, "ReadyState.bin");

        Assert.Equal(0, PatchState.Load(path).Count);
        Assert.Throws<FileNotFoundException>(() => PatchState.Load(path, required: true));
        PatchState.Create(path).Save();
        // One extra byte after a valid saved state is enough to make Load reject the file.
        File.AppendAllText(path, "x");
        Assert.Throws<InvalidDataException>(() => PatchState.Load(path));
    }

    [Fact]
    public void RecoveryCredentials_StoreListAndForgetNamedSecrets()
    {
        var prefix = "PrivoRa.Test." + Guid.NewGuid().ToString("N") + ".";
        try
        {
            RecoveryCredentials.Write(prefix + "a", "a@example.com", "one", true);
            RecoveryCredentials.Write(prefix + "b", "b@example.com", "two", false);
            // Writing the same name again replaces the earlier entry.
            RecoveryCredentials.Write(prefix + "a", "a@example.com", "three", false);

            Assert.Equal(("a@example.com", "three"), RecoveryCredentials.Read(prefix + "a"));
            Assert.Equal(new[] { (prefix + "a", "a@example.com"), (prefix + "b", "b@example.com") },
                RecoveryCredentials.List(prefix).OrderBy(entry => entry.Name));
            RecoveryCredentials.Delete(prefix + "a");
            Assert.Null(RecoveryCredentials.Read(prefix + "a"));
            // A name holding a relative path is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => RecoveryCredentials.Read("../escape"));
        }
        finally
        {
            // Deleting the already removed entry must not throw, or the cleanup would fail the
            // test.
            RecoveryCredentials.Delete(prefix + "a");
            RecoveryCredentials.Delete(prefix + "b");
        }
    }
}
