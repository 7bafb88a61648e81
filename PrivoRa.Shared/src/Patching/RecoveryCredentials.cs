using System.Security.Cryptography;
using System.Text;

namespace PrivoRa.Shared.Patching;

/// <summary>
/// Named secrets of the current user, one file per name in the user's own profile: the user name in
/// plain text and the secret protected for the current user (ProtectedData: DPAPI on Windows, a
/// per-user key under Mono elsewhere). Persistent entries
/// live under local application data; the others in the login session's runtime folder where the
/// system has one (cleared at logout), else in the user's temporary folder on Windows, else beside
/// the persistent ones.
/// </summary>
public static class RecoveryCredentials
{
    private const string Extension = ".credential";

    private static string PersistentDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoRa", "Credentials");

    private static string SessionDirectory =>
        Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtime
            ? Path.Combine(runtime, "PrivoRa", "Credentials")
            : Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Path.GetTempPath(), "PrivoRa", "Credentials")
                : Path.Combine(PersistentDirectory, "Session");

    private static string[] Directories => [PersistentDirectory, SessionDirectory];

    /// <summary>
    /// Replaces any entry of the same name, wherever it was stored.
    /// </summary>
    public static void Write(string name, string userName, string secret, bool persist)
    {
        Delete(name);
        var path = PathOf(persist ? PersistentDirectory : SessionDirectory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var writer = new BinaryWriter(File.Create(path + ".tmp")))
        {
            writer.Write(userName);
            var protectedSecret = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
            writer.Write(protectedSecret.Length);
            writer.Write(protectedSecret);
        }
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Null when no entry has the name.
    /// </summary>
    public static (string UserName, string Secret)? Read(string name)
    {
        foreach (var directory in Directories)
        {
            var path = PathOf(directory, name);
            if (!File.Exists(path)) continue;
            using var reader = new BinaryReader(File.OpenRead(path));
            var userName = reader.ReadString();
            var protectedSecret = reader.ReadBytes(reader.ReadInt32());
            return (userName, Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedSecret, null, DataProtectionScope.CurrentUser)));
        }
        return null;
    }

    public static void Delete(string name)
    {
        foreach (var path in Directories.Select(directory => PathOf(directory, name)).Where(File.Exists))
            File.Delete(path);
    }

    /// <summary>
    /// The name and user name of every entry whose name starts with prefix, matched ordinally.
    /// </summary>
    public static IEnumerable<(string Name, string UserName)> List(string prefix) =>
        Directories.Where(Directory.Exists)
            .SelectMany(directory => Directory.EnumerateFiles(directory, "*" + Extension))
            .Select(path => Path.GetFileName(path)[..^Extension.Length])
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Distinct()
            .Select(name => (name, Read(name)!.Value.UserName))
            .ToArray();

    private static string PathOf(string directory, string name) =>
        string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? throw new ArgumentException("The credential name is invalid.", nameof(name))
            : Path.Combine(directory, name + Extension);
}
