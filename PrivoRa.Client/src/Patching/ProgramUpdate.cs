/*
 * Decides at client startup whether to give way to an installation update that is already running,
 * and starts relaunches through the shared updater. DeferStartupIfBusy tries the installation
 * update lock. If another holder has it, the method starts the patcher with --wait-client
 * arguments that identify this client, then returns true so the caller can hold off startup. A
 * development root skips the check entirely.
 */
using PrivoRa.Shared.Patching;

namespace PrivoRa.Client.Patching;

internal static class ProgramUpdate
{
    public static bool DeferStartupIfBusy(string? recoveryId, string? transactionId)
    {
        if (ClientAssetPaths.UsesDevelopmentRoot)
            return false;

        using System.IDisposable? operation = InstallationUpdate.TryEnter(ClientAssetPaths.Root);
        // Getting the lock means no update is running. The using releases the lock as soon as the
        // method returns.
        if (operation is not null)
            return false;

        InstallationUpdate.Participant client = InstallationUpdate.CurrentParticipant(recoveryId);
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(ClientAssetPaths.Root, "PrivoRa.Patcher.exe"))
        {
            WorkingDirectory = ClientAssetPaths.Root,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Missing recovery or transaction IDs are passed as "-" so each argument keeps its
        // position.
        foreach (string argument in new[]
        {
            "--wait-client",
            ClientAssetPaths.Root,
            client.ProcessId.ToString(),
            client.StartedUtcTicks.ToString(),
            recoveryId ?? "-",
            transactionId ?? "-"
        })
        {
            psi.ArgumentList.Add(argument);
        }

        using System.Diagnostics.Process waiter = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("The game could not wait for the current update.");
        // Disposing the Process handle at return does not stop the patcher process that was
        // started.
        return true;
    }

    public static bool TryLaunch(string? recoveryId = null)
    {
        if (ClientAssetPaths.UsesDevelopmentRoot)
            return false;

        // The development root never relaunches; otherwise the shared updater gets the client
        // executable name and the recovery ID.
        return ApplicationUpdate.TryLaunch(ClientAssetPaths.Root, "PrivoRa.Client.exe", true, recoveryId);
    }

    internal static bool IsSafeProgramFileName(string fileName)
        => ApplicationUpdate.IsSafeProgramFileName(fileName);
}
