/*
 * Keeps remembered sign-ins in RecoveryCredentials under keys made of a hashed scope prefix
 * followed by an account id. Save, Read and both Forget overloads rebuild the same key from the
 * server, port and installation directory. List scans that prefix and rebuilds accounts from the
 * stored emails, and Clear deletes only the entries List accepts.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.Patching;

namespace PrivoRa.Client;

sealed record SavedAccount(string Id, SignInProvider Provider, string Email);
sealed record RememberedSignIn(SignInProvider Provider, string Email, string Secret);
sealed record ExternalLoginCredential(SignInProvider Provider, string Email, string Token);

static class SavedAccountStore
{
    /// <summary>
    /// The path is made absolute, stripped of any trailing separator and upper-cased, and the
    /// server is lower-cased. So "C:\Game\" with "Host" and port 80 gives the same scope as
    /// "c:\game" with "host" and port 80.
    /// </summary>
    static string Scope(string server, int port, string installationDirectory)
    {
        // Account records describe this installation, not a server process.
        string executable = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installationDirectory
            ?? AppContext.BaseDirectory)).ToUpperInvariant();
        return Hash(executable + "\n" + server.ToLowerInvariant() + ":" + port.ToString());
    }

    static string Prefix(string server, int port, string directory)
        => "PrivoRa.SavedAccount." + Scope(server, port, directory) + ".";
    /// <summary>
    /// Produces 64 upper-case hex characters.
    /// </summary>
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    static string AccountId(SignInProvider provider, string email)
        => provider + "." + Hash(email.ToUpperInvariant());

    public static SavedAccount[] List(string server, int port, string installationDirectory = null)
    {
        string prefix = Prefix(server, port, installationDirectory);
        return RecoveryCredentials.List(prefix).Select(value =>
        {
            // Item1 is the stored key and Item2 the stored email.
            string id = value.Item1[prefix.Length..];
            int separator = id.IndexOf('.');
            // Entries are skipped when the provider part is empty or unknown, or when the email is
            // empty. Enum.TryParse also accepts numeric text, so IsDefined is needed to reject
            // undefined numbers. An entry is also skipped when its id no longer matches the hash
            // of its own stored email.
            if (separator <= 0 || !Enum.TryParse(id[..separator], out SignInProvider provider)
                || !Enum.IsDefined(provider) || value.Item2.Length == 0
                || id != AccountId(provider, value.Item2)) return null;
            return new SavedAccount(id, provider, value.Item2);
        }).OfType<SavedAccount>()
            .OrderBy(account => account.Email, StringComparer.OrdinalIgnoreCase)
            .ThenBy(account => account.Provider).ToArray();
    }

    public static RememberedSignIn Read(string server, int port, SavedAccount account, string installationDirectory = null)
    {
        var credential = RecoveryCredentials.Read(Prefix(server, port, installationDirectory) + account.Id);
        // Item1 is the email and Item2 the secret; null is returned if the entry is absent or
        // either value is empty.
        return credential is { Item1.Length: > 0, Item2.Length: > 0 }
            ? new RememberedSignIn(account.Provider, credential.Value.Item1, credential.Value.Item2) : null;
    }

    public static SavedAccount Save(string server, int port, RememberedSignIn account, string installationDirectory = null)
    {
        SavedAccount result = new(AccountId(account.Provider, account.Email), account.Provider, account.Email);
        RecoveryCredentials.Write(Prefix(server, port, installationDirectory) + result.Id, account.Email, account.Secret, true);
        return result;
    }

    public static void Forget(string server, int port, SavedAccount account, string installationDirectory = null)
        => RecoveryCredentials.Delete(Prefix(server, port, installationDirectory) + account.Id);

    /// <summary>
    /// This overload always uses the default installation directory.
    /// </summary>
    public static void Forget(string server, int port, SignInProvider provider, string email)
        => Forget(server, port, new SavedAccount(AccountId(provider, email), provider, email));

    internal static void Clear(string server, int port, string installationDirectory = null)
    {
        string prefix = Prefix(server, port, installationDirectory);
        foreach (SavedAccount account in List(server, port, installationDirectory))
        {
            RecoveryCredentials.Delete(prefix + account.Id);
        }
    }
}
