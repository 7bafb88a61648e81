/*
 * Holds the client's preferences as an immutable record. Five core choices are positional, and the
 * rest are init-only properties with their own defaults, so a `with` copy can change one setting
 * and keep the others. Default supplies the baseline. Nullable layouts and addresses stay null
 * until set, and ResolveServerAddress falls back on the address constants when none is stored.
 */
using System.Text.Json.Serialization;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;

namespace PrivoRa.Client;

internal sealed record ClientSettings(
    ClientWindowMode WindowMode,
    SceneScaling SceneScaling,
    int MusicVolume,
    ClientLanguage Language,
    FrameRateMode FrameRate)
{
    public const string DefaultPatchAddress = "https://download.game.example/";
    public const string DefaultServerAddress = "play.game.example";
    public const string DevelopmentServerAddress = "127.0.0.1";
    public const int DefaultServerPort = 7000;

    /// <summary>
    /// Only the positional values are given here. Init properties keep their initializers, so
    /// volumes are 100, SmoothMovement is true and BackgroundSound is false.
    /// </summary>
    public static ClientSettings Default { get; } = new(
        ClientWindowMode.Windowed,
        SceneScaling.PreserveAspectRatio,
        100,
        ClientLanguage.English,
        FrameRateMode.VSync);

    public int SystemSoundsVolume { get; init; } = 100;

    public int MonsterEffectsVolume { get; init; } = 100;

    public int PlayerEffectsVolume { get; init; } = 100;

    public bool BackgroundSound { get; init; }

    public bool SmoothMovement { get; init; } = true;

    public bool ControllerEnabled { get; init; } = true;

    /// <summary>
    /// Each instance starts with its own empty dictionary. Record `with` copies are shallow, so a
    /// copy shares this dictionary reference.
    /// </summary>
    public Dictionary<long, ControllerBinding[]> ControllerLayouts { get; init; } = [];

    public bool SendDiagnosticReports { get; init; } = true;

    public bool DoorReentryProtection { get; init; } = true;

    public bool AlwaysShowMonsterNames { get; init; }

    public bool AlwaysShowPlayerNames { get; init; }

    public bool AlwaysShowNpcNames { get; init; }

    public bool AlwaysShowFloorItemNames { get; init; }

    public WindowResolution Resolution { get; init; }

    public UiWindowLayout? MiniMapLayout { get; init; }

    public UiWindowLayout? MainViewLayout { get; init; }

    public UiWindowLayout? MonsterTargetLayout { get; init; }

    public UiWindowLayout? BeltLayout { get; init; }

    public UiWindowLayout? MagicBarLayout { get; init; }

    public bool ShowMagicBar { get; init; } = true;

    public UiWindowLayout? InventoryLayout { get; init; }

    public UiWindowLayout? EquipmentLayout { get; init; }

    public UiWindowLayout? StorageLayout { get; init; }

    public UiWindowLayout? BestiaryLayout { get; init; }

    public UiWindowLayout? MapWindowLayout { get; init; }

    public UiWindowLayout? MagicWindowLayout { get; init; }

    public UiWindowLayout? ChatOverlayLayout { get; init; }

    public string? PatchAddress { get; init; }

    public string? ServerAddress { get; init; }

    public int ServerPort { get; init; } = DefaultServerPort;

    /// <summary>
    /// GetDefaults runs for every new instance unless an init value replaces it.
    /// </summary>
    public ClientShortcutBinding[] KeyBindings { get; init; } = ClientShortcutCatalog.GetDefaults();

    /// <summary>
    /// Built anew on each access from the four name flags. JsonIgnore keeps it out of serialized
    /// output, so the flags are stored once.
    /// </summary>
    [JsonIgnore]
    public WorldNameDisplay WorldNames => new(
        AlwaysShowMonsterNames,
        AlwaysShowPlayerNames,
        AlwaysShowNpcNames,
        AlwaysShowFloorItemNames);

    /// <summary>
    /// A stored ServerAddress wins whenever it is non-null. For example, with ServerAddress null
    /// and development true, this returns DevelopmentServerAddress.
    /// </summary>
    public string ResolveServerAddress(bool development)
        => ServerAddress ?? (development ? DevelopmentServerAddress : DefaultServerAddress);
}
