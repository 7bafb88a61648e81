namespace PrivoRa.Client.UserInterface;

/// <summary>
/// What the player chose in an in-game confirmation dialog.
/// </summary>
internal enum GameConfirmationAction
{
    Cancel,
    ConfirmLogout,
    ConfirmQuit,
    ConfirmReincarnation,
    DeclineReincarnation,
    ConfirmGuildInvite,
    DeclineGuildInvite,
    ConfirmGroupInvite,
    DeclineGroupInvite,
    ConfirmTradeInvite,
    DeclineTradeInvite,
    ConfirmMountSpending,
    ConfirmGemUse,
    ConfirmOilUse,
    ConfirmItemRefine,
    ConfirmItemDrop,
    ConfirmTradeAmount,
}

/// <summary>
/// The question an in-game confirmation dialog asks.
/// </summary>
internal enum GameConfirmationKind
{
    Logout,
    Quit,
    Reincarnation,
    GuildInvite,
    GroupInvite,
    TradeInvite,
    MountSpending,
    GemUse,
    OilUse,
    ItemRefine,
}

/// <summary>
/// The buttons of the item quantity dialog.
/// </summary>
internal enum ItemDropDialogAction
{
    Minimum,
    DecreaseTen,
    Decrease,
    Increase,
    IncreaseTen,
    Maximum,
    Confirm,
    Cancel,
}
