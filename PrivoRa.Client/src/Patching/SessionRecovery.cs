/*
 * Stores a session's character, server and sign-in state under a random ID and reads it back later
 * by that ID. Save writes the record as JSON under Patch/Recovery and stores the credentials
 * separately under a key built from the same ID. Consume returns both once and then removes them.
 * Delete removes them directly, and CleanupAbandoned removes old leftovers. Every method takes the
 * installation update lock around the file work, but CleanupAbandoned does so only when it can get
 * the lock without waiting.
 */
using System.Text.Json;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Patching;

/// <summary>
/// The serialized record holds no email or password; those go through RecoveryCredentials.
/// </summary>
internal sealed record SessionRecovery(
    long CharacterId,
    bool StartGame,
    bool RememberDetails,
    AutoPlayRecovery? AutoPlay,
    string ServerAddress,
    int ServerPort,
    SignInProvider Provider = SignInProvider.Password)
{
    public string Save(string root, string email, string password)
    {
        // The "N" format gives 32 hex digits with no hyphens, the only form that Consume and
        // CleanupAbandoned accept.
        string id = Guid.NewGuid().ToString("N");
        using System.IDisposable _ = PrivoRa.Shared.Patching.InstallationUpdate.Enter(root);
        string directory = Path.Combine(root, "Patch", "Recovery");
        Directory.CreateDirectory(directory);
        try
        {
            PrivoRa.Shared.Patching.RecoveryCredentials.Write("PrivoRa.Recovery." + id, email, password, false);
            File.WriteAllText(Path.Combine(directory, id + ".json"), JsonSerializer.Serialize(this));
            return id;
        }
        catch
        {
            // If either write fails, both halves are removed so credentials never outlive their
            // record, and the error is rethrown.
            PrivoRa.Shared.Patching.RecoveryCredentials.Delete("PrivoRa.Recovery." + id);
            File.Delete(Path.Combine(directory, id + ".json"));
            throw;
        }
    }

    public static (SessionRecovery Recovery, string Email, string Password) Consume(string root, string id)
    {
        // A hex-only GUID string holds no path separators, so the ID cannot add path segments.
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("The recovery identifier is invalid.");
        using System.IDisposable update = PrivoRa.Shared.Patching.InstallationUpdate.Enter(root);
        string path = Path.Combine(root, "Patch", "Recovery", id + ".json");
        string claimed = path + ".claimed";
        // Renaming first means a second Consume of the same ID fails at this Move instead of
        // reading the record again.
        File.Move(path, claimed);
        try
        {
            SessionRecovery recovery = JsonSerializer.Deserialize<SessionRecovery>(File.ReadAllText(claimed))
                ?? throw new InvalidDataException("The recovery session is empty.");
            // Checks a positive character ID, a port from 1 to 65535, defined enum values, a
            // non-blank address and non-negative auto-play counters.
            if (recovery.CharacterId <= 0 || !Enum.IsDefined(recovery.Provider) || string.IsNullOrWhiteSpace(recovery.ServerAddress)
                || recovery.ServerPort is < 1 or > 65535
                || recovery.AutoPlay is { RevivalAttempts: < 0 } or { HuntingMapId: < 0 }
                || recovery.AutoPlay is not null && !Enum.IsDefined(recovery.AutoPlay.Phase))
                throw new InvalidDataException("The recovery session is invalid.");
            (string email, string password)? credential = PrivoRa.Shared.Patching.RecoveryCredentials.Read("PrivoRa.Recovery." + id);
            // A record without stored credentials cannot be used, so the caller has to sign in
            // again.
            if (credential is null)
                throw new InvalidDataException("The recovery credentials are unavailable. Please sign in again.");
            return (recovery, credential.Value.email, credential.Value.password);
        }
        finally
        {
            // This runs on success and on every failure, so an ID can be consumed only once.
            PrivoRa.Shared.Patching.RecoveryCredentials.Delete("PrivoRa.Recovery." + id);
            File.Delete(claimed);
        }
    }

    public static void CleanupAbandoned(string root)
    {
        string directory = Path.Combine(root, "Patch", "Recovery");
        if (!Directory.Exists(directory))
            return;
        using System.IDisposable? update = PrivoRa.Shared.Patching.InstallationUpdate.TryEnter(root);
        if (update is null)
            return;
        PrivoRa.Shared.Patching.InstallationUpdate.Transaction? transaction = PrivoRa.Shared.Patching.InstallationUpdate.Read(root);
        // IDs named by participants in the current transaction are kept; when there is no
        // transaction, none are kept.
        HashSet<string> retained = transaction?.Participants.Select(p => p.RecoveryId).ToHashSet() ?? [];
        foreach (string path in Directory.EnumerateFiles(directory))
        {
            // The ID is the name up to the first dot, so "id.json" and "id.json.claimed" give the
            // same ID.
            string id = Path.GetFileName(path).Split('.')[0];
            // A file is removed only after a full day; one written 23 hours ago stays until a
            // later run.
            if (Guid.TryParseExact(id, "N", out _) && !retained.Contains(id)
                && File.GetLastWriteTimeUtc(path) <= DateTime.UtcNow.AddDays(-1))
            {
                PrivoRa.Shared.Patching.RecoveryCredentials.Delete("PrivoRa.Recovery." + id);
                File.Delete(path);
            }
        }
    }

    public static void Delete(string root, string id)
    {
        using System.IDisposable _ = PrivoRa.Shared.Patching.InstallationUpdate.Enter(root);
        PrivoRa.Shared.Patching.RecoveryCredentials.Delete("PrivoRa.Recovery." + id);
        // File.Delete does not throw when the file is already gone, so this also works for a
        // consumed ID, provided the directory exists.
        File.Delete(Path.Combine(root, "Patch", "Recovery", id + ".json"));
    }
}
