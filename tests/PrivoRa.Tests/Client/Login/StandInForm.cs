using System.Drawing;
using System.Reflection;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;

namespace PrivoRa.Tests.Client.Login;

/// <summary>
/// The client's main form without its window, given the services and login-scene windows that
/// InitializeClient gives it and pointed at the stand-in game server, and reached through its
/// private members as the tests drive it.
/// </summary>
internal static class StandInForm
{
    /// <summary>Wires the form for the stand-in on this port, in English; returns its login scene.</summary>
    public static LoginScene Wire(MainForm form, GraphicsDevice graphics, AudioDevice audio, int port)
    {
        var language = InterfaceLanguage.English;
        var settings = Get<ClientSettings>(form, "_settings") with { ServerAddress = "127.0.0.1", ServerPort = port, Language = ClientLanguage.English };
        var login = new LoginScene(graphics, audio, new Size(1280, 720), language, false);
        Set(form, "_settings", settings);
        Set(form, "_networkClient", new LoginNetworkClient("127.0.0.1", port));
        Set(form, "_graphicsDevice", graphics);
        Set(form, "_audioDevice", audio);
        Set(form, "_mapTextureCache", new MapTextureCache(graphics, ClientAssetPaths.DataDirectory));
        Set(form, "_loginScene", login);
        Set(form, "_settingsWindow", new SettingsWindow(graphics.Ui, language, settings));
        Set(form, "_keyBindingsWindow", new KeyBindingsWindow(graphics.Ui, language));
        Set(form, "_patchNotesWindow", new PatchNotesWindow(graphics.Ui, language));
        Set(form, "_rankingWindow", new RankingWindow(graphics.Ui, language));
        Set(form, "_observationControls", new ObservationControls(graphics.Ui, language));
        Set(form, "_messageBox", new ApplicationMessageBox(graphics.Ui, language));
        Set(form, "_downloadOverlay", new DownloadOverlay(graphics.Ui, language));
        return login;
    }

    /// <summary>Calls the form's private method of this name whose parameters take the arguments.</summary>
    public static object? Call(MainForm form, string name, params object?[] arguments)
    {
        var method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(method => method.Name == name && method.GetParameters().Length == arguments.Length
                && method.GetParameters().Zip(arguments, (parameter, argument) => argument is null
                    || (Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType).IsInstanceOfType(argument)).All(match => match));
        try { return method.Invoke(form, arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    public static T Get<T>(object owner, string name) => (T)Field(owner.GetType(), name).GetValue(owner)!;

    public static void Set(object owner, string name, object value) => Field(owner.GetType(), name).SetValue(owner, value);

    private static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? Field(type.BaseType!, name);
}
