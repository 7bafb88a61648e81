using PrivoRa.Shared;

namespace PrivoRa.Client;

internal enum ControllerCommand { Attack, Interact, SecondaryClick, PreviousTarget, NextTarget, Shortcut, Spell }

/// <summary>
/// Bits 10 and 11 are left unused; values are combinable masks, so a state holds several buttons at
/// once.
/// </summary>
[Flags]
internal enum ControllerButtons : uint
{
    None = 0, Up = 1 << 0, Down = 1 << 1, Left = 1 << 2, Right = 1 << 3, Start = 1 << 4, Back = 1 << 5,
    LeftStick = 1 << 6, RightStick = 1 << 7, LeftShoulder = 1 << 8, RightShoulder = 1 << 9, A = 1 << 12,
    B = 1 << 13, X = 1 << 14, Y = 1 << 15, LeftTrigger = 1 << 16, RightTrigger = 1 << 17
}

internal enum ClientWindowMode { Windowed, BorderlessFullscreen }
internal enum SceneScaling { PreserveAspectRatio, Stretch }

/// <summary>
/// Named rates equal their frames per second, so the value can be used as a target rate directly; 0
/// and -1 are the special cases with no cap and vertical sync.
/// </summary>
internal enum FrameRateMode
{
    Unlimited = 0,
    Fps30 = 30, Fps60 = 60, Fps120 = 120, Fps144 = 144, Fps240 = 240,
    VSync = -1
}

/// <summary>
/// Belt slots are declared consecutively, so slot n can be reached by offsetting from BeltSlot1.
/// </summary>
internal enum ClientShortcutAction
{
    Inventory, Character, Magic, Belt, Storage, Mount, DropFilter, Map, Bestiary, Marketplace,
    Trade, Group, Guild, AutoSettings, Tickets, PatchNotes, Settings, Menu, AutoHunting,
    AttackMode, PetMode, RadarExpand, PickUp, BeltSlot1, BeltSlot2, BeltSlot3, BeltSlot4,
    BeltSlot5, BeltSlot6, BeltSlot7, BeltSlot8, BeltSlot9, BeltSlot10, CharacterSelect, ExitGame,
    Mailbox, MountToggle, AutoRun, Companion, Rankings, GameStore, HideInterface, Screenshot
}

internal enum ClientShortcutGroup { Menus, Gameplay, Belt, System }
internal enum ClientShortcutRepeatPolicy { PressOnce, Repeat, PressAndRelease }
internal enum ClientLanguage { English, Arabic, Japanese, SimplifiedChinese, Greek }

internal enum WindowResolution
{
    Resolution1280x720,
    Resolution1600x900,
    Resolution1920x1080,
    Resolution2560x1440,
    Resolution3840x2160
}
