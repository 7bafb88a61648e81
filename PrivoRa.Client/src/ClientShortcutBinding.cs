/*
 * One keyboard shortcut with modifiers; Keys.None marks an action without a key.
 */
namespace PrivoRa.Client;

internal sealed record ClientShortcutBinding(
    ClientShortcutAction Action,
    Keys Key,
    bool Alt = false,
    bool Control = false,
    bool Shift = false)
{
    public bool IsUnbound => Key == Keys.None;
}
