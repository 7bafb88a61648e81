/*
 * Holds the display text for a settings window (tab names, section headings, option labels, choice
 * values and button captions) as one immutable positional record, so the whole set can be passed
 * around as a single value.
 */
namespace PrivoRa.Client.UserInterface;

/// <summary>
/// Arguments bind by position, so callers must supply all the strings in this declared order. Two
/// instances are equal when every string matches.
/// </summary>
internal sealed record SettingsWindowText(
    string Title,
    string GeneralTab,
    string SoundTab,
    string GameTab,
    string DisplayHeading,
    string InterfaceHeading,
    string PlaybackHeading,
    string EffectsHeading,
    string MovementHeading,
    string NameLabelsHeading,
    string DisplayMode,
    string Resolution,
    string Windowed,
    string BorderlessFullscreen,
    string SceneScaling,
    string PreserveAspectRatio,
    string StretchToFill,
    string MusicVolume,
    string SystemSounds,
    string MonsterSoundEffects,
    string PlayerSoundEffects,
    string BackgroundSound,
    string SmoothMovement,
    string DoorReentryProtection,
    string AlwaysShowMonsterNames,
    string AlwaysShowPlayerNames,
    string AlwaysShowNpcNames,
    string AlwaysShowFloorItemNames,
    string On,
    string Off,
    string Language,
    string FrameRate,
    string VSync,
    string Unlimited,
    string RestoreDefaults,
    string Apply,
    string Cancel,
    string DownloadAll);
