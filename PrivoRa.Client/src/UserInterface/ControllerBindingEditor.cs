/*
 * Edits controller bindings over a working array. The normalized bindings are extended with an
 * unbound entry for each listed spell that has none, so every spell gets a row. Rows begin with a
 * mode header, and a spells header is added before each run of spell bindings. Clear and Reset
 * both go through BindController, which validates the chord and rejects a chord already used by
 * another target. Save passes a copy to the callback.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal sealed class ControllerBindingEditor : BindingEditorModel
{
    private ControllerBinding[] _bindings;
    private readonly Action<ControllerBinding[]> _save;

    public ControllerBindingEditor(IEnumerable<ControllerBinding> bindings,
        IReadOnlyList<(MagicType Magic, string Name)> spells, InterfaceLanguage language,
        Action<ControllerBinding[]> save, bool character)
    {
        var values = ControllerBindingCatalog.Normalize(bindings).ToList();
        // Adds an unbound binding with the default chord for each spell that has no binding with
        // this target.
        foreach (var (spell, _) in spells)
        {
            var target = new ControllerTarget(ControllerCommand.Spell, ClientShortcutAction.Inventory, spell);
            if (!values.Any(binding => binding.Target == target))
                values.Add(new ControllerBinding(target, default));
        }
        _bindings = values.ToArray();
        _save = save;
        var rows = new List<BindingEditorRow>
        {
            new(character
                ? "This character · Select a binding, then press a button"
                : "Default layout · Enter the game to assign spells", null),
        };
        for (var i = 0; i < _bindings.Length; i++)
        {
            var target = _bindings[i].Target;
            // If a spell is not listed, FirstOrDefault yields a default tuple with a null Name, so
            // the "(not learned)" text is used. Any command not handled here throws.
            var label = target.Command switch
            {
                ControllerCommand.Shortcut => language.GetKeyBindingName(target.Shortcut),
                ControllerCommand.Spell => spells.FirstOrDefault(spell => spell.Magic == target.Magic).Name
                    ?? $"{target.Magic} (not learned)",
                ControllerCommand.Attack => "Attack (hold)",
                ControllerCommand.Interact => "Interact / click",
                ControllerCommand.SecondaryClick => "Right-click",
                ControllerCommand.PreviousTarget => "Previous target",
                ControllerCommand.NextTarget => "Next target",
                _ => throw new InvalidOperationException(),
            };
            // Inserts the spells header at the first spell binding and again wherever spells
            // resume after another command.
            if (target.Command == ControllerCommand.Spell && (i == 0 || _bindings[i - 1].Target.Command != ControllerCommand.Spell))
                rows.Add(new BindingEditorRow("Spells · Independent of keyboard shortcuts", null));
            rows.Add(new BindingEditorRow(null, i, label));
        }
        Rows = [.. rows];
    }

    public override string Title => "Controller bindings";
    public override bool Controller => true;
    public override BindingEditorRow[] Rows { get; }
    public override string Label(int action) => ControllerBindingCatalog.Format(_bindings[action].Chord);
    public override bool IsBound(int action) => !_bindings[action].Chord.IsUnbound;

    public override string? BindController(int action, ControllerChord chord)
    {
        if (!ControllerBindingCatalog.IsValid(chord))
            return "Choose one button; hold LT, RT or LS first.";
        // An unbound chord never conflicts, so clearing always passes this check. Only bindings
        // for a different target count.
        var conflict = _bindings.FirstOrDefault(binding => !chord.IsUnbound &&
            binding.Target != _bindings[action].Target && binding.Chord == chord);
        if (conflict is not null)
        {
            var conflictIndex = Array.IndexOf(_bindings, conflict);
            // Uses the conflicting row's label, or the magic name if no row matches.
            var label = Rows.FirstOrDefault(row => row.Action == conflictIndex)?.Label ?? conflict.Target.Magic.ToString();
            return $"Already assigned: {label}. Clear it first.";
        }
        // Keeps the target and swaps only the chord.
        _bindings[action] = _bindings[action] with { Chord = chord };
        return null;
    }

    public override string? Clear(int action) => BindController(action, default);

    /// <summary>
    /// A target with no catalog default, such as an added spell, resets to the default (unbound)
    /// chord.
    /// </summary>
    public override string? Reset(int action) =>
        BindController(action, ControllerBindingCatalog.GetDefaults().FirstOrDefault(binding =>
            binding.Target == _bindings[action].Target)?.Chord ?? default);

    /// <summary>
    /// Keeps the current targets and their order, giving each its default chord or unbound, so
    /// added spell rows survive and row indices stay valid.
    /// </summary>
    public override void ResetAll()
    {
        var defaults = ControllerBindingCatalog.GetDefaults().ToDictionary(binding => binding.Target);
        _bindings = _bindings.Select(binding => defaults.GetValueOrDefault(binding.Target, binding with { Chord = default })).ToArray();
    }

    public override void Save() => _save([.. _bindings]);
}
