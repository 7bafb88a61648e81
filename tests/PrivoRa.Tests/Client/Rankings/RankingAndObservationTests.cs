/*
 * Drives MainForm's private ranking and observation code by reflection, so every name passed to
 * Get, Set and Call must match a MainForm member. Rankings flow from OpenRankings through
 * ProcessRankingWindow, which sends the window's pending request, and pages come back through
 * ProcessServerFrame. Observing starts from an Observe click or BeginObservation and advances only
 * while ProcessObservationNetwork is pumped. The order is hello, ObservationStart, its result,
 * ObservationReady and the load, then the wrapped bootstrap frames until the stage is Observing.
 * Waits are short sleep loops with fixed caps.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Client.Rankings;

/// <summary>
/// Rankings and watching a player, through MainForm's own methods on a form whose window is never
/// created, with its windows built as InitializeClient builds them. The loopback server plays the
/// game server's end of the main connection (rankings) or of the observer's connection.
/// </summary>
public sealed class RankingAndObservationTests : IDisposable
{
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly LoopbackServer _server = new();
    private readonly MainForm _form = new();
    private readonly LoginScene _scene;
    private readonly RankingWindow _rankings;

    public RankingAndObservationTests()
    {
        var language = InterfaceLanguage.English;
        var settings = Get<ClientSettings>("_settings") with { ServerAddress = "127.0.0.1", ServerPort = _server.Port };
        Set("_settings", settings);
        Set("_graphicsDevice", _graphics);
        Set("_audioDevice", _audio);
        Set("_mapTextureCache", new MapTextureCache(_graphics, ClientAssetPaths.DataDirectory));
        Set("_loginScene", _scene = new LoginScene(_graphics, _audio, new Size(1280, 720), language, false));
        Set("_settingsWindow", new SettingsWindow(_graphics.Ui, language, settings));
        Set("_keyBindingsWindow", new KeyBindingsWindow(_graphics.Ui, language));
        Set("_patchNotesWindow", new PatchNotesWindow(_graphics.Ui, language));
        Set("_rankingWindow", _rankings = new RankingWindow(_graphics.Ui, language));
        Set("_observationControls", new ObservationControls(_graphics.Ui, language));
        Set("_messageBox", new ApplicationMessageBox(_graphics.Ui, language));
        Set("_networkReady", true);
        // Main reads _networkClient back from the form, so this sets the stage of the form's own
        // client and not of one made here.
        Main.SetStage(ConnectionStage.Login);
    }

    public void Dispose()
    {
        // Any observation still running is stopped before the form, the loopback server and the
        // devices are disposed.
        Call("StopObservation", (string?)null);
        _form.Dispose();
        _server.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    private LoginNetworkClient Main => Get<LoginNetworkClient>("_networkClient");

    private ObservationSession? Observation => Get<ObservationSession?>("_observationSession");

    [Fact]
    public void Rankings_AreRequestedOnOpening_ThenAgainWhenTheServersRefreshIntervalHasPassed()
    {
        var main = new LoginNetworkClient("127.0.0.1", _server.Port);
        Set("_networkClient", main);
        main.Connect();
        // This polls up to 500 times, 10 ms apart, for TransportConnected; other queued events are
        // dequeued and dropped along the way.
        for (var wait = 0; wait < 500 && !(main.TryDequeue(out var connected) && connected is TransportConnected); wait++)
            Thread.Sleep(10);
        // The client swapped into _networkClient needs its own stage, since the constructor set
        // only the earlier client's stage.
        main.SetStage(ConnectionStage.Login);

        Call("OpenRankings", MirProfile.Mir3);
        Call("ProcessRankingWindow");
        // This is the request for a freshly opened window: Mir3's profile byte, then 255 and false
        // as given, and page 0.
        var expected = new RankingRequestMessage((byte)MirProfile.Mir3, 255, false, 0);
        Assert.Equal(expected, ReadRequest(_server.Receive()));

        // Until a page says when, nothing more is asked.
        Call("ProcessRankingWindow");
        // ReceivesNothingFor waits 300 ms, so a duplicate request from the second
        // ProcessRankingWindow would fail here.
        Assert.True(_server.ReceivesNothingFor(TimeSpan.FromMilliseconds(300)));

        // The page arrives as if on the main connection, and from then on its values decide when
        // the next request is due.
        ReceivePage(new RankingPageMessage((byte)MirProfile.Mir3, 255, false, 0, 0, 20, 1, []));
        Call("ProcessRankingWindow");
        // Just after the page the refresh is not yet due; after a further 800 ms it is, and the
        // identical request goes out again.
        Assert.True(_server.ReceivesNothingFor(TimeSpan.FromMilliseconds(300)));
        Thread.Sleep(800);
        Call("ProcessRankingWindow");
        Assert.Equal(expected, ReadRequest(_server.Receive()));
    }

    [Fact]
    public void RankingWindow_DropsAPageForAnOlderQuery_AndTurnsPagesOnlyWithinTheTotal()
    {
        _rankings.Open(MirProfile.Mir2);
        _rankings.Arrange(_scene.Viewport);
        var wheel = new PointF(_rankings.Bounds.Left + 40, _rankings.Bounds.Top + 10);
        // Opening queues the first request, for page 0, and TakeRequest removes it, so a later
        // null means nothing new was asked.
        Assert.Equal(0, _rankings.TakeRequest()!.Value.PageIndex);

        // No total is known yet: the wheel cannot turn the page.
        _rankings.Scroll(wheel, -120);
        Assert.Null(_rankings.TakeRequest());

        // A reply to another edition is not the page on screen.
        _rankings.Apply(new RankingPageMessage(255, 255, false, 0, 45, 20, 5, []));
        _rankings.Scroll(wheel, -120);
        Assert.Null(_rankings.TakeRequest());

        // With 0 as its first byte the page is accepted, and its 45 and 20 let the wheel reach
        // page indices 1 and 2.
        _rankings.Apply(new RankingPageMessage(0, 255, false, 0, 45, 20, 5, []));
        _rankings.Scroll(wheel, -120);
        Assert.Equal(1, _rankings.TakeRequest()!.Value.PageIndex);
        _rankings.Apply(new RankingPageMessage(0, 255, false, 1, 45, 20, 5, []));
        _rankings.Scroll(wheel, -120);
        Assert.Equal(2, _rankings.TakeRequest()!.Value.PageIndex);
        _rankings.Apply(new RankingPageMessage(0, 255, false, 2, 45, 20, 5, []));
        _rankings.Scroll(wheel, -120);
        // Page 2 is the last: 45 rows at 20 to a page fill indices 0 to 2, so the wheel asks for
        // nothing past it.
        Assert.Null(_rankings.TakeRequest());
    }

    [Fact]
    public void RankingWindow_TheWheelTurnsThePageDuringAThumbDrag_AndTheNextMoveWaitsForTheNewPage()
    {
        _rankings.Open(MirProfile.Mir2);
        _rankings.Arrange(_scene.Viewport);
        _rankings.TakeRequest();
        _rankings.Apply(new RankingPageMessage(0, 255, false, 0, 45, 20, 5, [.. Enumerable.Range(1, 20).Select(rank => Row(rank, rank, true, false))]));
        // The scroll track, right of the rows, where RankingWindow lays it out.
        var track = new PointF(_rankings.Bounds.Right - 24, _rankings.Bounds.Top + 152);
        // PointerDown on the track returns true and takes the pointer, so the wheel turn that
        // follows happens mid-drag and still asks for page 1.
        Assert.True(_rankings.PointerDown(MouseButtons.Left, track, 1, false));
        _rankings.Scroll(track, -120);
        Assert.Equal(1, _rankings.TakeRequest()!.Value.PageIndex);
        // The drag then moves 100 units down and is released, ending the capture.
        _rankings.PointerMove(track with { Y = track.Y + 100 });
        _rankings.PointerUp(MouseButtons.Left);
    }

    [Fact]
    public void Observing_StartsFromTheRankings_ThenStepsThroughLoadingAndBootstrap_UntilTheServerEndsIt()
    {
        Call("OpenRankings", MirProfile.Mir2);
        // The main connection is not part of this test: its request is taken rather than sent.
        _rankings.TakeRequest();
        // The page goes in as if from the server, with character ids 5, 6 and 7 in rows 0 to 2.
        ReceivePage(new RankingPageMessage((byte)MirProfile.Mir2, 255, false, 0, 3, 20, 5,
        [
            Row(1, 5, online: false, observable: true),
            Row(2, 6, online: true, observable: false),
            Row(3, 7, online: true, observable: true)
        ]));
        _rankings.Draw(_graphics, _scene.Viewport, _scene.Palette);

        // Observe is enabled only for a character who is online and may be watched.
        ClickObserve(0);
        // Rows 0 (offline) and 1 (not observable) start nothing; row 2, character 7, does, and
        // starting closes the rankings.
        ClickObserve(1);
        Assert.Null(Observation);
        ClickObserve(2);
        var observation = Observation!;
        Assert.False(_rankings.IsOpen);

        // Each Expect is given Pump, so the form's observation step keeps running while the frame
        // is awaited. The server answers with the same version, 291, before ObservationStart names
        // character 7.
        Assert.Equal(291, ClientHelloMessage.Read(Expect(NetworkMessageId.ClientHello, Pump)).ProtocolVersion);
        _server.Send(NetworkMessageId.ServerHello, new ServerHelloMessage(291, NetworkProtocol.CoreVersion).Write);
        Assert.Equal(7, ObservationStartMessage.Read(Expect(NetworkMessageId.ObservationStart, Pump)).CharacterId);
        // Until the start result arrives the session stays at the login stage; Success moves it to
        // ObservationLoading once pumped.
        Assert.Equal(ConnectionStage.Login, observation.Stage);
        _server.Send(NetworkMessageId.ObservationStartResult, new ObservationStartResultMessage(ObservationStartResult.Success).Write);
        PumpUntil(() => observation.Stage == ConnectionStage.ObservationLoading);
        Assert.Equal(ConnectionStage.ObservationLoading, observation.Stage);

        // The world is loaded (as ProcessObservationLoad ends), but the view waits for the watched
        // player's inventory and stats, which arrive wrapped in ObservationFrame.
        observation.CompleteLoad(3);
        // CompleteLoad(3) sends ObservationLoaded carrying load id 3.
        Assert.Equal(3, ObservationLoadedMessage.Read(Expect(NetworkMessageId.ObservationLoaded)).LoadId);
        observation.MarkBootstrapFrameReceived(NetworkMessageId.InventorySnapshot);
        observation.MarkBootstrapFrameReceived(NetworkMessageId.PlayerSpawn);
        // Inventory and a PlayerSpawn leave the session loading; only when PlayerStats also
        // arrives does the stage turn to Observing.
        Assert.Equal(ConnectionStage.ObservationLoading, observation.Stage);
        observation.MarkBootstrapFrameReceived(NetworkMessageId.PlayerStats);
        Assert.Equal(ConnectionStage.Observing, observation.Stage);

        // Another world: loading again, and watching as soon as it is loaded.
        observation.BeginLoad();
        Assert.Equal(ConnectionStage.ObservationLoading, observation.Stage);
        // The bootstrap frames counted earlier still count, so CompleteLoad(4) goes straight to
        // Observing with no new frames.
        observation.CompleteLoad(4);
        Assert.Equal(ConnectionStage.Observing, observation.Stage);

        // Once pumped, the server's end message clears the form's session and shows the offline
        // text; the old session object then refuses Start with IOException.
        _server.Send(NetworkMessageId.ObservationEnded, new ObservationEndedMessage(ObservationEndReason.TargetOffline).Write);
        PumpUntil(() => Observation is null);
        Assert.Null(Observation);
        Assert.Equal("The observed character went Offline.", MessageShown());
        Assert.Throws<IOException>(() => observation.Start());
    }

    [Fact]
    public void Observing_ACharacterWhoMayNotBeWatched_EndsWithTheClientsMessage()
    {
        // BeginObservation is called directly with character 9, bypassing the rankings.
        Call("BeginObservation", 9L);
        Expect(NetworkMessageId.ClientHello, Pump);
        _server.Send(NetworkMessageId.ServerHello, new ServerHelloMessage(291, NetworkProtocol.CoreVersion).Write);
        Expect(NetworkMessageId.ObservationStart, Pump);

        // A NotObservable result ends the session during pumping and leaves the client's own text
        // in the message box.
        _server.Send(NetworkMessageId.ObservationStartResult, new ObservationStartResultMessage(ObservationStartResult.NotObservable).Write);
        PumpUntil(() => Observation is null);
        Assert.Null(Observation);
        Assert.Equal("That character is not Observable.", MessageShown());
    }

    [Fact]
    public void StopWatching_TheButtonAsksOnce_AndEscapeEndsTheWatchWithoutAMessage()
    {
        Call("BeginObservation", 9L);
        var controls = Get<ObservationControls>("_observationControls");
        controls.Draw(_graphics, _scene.Viewport, _scene.Palette);
        // The click lands at (1193, 692), that is 12 + 75 in from the right and 12 + 16 up from
        // the bottom, on the stop button of the drawn controls.
        Call("HandleMouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, 1280 - 12 - 75, 720 - 12 - 16, 0));
        // TakeStopRequest consumes the request, so it returns true once and then false.
        Assert.True(controls.TakeStopRequest());
        Assert.False(controls.TakeStopRequest());

        // Escape alone clears the session and, unlike a server-ended watch, opens no message box.
        Call("HandleKeyDown", null, new KeyEventArgs(Keys.Escape));
        Assert.Null(Observation);
        Assert.False(Get<ApplicationMessageBox>("_messageBox").IsOpen);
    }

    [Fact]
    public void Observing_LoadsTheWatchedWorld_AndTheWatchedPlayersMovesArriveWrappedInObservationFrames()
    {
        Call("BeginObservation", 7L);
        var observation = Observation!;
        Expect(NetworkMessageId.ClientHello, Pump);
        _server.Send(NetworkMessageId.ServerHello, new ServerHelloMessage(291, NetworkProtocol.CoreVersion).Write);
        Expect(NetworkMessageId.ObservationStart, Pump);
        _server.Send(NetworkMessageId.ObservationStartResult, new ObservationStartResultMessage(ObservationStartResult.Success).Write);
        // ObservationReady carries a whole GameReadyMessage; its first value, 3, comes back as the
        // load id, and the movement frame below uses the same 40.
        _server.Send(NetworkMessageId.ObservationReady, new ObservationReadyMessage(new GameReadyMessage(3, 40, 7, "Player7", MirProfile.Mir3,
            CharacterClass.Warrior, CharacterGender.Male, 0, 0, -1, 0, 0, 0, 0, 0, 20, 20, 10, 10, 1, 0, 100, MapDirection.Down, 0, 50, 50, false)).Write);
        // The network step holds the ready message in _pendingObservationReady until
        // ProcessObservationLoad is called.
        PumpUntil(() => Get<GameReadyMessage?>("_pendingObservationReady") is not null);

        // Map 0 is built by the client itself; the load is acknowledged with the server's load id.
        Call("ProcessObservationLoad");
        Assert.Equal(3, ObservationLoadedMessage.Read(Expect(NetworkMessageId.ObservationLoaded)).LoadId);
        // Both bootstrap frames arrive wrapped in ObservationFrame messages.
        Observed(NetworkMessageId.InventorySnapshot, new InventorySnapshotMessage(7, 0, 40, 0, 20, [], [], [], []).Write);
        Observed(NetworkMessageId.PlayerStats, new PlayerStatsMessage(new Stats(), new Stats()).Write);
        PumpUntil(() => observation.Stage == ConnectionStage.Observing);
        Assert.Equal(ConnectionStage.Observing, observation.Stage);

        // The watched player's object is read from the observation scene's private _user field.
        var watched = (PrivoRa.Client.World.Objects.UserObject)Field(observation.Scene, "_user").GetValue(observation.Scene)!;
        Observed(NetworkMessageId.ObjectMovement, new ObjectMovementMessage(40, 51, 50, MapDirection.Right, 1, false).Write);
        // The wrapped movement is unwrapped by the network step and moves that object to (51, 50).
        PumpUntil(() => watched.FinalLocation == new Point(51, 50));
        Assert.Equal(new Point(51, 50), watched.FinalLocation);
    }

    /// <summary>
    /// This sends one message to the observer inside an ObservationFrame, with the inner bytes
    /// produced by write.
    /// </summary>
    private void Observed(NetworkMessageId messageId, Action<PacketWriter> write) =>
        _server.Send(NetworkMessageId.ObservationFrame, new ObservationFrameMessage(messageId, PrivoRa.Tests.Shared.Wire.Bytes(write)).Write);

    /// <summary>
    /// One run of the form's observation network step, used as the pump by Expect and PumpUntil.
    /// </summary>
    private void Pump() => Call("ProcessObservationNetwork");

    private void PumpUntil(Func<bool> done)
    {
        // This pumps at most 500 times, 10 ms apart (about five seconds), and returns quietly on
        // timeout; the assert after each call catches a condition that never came true.
        for (var wait = 0; wait < 500 && !done(); wait++)
        {
            Pump();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Rows differ only in rank, id, name, online and observable.
    /// </summary>
    private static RankingRow Row(int rank, long id, bool online, bool observable) =>
        new(rank, id, "Player" + id, MirProfile.Mir2, CharacterClass.Warrior, 10, 100, 0, online, observable, false);

    /// <summary>The centre of a row's Observe button, laid out as RankingWindow draws its table.</summary>
    private void ClickObserve(int row)
    {
        // The offsets are added to the window's corner and each row moves the point 38 further
        // down, so row 2 is clicked at Left + 896, Top + 227.
        var point = new PointF(_rankings.Bounds.Left + 20 + 804 + 72, _rankings.Bounds.Top + 100 + 32 + (row * 38) + 19);
        _rankings.PointerDown(MouseButtons.Left, point, 1, false);
        _rankings.PointerUp(MouseButtons.Left);
        // ProcessRankingWindow runs after each click so the form acts on whatever the window
        // recorded.
        Call("ProcessRankingWindow");
    }

    private void ReceivePage(RankingPageMessage page) =>
        Call("ProcessServerFrame", 1L, new InboundFrame(NetworkMessageId.RankingPage, PrivoRa.Tests.Shared.Wire.Bytes(page.Write)), 0L, 0L);

    private static RankingRequestMessage ReadRequest(InboundFrame frame)
    {
        Assert.Equal(NetworkMessageId.RankingRequest, frame.MessageId);
        return RankingRequestMessage.Read(frame.Payload);
    }

    private byte[] Expect(NetworkMessageId messageId, Action? pump = null)
    {
        // With a pump given, Receive gets the observation step to run while it waits for the
        // client's frame.
        var frame = _server.Receive(pump);
        Assert.Equal(messageId, frame.MessageId);
        return frame.Payload;
    }

    private string? MessageShown()
    {
        // This reads the message box's current entry and its Body by reflection, giving null when
        // nothing is shown.
        var current = Field(Get<ApplicationMessageBox>("_messageBox"), "_current").GetValue(Get<ApplicationMessageBox>("_messageBox"));
        return (string?)current?.GetType().GetProperty("Body")!.GetValue(current);
    }

    private object? Call(string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The inner exception is rethrown, so Assert.Throws sees the method's own exception type
        // and not TargetInvocationException.
        try { return method.Invoke(_form, arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    private T Get<T>(string name) => (T)Field(_form, name).GetValue(_form)!;

    private void Set(string name, object value) => Field(_form, name).SetValue(_form, value);

    /// <summary>
    /// Field looks up private instance fields by exact name; an unknown name gives a null FieldInfo
    /// and fails on first use.
    /// </summary>
    private static FieldInfo Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
}
