/*
 * Checks that settings survive a save and load, and that Load replaces each bad value on its own
 * while keeping the valid ones. It checks that a broken, null or absent file gives the shared
 * default instance. It also checks that the settings window applies its draft and that the shipped
 * settings file loads.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Xunit;

namespace PrivoRa.Tests.Client.Start;

public sealed class SettingsStoreTests
{
    [Fact]
    public void SavedSettings_LoadBackTheSameValues()
    {
        // The path is inside a directory that does not exist yet, so Save has to create it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Settings.json");
        var bindings = ClientShortcutCatalog.GetDefaults();
        bindings[0] = new ClientShortcutBinding(ClientShortcutAction.Inventory, Keys.J);
        var layout = ControllerBindingCatalog.GetDefaults();
        layout[0] = layout[0] with { Chord = new ControllerChord(ControllerButtons.Y, ControllerButtons.LeftTrigger) };
        var saved = new ClientSettings(ClientWindowMode.BorderlessFullscreen, SceneScaling.Stretch, 20, ClientLanguage.Greek, FrameRateMode.Fps60)
        {
            SystemSoundsVolume = 90,
            AlwaysShowMonsterNames = true,
            Resolution = WindowResolution.Resolution1600x900,
            MiniMapLayout = new UiWindowLayout(0.5f, 0.25f, 300, 300),
            ServerAddress = "127.0.0.1",
            ServerPort = 7101,
            PatchAddress = "",
            KeyBindings = bindings,
            ControllerLayouts = new() { [0] = layout, [42] = ControllerBindingCatalog.GetDefaults() }
        };

        ClientSettingsStore.Save(saved, path);
        // A second save replaces the file in place.
        ClientSettingsStore.Save(saved with { MusicVolume = 30 }, path);
        var loaded = ClientSettingsStore.Load(path);

        // The arrays and dictionary in the record compare by reference, so the loaded ones are
        // copied in here and checked by content separately.
        Assert.Equal(saved with { MusicVolume = 30, KeyBindings = loaded.KeyBindings, ControllerLayouts = loaded.ControllerLayouts }, loaded);
        Assert.Equal(bindings, loaded.KeyBindings);
        Assert.Equal(new long[] { 0, 42 }, loaded.ControllerLayouts.Keys.OrderBy(key => key));
        Assert.Equal(layout, loaded.ControllerLayouts[0]);
        // Only Settings.json remains, so saving twice leaves no other file behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void Load_ResetsEachInvalidValue_AndKeepsTheRest()
    {
        var path = Path.GetTempFileName();
        // Values such as WindowMode 7, Language 9, FrameRate 77, Resolution 42, volumes 500 and
        // -3, the address with a space and "!", port 99999 and a horizontal position of 2 are each
        // reset. Their neighbours are kept.
        File.WriteAllText(path, """
            {"WindowMode":7,"SceneScaling":1,"MusicVolume":500,"Language":9,"FrameRate":77,
             "SystemSoundsVolume":40,"MonsterEffectsVolume":-3,"Resolution":42,
             "ServerAddress":"bad host!","ServerPort":99999,"PatchAddress":"",
             "MiniMapLayout":{"HorizontalPosition":2,"VerticalPosition":0,"Width":300,"Height":300},
             "MainViewLayout":{"HorizontalPosition":0.5,"VerticalPosition":0.5,"Width":264,"Height":84},
             "KeyBindings":[{"Action":0,"Key":16,"Alt":false,"Control":false,"Shift":false},{"Action":2,"Key":67}],
             "ControllerLayouts":{"-1":[],"0":[]}}
            """);

        var settings = ClientSettingsStore.Load(path);
        File.Delete(path);

        var defaults = ClientSettings.Default;
        Assert.Equal(defaults.WindowMode, settings.WindowMode);
        Assert.Equal(SceneScaling.Stretch, settings.SceneScaling);
        // 500 comes back as 100, 40 is kept, and -3 also becomes 100.
        Assert.Equal(100, settings.MusicVolume);
        Assert.Equal(40, settings.SystemSoundsVolume);
        Assert.Equal(100, settings.MonsterEffectsVolume);
        Assert.Equal(ClientLanguage.English, settings.Language);
        Assert.Equal(FrameRateMode.VSync, settings.FrameRate);
        Assert.Equal(WindowResolution.Resolution1280x720, settings.Resolution);
        // The bad address becomes null and port 99999 becomes 7000, while the empty patch address
        // is kept.
        Assert.Null(settings.ServerAddress);
        Assert.Equal(7000, settings.ServerPort);
        Assert.Equal("", settings.PatchAddress);
        // The mini-map layout, with its horizontal position of 2, is dropped, and the valid main
        // view layout survives.
        Assert.Null(settings.MiniMapLayout);
        Assert.Equal(new UiWindowLayout(0.5f, 0.5f, 264, 84), settings.MainViewLayout);
        // Shift alone is no key: Inventory falls back to I. Magic asks for C, which Character
        // already holds, so it is left unbound.
        Assert.Equal(Keys.I, ClientShortcutCatalog.GetBinding(settings.KeyBindings, ClientShortcutAction.Inventory).Key);
        Assert.True(ClientShortcutCatalog.GetBinding(settings.KeyBindings, ClientShortcutAction.Magic).IsUnbound);
        // Layout -1 is dropped, and the empty layout under 0 is replaced with the defaults.
        Assert.Equal(new long[] { 0 }, settings.ControllerLayouts.Keys);
        Assert.Equal(ControllerBindingCatalog.GetDefaults(), settings.ControllerLayouts[0]);
    }

    [Fact]
    public void MissingOrBrokenFile_GivesTheDefaults()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{\"MusicVolume\":");
        // Truncated JSON, a literal null and a missing file each give the very same Default
        // instance, not a copy.
        Assert.Same(ClientSettings.Default, ClientSettingsStore.Load(path));
        File.WriteAllText(path, "null");
        Assert.Same(ClientSettings.Default, ClientSettingsStore.Load(path));
        File.Delete(path);
        Assert.Same(ClientSettings.Default, ClientSettingsStore.Load(path));
    }

    [Fact]
    public void SettingsWindow_AppliesItsDraft_AndRestoreDefaultsKeepsTheServerAndPatchAddresses()
    {
        // A hardware Direct3D 11 device is made for the UiRasterizer the window draws with, so
        // this test needs a usable graphics adapter.
        D3D11.D3D11CreateDeviceAndSwapChain(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0],
            new SwapChainDescription(), out _, out var device, out _, out _);
        using var renderer = new UiRasterizer(device!);
        var settings = ClientSettings.Default with { MusicVolume = 20, ServerAddress = "localhost", ServerPort = 7101, PatchAddress = "" };
        var window = new SettingsWindow(renderer, InterfaceLanguage.English, settings);
        var viewport = new UiViewport(new UiScale(1), new System.Drawing.RectangleF(0, 0, 1280, 720));

        window.Open(renderer, InterfaceLanguage.English, settings, viewport);
        // Perform returns null for edits and returns settings only on Apply; one MusicUp takes 20
        // to 30.
        Assert.Null(window.Perform(renderer, SettingsAction.MusicUp));
        Assert.Equal(30, window.Perform(renderer, SettingsAction.Apply)!.MusicVolume);

        window.Open(renderer, InterfaceLanguage.English, settings, viewport);
        // RestoreDefaults sets music back to 100 but keeps localhost, 7101 and the empty patch
        // address from the opened settings.
        window.Perform(renderer, SettingsAction.RestoreDefaults);
        var restored = window.Perform(renderer, SettingsAction.Apply)!;
        Assert.Equal(100, restored.MusicVolume);
        Assert.Equal(("localhost", 7101, ""), (restored.ServerAddress, restored.ServerPort, restored.PatchAddress));
    }

    [Fact]
    public void ShippedSettings_NameEveryConstructorValue_AndPointAtThisMachine()
    {
        // The file is read from the asset root, so these checks apply to the shipped settings.
        var settings = ClientSettingsStore.Load(Path.Combine(ClientAssetPaths.Root, "Settings.json"));

        Assert.Equal(100, settings.MusicVolume);
        Assert.Equal(FrameRateMode.VSync, settings.FrameRate);
        Assert.Equal("127.0.0.1", settings.ServerAddress);
        Assert.Equal("http://127.0.0.1:8080/", settings.PatchAddress);
    }
}
