/*
 * Runs client startup: it installs process-wide exception handlers, reads optional recovery and
 * update-transaction identifiers from the command line, and lets the update logic either take over
 * or postpone startup. When neither happens, it consumes any saved recovery session and runs the
 * main window with that session and any failure message. Any error in that pre-window phase is
 * logged and turned into a message, so the window still opens. The static form reference is shared
 * with the UI-thread handler, and the finally block clears it and unhooks both handlers.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using PrivoRa.Client.Patching;
using PrivoRa.Shared.Patching;

namespace PrivoRa.Client;

static class Program
{
    /// <summary>
    /// Holds the running form so OnThreadException can report UI errors inside it; it is null
    /// before the window is created and after Main finishes, and then errors go to fatal reporting.
    /// </summary>
    static MainForm _mainForm;

    [STAThread]
    static void Main(string[] arguments)
    {
        // CatchException sends UI-thread exceptions to the ThreadException event instead of
        // letting them end the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += OnThreadException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        try
        {
            ApplicationConfiguration.Initialize();
            string recoveryIdentifier = null;
            string updateTransactionIdentifier = null;
            string launcherFailure = null;
            (SessionRecovery Session, string Username, string Password)? pendingRecovery = null;
            try
            {
                recoveryIdentifier = Argument(arguments, "--recovery");
                updateTransactionIdentifier = Argument(arguments, "--update-transaction");
                SessionRecovery.CleanupAbandoned(ClientAssetPaths.Root);
                // A true result ends Main before any window is created.
                if (ProgramUpdate.DeferStartupIfBusy(recoveryIdentifier, updateTransactionIdentifier))
                {
                    return;
                }
                // A recorded launcher failure for this transaction skips the launch attempt and is
                // later shown by the form instead.
                launcherFailure = InstallationUpdate.FailureFor(ClientAssetPaths.Root, updateTransactionIdentifier);
                if (launcherFailure is null && ProgramUpdate.TryLaunch(recoveryIdentifier))
                {
                    return;
                }
                if (ProgramUpdate.DeferStartupIfBusy(recoveryIdentifier, updateTransactionIdentifier))
                {
                    return;
                }
                // pendingRecovery stays null unless a recovery identifier was supplied and
                // consumed.
                if (recoveryIdentifier is not null)
                {
                    pendingRecovery = SessionRecovery.Consume(ClientAssetPaths.Root, recoveryIdentifier);
                }
            }
            catch (Exception exception)
            {
                // Updating is an optimization. A damaged update directory must never prevent the game from running.
                ClientCrashReporter.LogRecoverable(exception, "Restoring the updated game session.");
                // Invalid identifiers rejected by Argument also land here, so a bad command line
                // produces this message rather than a crash.
                launcherFailure = "Automatic recovery could not continue. Please sign in again. " + exception.Message;
                // If the recovery argument itself failed to parse, recoveryIdentifier is still
                // null and there is no record to delete.
                if (recoveryIdentifier is not null)
                {
                    SessionRecovery.Delete(ClientAssetPaths.Root, recoveryIdentifier);
                }
            }
            _mainForm = new MainForm(pendingRecovery, launcherFailure);
            ApplicationLoop.Run(_mainForm);
        }
        finally
        {
            _mainForm = null;
            Application.ThreadException -= OnThreadException;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }
    }

    /// <summary>
    /// Returns the value after the flag only if it is a 32-hex-digit GUID ("N" format). A missing
    /// flag gives null. A flag at the end of the array, or one followed by a dashed or non-GUID
    /// value, throws.
    /// </summary>
    static string Argument(string[] arguments, string name)
    {
        int option = Array.IndexOf(arguments, name);
        if (option < 0) return null;
        if (option + 1 >= arguments.Length || !Guid.TryParseExact(arguments[option + 1], "N", out _))
        {
            throw new ArgumentException($"Invalid {name} identifier.");
        }
        return arguments[option + 1];
    }

    static void OnThreadException(object sender, ThreadExceptionEventArgs arguments)
    {
        // Copies the field once so the disposal check and the report use the same instance.
        MainForm mainForm = _mainForm;
        if (mainForm is not null && !mainForm.IsDisposed)
        {
            mainForm.ReportRecoverableError(arguments.Exception, "Processing a Windows UI event.");
            return;
        }
        ClientCrashReporter.ReportFatal(arguments.Exception);
    }

    /// <summary>
    /// The runtime may report thrown objects that are not Exceptions, so those are wrapped to give
    /// the crash reporter an Exception.
    /// </summary>
    static void OnUnhandledException(object sender, UnhandledExceptionEventArgs arguments)
        => ClientCrashReporter.ReportFatal(arguments.ExceptionObject as Exception
            ?? new InvalidOperationException($"The runtime reported an unhandled non-exception object: {arguments.ExceptionObject}"));
}
