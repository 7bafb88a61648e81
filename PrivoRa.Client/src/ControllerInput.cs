/*
 * Defines value types pairing a controller button with modifier buttons, unbound when the button
 * is None, and a command with optional shortcut and magic targets.
 */
using System.Windows.Forms;

namespace PrivoRa.Client;

internal readonly record struct ControllerChord(ControllerButtons Button, ControllerButtons Modifiers = ControllerButtons.None)
{
    public bool IsUnbound => Button == ControllerButtons.None;
}

internal readonly record struct ControllerTarget(
    ControllerCommand Command,
    ClientShortcutAction Shortcut = ClientShortcutAction.Inventory,
    PrivoRa.Shared.MagicType Magic = PrivoRa.Shared.MagicType.None);
