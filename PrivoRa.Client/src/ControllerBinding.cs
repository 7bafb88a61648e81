/*
 * Pairs a controller command target with a button chord, builds the default bindings, validates
 * targets and chords, merges saved bindings with the defaults, and renders chords as text.
 * GetDefaults gives five fixed commands plus one binding per client shortcut. Normalize keeps only
 * saved bindings that pass both IsValid overloads and lays them over the defaults, then adds saved
 * spell bindings. Each chord ends up held by one binding, and the earliest binding in that order
 * keeps it. Format and FormatHud turn a chord into a label.
 */
using System.Linq;
using PrivoRa.Shared;

namespace PrivoRa.Client;

internal sealed record ControllerBinding(ControllerTarget Target, ControllerChord Chord);

internal static class ControllerBindingCatalog
{
    /// <summary>
    /// Mask of buttons that may act as modifiers; a chord with any modifier bit outside it fails
    /// IsValid.
    /// </summary>
    public const ControllerButtons Modifiers =
        ControllerButtons.LeftStick | ControllerButtons.LeftTrigger | ControllerButtons.RightTrigger;

    /// <summary>
    /// Buttons allowed as a chord's main button. Order matters: GetDefaults indexes from position 6
    /// (Up) to reach the four directions for belt slots.
    /// </summary>
    public static readonly ControllerButtons[] Buttons =
    [
        ControllerButtons.A,
        ControllerButtons.B,
        ControllerButtons.X,
        ControllerButtons.Y,
        ControllerButtons.LeftShoulder,
        ControllerButtons.RightShoulder,
        ControllerButtons.Up,
        ControllerButtons.Right,
        ControllerButtons.Down,
        ControllerButtons.Left,
        ControllerButtons.Back,
        ControllerButtons.RightStick
    ];

    public static ControllerBinding[] GetDefaults()
    {
        var bindings = new List<ControllerBinding>
        {
            new(new(ControllerCommand.Attack), new(ControllerButtons.X)),
            new(new(ControllerCommand.Interact), new(ControllerButtons.A)),
            new(new(ControllerCommand.SecondaryClick), new(ControllerButtons.RightStick)),
            new(new(ControllerCommand.PreviousTarget), new(ControllerButtons.LeftShoulder)),
            new(new(ControllerCommand.NextTarget), new(ControllerButtons.RightShoulder))
        };
        foreach (var shortcut in ClientShortcutCatalog.GetDefaults())
        {
            // Shortcut actions not listed here start with the default chord and keep it unless
            // they are belt slots.
            var chord = shortcut.Action switch
            {
                ClientShortcutAction.Inventory => new ControllerChord(ControllerButtons.Back),
                ClientShortcutAction.Menu => new ControllerChord(ControllerButtons.B),
                ClientShortcutAction.PickUp => new ControllerChord(ControllerButtons.Y),
                _ => default
            };
            if (ClientShortcutCatalog.TryGetBeltSlot(shortcut.Action, out var slot))
            {
                // Slot % 4 picks Up, Right, Down or Left, and the slot range picks the modifier.
                // Slot 0 gives Up alone, slot 5 gives LeftTrigger+Right, and slot 9 gives
                // RightTrigger+Right.
                chord = new(Buttons[6 + slot % 4], slot switch
                {
                    >= 8 => ControllerButtons.RightTrigger,
                    >= 4 => ControllerButtons.LeftTrigger,
                    _ => ControllerButtons.None
                });
            }
            bindings.Add(new(new(ControllerCommand.Shortcut, shortcut.Action, MagicType.None), chord));
        }
        return [.. bindings];
    }
    /// <summary>
    /// The fields a command doesn't use must hold fixed values. Shortcut needs no magic, Spell
    /// needs Shortcut left at Inventory, and other commands need both Inventory and MagicType.None.
    /// An undefined command is rejected first.
    /// </summary>
    public static bool IsValid(ControllerTarget target)
    {
        if (!Enum.IsDefined(target.Command))
        {
            return false;
        }
        return target.Command switch
        {
            ControllerCommand.Shortcut =>
                Enum.IsDefined(target.Shortcut) && target.Magic == MagicType.None,
            ControllerCommand.Spell =>
                target.Magic != MagicType.None && Enum.IsDefined(target.Magic) &&
                target.Shortcut == ClientShortcutAction.Inventory,
            _ => target.Shortcut == ClientShortcutAction.Inventory &&
                target.Magic == MagicType.None
        };
    }

    /// <summary>
    /// An unbound chord must carry no modifiers. A bound chord needs a button from Buttons and
    /// modifiers only from the Modifiers mask.
    /// </summary>
    public static bool IsValid(ControllerChord chord) =>
        chord.IsUnbound ? chord.Modifiers == ControllerButtons.None :
        Buttons.Contains(chord.Button) && (chord.Modifiers & ~Modifiers) == 0;

    public static ControllerBinding[] Normalize(IEnumerable<ControllerBinding>? bindings)
    {
        // OfType drops null entries and invalid bindings are discarded. If a target appears twice,
        // its last occurrence wins. Null input yields an empty dictionary, so only defaults
        // remain.
        var saved = bindings?
            .OfType<ControllerBinding>()
            .Where(binding => IsValid(binding.Target) && IsValid(binding.Chord))
            .GroupBy(binding => binding.Target)
            .ToDictionary(group => group.Key, group => group.Last())
            ?? [];
        var used = new HashSet<ControllerChord>();
        // Order decides chord ownership: default targets come first, each replaced by its saved
        // binding if one exists, then saved spells. If a saved Interact takes X and Attack keeps
        // its default X, Attack comes earlier and keeps X, while Interact gets the default chord.
        return GetDefaults()
            .Select(binding => saved.GetValueOrDefault(binding.Target, binding))
            .Concat(saved.Values.Where(binding => binding.Target.Command == ControllerCommand.Spell))
            .Select(binding => binding.Chord.IsUnbound || used.Add(binding.Chord)
                ? binding
                : binding with { Chord = default })
            .ToArray();
    }

    /// <summary>
    /// Modifiers always print in the order LT, RT, LS, so LeftTrigger+RightTrigger+Up gives
    /// "LT+RT+Up".
    /// </summary>
    public static string Format(ControllerChord chord) =>
        chord.IsUnbound ? "Unbound" :
        (chord.Modifiers.HasFlag(ControllerButtons.LeftTrigger) ? "LT+" : "")
        + (chord.Modifiers.HasFlag(ControllerButtons.RightTrigger) ? "RT+" : "")
        + (chord.Modifiers.HasFlag(ControllerButtons.LeftStick) ? "LS+" : "")
        + ButtonLabel(chord.Button);

    /// <summary>
    /// Buttons not listed fall back to their enum name, so A prints as "A".
    /// </summary>
    public static string ButtonLabel(ControllerButtons button) => button switch
    {
        ControllerButtons.LeftShoulder => "LB",
        ControllerButtons.RightShoulder => "RB",
        ControllerButtons.Up => "Up",
        ControllerButtons.Right => "Right",
        ControllerButtons.Down => "Down",
        ControllerButtons.Left => "Left",
        ControllerButtons.Back => "View",
        ControllerButtons.RightStick => "RS",
        _ => button.ToString()
    };

    public static string FormatHud(ControllerChord chord)
    {
        var value = Format(chord);
        // Splits at the last '+', so "LT+RT+Up" becomes "LT+RT" over "Up". A label with no '+',
        // such as "Unbound" or "X", stays on one line.
        var split = value.LastIndexOf('+');
        return split < 0 ? value : $"{value[..split]}\n{value[(split + 1)..]}";
    }
}
