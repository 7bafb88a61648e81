/*
 * Drives MainForm's handling of external sign-in through its non-public methods and fields by
 * reflection. A test uses a real login scene, plus a network client and loopback server where it
 * needs them. Each test sets the form's private state and calls the method the form would run on a
 * message. It then reads back the scene's status, the account dialog and the form's pending flags.
 * PATH points at an empty temporary folder, so a browser can be started only if a test writes one
 * there. The last test checks the three sign-in messages on the wire, apart from the form.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using PrivoRa.Tests.Client.Rankings;
using Xunit;

namespace PrivoRa.Tests.Client.ExternalLogin;

/// <summary>
/// xUnit runs no test of this collection alongside any other test. This matters because these tests
/// change the process-wide PATH.
/// </summary>
[CollectionDefinition(nameof(BrowserStart), DisableParallelization = true)]
public sealed class BrowserStart;

/// <summary>
/// The client's answer to ExternalLoginResponse, through MainForm's own methods on a form whose
/// window is never created, with the login scene built as InitializeClient builds it. The browser
/// is started through xdg-open under Mono on Linux, so each test chooses what PATH finds there.
/// </summary>
[Collection(nameof(BrowserStart))]
public sealed class ExternalLoginResultTests : IDisposable
{
    /// <summary>
    /// An https address on the loopback host, the kind of address the client accepts with
    /// OpenBrowser.
    /// </summary>
    private const string Address = "https://127.0.0.1:7443/signin/0123456789abcdef0123456789abcdef";
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly LoginScene _scene;
    private readonly MainForm _form;
    private readonly string _bin = Path.Combine(Path.GetTempPath(), "privora-browser-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read before the constructor replaces PATH, and restored in Dispose.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public ExternalLoginResultTests()
    {
        // A form installs the Windows Forms context on this thread, whose queue no loop empties here.
        var context = SynchronizationContext.Current;
        _form = new MainForm();
        SynchronizationContext.SetSynchronizationContext(context);
        // The scene goes into the form's private _loginScene field by reflection, where the
        // methods under test look for it.
        _scene = new LoginScene(_graphics, _audio, new Size(1280, 720), InterfaceLanguage.English, false);
        Field(_form, "_loginScene").SetValue(_form, _scene);
        Directory.CreateDirectory(_bin);
        // PATH now holds only the empty folder, so no xdg-open is found unless a test writes one
        // there.
        Environment.SetEnvironmentVariable("PATH", _bin);
    }

    public void Dispose()
    {
        // PATH is restored first, so a failure later in Dispose still leaves the next test the
        // real PATH.
        Environment.SetEnvironmentVariable("PATH", _path);
        _form.Dispose();
        _scene.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
        Directory.Delete(_bin, true);
    }

    [Theory]
    [InlineData(ExternalLoginResult.Failed, nameof(LoginStatus.ExternalFailed))]
    [InlineData(ExternalLoginResult.Unavailable, nameof(LoginStatus.ExternalUnavailable))]
    [InlineData(ExternalLoginResult.EmailRequired, nameof(LoginStatus.ProviderEmailRequired))]
    [InlineData(ExternalLoginResult.RegistrationDisabled, nameof(LoginStatus.RegistrationDisabled))]
    public void Refusal_EndsTheAttempt_WithItsStatus(ExternalLoginResult result, string status)
    {
        // The pending flags and the open dialog stand for an attempt already under way, which each
        // refusal must end.
        Set("_authenticationPending", true);
        Set("_browserSignInPending", true);
        _scene.OpenAccountDialog(AccountDialogKind.BrowserSignIn);

        Respond(result, SignInProvider.Discord, "");

        Assert.Equal(status, Status().ToString());
        Assert.False(_scene.AccountDialogOpen);
        Assert.False(Get<bool>("_browserSignInPending"));
        Assert.False(Get<bool>("_authenticationPending"));
        // The form keeps the provider from the response even though the attempt failed.
        Assert.Equal(SignInProvider.Discord, Get<SignInProvider>("_externalProvider"));
    }

    [Fact]
    public async Task OpenBrowser_HandsTheAddressToTheBrowser_AndCancellingFromTheDialogEndsIt_LeavingTheStatusAsItWas()
    {
        var opened = Path.Combine(_bin, "opened");
        // A script named xdg-open that writes its first argument to the file opened, so the test
        // sees exactly what the form passed on. chmod then makes the script executable.
        File.WriteAllText(Path.Combine(_bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        using (var chmod = System.Diagnostics.Process.Start("/bin/chmod", $"+x \"{_bin}/xdg-open\""))
            chmod.WaitForExit();
        // The provider button on a connected login form that shows an earlier attempt's status.
        using var server = new LoopbackServer();
        var network = new LoginNetworkClient("127.0.0.1", server.Port);
        Set("_networkClient", network);
        network.Connect();
        // Polls up to 500 times at 10 ms for the TransportConnected event before moving the
        // connection to the login stage.
        for (var wait = 0; wait < 500 && !(network.TryDequeue(out var connected) && connected is TransportConnected); wait++)
            Thread.Sleep(10);
        network.SetStage(ConnectionStage.Login);
        Set("_networkReady", true);
        // A status from an earlier attempt, which cancelling must leave in place.
        _scene.SetStatus(LoginStatus.IncorrectPassword);
        Call("StartProviderLogin", SignInProvider.Google);
        // Starting the provider login sends ExternalLoginRequest to the server before any response
        // is handled.
        Assert.Equal(NetworkMessageId.ExternalLoginRequest, server.Receive().MessageId);
        // Read now so that the same port can be tried again after the cancel.
        var callback = (string)Call("BrowserCallbackUri");

        // The query with an escaped space and the fragment show that the address reaches the
        // browser unchanged.
        Respond(ExternalLoginResult.OpenBrowser, SignInProvider.Google, Address + "?next=a%20b#x");

        Assert.True(_scene.AccountDialogOpen);
        Assert.Equal(AccountDialogKind.BrowserSignIn, _scene.AccountDialogKind);
        Assert.True(Get<bool>("_browserSignInPending"));
        // The script runs in its own process, so the test waits up to 100 times 50 ms for its file
        // to appear.
        for (var wait = 0; wait < 100 && !File.Exists(opened); wait++) await Task.Delay(50);
        Assert.Equal(Address + "?next=a%20b#x", File.ReadAllText(opened));

        Call("Perform", (LoginAction?)LoginAction.CancelAccountDialog);

        Assert.False(_scene.AccountDialogOpen);
        Assert.False(Get<bool>("_browserSignInPending"));
        Assert.Null(Get<ExternalLoginBrowserSession?>("_externalBrowserSession"));
        Assert.Equal(LoginStatus.IncorrectPassword, Status());
        using var client = new System.Net.Sockets.TcpClient();
        // Cancelling also disposed the browser session, so its port no longer accepts connections.
        await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => client.ConnectAsync("127.0.0.1", new Uri(callback).Port));
    }

    [Fact]
    public void OpenBrowser_WithNoBrowserToStart_CancelsTheAttempt()
    {
        // With only the empty folder on PATH, starting the browser fails, and the form ends the
        // attempt with ExternalFailed.
        Respond(ExternalLoginResult.OpenBrowser, SignInProvider.Google, Address);

        Assert.False(_scene.AccountDialogOpen);
        Assert.False(Get<bool>("_browserSignInPending"));
        Assert.Equal(LoginStatus.ExternalFailed, Status());
    }

    [Theory]
    [InlineData("http://127.0.0.1:7443/signin/1")]
    [InlineData("https://user@127.0.0.1:7443/signin/1")]
    [InlineData("/signin/1")]
    public void OpenBrowser_RefusesAnAddressThatIsNotPlainHttps(string address)
    {
        // Plain http, user information before the host, and a relative address are each refused
        // with InvalidDataException, which Call rethrows unwrapped. The dialog never opens.
        Assert.Throws<InvalidDataException>(() => Respond(ExternalLoginResult.OpenBrowser, SignInProvider.Google, address));
        Assert.False(_scene.AccountDialogOpen);
    }

    [Fact]
    public void SavedLogin_KeepsTheProviderCredential_AndFillsTheAccount()
    {
        // Calling BrowserCallbackUri gives the form a browser session, which the saved login must
        // then close.
        Call("BrowserCallbackUri");
        Set("_browserSignInPending", true);
        _scene.OpenAccountDialog(AccountDialogKind.BrowserSignIn);

        Call("ReceiveSavedLogin", new SavedLoginMessage(SignInProvider.Discord, "dora@example.com", "token"));

        // The provider, account and token are kept together as the credential, and the account
        // also fills the scene's account field.
        Assert.Equal(new ExternalLoginCredential(SignInProvider.Discord, "dora@example.com", "token"), Get<ExternalLoginCredential?>("_externalCredential"));
        Assert.Equal("dora@example.com", _scene.Account);
        Assert.False(_scene.AccountDialogOpen);
        Assert.Null(Get<ExternalLoginBrowserSession?>("_externalBrowserSession"));
    }

    [Fact]
    public void Messages_CarryBothButtonsProviders_AndRefusePassword()
    {
        // Each message type is written and read back for both providers that the buttons offer.
        // The Password provider is then refused by every reader.
        foreach (var provider in new[] { SignInProvider.Google, SignInProvider.Discord })
        {
            Assert.Equal(provider, ExternalLoginRequestMessage.Read(Bytes(new ExternalLoginRequestMessage(provider, "http://127.0.0.1:5000/signin/" + new string('A', 64)).Write)).Provider);
            Assert.Equal(provider, ExternalLoginResponseMessage.Read(Bytes(new ExternalLoginResponseMessage(ExternalLoginResult.OpenBrowser, provider, Address).Write)).Provider);
            Assert.Equal(provider, SavedLoginMessage.Read(Bytes(new SavedLoginMessage(provider, "a@example.com", "token").Write)).Provider);
        }
        Assert.Throws<InvalidDataException>(() => ExternalLoginRequestMessage.Read(Bytes(new ExternalLoginRequestMessage(SignInProvider.Password, "http://127.0.0.1:5000/signin/" + new string('A', 64)).Write)));
        Assert.Throws<InvalidDataException>(() => ExternalLoginResponseMessage.Read(Bytes(new ExternalLoginResponseMessage(ExternalLoginResult.Failed, SignInProvider.Password, "").Write)));
        Assert.Throws<InvalidDataException>(() => SavedLoginMessage.Read(Bytes(new SavedLoginMessage(SignInProvider.Password, "a@example.com", "token").Write)));
    }

    private void Respond(ExternalLoginResult result, SignInProvider provider, string detail) =>
        Call("ProcessExternalLoginResponse", new ExternalLoginResponseMessage(result, provider, detail));

    /// <summary>The status of the topmost panel, the one that LoginScene.SetStatus writes.</summary>
    private LoginStatus Status() => _scene.AccountDialogOpen
        ? Read<LoginStatus>(Read<object>(_scene, "_accountDialogPanel"), "_statusValue")
        : Read<LoginStatus>(Read<object>(_scene, "_loginPanel"), "_loginStatus");

    /// <summary>
    /// Finds the non-public method by name and by the runtime types of the arguments. A boxed
    /// LoginAction? loses its nullable type, so GetType would give LoginAction and miss Perform's
    /// LoginAction? parameter; that type is therefore given by hand. Any exception the method
    /// throws is unwrapped from TargetInvocationException, so tests can assert on its real type.
    /// </summary>
    private object Call(string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null,
            arguments.Select(argument => name == "Perform" ? typeof(LoginAction?) : argument!.GetType()).ToArray(), null)!;
        try { return method.Invoke(_form, arguments)!; }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    private T Get<T>(string name) => Read<T>(_form, name);

    private void Set(string name, object value) => Field(_form, name).SetValue(_form, value);

    private static T Read<T>(object owner, string name) => (T)Field(owner, name).GetValue(owner)!;

    /// <summary>
    /// GetField on the runtime type finds only private fields declared on that type itself, not
    /// those of a base class.
    /// </summary>
    private static FieldInfo Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Serialises a message with the shared Wire helper, so Read sees exactly the bytes that Write
    /// produced.
    /// </summary>
    private static byte[] Bytes(Action<PacketWriter> write) => PrivoRa.Tests.Shared.Wire.Bytes(write);
}
