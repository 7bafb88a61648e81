/*
 * Drives the client's MainForm and game scene against a local server, reaching private members
 * through reflection. Enter creates a character over a separate connection, signs in on the form,
 * and stores the game scene in _scene, which every later helper needs. Frame repeats one pass of
 * the game loop. FramesUntil and PumpUntil repeat frames or login steps until a condition holds or
 * 1500 tries, 10 ms apart, run out. Clicks aim at the bounds a window recorded when it last drew,
 * so Press and ClickAt end with a frame. Game master actions use a second connection read with
 * Next.
 */
using System.Collections;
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
using PrivoRa.Tests.Client.Login;
using PrivoRa.Tests.Shared;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Support tickets, their logs and the game menu against the stand-in game server, through
/// MainForm's own methods on a form whose window is never created, pumped and drawn as ProcessFrame
/// pumps and draws the game scene. Keys go through HandleKeyDown/HandleKeyUp and clicks through the
/// scene's pointer methods, at the places the windows last drew their buttons. The game master
/// (started with --admin) plays through the client's own network client.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class TicketTests : IDisposable
{
    /// <summary>
    /// Enter wires the form to these devices, and Dispose releases them only after the form.
    /// </summary>
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly StandInServer _server = new("--admin", "gm@example.com");
    /// <summary>
    /// Game master connections stay open for the whole test and are closed in Dispose. The
    /// character-making connection in Enter is different: a using block closes it at once.
    /// </summary>
    private readonly List<Connection> _connections = [];
    private readonly MainForm _form = new();
    /// <summary>
    /// Enter assigns this field, so every helper that touches the scene, Frame included, needs
    /// Enter to have run first.
    /// </summary>
    private GameScene _scene = null!;

    /// <summary>
    /// Connections close before the server, and the form closes before the devices it was wired to.
    /// </summary>
    public void Dispose()
    {
        foreach (var connection in _connections) connection.Dispose();
        _server.Dispose();
        _form.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    /// <summary>
    /// Read from the scene's private field on every use, so it sees whichever instance the scene
    /// currently holds.
    /// </summary>
    private TicketsWindow Tickets => Get<TicketsWindow>(_scene, "_ticketsWindow");

    /// <summary>
    /// Null until a ticket detail has arrived, and null again once the ticket is deleted, as the
    /// final wait shows.
    /// </summary>
    private TicketDetailMessage? Detail => Get<TicketDetailMessage?>(Tickets, "_detail");

    [Fact]
    public void Tickets_AltTOpensThem_ASubmittedTicketIsAnsweredByTheGameMaster_ReopenedAndDeleted()
    {
        Enter("tia@example.com", "Tia");
        Press(Keys.Alt | Keys.T);
        FramesUntil(() => Tickets.IsOpen);

        // The mistake the window checks: a ticket without a subject is not sent.
        Click("NewTicket");
        Type("_descriptionInput", "My sword vanished after the portal.");
        Click("Submit");
        // The window refuses the submit locally: its status shows the language's content-required
        // text, and no submit is left pending.
        Assert.Equal(InterfaceLanguage.English.TicketsContentRequired, Get<string>(Tickets, "_status"));
        Assert.Null(Get<TicketSubmitMessage?>(Tickets, "_pendingSubmit"));

        Type("_titleInput", "Lost sword");
        Click("Submit");
        // The detail comes back from the server with the typed title and owned by the viewer. Its
        // ticket id then feeds the server commands below.
        FramesUntil(() => Detail is { Summary.Title: "Lost sword", ViewerOwnsTicket: true });
        var id = Detail!.Value.Summary.TicketId;

        Type("_replyInput", "It was a short sword.");
        Click("SendReply");
        // The player's own reply moves the ticket to PlayerReplied. The server's reply command
        // adds a second reply, flagged as the game master's, and moves the ticket to GMReplied.
        FramesUntil(() => Detail is { Summary.Status: TicketStatus.PlayerReplied, Replies.Count: 1 });
        _server.Command($"reply {id} Found it, look in your bag.");
        FramesUntil(() => Detail is { Summary.Status: TicketStatus.GMReplied, Replies.Count: 2 });
        Assert.Equal((true, "Found it, look in your bag."), (Detail!.Value.Replies[1].IsGameMaster, Detail.Value.Replies[1].Message));

        // The server closes the ticket, and the window's Reopen button takes it back to Open.
        _server.Command($"status {id} Closed");
        FramesUntil(() => Detail?.Summary.Status == TicketStatus.Closed);
        Click("Reopen");
        FramesUntil(() => Detail?.Summary.Status == TicketStatus.Open);

        Click("Delete");
        Click("Delete");
        FramesUntil(() => Get<IList>(Tickets, "_tickets").Count == 0 && Detail is null);
    }

    [Fact]
    public void SupportLogs_TheArchiveAndTheAnsweredRequestReachTheGameMaster_AsTheClientSentThem()
    {
        Enter("pat@example.com", "Pat");
        // The game master enters after the player, over its own connection. That connection later
        // requests and reads the player's logs.
        var gm = EnterAsGameMaster();
        Press(Keys.Alt | Keys.T);
        FramesUntil(() => Tickets.IsOpen);

        // A ticket sent with all logs: the scene pumps the archive up in chunks.
        Click("NewTicket");
        Type("_titleInput", "Game froze");
        Type("_descriptionInput", "The screen froze near the gate.");
        Click("ToggleAllLogs");
        Click("Submit");
        // The transfer is read once and then polled. Frame's PumpTicketLogs call is what sends its
        // chunks, and the status text marks the end.
        var transfer = Get<TicketLogTransfer>(Tickets, "_logTransfer");
        FramesUntil(() => transfer.Status == "All logs uploaded.");
        var archived = transfer.TicketId;

        // A second ticket; the game master asks for its logs, and the player sends them.
        Click("NewTicket");
        Type("_titleInput", "Lost sword");
        Type("_descriptionInput", "My sword vanished.");
        Click("Submit");
        FramesUntil(() => Detail?.Summary.Title == "Lost sword");
        var asked = Detail!.Value.Summary.TicketId;
        // The request leaves from the game master's connection. The player's window learns of it
        // only through frames, when the detail's state turns Requested.
        gm.Send(NetworkMessageId.TicketSupportLogRequest, new TicketSupportLogRequestMessage(asked).Write);
        FramesUntil(() => Detail?.SupportLogState == TicketSupportLogState.Requested);
        Click("UploadSupportLogs");
        // The decision is captured right after the click, so its Content can be compared with what
        // the game master later receives.
        var sent = Get<TicketSupportLogDecisionMessage?>(Tickets, "_pendingSupportLogDecision")!.Value;
        FramesUntil(() => Detail?.SupportLogState == TicketSupportLogState.Uploaded);

        // The game master's Copy gets the text, and Save the archive, as the player's client sent them.
        gm.Send(NetworkMessageId.TicketSupportLogContentRequest, new TicketSupportLogContentRequestMessage(asked).Write);
        Assert.Equal(sent.Content, TicketSupportLogContentMessage.Read(Next(gm, NetworkMessageId.TicketSupportLogContent)).Content);
        gm.Send(NetworkMessageId.TicketDetailRequest, new TicketDetailRequestMessage(archived).Write);
        // The first ticket's archive hash, as the game master sees it, is what the download checks
        // the saved file against.
        var hash = TicketDetailMessage.Read(Next(gm, NetworkMessageId.TicketDetail)).SupportLogArchiveHash;
        var path = Path.Combine(Path.GetTempPath(), $"privora-ticket-{Guid.NewGuid():N}.zip");
        using (var download = new TicketLogTransfer())
        {
            download.Download(archived, hash, path);
            // Each pass lets the download send its next request over the game master's network
            // client. It then feeds the download the matching result, until it is no longer busy.
            while (download.Busy)
            {
                download.Pump(gm.Client.Send);
                download.Apply(TicketLogArchiveResultMessage.Read(Next(gm, NetworkMessageId.TicketLogArchiveResult)));
            }
            Assert.Equal("Log archive saved.", download.Status);
        }
        // The download wrote to a unique temporary path, so the test removes the file itself.
        File.Delete(path);
    }

    [Fact]
    public void Menu_ItsEntriesOpenTheirWindows_EscClosesWindowsBeforeOpeningIt_AndCtrlUShowsTheInterfaceAgain()
    {
        Enter("mia@example.com", "Mia");
        var menu = Get<MenuWindow>(_scene, "_menuWindow");
        // With no window open, Esc opens the menu.
        Press(Keys.Escape);
        Assert.True(menu.IsOpen);

        Choose(menu, GameMenuAction.Inventory);
        Assert.True(Get<GameFloatingWindow>(_scene, "_inventoryWindow").IsOpen);
        // Character select asks for confirmation first, and Esc dismisses that prompt without
        // leaving the game.
        Choose(menu, GameMenuAction.CharacterSelect);
        Assert.True(_scene.ConfirmationOpen);
        Press(Keys.Escape);
        Assert.False(_scene.ConfirmationOpen);
        Choose(menu, GameMenuAction.Tickets);
        FramesUntil(() => Tickets.IsOpen);

        // Esc closes every open window before it opens the menu.
        Press(Keys.Escape);
        Assert.False(menu.IsOpen || Tickets.IsOpen || Get<GameFloatingWindow>(_scene, "_inventoryWindow").IsOpen);
        Press(Keys.Escape);
        Assert.True(menu.IsOpen);

        // Ctrl+U hides the interface and closes the menu, and a second press shows the interface
        // again. The menu's HideInterface entry hides it too, and Esc brings it back.
        Press(Keys.Control | Keys.U);
        Assert.True(_scene.InterfaceHidden && !menu.IsOpen);
        Press(Keys.Control | Keys.U);
        Assert.False(_scene.InterfaceHidden);
        Choose(menu, GameMenuAction.HideInterface);
        Assert.True(_scene.InterfaceHidden);
        Press(Keys.Escape);
        Assert.False(_scene.InterfaceHidden);
    }

    [Fact]
    public void LogTransfer_AResultThatAnswersNothingIsRefused_AndADownloadThatFailsItsHashIsDeleted()
    {
        // Sixty-four characters that the three downloaded bytes below will not match.
        var hash = new string('A', 64);
        using var transfer = new TicketLogTransfer();
        // A result that arrives with no transfer under way answers no request and is refused.
        Assert.Throws<InvalidDataException>(() => transfer.Apply(new TicketLogArchiveResultMessage(1, TicketLogArchiveResult.Continue, 0, 10, hash, [])));

        var path = Path.Combine(Path.GetTempPath(), $"privora-ticket-{Guid.NewGuid():N}.zip");
        transfer.Download(1, hash, path);
        byte[]? request = null;
        // Pump hands its request frame to the callback. The callback stores the frame and reports
        // it sent by returning true.
        transfer.Pump(frame => (request = frame) is not null);
        // The payload starts after the frame header and decodes as a download request for ticket
        // 1.
        Assert.Equal(new TicketLogArchiveDownloadMessage(1, 0), TicketLogArchiveDownloadMessage.Read(request.AsSpan(NetworkProtocol.FrameHeaderLength)));
        // Three bytes fail the hash check. The transfer ends, reports damage, and leaves no file
        // at the path.
        transfer.Apply(new TicketLogArchiveResultMessage(1, TicketLogArchiveResult.Download, 0, 3, hash, [1, 2, 3]));
        Assert.Equal(("The downloaded log archive is damaged.", false, false), (transfer.Status, transfer.Busy, File.Exists(path)));
    }

    [Fact]
    public void SupportLogBundle_TheNewestLogFitsTheLimit_CutAtAWholeLine()
    {
        Directory.CreateDirectory(SupportLogBundle.Directory);
        var path = Path.Combine(SupportLogBundle.Directory, "Zz-newest.log");
        // Writes 5000 lines of roughly 20 UTF-8 bytes each, since the accented letters take two
        // bytes apiece. That comes to about 100 KB, well over the 48 KiB upload limit. The write
        // time is set a minute ahead so this file counts as the newest log.
        File.WriteAllLines(path, Enumerable.Range(0, 5000).Select(line => $"line {line} ünïcode"));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

        var bundle = SupportLogBundle.Create();
        // The bundle must pass the same rule that an upload decision is checked by.
        Assert.True(TicketRules.IsValidSupportLogDecision(TicketSupportLogDecision.Upload, bundle));
        // The text after this file's header starts on a whole line and still holds the file's last
        // line. So whatever is cut comes from the older start, not the end.
        var body = bundle.Split(["== Zz-newest.log ==\n"], StringSplitOptions.None)[1];
        Assert.StartsWith("line ", body);
        Assert.Contains("line 4999 ünïcode\n", body);
        File.Delete(path);
    }

    [Fact]
    public void TicketMessages_RefuseWhatTheirRulesForbid()
    {
        // A submit result names a ticket exactly when it succeeded.
        Assert.Throws<InvalidDataException>(() => TicketSubmitResultMessage.Read(Wire.Bytes(new TicketSubmitResultMessage(TicketSubmitResult.Success, 0).Write)));
        // A failed submit that still names a ticket is refused as well.
        Assert.Throws<InvalidDataException>(() => TicketSubmitResultMessage.Read(Wire.Bytes(new TicketSubmitResultMessage(TicketSubmitResult.TooManyActiveTickets, 4).Write)));
        // A declined request carries no logs, and an upload carries some within 48 KiB.
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(new TicketSupportLogDecisionMessage(1, TicketSupportLogDecision.Decline, "logs").Write));
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(new TicketSupportLogDecisionMessage(1, TicketSupportLogDecision.Upload, new string('x', TicketRules.MaximumSupportLogBytes + 1)).Write));
        // A detail names an archive only once the logs are uploaded, and its times follow the state.
        var summary = new TicketSummary(1, "Tia", "Lost sword", TicketCategory.LostItem, TicketStatus.Open, DateTime.UtcNow, DateTime.UtcNow, 0);
        Assert.Throws<InvalidDataException>(() => TicketDetailMessage.Read(Wire.Bytes(new TicketDetailMessage(summary, "Gone.", true,
            TicketSupportLogState.Requested, DateTime.UtcNow, null, [], new string('A', 64)).Write)));
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(new TicketDetailMessage(summary, "Gone.", true,
            TicketSupportLogState.Uploaded, DateTime.UtcNow, null, []).Write));
        // A failed archive transfer carries nothing; a complete one ends at its total.
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(new TicketLogArchiveResultMessage(1, TicketLogArchiveResult.Failed, 0, 0, new string('A', 64), []).Write));
        Assert.Throws<InvalidDataException>(() => Wire.Bytes(new TicketLogArchiveResultMessage(1, TicketLogArchiveResult.Complete, 5, 10, new string('A', 64), []).Write));
        // InProgress is numbered after Closed but is still active.
        Assert.Equal(new[] { TicketStatus.Resolved, TicketStatus.Closed }, ((TicketStatus[])Enum.GetValues(typeof(TicketStatus))).Where(status => !TicketRules.IsActive(status)).ToArray());
    }

    /// <summary>Signs in on the form (the account and character made first on the server) and starts the game.</summary>
    private void Enter(string account, string name)
    {
        // The character is made over a short-lived connection that closes before the form
        // connects.
        using (var maker = new Connection(_server))
        {
            maker.SignIn(account);
            maker.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage(name, MirProfile.Mir3, CharacterClass.Warrior, CharacterGender.Male).Write);
            maker.Expect(NetworkMessageId.CreateCharacterResponse);
        }
        // Wire connects the form to the shared devices and the server's port. It returns the login
        // object that the waits below read.
        var login = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        // These private steps run in the form's own order: saved accounts, then the connection,
        // then the login once it becomes available.
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => login.LoginAvailable);
        login.RestoreCredentials(account, "password1", false);
        Call("Perform", (LoginAction?)LoginAction.Login);
        // Each wait reads the active scene as text: Select after login, Game after StartGame.
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Select");
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>(_form, "_activeScene").ToString() == "Game");
        _scene = Get<GameScene>(_form, "_gameScene");
        // One frame draws the scene, so its windows have bounds to click.
        Frame();
    }

    /// <summary>The game master's account (named with --admin) in the game, through the client's network client.</summary>
    private Connection EnterAsGameMaster()
    {
        var gm = new Connection(_server);
        _connections.Add(gm);
        gm.SignIn("gm@example.com");
        gm.Send(NetworkMessageId.CreateCharacterRequest, new CreateCharacterRequestMessage("Gemma", MirProfile.Mir3, CharacterClass.Wizard, CharacterGender.Female).Write);
        gm.Expect(NetworkMessageId.CreateCharacterResponse);
        // Right after creation the account holds exactly this character, which Single checks.
        var character = CharacterListMessage.Read(gm.Expect(NetworkMessageId.CharacterList)).Characters.Single();
        gm.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(character.Id, false).Write);
        gm.Expect(NetworkMessageId.StartGameResponse);
        // The stage is set by hand around the load handshake. It is set to GameLoading before
        // GameReady is read, and to Game after GameLoaded answers with its LoadId.
        gm.Client.SetStage(ConnectionStage.GameLoading);
        var ready = GameReadyMessage.Read(Next(gm, NetworkMessageId.GameReady));
        gm.Send(NetworkMessageId.GameLoaded, new GameLoadedMessage(ready.LoadId).Write);
        gm.Client.SetStage(ConnectionStage.Game);
        // The test fails here if the server does not report this account as admin.
        Assert.True(GameMasterStatusMessage.Read(Next(gm, NetworkMessageId.GameMasterStatus)).IsAdmin);
        return gm;
    }

    /// <summary>The next frame with this message; the others (spawns, ticket updates) are passed over.</summary>
    private static byte[] Next(Connection connection, NetworkMessageId messageId)
    {
        // Blocks, reading events one at a time, until a received frame carries this message id.
        while (true)
            if (connection.NextEvent() is ServerFrameReceived { Frame: var frame } && frame.MessageId == messageId)
                return frame.Payload;
    }

    /// <summary>One frame as ProcessFrame runs it in the game: network, scene update and action, log pump, drawing.</summary>
    private void Frame()
    {
        // Follows the game loop: incoming messages first, then the scene update, whose result goes
        // to ProcessGameAction. Next comes the ticket log pump over the form's network client,
        // then drawing, which records the bounds that clicks aim at.
        Call("ProcessNetwork");
        Call("ProcessGameAction", _scene.Update(ClientFrameTime.Capture(), true, false, false, false));
        _scene.PumpTicketLogs(Get<LoginNetworkClient>(_form, "_networkClient").Send);
        _scene.Draw(_graphics);
    }

    private void FramesUntil(Func<bool> done)
    {
        // Runs up to 1500 frames with a 10 ms sleep after each, then asserts once more.
        for (var wait = 0; wait < 1500 && !done(); wait++)
        {
            Frame();
            Thread.Sleep(10);
        }
        Assert.True(done(), "The client did not get there.");
    }

    private void PumpUntil(Func<bool> done)
    {
        // Before the game scene exists nothing is drawn, so only the network step and the login
        // and selection steps are pumped.
        for (var wait = 0; wait < 1500 && !done(); wait++)
        {
            Call("ProcessNetwork");
            Call("SendPendingAuthentication");
            Call("TryCompleteSelectionEntry");
            Thread.Sleep(10);
        }
        Assert.True(done(), "The client did not get there.");
    }

    private void Press(Keys keys)
    {
        // Both key events go in before a single frame runs.
        Call("HandleKeyDown", null, new KeyEventArgs(keys));
        Call("HandleKeyUp", null, new KeyEventArgs(keys));
        Frame();
    }

    /// <summary>Clicks the tickets window's button for this action where the window last drew it.</summary>
    private void Click(string action)
    {
        // Each hit area is matched by its Action property's text, and the first match wins.
        // LocalBounds are relative to the window, so they are shifted by the window's location.
        var area = Get<IEnumerable>(Tickets, "_hitAreas").Cast<object>()
            .First(value => value.GetType().GetProperty("Action")!.GetValue(value)!.ToString() == action);
        var bounds = (RectangleF)area.GetType().GetProperty("LocalBounds")!.GetValue(area)!;
        bounds.Offset(Tickets.Bounds.Location);
        ClickAt(bounds);
    }

    /// <summary>Clicks a text box of the tickets window and types into it.</summary>
    private void Type(string box, string text)
    {
        // The click comes first, so the typed text lands in that box.
        ClickAt(Get<UiTextBox>(Tickets, box).Bounds);
        _scene.InputText(text);
    }

    private void Choose(MenuWindow menu, GameMenuAction action)
    {
        // Opens the menu with Esc only when it is closed, then clicks the one button bound to the
        // action.
        if (!menu.IsOpen) Press(Keys.Escape);
        ClickAt(Get<IEnumerable>(menu, "_buttons").Cast<UiButton<GameMenuAction>>().Single(button => button.Action == action).Bounds);
    }

    private void ClickAt(RectangleF bounds)
    {
        // Takes the centre of the bounds, scaled to physical pixels. Bounds at (100, 40) sized 80
        // by 20 give (140, 50) before scaling. The pointer then moves there, presses, releases,
        // and one frame runs.
        var point = _scene.Viewport.Scale.ToPhysical(new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2));
        _scene.PointerMove(point);
        _scene.PointerDown(MouseButtons.Left, point, 1, false, false, false);
        _scene.PointerUp(MouseButtons.Left);
        Frame();
    }

    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}
