/*
 * Holds the fixed table of default keyboard shortcuts and rebuilds any configured binding list
 * into a complete set with no shared chords, in the same order as the defaults. Normalize keeps
 * the last valid entry for each action and falls back to the default otherwise. It then unbinds
 * any later action whose chord an earlier action already took. TryResolve and HasDuplicate work
 * over such a list by comparing key-and-modifier chords. The remaining helpers sort actions into
 * groups and repeat policies, decide which bindings may fire while text is being typed, and turn
 * bindings into display labels.
 */
using System.Text;
using System.Windows.Forms;

namespace PrivoRa.Client;

internal static class ClientShortcutCatalog
{
    /// <summary>
    /// Order matters here: Normalize returns bindings in this order, and when two actions end up on
    /// the same chord, the earlier one keeps it. Each action appears exactly once, which GetDefault
    /// relies on. Keys that differ only by modifier, such as M, Alt+M and Shift+M, count as
    /// distinct chords.
    /// </summary>
    private static readonly ClientShortcutBinding[] Defaults =
    [
        Bind(ClientShortcutAction.Inventory, Keys.I),
        Bind(ClientShortcutAction.Character, Keys.C),
        Bind(ClientShortcutAction.Magic, Keys.K),
        Bind(ClientShortcutAction.Belt, Keys.Z),
        Bind(ClientShortcutAction.Storage, Keys.S),
        Bind(ClientShortcutAction.Companion, Keys.U),
        Bind(ClientShortcutAction.Mount, Keys.M, alt: true),
        Bind(ClientShortcutAction.DropFilter, Keys.F),
        Bind(ClientShortcutAction.Map, Keys.M),
        Bind(ClientShortcutAction.Bestiary, Keys.H),
        Bind(ClientShortcutAction.Marketplace, Keys.E),
        Bind(ClientShortcutAction.Mailbox, Keys.Oemcomma),
        Bind(ClientShortcutAction.Trade, Keys.T),
        Bind(ClientShortcutAction.Group, Keys.P),
        Bind(ClientShortcutAction.Guild, Keys.G),
        Bind(ClientShortcutAction.Rankings, Keys.R),
        Bind(ClientShortcutAction.AutoSettings, Keys.A, alt: true),
        Bind(ClientShortcutAction.Tickets, Keys.T, alt: true),
        Bind(ClientShortcutAction.PatchNotes, Keys.N),
        Bind(ClientShortcutAction.Settings, Keys.O),
        Bind(ClientShortcutAction.Menu, Keys.Escape),
        Bind(ClientShortcutAction.AutoHunting, Keys.A),
        Bind(ClientShortcutAction.AttackMode, Keys.H, control: true),
        Bind(ClientShortcutAction.PetMode, Keys.A, control: true),
        Bind(ClientShortcutAction.RadarExpand, Keys.B),
        Bind(ClientShortcutAction.PickUp, Keys.Tab),
        Bind(ClientShortcutAction.MountToggle, Keys.M, shift: true),
        Bind(ClientShortcutAction.AutoRun, Keys.D),
        Bind(ClientShortcutAction.BeltSlot1, Keys.D1),
        Bind(ClientShortcutAction.BeltSlot2, Keys.D2),
        Bind(ClientShortcutAction.BeltSlot3, Keys.D3),
        Bind(ClientShortcutAction.BeltSlot4, Keys.D4),
        Bind(ClientShortcutAction.BeltSlot5, Keys.D5),
        Bind(ClientShortcutAction.BeltSlot6, Keys.D6),
        Bind(ClientShortcutAction.BeltSlot7, Keys.D7),
        Bind(ClientShortcutAction.BeltSlot8, Keys.D8),
        Bind(ClientShortcutAction.BeltSlot9, Keys.D9),
        Bind(ClientShortcutAction.BeltSlot10, Keys.D0),
        Bind(ClientShortcutAction.CharacterSelect, Keys.X, alt: true),
        Bind(ClientShortcutAction.ExitGame, Keys.Q, alt: true),
        Bind(ClientShortcutAction.GameStore, Keys.Y),
        Bind(ClientShortcutAction.HideInterface, Keys.U, control: true),
        Bind(ClientShortcutAction.Screenshot, Keys.Pause)
    ];

    /// <summary>
    /// The spread creates a new array, so callers can reorder or replace entries without altering
    /// the shared Defaults table.
    /// </summary>
    public static ClientShortcutBinding[] GetDefaults() => [.. Defaults];

