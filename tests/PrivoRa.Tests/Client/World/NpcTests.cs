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
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Tests.Client.Login;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Talking to the stand-in's NPC on map 0 and using its services, through MainForm and GameScene
/// as the program joins them: a click on the NPC, presses on the windows' own buttons (found where
/// the windows drew them), each request sent by ProcessGameAction and each reply taken by
/// ProcessServerFrame.
/// </summary>
[Collection(nameof(LoginProfile))]
public sealed class NpcTests : IDisposable
{
    private readonly GraphicsDevice _graphics = new(0, new Size(1280, 720));
    private readonly AudioDevice _audio = new();
    private readonly StandInServer _server = new();
    private readonly MainForm _form = new();
    private GameScene _scene = null!;

    public void Dispose()
    {
        _server.Dispose();
        _form.Dispose();
        _audio.Dispose();
        _graphics.Dispose();
    }

    /// <summary>A form connected to the stand-in, signed in, with a new character in the game on map 0.</summary>
    private void EnterGame(string account)
    {
        var settings = Get<ClientSettings>("_settings") with { ServerAddress = "127.0.0.1", ServerPort = _server.Port, Language = ClientLanguage.English };
        var language = InterfaceLanguage.English;
        Set("_settings", settings);
        Set("_networkClient", new LoginNetworkClient("127.0.0.1", _server.Port));
        Set("_graphicsDevice", _graphics);
        Set("_audioDevice", _audio);
        Set("_mapTextureCache", new MapTextureCache(_graphics, ClientAssetPaths.DataDirectory));
        var login = new LoginScene(_graphics, _audio, new Size(1280, 720), language, false);
        Set("_loginScene", login);
        Set("_settingsWindow", new SettingsWindow(_graphics.Ui, language, settings));
        Set("_keyBindingsWindow", new KeyBindingsWindow(_graphics.Ui, language));
        Set("_patchNotesWindow", new PatchNotesWindow(_graphics.Ui, language));
        Set("_rankingWindow", new RankingWindow(_graphics.Ui, language));
        Set("_observationControls", new ObservationControls(_graphics.Ui, language));
        Set("_messageBox", new ApplicationMessageBox(_graphics.Ui, language));
        Set("_downloadOverlay", new DownloadOverlay(_graphics.Ui, language));
        Call("PrepareSavedAccounts");
        Call("BeginConnection");
        PumpUntil(() => Get<bool>("_networkReady"));
        using (var other = new Connection(_server)) other.SignIn(account);
        login.RestoreCredentials(account, "password1", true);
        Call("Perform", (LoginAction?)LoginAction.Login);
        PumpUntil(() => Get<object>("_activeScene").ToString() == "Select");
        var select = Get<SelectScene>("_selectScene");
        select.OpenCharacterCreation();
        select.Handle(_graphics.Ui, TextCommand.SelectAll, false);
        select.Handle(_graphics.Ui, TextCommand.Backspace, false);
        select.Input("Nina");
        Call("Perform", (SelectionAction?)SelectionAction.ConfirmCreateCharacter);
        PumpUntil(() => Get<IReadOnlyList<SelectionCharacter>>(select, "_characters").Count == 1);
        Call("Perform", (SelectionAction?)SelectionAction.StartGame);
        PumpUntil(() => Get<object>("_activeScene").ToString() == "Game");
        _scene = Get<GameScene>("_gameScene");
        PumpUntil(() => Objects().OfType<NpcObject>().Any());
    }

    private IReadOnlyList<MapObject> Objects() => Get<List<MapObject>>(_scene, "_objects");

    private void Pump()
    {
        Call("ProcessNetwork");
        Call("ProcessGameAction", _scene.Update(ClientFrameTime.Capture(), true, false, false, false));
        _scene.Draw(_graphics);
    }

    private void PumpUntil(Func<bool> done)
    {
        for (var wait = 0; wait < 1500 && !done(); wait++)
        {
            if (_scene is null) Call("ProcessNetwork"); else Pump();
            Thread.Sleep(10);
        }
        Assert.True(done(), "The client did not get there.");
    }

    /// <summary>A left click at a point of the interface, as the window's mouse events pass it to the scene.</summary>
    private void Click(PointF logical)
    {
        _scene.PointerDown(MouseButtons.Left, Point.Round(_scene.Viewport.Scale.ToPhysical(logical)), 1, false, false, false);
        _scene.PointerUp(MouseButtons.Left);
    }

    /// <summary>Clicks the middle of the button a window drew last for this action (and item).</summary>
    private void Press(GameFloatingWindow window, string action, long itemId = 0)
    {
        var area = ((IEnumerable)Get<object>(window, "_hitAreas")).Cast<object>().First(value =>
            Property(value, "Action").ToString() == action && (itemId == 0 || (long)Property(value, "ItemId") == itemId));
        var local = (RectangleF)Property(area, "LocalBounds");
        Click(new PointF(window.Bounds.Left + local.Left + local.Width / 2, window.Bounds.Top + local.Top + local.Height / 2));
    }

    private static object Property(object owner, string name) => owner.GetType().GetProperty(name)!.GetValue(owner)!;

    private object? Call(string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(method => method.Name == name && method.GetParameters().Length == arguments.Length
                && method.GetParameters().Zip(arguments, (parameter, argument) => argument is null
                    || (Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType).IsInstanceOfType(argument)).All(match => match));
        try { return method.Invoke(_form, arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    private T Get<T>(string name) => Get<T>(_form, name);

    private void Set(string name, object value) => Field(_form.GetType(), name).SetValue(_form, value);

    private static T Get<T>(object owner, string name) => (T)Field(owner.GetType(), name).GetValue(owner)!;

    private static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? Field(type.BaseType!, name);
}
