namespace PrivoRa.Client.Scenes;

/// <summary>
/// The commands of the game menu (Esc). The shortcuts reuse most of them, so a key and a menu
/// button open a window the same way; Upgrade and PvpRecord are reached only through the menu.
/// </summary>
internal enum GameMenuAction
{
    Inventory,
    Character,
    Storage,
    Magic,
    Map,
    DropFilter,
    Companion,
    Mount,
    Bestiary,
    Upgrade,
    PvpRecord,
    Marketplace,
    GameStore,
    Mail,
    Trade,
    Group,
    Guild,
    AutoSettings,
    Tickets,
    Rankings,
    Settings,
    PatchNotes,
    HideInterface,
    CharacterSelect,
    ExitGame
}
