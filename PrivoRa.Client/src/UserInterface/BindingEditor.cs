/*
 * Defines the row list and the editing contract shared by binding editors; a null return from an
 * edit means success, and a string is the error to show. The keyboard editor normalizes the
 * shortcut bindings and builds rows, adding a group header wherever the group changes. It edits a
 * working array and hands a copy to the save callback only on Save.
 */
using System.Windows.Forms;

namespace PrivoRa.Client.UserInterface;

/// <summary>
/// A row is either a header (Group set, Action null) or a binding row whose Action is an index into
/// the editor's bindings; headers are 30 high and binding rows 40.
/// </summary>
internal sealed record BindingEditorRow(string? Group, int? Action, string Label = "")
{
    public float Height =>
        Group is null ? 40f : 30f;
}

internal abstract class BindingEditorModel
{
    public abstract string Title { get; }
    public abstract bool Controller { get; }
    public abstract BindingEditorRow[] Rows { get; }
    public abstract string Label(int action);
    public abstract bool IsBound(int action);
    /// <summary>
    /// The defaults reject the other device type by returning a message.
    /// </summary>
    public virtual string? BindKey(int action, KeyEventArgs key) => "Use a controller button.";
    public virtual string? BindController(int action, ControllerChord chord) => "Use a keyboard key.";
    public abstract string? Clear(int action);
    public abstract string? Reset(int action);
    public abstract void ResetAll();
    public abstract void Save();
}

internal sealed class KeyboardBindingEditor : BindingEditorModel
{
    private ClientShortcutBinding[] _bindings;
    private readonly InterfaceLanguage _language;
    private readonly Action<ClientShortcutBinding[]> _save;

    public KeyboardBindingEditor(IReadOnlyList<ClientShortcutBinding> bindings,
        InterfaceLanguage language, Action<ClientShortcutBinding[]> save)
    {
        // Normalize's order drives the rows, and index i is the action number later passed to
        // Label, BindKey, Clear and Reset.
        _bindings = ClientShortcutCatalog.Normalize(bindings);
        _language = language;
        _save = save;

        var rows = new List<BindingEditorRow>();
        ClientShortcutGroup? currentGroup = null;
        for (var i = 0; i < _bindings.Length; i++)
        {
            var action = _bindings[i].Action;
            var group = ClientShortcutCatalog.GetGroup(action);
            // Starts null so the first binding gets a header; a group that reappears later gets
            // another header.
            if (group != currentGroup)
                rows.Add(new BindingEditorRow(language.GetKeyBindingsGroup(group), null));
            rows.Add(new BindingEditorRow(null, i, language.GetKeyBindingName(action)));
            currentGroup = group;
        }
        Rows = [.. rows];
    }

    public override string Title => _language.KeyBindingsTitle;
    public override bool Controller => false;
    public override BindingEditorRow[] Rows { get; }
    public override string Label(int action) => ClientShortcutCatalog.Format(_bindings[action]);
    public override bool IsBound(int action) => !_bindings[action].IsUnbound;

    public override string? BindKey(int action, KeyEventArgs key)
    {
        if (!ClientShortcutCatalog.IsBindableKey(key.KeyCode))
            return _language.KeyBindingsUnsupported;
        // Keeps the action and replaces the key and modifiers.
        return Set(action, new(_bindings[action].Action, key.KeyCode, key.Alt, key.Control, key.Shift));
    }

    /// <summary>
    /// Clearing still goes through Set and its duplicate check.
    /// </summary>
    public override string? Clear(int action) => Set(action, new(_bindings[action].Action, Keys.None, false, false, false));
    public override string? Reset(int action) => Set(action, ClientShortcutCatalog.GetDefault(_bindings[action].Action));

    public override void ResetAll() => _bindings = ClientShortcutCatalog.GetDefaults();
    /// <summary>
    /// Copies the array so later edits do not change what was saved.
    /// </summary>
    public override void Save() => _save([.. _bindings]);

    /// <summary>
    /// On conflict, returns a message naming the candidate and the conflicting action, and leaves
    /// the binding unchanged.
    /// </summary>
    private string? Set(int action, ClientShortcutBinding candidate)
    {
        if (ClientShortcutCatalog.HasDuplicate(_bindings, candidate, out var conflict))
            return _language.GetKeyBindingsConflict(ClientShortcutCatalog.Format(candidate), _language.GetKeyBindingName(conflict.Action));
        _bindings[action] = candidate;
        return null;
    }
}
