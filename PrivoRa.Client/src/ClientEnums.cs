/*
 * Declares the client's option and input enumerations: controller commands, window, scaling and
 * frame-rate modes, shortcut actions and their groups and repeat policies, languages and window
 * resolutions.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client;

internal enum ControllerCommand { Attack, Interact, SecondaryClick, PreviousTarget, NextTarget, Shortcut, Spell }

internal enum ClientWindowMode { Windowed, BorderlessFullscreen }
internal enum SceneScaling { PreserveAspectRatio, Stretch }

internal enum FrameRateMode
{
    /// <summary>
    /// Except for the two special modes, each value equals its frames-per-second cap. Zero means
    /// Unlimited and -1 means VSync.
    /// </summary>
    Unlimited = 0,
    Fps30 = 30, Fps60 = 60, Fps120 = 120, Fps144 = 144, Fps240 = 240,
    VSync = -1
}

internal enum ClientShortcutAction
{
    Inventory, Character, Magic, Belt, Storage, Mount, DropFilter, Map, Bestiary, Marketplace,
    Trade, Group, Guild, AutoSettings, Tickets, PatchNotes, Settings, Menu, AutoHunting,
    /// <summary>
    /// BeltSlot1 to BeltSlot10 are declared in order, one action per belt slot.
    /// </summary>
    AttackMode, PetMode, RadarExpand, PickUp, BeltSlot1, BeltSlot2, BeltSlot3, BeltSlot4,
    BeltSlot5, BeltSlot6, BeltSlot7, BeltSlot8, BeltSlot9, BeltSlot10, CharacterSelect, ExitGame,
    Mailbox, MountToggle, AutoRun, Companion, Rankings, GameStore, HideInterface, Screenshot
}

internal enum ClientShortcutGroup { Menus, Gameplay, Belt, System }
internal enum ClientShortcutRepeatPolicy { PressOnce, Repeat, PressAndRelease }
internal enum ClientLanguage { English, Arabic, Japanese, SimplifiedChinese, Greek }

internal enum WindowResolution
{
    /// <summary>
    /// Members run from smallest to largest resolution.
    /// </summary>
    Resolution1280x720,
    Resolution1600x900,
    Resolution1920x1080,
    Resolution2560x1440,
    Resolution3840x2160
}
