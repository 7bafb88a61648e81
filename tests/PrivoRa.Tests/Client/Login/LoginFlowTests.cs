/*
 * Drives the login, account, character and game-entry paths of a MainForm whose window is never
 * created. Its private fields and methods are reached by reflection through StandInForm. Open
 * wires the form to the current StandInServer port and waits until the network is ready. Pump
 * calls the private steps a frame runs, and PumpUntil repeats them until a condition holds.
 * Restart replaces the server with one started with flags and reconnects the same form. Results
 * are read from private names such as _networkReady, _activeScene and the panels' status fields,
 * so renaming any of them breaks these tests.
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
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Client.Login;

/// <summary>
/// The login side against the stand-in game server, through MainForm's own methods on a form whose
/// window is never created, with its scenes and windows built as InitializeClient builds them and
/// pumped as ProcessFrame pumps the network.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class LoginFlowTests : IDisposable
{
    /// <summary>
    /// One graphics and one audio device serve the whole test and are disposed after the form that
    /// uses them.
    /// </summary>
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    /// <summary>
    /// Not readonly, because Restart replaces it.
    /// </summary>
    private StandInServer _server = new();
    /// <summary>
    /// Set by Open, which the constructor calls.
    /// </summary>
    private MainForm _form = null!;
    private LoginScene _scene = null!;

    public LoginFlowTests() => Open();

    public void Dispose()
    {
        _server.Dispose();
        // The form is closed after the server has gone and before the devices it draws and plays
        // on.
        Close();
        _audio.Dispose();
        _graphics.Dispose();
    }

    [Fact]
    public void Connect_TheHelloIsAnswered_AndAServerThatWantsAnUpdateStopsTheClientWithItsReason()
    {
        Assert.True(_scene.LoginAvailable);
        // A freshly opened form is connected in the login stage.
        Assert.Equal(ConnectionStage.Login, Get<LoginNetworkClient>("_networkClient").Stage);

        // A server started with this flag answers the hello by asking for an update; the client
        // shows the reason and leaves the network not ready.
        Restart("--update-required");
        PumpUntil(() => MessageShown() is not null);
        Assert.Contains("A client update is required", MessageShown());
        Assert.False(Get<bool>("_networkReady"));
    }

    [Fact]
    public void CreateAccount_TheFormChecksTheConfirmation_ThenTheServerChecksLengthAndNewness()
    {
        _scene.OpenAccountCreation();
        // Fills the email, password and confirmation fields in focus order.
        Type("new@example.com", "password1", "password2");
        Perform(LoginAction.ConfirmCreateAccount);
        Assert.Equal(LoginStatus.PasswordsDoNotMatch, Status());
        // The mismatch is caught on the form: nothing is waiting to be sent.
        Assert.Null(Get<object?>("_pendingAuthentication"));

        // Passwords match, but the server refuses the short one.
        Replace("new@example.com", "short", "short");
        Perform(LoginAction.ConfirmCreateAccount);
        PumpUntil(() => Status() == LoginStatus.InvalidPassword);

        Replace("new@example.com", "password1", "password1");
        Perform(LoginAction.ConfirmCreateAccount);
        PumpUntil(() => Status() == LoginStatus.AccountCreated);
        // Success closes the creation panel and puts the new email into the login field.
        Assert.False(_scene.AccountCreationOpen);
        Assert.Equal("new@example.com", _scene.Account);

        _scene.OpenAccountCreation();
        // Creating the same email again is refused by the server as already existing.
        Type("new@example.com", "password1", "password1");
        Perform(LoginAction.ConfirmCreateAccount);
        PumpUntil(() => Status() == LoginStatus.AccountAlreadyExists);
    }

    [Fact]
    public void Login_AWrongPasswordGetsItsStatus_ThenTheRosterOpensSelection_AndTheSavedAccountSignsInAfterARestart()
    {
        // Another connection signs the account in first and is closed at once; afterwards,
        // password1 is the one the form must use.
        using (var other = new Connection(_server)) other.SignIn("ann@example.com");

        SignIn("ann@example.com", "password2");
        PumpUntil(() => Status() == LoginStatus.IncorrectPassword);
        SignIn("ann@example.com", "password1");
        PumpUntil(() => Scene() == "Select");
        // A new account has no characters.
        Assert.Empty(Roster());

        // The client starts again; the server keeps its accounts.
        Close();
        Open();
        Assert.True(_scene.SavedAccountsOpen);
        // The saved account's row, where the picker draws it on a 1280 by 720 window.
        _scene.PointerDown(_graphics, new Point(450, 340), false);
        var action = _scene.PointerUp(new Point(450, 340));
        Assert.Equal(("ann@example.com", LoginAction.LoginSavedAccount), (_scene.SelectedSavedAccount?.Email, action));
        // PointerUp returns a nullable action, so its value is taken.
        Perform(action!.Value);
        PumpUntil(() => Scene() == "Select");
    }

    [Fact]
    public void AccountDialogs_VerifyChangeAndResetThePassword_WithTheTokensTheServerMails_InCodeFieldsThatOpenEmpty()
    {
        Restart("--require-verification");
        // The new server must be connected before the form is used.
        PumpUntil(() => Get<bool>("_networkReady"));
        _scene.OpenAccountCreation();
        Type("eve@example.com", "password1", "password1");
        Perform(LoginAction.ConfirmCreateAccount);
        PumpUntil(() => Status() == LoginStatus.VerificationSent);
        // Creation opens the verification dialog with its code field empty.
        Assert.Equal((AccountDialogKind.VerifyAccount, ""), (_scene.AccountDialogKind, _scene.AccountDialogValue(0)));
        var token = _server.Mail("eve@example.com");
        // The code is still empty, so the first attempt is refused; the mailed token is then typed
        // in.
        Perform(LoginAction.VerifyAccount);
        PumpUntil(() => Status() == LoginStatus.InvalidToken);
        Replace(token);
        Perform(LoginAction.VerifyAccount);
        PumpUntil(() => Status() == LoginStatus.AccountVerified);
        Assert.False(_scene.AccountDialogOpen);

        _scene.OpenAccountDialog(AccountDialogKind.ChangePassword);
        // Null skips the first field, and a wrong current password is refused.
        Type(null, "password9", "password2", "password2");
        Perform(LoginAction.ConfirmChangePassword);
        PumpUntil(() => Status() == LoginStatus.IncorrectPassword);
        // Replace rewrites all four fields, starting from the first.
        Replace("eve@example.com", "password1", "password2", "password2");
        Perform(LoginAction.ConfirmChangePassword);
        PumpUntil(() => Status() == LoginStatus.PasswordChanged);

        _scene.OpenAccountDialog(AccountDialogKind.RequestPasswordReset);
        Perform(LoginAction.RequestPasswordReset);
        // Requesting a reset moves the dialog to the reset form, whose code field also opens
        // empty.
        PumpUntil(() => _scene.AccountDialogKind == AccountDialogKind.ResetPassword);
        Assert.Equal("", _scene.AccountDialogValue(0));
        // A second token is mailed for the reset and is entered with the new password twice.
        Replace(_server.Mail("eve@example.com"), "password3", "password3");
        Perform(LoginAction.ConfirmPasswordReset);
        PumpUntil(() => Status() == LoginStatus.PasswordChanged);

        // The reset password is the one that now signs in.
        SignIn("eve@example.com", "password3");
        PumpUntil(() => Scene() == "Select");
    }

    [Fact]
    public void Characters_ShortAndTakenNamesAreRefused_CreatingAndDeletingBringNewRosters_AndAPlayedOneIsTakenOver()
    {
        // Kept open so that it can play a character later and be taken over.
        using var other = new Connection(_server);
        other.SignIn("cat@example.com");
        SignIn("cat@example.com", "password1");
        PumpUntil(() => Scene() == "Select");
        var select = Get<SelectScene>("_selectScene");

        select.OpenCharacterCreation();
        select.Input("Bo");
        Perform(SelectionAction.ConfirmCreateCharacter);
        // A two-letter name is refused; the text shown must match the language's text for
        // InvalidName.
        PumpUntil(() => CreationStatus(select) == _scene.Language.CharacterCreationWindow.Get(CharacterCreateResult.InvalidName));
        // NameCharacter clears whatever the field holds before typing.
        NameCharacter(select, "Tempo");
        PumpUntil(() => Roster().Count == 1);
        Assert.False(select.CharacterCreationOpen);
        select.OpenCharacterCreation();
        // The lowercase form of an existing name is refused as taken.
        select.Input("tempo");
        Perform(SelectionAction.ConfirmCreateCharacter);
        PumpUntil(() => CreationStatus(select) == _scene.Language.CharacterCreationWindow.Get(CharacterCreateResult.AlreadyExists));
        NameCharacter(select, "Vale");
        PumpUntil(() => Roster().Count == 2);
        select.OpenDeleteConfirmation();
        Perform(SelectionAction.ConfirmDeleteCharacter);
        PumpUntil(() => Roster().Count == 1);

        // Another connection of the account plays the character: starting it asks to take over.
        other.Send(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(Roster()[0].Id, false).Write);
        Assert.Equal(StartGameResult.Success, StartGameResponseMessage.Read(other.Expect(NetworkMessageId.StartGameResponse)).Result);
        other.Client.SetStage(ConnectionStage.GameLoading);
        foreach (var messageId in GameFlowTests.EntryFrames)
            other.Expect(messageId);
        Perform(SelectionAction.StartGame);
        // Starting a character that is already in play asks first; the question shows through the
        // delete confirmation panel.
        PumpUntil(() => select.DeleteConfirmationOpen);
        Perform(SelectionAction.ConfirmCharacterTakeover);
        // Confirming disconnects the other connection with the takeover reason.
        Assert.Equal(DisconnectReason.CharacterTakenOver, DisconnectMessage.Read(other.Expect(NetworkMessageId.Disconnect)).Reason);
    }

    [Fact]
    public void StartGame_GameReadyLoadsTheGameScene_AndAStepIsAnsweredOnceTheServerHasGameLoaded()
    {
        // Signs the account in once elsewhere, as in the other tests, so that password1 works on
        // the form.
        using (var other = new Connection(_server)) other.SignIn("gil@example.com");
        SignIn("gil@example.com", "password1");
        PumpUntil(() => Scene() == "Select");
        var select = Get<SelectScene>("_selectScene");
        select.OpenCharacterCreation();
        NameCharacter(select, "Gilda");
        PumpUntil(() => Roster().Count == 1);

        Perform(SelectionAction.StartGame);
        PumpUntil(() => Scene() == "Game");
        Assert.Equal(ConnectionStage.Game, Get<LoginNetworkClient>("_networkClient").Stage);

        // The left button held three cells right of the character, as ProcessFrame runs the scene;
        // the stand-in moves a character only once its GameLoaded has arrived.
        var scene = Get<GameScene>("_gameScene");
        // Entering built the magic effect catalogue (Load, through MapRenderer) and prepares the
        // monster presentations on a worker, whose fault would show only at the first monster.
        Assert.True(Get<Task>(scene, "_monsterPresentationPreparation").Wait(TimeSpan.FromSeconds(30)));
        var user = Get<UserObject>(scene, "_user");
        var start = user.Location;
        var bounds = scene.Viewport.Bounds;
        // The point is the viewport centre plus three times 48 pixels to the right, converted to
        // physical pixels by the viewport's scale.
        scene.PointerDown(MouseButtons.Left, scene.Viewport.Scale.ToPhysical(new PointF(bounds.Left + bounds.Width / 2 + 3 * 48, bounds.Top + bounds.Height / 2)), 1, false, false, false);
        // Each round updates the scene and feeds its action to ProcessGameAction until the user
        // has an action waiting for the server.
        PumpUntil(() =>
        {
            Call("ProcessGameAction", scene.Update(ClientFrameTime.Capture(), true, false, false, false));
            return user.HasOutstandingAction;
        });
        // Releasing the button after the first step leaves a single step of one cell, although the
        // point was three cells away.
        scene.PointerUp(MouseButtons.Left);
        PumpUntil(() => !user.HasOutstandingAction);
        Assert.Equal(new Point(start.X + 1, start.Y), user.Location);
    }

    [Fact]
    public void LogOut_ReconnectsToTheLoginScreen_AndADroppedConnectionIsRetried()
    {
        using (var other = new Connection(_server)) other.SignIn("fay@example.com");
        SignIn("fay@example.com", "password1");
        PumpUntil(() => Scene() == "Select");

        Perform(SelectionAction.LogOut);
        // Logging out returns to the login scene at once; the login only becomes available again
        // once the reconnection is made.
        Assert.Equal("Login", Scene());
        PumpUntil(() => _scene.LoginAvailable);

        SignIn("fay@example.com", "password1");
        PumpUntil(() => Scene() == "Select");
        // The server drops the connection; the client falls back to the login scene with
        // ConnectionFailed and then retries through RetryConnectionWhenDue.
        _server.Command("drop");
        PumpUntil(() => Scene() == "Login" && !Get<bool>("_networkReady"));
        Assert.Equal(LoginStatus.ConnectionFailed, Status());
        PumpUntil(() => _scene.LoginAvailable);
    }

    [Fact]
    public void Language_ApplyingAnotherSwitchesTheScreens_AndTheServersConfirmationOfWhatTheClientSentIsTaken()
    {
        // Applying saves the settings beside the program, here the tests' own copy of the shipped file.
        var file = Path.Combine(AppContext.BaseDirectory, "Settings.json");
        // The settings file is restored in finally, so later tests read the file as shipped.
        var shipped = File.ReadAllText(file);
        try { Call("ApplySettings", Get<ClientSettings>("_settings") with { Language = ClientLanguage.Greek }); }
        finally { File.WriteAllText(file, shipped); }
        // Applying the Greek setting switches the login scene's language.
        Assert.Same(InterfaceLanguage.Greek, _scene.Language);

        // The server's answer, handed to ProcessServerFrame as ProcessNetwork hands it.
        var client = Get<LoginNetworkClient>("_networkClient");
        // The queue is read directly for up to 1000 rounds of 10 ms, because no Pump runs here to
        // take the event away.
        ClientNetworkEvent? answer = null;
        for (var wait = 0; wait < 1000 && !client.TryDequeue(out answer); wait++) Thread.Sleep(10);
        var frame = Assert.IsType<ServerFrameReceived>(answer).Frame;
        Assert.Equal((NetworkMessageId.ContentLanguageChanged, ContentLanguage.Greek), (frame.MessageId, ContentLanguageMessage.Read(frame.Payload).Language));
        // The server's confirmation is accepted; a one-byte payload that is not a valid language
        // makes ProcessServerFrame throw.
        Call("ProcessServerFrame", 1L, frame, 0L, 0L);
        Assert.Throws<InvalidDataException>(() => Call("ProcessServerFrame", 2L, new InboundFrame(NetworkMessageId.ContentLanguageChanged, [9]), 0L, 0L));
    }

    [Fact]
    public void StageViolations_AServerMessageTooEarlyIsRefused_AndTheServersRefusalOfOneIsShown()
    {
        // A roster that arrives during the login stage is refused by the client itself.
        var roster = new InboundFrame(NetworkMessageId.CharacterList, PrivoRa.Tests.Shared.Wire.Bytes(new CharacterListMessage([]).Write));
        Assert.Throws<InvalidDataException>(() => Call("ProcessServerFrame", 1L, roster, 0L, 0L));

        // Sending a start request during the login stage makes the server refuse it; the reason is
        // shown and the login becomes unavailable.
        Get<LoginNetworkClient>("_networkClient").Send(ProtocolFrame.Encode(NetworkMessageId.StartGameRequest, new StartGameRequestMessage(1, false).Write));
        PumpUntil(() => MessageShown() is not null);
        Assert.Contains("StartGameRequest is not accepted in stage Login", MessageShown());
        Assert.False(_scene.LoginAvailable);
    }

    /// <summary>A new form on the current server, connected and showing the login screen.</summary>
    private void Open()
    {
        // Wire builds the scenes and windows as InitializeClient does and returns the login scene.
        _form = new MainForm();
        _scene = StandInForm.Wire(_form, _graphics, _audio, _server.Port);
        // Saved accounts are prepared before connecting, so the picker can be open when the login
        // screen appears.
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => Get<bool>("_networkReady"));
    }

    /// <summary>Closes the form, which disposes its connection.</summary>
    private void Close() => _form.Dispose();

    /// <summary>The same form connects to a new stand-in started with these flags.</summary>
    private void Restart(params string[] flags)
    {
        _server.Dispose();
        _server = new StandInServer(flags);
        // Waits until the form has noticed that the old server has gone.
        PumpUntil(() => !Get<bool>("_networkReady"));
        Get<LoginNetworkClient>("_networkClient").Dispose();
        // The new port goes into the settings as well as into the new client, so that later
        // reconnections use it.
        Set("_settings", Get<ClientSettings>("_settings") with { ServerPort = _server.Port });
        Set("_networkClient", new LoginNetworkClient("127.0.0.1", _server.Port));
        while (Get<ApplicationMessageBox>("_messageBox").IsOpen) Get<ApplicationMessageBox>("_messageBox").Acknowledge(_scene.Viewport);
        Call("BeginConnection");
    }

    private void NameCharacter(SelectScene select, string name)
    {
        select.Handle(_graphics.Ui, TextCommand.SelectAll, false);
        select.Handle(_graphics.Ui, TextCommand.Backspace, false);
        select.Input(name);
        Perform(SelectionAction.ConfirmCreateCharacter);
    }

    private void SignIn(string account, string password)
    {
        _scene.RestoreCredentials(account, password, true);
        Perform(LoginAction.Login);
    }

    /// <summary>Types into the focused field and each following one; null skips a field.</summary>
    private void Type(params string?[] values)
    {
        for (var index = 0; index < values.Length; index++)
        {
            // Each value after the first moves the focus to the next field first.
            if (index > 0) _scene.FocusNext(false);
            if (values[index] is { } value) _scene.Input(value);
        }
    }

    /// <summary>Replaces the text of the open panel's first field and of the ones after it.</summary>
    private void Replace(params string[] values)
    {
        var panel = Get<object>(_scene, _scene.AccountDialogOpen ? "_accountDialogPanel" : "_accountCreationPanel");
        // SetFocus is private, so focus on the first field is set by reflection.
        panel.GetType().GetMethod("SetFocus", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(panel, [0]);
        for (var index = 0; index < values.Length; index++)
        {
            if (index > 0) _scene.FocusNext(false);
            // Select-all followed by backspace empties the field before the value is typed.
            _scene.Handle(_graphics, TextCommand.SelectAll, false);
            _scene.Handle(_graphics, TextCommand.Backspace, false);
            _scene.Input(values[index]);
        }
    }

    private void Pump()
    {
        // The same private steps a frame runs: read the network, send any waiting sign-in, finish
        // entering selection and reconnect when due.
        Call("ProcessNetwork");
        Call("SendPendingAuthentication");
        Call("TryCompleteSelectionEntry");
        Call("RetryConnectionWhenDue");
    }

    private void PumpUntil(Func<bool> done)
    {
        // At most 1500 rounds of 10 ms of sleep each, with the condition checked before every
        // round.
        for (var wait = 0; wait < 1500 && !done(); wait++)
        {
            Pump();
            Thread.Sleep(10);
        }
        Assert.True(done(), "The client did not get there.");
    }

    /// <summary>
    /// The form's Perform takes a nullable action, so the value is boxed as T?.
    /// </summary>
    private void Perform<T>(T action) where T : struct => Call("Perform", (T?)action);

    private LoginStatus Status()
    {
        // The status comes from whichever panel is open, with the account dialog checked first.
        if (_scene.AccountDialogOpen) return Get<LoginStatus>(Get<object>(_scene, "_accountDialogPanel"), "_statusValue");
        if (_scene.AccountCreationOpen) return Get<LoginStatus>(Get<object>(_scene, "_accountCreationPanel"), "_statusValue");
        return Get<LoginStatus>(Get<object>(_scene, "_loginPanel"), "_loginStatus");
    }

    /// <summary>
    /// The active scene's ToString gives the names compared here, such as "Login", "Select" and
    /// "Game".
    /// </summary>
    private string Scene() => Get<object>("_activeScene").ToString();

    private IReadOnlyList<SelectionCharacter> Roster() => Get<IReadOnlyList<SelectionCharacter>>(Get<SelectScene>("_selectScene"), "_characters");

    private static string CreationStatus(SelectScene select) => Get<string>(Get<object>(select, "_characterCreationPanel"), "_status");

    private string? MessageShown()
    {
        // Null when no message is open.
        var current = Get<object?>(Get<ApplicationMessageBox>("_messageBox"), "_current");
        return (string?)current?.GetType().GetProperty("Body")!.GetValue(current);
    }

    private object? Call(string name, params object?[] arguments) => StandInForm.Call(_form, name, arguments);

    private T Get<T>(string name) => Get<T>(_form, name);

    private void Set(string name, object value) => StandInForm.Set(_form, name, value);

    private static T Get<T>(object owner, string name) => StandInForm.Get<T>(owner, name);
}
