using System.Windows.Forms;

namespace PrivoRa.Client;

/// <summary>
/// The game loop on the UI thread: each pass handles every queued window message (input, timers,
/// painting) and then runs one frame, until the main form closes. The frame paces itself.
/// </summary>
internal static class ApplicationLoop
{
    public static void Run(MainForm form)
    {
        var closed = false;
        form.FormClosed += (_, _) => closed = true;
        form.Show();
        while (!closed && !form.IsDisposed)
        {
            Application.DoEvents();
            if (closed || form.IsDisposed)
                break;
            try
            {
                form.ProcessFrame();
            }
            catch (Exception exception)
            {
                // A failed frame is reported like a failed window message, through
                // Application.ThreadException, and the loop goes on.
                Application.OnThreadException(exception);
            }
        }
    }
}
