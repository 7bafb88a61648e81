namespace PrivoRa.Client.UserInterface;

/// <summary>
/// What a button, key or dialog of the character selection screen asks the client to do.
/// </summary>
internal enum SelectionAction
{
    StartGame,
    CreateCharacter,
    ConfirmCreateCharacter,
    CancelCreateCharacter,
    DeleteCharacter,
    ConfirmDeleteCharacter,
    CancelDeleteCharacter,
    ConfirmCharacterTakeover,
    CancelCharacterTakeover,
    PatchNotes,
    Settings,
    LogOut,
    ExitGame,
}

/// <summary>
/// The status line of the selection panel.
/// </summary>
internal enum SelectionStatus
{
    None,
    EnteringGame,
    CharacterInUse,
    CharacterUnavailable,
    StartPointUnavailable,
    ActionsDisabled,
}

/// <summary>
/// The screen edge a selection side panel is placed against.
/// </summary>
internal enum SelectionPanelSide
{
    Left,
    Right,
}
