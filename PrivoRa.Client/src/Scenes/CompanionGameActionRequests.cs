/*
 * Wraps companion, mount and magic networking messages from the shared library, one message per
 * sealed record, as GameActionRequest values so code that accepts the base type can carry any of
 * them.
 */
namespace PrivoRa.Client.Scenes;

using PrivoRa.Shared.Networking;

/// <summary>
/// As a record, two instances compare equal when their Message values are equal under the message
/// type's own Equals.
/// </summary>
internal sealed record CompanionOpenGameActionRequest(CompanionOpenMessage Message) : GameActionRequest;

internal sealed record CompanionUnlockGameActionRequest(CompanionUnlockMessage Message) : GameActionRequest;

internal sealed record CompanionSelectGameActionRequest(CompanionSelectMessage Message) : GameActionRequest;

internal sealed record CompanionAdoptGameActionRequest(CompanionAdoptMessage Message) : GameActionRequest;

internal sealed record CompanionAppearanceGameActionRequest(CompanionAppearanceMessage Message) : GameActionRequest;

/// <summary>
/// Wraps CompanionRerollRequestMessage, the only wrapped type here with Request in its name.
/// </summary>
internal sealed record CompanionRerollGameActionRequest(CompanionRerollRequestMessage Message) : GameActionRequest;

/// <summary>
/// The mount requests start here.
/// </summary>
internal sealed record MountEquipGameActionRequest(MountEquipMessage Message) : GameActionRequest;

internal sealed record MountToggleGameActionRequest(MountToggleMessage Message) : GameActionRequest;

/// <summary>
/// The magic requests start here and run to the end.
/// </summary>
internal sealed record MagicOpenGameActionRequest(MagicOpenMessage Message) : GameActionRequest;

internal sealed record MagicPreferenceChangeGameActionRequest(MagicPreferenceChangeMessage Message) : GameActionRequest;

internal sealed record MagicAttackToggleGameActionRequest(MagicAttackToggleMessage Message) : GameActionRequest;
