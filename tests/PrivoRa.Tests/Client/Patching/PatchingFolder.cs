using Xunit;

namespace PrivoRa.Tests.Client.Patching;

/// <summary>The patching tests change the process environment, so they run alone.</summary>
[CollectionDefinition(nameof(PatchingFolder), DisableParallelization = true)]
public sealed class PatchingCollection;

/// <summary>
/// A temporary installation root. The user's data, configuration and session folders point into
/// it while a test runs, so the error log, the recovery secrets and the per-user key that protects
/// them stay out of the user profile.
/// </summary>
public abstract class PatchingFolder : IDisposable
{
    private static readonly string[] ProfileVariables = ["XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_RUNTIME_DIR"];
    private readonly string?[] _saved = ProfileVariables.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privora-" + Guid.NewGuid().ToString("N"))).FullName;

    protected PatchingFolder()
    {
        Root = Directory.CreateDirectory(Path.Combine(_folder, "Root")).FullName;
        foreach (var variable in ProfileVariables)
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(_folder, variable)).FullName);
    }

    protected string Root { get; }

    protected string RootPath(params string[] names) => Path.Combine([Root, .. names]);

    public virtual void Dispose()
    {
        for (var index = 0; index < ProfileVariables.Length; index++)
            Environment.SetEnvironmentVariable(ProfileVariables[index], _saved[index]);
        Directory.Delete(_folder, true);
    }
}