    public static ClientShortcutBinding[] Normalize(IEnumerable<ClientShortcutBinding>? bindings)
    {
        // OfType drops null entries and Enum.IsDefined drops undefined action values. Grouping and
        // then taking Last lets a later entry for an action override an earlier one: for [Map=K,
        // Map=J], Map maps to J.
        var configured = (bindings ?? [])
            .OfType<ClientShortcutBinding>()
            .Where(binding => Enum.IsDefined(binding.Action))
            .GroupBy(binding => binding.Action)
            .ToDictionary(group => group.Key, group => group.Last()) ?? [];

        // Records the chords already claimed, so the first action in Defaults order that uses a
        // chord keeps it.
        var used = new HashSet<ShortcutChord>();
        // The result always has one entry per action in Defaults, in the same order. Configured
        // entries for actions not listed in Defaults are ignored.
        var normalized = new ClientShortcutBinding[Defaults.Length];

        for (var index = 0; index < Defaults.Length; index++)
        {
            var fallback = Defaults[index];
            // If the last configured entry is invalid, the default is used, not an earlier
            // configured entry for the same action.
            var candidate = configured.TryGetValue(fallback.Action, out var value) && IsValid(value)
                ? value
                : fallback;

            // Unbound entries never claim a chord, so any number of actions may be unbound. On a
            // clash, the later action is unbound. For example, if Inventory is configured to M,
            // Inventory keeps M and Map, which comes later, becomes unbound even though M is its
            // default.
            if (!candidate.IsUnbound && !used.Add(ShortcutChord.From(candidate)))
                candidate = Unbound(candidate.Action);

            normalized[index] = candidate;
        }

        return normalized;
    }

    public static ClientShortcutBinding GetDefault(ClientShortcutAction action)
    {
        // Single throws if the action has no default entry.
        return Defaults.Single(binding => binding.Action == action);
    }

    public static ClientShortcutBinding GetBinding(IReadOnlyList<ClientShortcutBinding> bindings, ClientShortcutAction action)
    {
        // First throws when the action is missing. A list built by Normalize holds every action in
        // Defaults.
        return bindings.First(binding => binding.Action == action);
    }

    public static bool TryResolve(IReadOnlyList<ClientShortcutBinding> bindings, KeyEventArgs key, out ClientShortcutAction action)
    {
        // The first match in list order wins. Modifiers must match exactly, so Ctrl+Shift+H does
        // not resolve to AttackMode's Ctrl+H.
        foreach (var binding in bindings)
        {
            if (!Matches(binding, key))
                continue;

            action = binding.Action;
            return true;
        }

        action = default;
        return false;
    }

    public static bool HasDuplicate(IReadOnlyList<ClientShortcutBinding> bindings, ClientShortcutBinding candidate, out ClientShortcutBinding conflict)
    {
        if (!candidate.IsUnbound)
        {
            var chord = ShortcutChord.From(candidate);
            foreach (var binding in bindings)
            {
                // The candidate's own action is skipped, so rebinding an action to the chord it
                // already has is not a conflict. An unbound candidate never conflicts.
                if (binding.Action == candidate.Action || binding.IsUnbound || ShortcutChord.From(binding) != chord)
                    continue;

                conflict = binding;
                return true;
            }
        }

        // Callers must check the return value, because conflict is null whenever it is false.
        conflict = null!;
        return false;
    }

