/*
 * Runs a PatchClient against a local HTTP patch service inside a temporary installation root and
 * checks what its background cycle does to the files there. Each test publishes a patch list with
 * Publish, puts packed archives in the service's Files map, then calls Start, which sets the
 * static instance and runs the client's cycle on its own thread. WaitUntil polls for the result.
 * The service records every requested path, so tests can count downloads. The last test opens the
 * patch-notes window against the same service and reads its text through a private field.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Patching;
using Xunit;

namespace PrivoRa.Tests.Client.Patching;

/// <summary>
/// Joins the PatchingFolder collection, which has parallelization turned off, because the base
/// class changes process environment variables.
/// </summary>
[Collection(nameof(PatchingFolder))]
public sealed class PatchClientTests : PatchingFolder
{
    // "v2" packed by Python's lzma as a standard .xz file with a CRC64 check.
    private static readonly byte[] PackedV2 = Convert.FromBase64String("/Td6WFoAAATm1rRGAgAhARYAAAB0L+WjAQABdjIAAADGz2Oi2kFKuQABGgLcLqV+H7bzfQEAAAAABFla");

    private readonly PatchService _service = new();
    private readonly PatchClient _client;
    /// <summary>
    /// Counts calls of the program-update callback; Interlocked is used because the callback runs
    /// on the client's thread, not the test's.
    /// </summary>
    private int _programUpdatesReady;

    public PatchClientTests()
    {
        // Made by reflection: its optional HTTP handler would need System.Net.Http referenced here.
        _client = (PatchClient)Activator.CreateInstance(typeof(PatchClient), BindingFlags.NonPublic | BindingFlags.Instance, null,
            [_service.Address, Root, (Action)(() => Interlocked.Increment(ref _programUpdatesReady)), null], null);
    }

    /// <summary>
    /// Clears the static instance that Start set, because a static field outlives this test object;
    /// the base class then restores the environment and deletes the folder.
    /// </summary>
    public override void Dispose()
    {
        _client.Dispose();
        _service.Dispose();
        Instance.SetValue(null, null);
        base.Dispose();
    }

    private static readonly FieldInfo Instance = typeof(PatchClient).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>What PatchClient.Start does once the address is resolved: publish the client and run its cycles.</summary>
    private void Start()
    {
        Instance.SetValue(null, _client);
        // The background flag keeps a cycle that never returns from holding the test process open.
        new Thread(_client.Run) { IsBackground = true }.Start();
    }

    /// <summary>
    /// File.WriteAllText writes UTF-8 without a byte-order mark, so Md5("v2") equals the checksum
    /// of a file that Write filled with "v2".
    /// </summary>
    private static byte[] Md5(string content) => MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Every entry lists PackedV2's length as its compressed size, because every archive the tests
    /// serve is PackedV2; an entry whose content is not "v2" therefore lists a checksum the
    /// unpacked archive cannot match.
    /// </summary>
    private void Publish(params (string Name, string Content)[] files) =>
        _service.Files["PList.Bin"] = PatchList.Serialize(files.Select(file => new PatchEntry { FileName = file.Name, Checksum = Md5(file.Content), CompressedSize = PackedV2.Length }).ToArray());

    private void Write(string name, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RootPath(name))!);
        File.WriteAllText(RootPath(name), content);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls every 10 ms and fails the test once 20 seconds pass without the condition holding.
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "The patch client did not get there in time.");
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void Cycle_KeepsCurrentFiles_ReplacesStaleOnes_FetchesAbsentOnesOnDemand_AndStagesProgramFiles()
    {
        // Current already matches its published checksum, Stale does not, and Absent has no file
        // at all.
        Write("Data/Current.bin", "v2");
        Write("Data/Stale.bin", "v1");
        Write("PrivoRa.Client.exe", "v1");
        Publish(("Data/Current.bin", "v2"), ("Data/Stale.bin", "v2"), ("Data/Absent.bin", "v2"), ("PrivoRa.Client.exe", "v2"));
        foreach (var name in new[] { "Data-Current.bin.xz", "Data-Stale.bin.xz", "Data-Absent.bin.xz", "PrivoRa.Client.exe.xz" })
            _service.Files[name] = PackedV2;

        Start();
        // Waits for both outcomes of one cycle: the program-update callback and the replaced data
        // file.
        WaitUntil(() => _programUpdatesReady == 1 && File.ReadAllText(RootPath("Data/Stale.bin")) == "v2");

        // The program file waits in Staged for the patcher; the running program stays as it is.
        Assert.Equal("v1", File.ReadAllText(RootPath("PrivoRa.Client.exe")));
        Assert.Equal("v2", File.ReadAllText(RootPath("Patch", "Staged", "PrivoRa.Client.exe")));
        Assert.Equal("PrivoRa.Client.exe", Assert.Single(PatchState.Load(RootPath("Patch", "ReadyState.bin")).Snapshot()).FileName);
        Assert.Equal("v1", File.ReadAllText(Assert.Single(Directory.GetFiles(RootPath("Patch", "Trash")))));
        // A file whose checksum already matches is never downloaded.
        Assert.DoesNotContain("/patch/Data-Current.bin.xz", _service.Requests);
        Assert.False(File.Exists(RootPath("Data/Absent.bin")));
        // An absent file is left until it is demanded, and PendingSize reports its listed
        // compressed size, here PackedV2.Length.
        Assert.Equal(PackedV2.Length, PatchClient.PendingSize(RootPath("Data", "Absent.bin")));

        PatchClient.Demand(RootPath("Data", "Absent.bin"));
        WaitUntil(() => File.Exists(RootPath("Data/Absent.bin")));

        Assert.Equal("v2", File.ReadAllText(RootPath("Data/Absent.bin")));
        Assert.True(PatchState.Load(RootPath("Patch", "InstallState.bin")).Matches(new PatchEntry { FileName = "Data/Current.bin", Checksum = Md5("v2") }));
        Assert.Empty(Directory.GetFiles(Directory.GetDirectories(RootPath("Patch", "Temp")).Single()));
    }

    [Fact]
    public void Download_ThatFailsItsChecksum_IsNotInstalled_AndIsRetriedAfterABackoff()
    {
        // The list promises v3 but the served archive unpacks to v2, so the download fails its
        // checksum.
        Publish(("Data/Map.bin", "v3"));
        _service.Files["Data-Map.bin.xz"] = PackedV2;
        var path = RootPath("Data", "Map.bin");
        Start();

        // A waiting screen demands its file every frame, as the missing-map path does.
        WaitUntil(() => { PatchClient.Demand(path); return PatchClient.Progress is { Faulted: true }; });
        var failed = _service.Requests.Count(request => request == "/patch/Data-Map.bin.xz");
        // Fifty more demands, spread over at least half a second, act like frames drawn during the
        // backoff.
        for (var frame = 0; frame < 50; frame++, Thread.Sleep(10))
            PatchClient.Demand(path);

        // Neither the fault nor the later demands caused another request, so the backoff holds
        // even while the file is demanded every frame.
        Assert.Equal(1, failed);
        Assert.Equal(1, _service.Requests.Count(request => request == "/patch/Data-Map.bin.xz"));
        Assert.False(File.Exists(path));

        Publish(("Data/Map.bin", "v2"));
        WaitUntil(() => { PatchClient.Demand(path); return File.Exists(path); });
        Assert.Equal("v2", File.ReadAllText(path));
    }

    [Fact]
    public void PatchNotes_SeparateTheReleases_ButEndWithTheLastOnesItems()
    {
        _service.Files["PATCH_NOTES.md"] = Encoding.UTF8.GetBytes(
            "## 1.0.1\nPublished: 2024-01-02T00:00:00Z\n### Fixes\n- b\n\n## 1.0.0\nPublished: 2024-01-01T00:00:00Z\n### Fixes\n- a\n");
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        using var window = new PatchNotesWindow(graphics.Ui, InterfaceLanguage.English);
        var viewport = new UiViewport(new UiScale(1), new RectangleF(0, 0, 1280, 720));
        var text = typeof(PatchNotesWindow).GetField("_documentText", BindingFlags.NonPublic | BindingFlags.Instance)!;

        window.Open(_service.Address.ToString(), graphics.Ui, InterfaceLanguage.English, viewport);
        // Polls through Draw until the window's private text has been filled from the service.
        WaitUntil(() => { window.Draw(graphics, viewport, InterfacePalette.Ametrine); return (string)text.GetValue(window) != ""; });

        var lines = ((string)text.GetValue(window)).Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        Assert.Equal("• a", lines.Last());
        // With two releases exactly one separator line is expected, and the oldest release's item,
        // shown as "• a", ends the text.
        Assert.Single(lines, line => line.StartsWith("────", StringComparison.Ordinal));
    }

    /// <summary>The patch service on 127.0.0.1: serves its files by name and records every request's path.</summary>
    private sealed class PatchService : IDisposable
    {
        private readonly HttpListener _listener = new();

        public PatchService()
        {
            // Binds port 0 so the system picks a free loopback port, then releases it for the
            // HttpListener to claim.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Address = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/patch/");
            port.Stop();
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Uri Address { get; }

        public ConcurrentDictionary<string, byte[]> Files { get; } = new();

        public ConcurrentQueue<string> Requests { get; } = new();

        public void Dispose() => _listener.Close();

        /// <summary>
        /// Answers one request at a time until Dispose closes the listener, which makes GetContext
        /// throw one of the two caught exceptions.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    Requests.Enqueue(context.Request.Url.AbsolutePath);
                    // Strips the address's path to get the file name, so /patch/Data-Map.bin.xz
                    // looks up Data-Map.bin.xz.
                    if (Files.TryGetValue(context.Request.Url.AbsolutePath.Substring(Address.AbsolutePath.Length), out var content))
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
            }
        }
    }
}
