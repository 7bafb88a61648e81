namespace PrivoRa.Client.UserInterface;

/// <summary>
/// What a control of the settings window changes or asks for.
/// </summary>
internal enum SettingsAction
{
    DisplayMode,
    SceneScaling,
    BackgroundSound,
    SmoothMovement,
    SendDiagnosticReports,
    ShowMagicBar,
    ControllerEnabled,
    DoorReentryProtection,
    AlwaysShowMonsterNames,
    AlwaysShowPlayerNames,
    AlwaysShowNpcNames,
    AlwaysShowFloorItemNames,
    MusicDown,
    MusicUp,
    SystemSoundsDown,
    SystemSoundsUp,
    MonsterEffectsDown,
    MonsterEffectsUp,
    PlayerEffectsDown,
    PlayerEffectsUp,
    ControllerBindings,
    KeyBindings,
    DownloadAll,
    RestoreDefaults,
    Apply,
    Cancel,
}

/// <summary>
/// The pages of the settings window.
/// </summary>
internal enum SettingsTab
{
    General,
    Sound,
    Game,
}

/// <summary>
/// What a button of the key bindings window does.
/// </summary>
internal enum KeyBindingsCommand
{
    Capture,
    Clear,
    Reset,
    ResetAll,
    Save,
    Cancel,
}