    public static ClientShortcutGroup GetGroup(ClientShortcutAction action)
    {
        // Any action value not listed in one of these groups throws.
        return action switch
        {
            ClientShortcutAction.Inventory or ClientShortcutAction.Character or ClientShortcutAction.Magic or ClientShortcutAction.Belt
                or ClientShortcutAction.Storage or ClientShortcutAction.Companion or ClientShortcutAction.Mount or ClientShortcutAction.DropFilter
                or ClientShortcutAction.Map or ClientShortcutAction.Bestiary or ClientShortcutAction.Marketplace or ClientShortcutAction.Mailbox
                or ClientShortcutAction.Trade or ClientShortcutAction.Group or ClientShortcutAction.Guild or ClientShortcutAction.Rankings
                or ClientShortcutAction.AutoSettings or ClientShortcutAction.Tickets or ClientShortcutAction.PatchNotes
                or ClientShortcutAction.Settings or ClientShortcutAction.Menu or ClientShortcutAction.GameStore => ClientShortcutGroup.Menus,
            ClientShortcutAction.AutoHunting or ClientShortcutAction.AttackMode or ClientShortcutAction.PetMode or ClientShortcutAction.RadarExpand
                or ClientShortcutAction.PickUp or ClientShortcutAction.MountToggle or ClientShortcutAction.AutoRun => ClientShortcutGroup.Gameplay,
            ClientShortcutAction.BeltSlot1 or ClientShortcutAction.BeltSlot2 or ClientShortcutAction.BeltSlot3 or ClientShortcutAction.BeltSlot4
                or ClientShortcutAction.BeltSlot5 or ClientShortcutAction.BeltSlot6 or ClientShortcutAction.BeltSlot7 or ClientShortcutAction.BeltSlot8
                or ClientShortcutAction.BeltSlot9 or ClientShortcutAction.BeltSlot10 => ClientShortcutGroup.Belt,
            ClientShortcutAction.CharacterSelect or ClientShortcutAction.ExitGame
                or ClientShortcutAction.HideInterface or ClientShortcutAction.Screenshot => ClientShortcutGroup.System,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
    }

    public static ClientShortcutRepeatPolicy GetRepeatPolicy(ClientShortcutAction action)
    {
        // PickUp repeats while held, belt slots react to both press and release, and every other
        // action fires once per press.
        return action switch
        {
            ClientShortcutAction.PickUp => ClientShortcutRepeatPolicy.Repeat,
            ClientShortcutAction.BeltSlot1 or ClientShortcutAction.BeltSlot2 or ClientShortcutAction.BeltSlot3 or ClientShortcutAction.BeltSlot4
                or ClientShortcutAction.BeltSlot5 or ClientShortcutAction.BeltSlot6 or ClientShortcutAction.BeltSlot7 or ClientShortcutAction.BeltSlot8
                or ClientShortcutAction.BeltSlot9 or ClientShortcutAction.BeltSlot10 => ClientShortcutRepeatPolicy.PressAndRelease,
            _ => ClientShortcutRepeatPolicy.PressOnce
        };
    }

    public static bool TryGetBeltSlot(ClientShortcutAction action, out int slot)
    {
        // Treats the ten enum values starting at BeltSlot1 as slots 0 to 9, so BeltSlot3 gives 2.
        // For other actions, slot still receives the raw offset, but the method returns false.
        slot = action - ClientShortcutAction.BeltSlot1;
        return slot is >= 0 and < 10;
    }

    public static bool IsSafeDuringTextEntry(ClientShortcutAction action, ClientShortcutBinding binding)
    {
        // Screenshot bound to Pause passes with or without modifiers.
        if (action == ClientShortcutAction.Screenshot && binding.Key == Keys.Pause)
            return true;
        // Only these five actions can pass the remaining checks. A plain or Shift-only binding
        // never passes.
        if (action is not (ClientShortcutAction.AttackMode or ClientShortcutAction.CharacterSelect or ClientShortcutAction.ExitGame
            or ClientShortcutAction.HideInterface or ClientShortcutAction.Screenshot))
            return false;
        // With Alt held, the binding passes whatever the key is.
        if (binding.Alt)
            return true;
        // Control passes except on A, C, V and X, the common text-editing chords. The default
        // Ctrl+H for AttackMode passes, but AttackMode rebound to Ctrl+C does not.
        return binding.Control && binding.Key is not (Keys.A or Keys.C or Keys.V or Keys.X);
    }

    public static bool IsBindableKey(Keys key)
    {
        // None means unbound, so it is accepted.
        if (key == Keys.None)
            return true;
        // Rejects values that carry modifier bits or that are not a named Keys member.
        if ((key & Keys.KeyCode) != key || !Enum.IsDefined(key))
            return false;

        // Excludes mouse buttons, the modifier keys themselves, Backspace, Enter, Space, Delete,
        // the Windows and Apps keys, Sleep, and the whole range from LShiftKey through the
        // browser, volume, media and launch keys.
        return key is not (
            Keys.Modifiers or Keys.LButton or Keys.RButton or Keys.MButton or Keys.XButton1 or Keys.XButton2 or Keys.Back or Keys.Enter
            or Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.Space or Keys.Delete or
            (>= Keys.LWin and <= Keys.Apps) or Keys.Sleep or
            (>= Keys.LShiftKey and <= Keys.LaunchApplication2) or
            Keys.ProcessKey or Keys.Packet or Keys.KeyCode);
    }

    public static string Format(ClientShortcutBinding binding)
    {
        // Modifiers always appear in the order Ctrl, Alt, Shift, so a Ctrl+H binding formats as
        // "Ctrl+H".
        if (binding.IsUnbound)
            return "Unbound";

        var parts = new List<string>(4);
        if (binding.Control)
            parts.Add("Ctrl");
        if (binding.Alt)
            parts.Add("Alt");
        if (binding.Shift)
            parts.Add("Shift");
        parts.Add(FormatKey(binding.Key));
        return string.Join('+', parts);
    }

    public static string FormatCompact(ClientShortcutBinding binding)
    {
        // Unbound yields an empty string. Modifiers shrink to single letters, so Alt+M gives "A+M"
        // and Ctrl+C gives "C+C".
        if (binding.IsUnbound)
            return string.Empty;

        var parts = new List<string>(4);
        if (binding.Control)
            parts.Add("C");
        if (binding.Alt)
            parts.Add("A");
        if (binding.Shift)
            parts.Add("S");
        parts.Add(FormatKey(binding.Key));
        return string.Join('+', parts);
    }

    private static bool IsValid(ClientShortcutBinding binding)
    {
        // None is valid only without modifiers. A modifier-only binding is therefore rejected, and
        // Normalize keeps the default.
        if (binding.Key == Keys.None)
            return !binding.Alt && !binding.Control && !binding.Shift;

        return IsBindableKey(binding.Key);
    }

    private static bool Matches(ClientShortcutBinding binding, KeyEventArgs key)
    {
        // Unbound entries never match. All three modifier flags must equal the event's flags, so
        // extra held modifiers prevent a match.
        return !binding.IsUnbound &&
            binding.Key == key.KeyCode &&
            binding.Alt == key.Alt &&
            binding.Control == key.Control &&
            binding.Shift == key.Shift;
    }

    private static ClientShortcutBinding Bind(
        ClientShortcutAction action,
        Keys key = Keys.None,
        bool alt = false,
        bool control = false,
        bool shift = false)
    {
        return new ClientShortcutBinding(action, key, alt, control, shift);
    }

    /// <summary>
    /// Used by Normalize to replace the later of two clashing bindings while keeping its action.
    /// </summary>
    private static ClientShortcutBinding Unbound(ClientShortcutAction action) => new(action, Keys.None, false, false, false);

    /// <summary>
    /// Record equality compares the key and modifiers only, not the action, so the HashSet and !=
    /// checks treat bindings of different actions on the same chord as equal.
    /// </summary>
    private readonly record struct ShortcutChord(Keys Key, bool Alt, bool Control, bool Shift)
    {
        public static ShortcutChord From(ClientShortcutBinding binding) => new(binding.Key, binding.Alt, binding.Control, binding.Shift);
    }

    /// <summary>
    /// Digit-row and OEM punctuation keys show their printed symbol. Any other key falls back to
    /// its enum name split into words, so NumPad5 shows as "Num Pad5".
    /// </summary>
    private static string FormatKey(Keys key) => key switch
    {
        Keys.D0 => "0",
        Keys.D1 => "1",
        Keys.D2 => "2",
        Keys.D3 => "3",
        Keys.D4 => "4",
        Keys.D5 => "5",
        Keys.D6 => "6",
        Keys.D7 => "7",
        Keys.D8 => "8",
        Keys.D9 => "9",
        Keys.Oemtilde => "`",
        Keys.OemMinus => "-",
        Keys.Oemplus => "=",
        Keys.OemOpenBrackets => "[",
        Keys.OemCloseBrackets => "]",
        Keys.OemPipe => "\\",
        Keys.OemSemicolon => ";",
        Keys.OemQuotes => "'",
        Keys.Oemcomma => ",",
        Keys.OemPeriod => ".",
        Keys.OemQuestion => "/",
        Keys.Escape => "Esc",
        Keys.Tab => "Tab",
        _ => SplitPascalCase(key.ToString())
    };

    /// <summary>
    /// Inserts a space before every uppercase letter after the first. Runs of capitals are
    /// therefore split letter by letter, and "ABc" becomes "A Bc".
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        var builder = new StringBuilder(value.Length + 4);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (index > 0 && char.IsUpper(character))
                builder.Append(' ');
            builder.Append(character);
        }
        return builder.ToString();
    }
}
