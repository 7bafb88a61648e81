/*
 * Checks the files the client needs before login and the start-up view that polls for them on a
 * timer, calling its completion callback once every listed file exists.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.Patching;
using Xunit;

namespace PrivoRa.Tests.Client.Start;

public sealed class BootstrapTests
{
    [Fact]
    public void LoginFiles_AreTheShippedInterfaceLibraries()
    {
        Assert.Equal(
            [
                Path.Combine(ClientAssetPaths.Root, "Sound", "Shared", "Interface.maau"),
                Path.Combine(ClientAssetPaths.Root, "Data", "Shared", "Interface.maim")
            ],
            ClientBootstrap.RequiredLoginFiles);
        // These pass only where the shipped assets are present under ClientAssetPaths.Root.
        Assert.True(ClientBootstrap.LoginFilesAvailable);
        Assert.True(ClientBootstrap.SelectionFilesAvailable);
    }

    [Fact]
    public void BootstrapView_WaitsWhileAFileIsMissing_SayingPatchingIsOff_ThenCompletesOnce()
    {
        var present = Path.GetTempFileName();
        var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var completed = 0;
        // One listed file exists; the other is a fresh temporary name that does not.
        using var view = new BootstrapView([present, missing], () => completed++);
        var status = view.Controls.OfType<Label>().Single();

        Tick(view);
        Tick(view);
        Assert.Equal(0, completed);
        Assert.Equal("Required game files are missing and patching is not active.", status.Text);

        File.WriteAllText(missing, "");
        Tick(view);
        Tick(view);
        // Two ticks after the file appears, completed is 1, so a tick after completion does not
        // call back again.
        Assert.Equal(1, completed);
        Assert.Equal("Starting PrivoRa...", status.Text);
        File.Delete(present);
        File.Delete(missing);
    }

    /// <summary>
    /// Raises the tick of the view's poll timer, as the window's message loop does every 250 ms.
    /// </summary>
    private static void Tick(BootstrapView view)
    {
        // OnTick is invoked through reflection, so the view is polled without a message loop or a
        // shown window.
        var timer = typeof(BootstrapView).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view);
        typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(timer, [EventArgs.Empty]);
    }
}
