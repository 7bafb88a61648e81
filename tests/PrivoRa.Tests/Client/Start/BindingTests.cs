/*
 * Checks the default keyboard and controller bindings and the two editors that change them. The
 * catalog tests pin that actions and chords are unique, that Normalize(null) gives back the
 * defaults, and a few named defaults. The editor tests bind, clash, reject, save through the
 * callback passed to the constructor, and reset.
 */
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client;
using PrivoRa.Client.UserInterface;
using Xunit;

namespace PrivoRa.Tests.Client.Start;

public sealed class BindingTests
{
    [Fact]
    public void KeyDefaults_GiveEachActionOneChord_AndNormalizeKeepsThem()
    {
        var defaults = ClientShortcutCatalog.GetDefaults();

        // Counting distinct actions, and distinct (key, Alt, Control, Shift) tuples, against the
        // length proves there are no duplicates on either side.
        Assert.Equal(defaults.Length, defaults.Select(binding => binding.Action).Distinct().Count());
        Assert.Equal(defaults.Length, defaults.Select(binding => (binding.Key, binding.Alt, binding.Control, binding.Shift)).Distinct().Count());
        Assert.Equal(defaults, ClientShortcutCatalog.Normalize(null));
        Assert.Equal(Keys.Pause, ClientShortcutCatalog.GetDefault(ClientShortcutAction.Screenshot).Key);
        // Format writes the modifier before the key.
        Assert.Equal("Alt+M", ClientShortcutCatalog.Format(ClientShortcutCatalog.GetDefault(ClientShortcutAction.Mount)));
    }

    [Fact]
    public void KeyEditor_ReportsAConflict_ThenBindsAFreeKey_AndResets()
    {
        ClientShortcutBinding[]? saved = null;
        // Save hands the edited array to this callback, which keeps it in saved.
        var editor = new KeyboardBindingEditor(ClientShortcutCatalog.GetDefaults(), InterfaceLanguage.English, bindings => saved = bindings);
        // The editor's rows follow the catalog order, so this index also addresses the saved array
        // below.
        var inventory = Array.FindIndex(ClientShortcutCatalog.GetDefaults(), binding => binding.Action == ClientShortcutAction.Inventory);

        // C clashes with Character, so the editor returns the clash text and keeps Inventory on I.
        Assert.Equal("C is already used by Character.", editor.BindKey(inventory, new KeyEventArgs(Keys.C)));
        Assert.Equal("I", editor.Label(inventory));
        // A modifier key alone is refused with the language's unsupported text.
        Assert.Equal(InterfaceLanguage.English.KeyBindingsUnsupported, editor.BindKey(inventory, new KeyEventArgs(Keys.ShiftKey)));
        // KeyEventArgs carries Ctrl+J as Keys.J | Keys.Control; a null result means the binding
        // was accepted.
        Assert.Null(editor.BindKey(inventory, new KeyEventArgs(Keys.J | Keys.Control)));
        Assert.Equal("Ctrl+J", editor.Label(inventory));
        editor.Save();
        Assert.Equal(new ClientShortcutBinding(ClientShortcutAction.Inventory, Keys.J, Control: true), saved![inventory]);

        // Reset, Clear and ResetAll also return null on success: Clear leaves the row unbound and
        // ResetAll brings back I.
        Assert.Null(editor.Reset(inventory));
        Assert.Equal("I", editor.Label(inventory));
        Assert.Null(editor.Clear(inventory));
        Assert.False(editor.IsBound(inventory));
        editor.ResetAll();
        Assert.Equal("I", editor.Label(inventory));
    }

    [Fact]
    public void ControllerDefaults_BindTheNamedButtons_AndBeltSlotsToTheDpad()
    {
        var defaults = ControllerBindingCatalog.GetDefaults();
        // Single throws if a target has no default binding or more than one.
        ControllerChord Chord(ControllerTarget target) => defaults.Single(binding => binding.Target == target).Chord;

        Assert.Equal(new ControllerChord(ControllerButtons.X), Chord(new(ControllerCommand.Attack)));
        Assert.Equal(new ControllerChord(ControllerButtons.A), Chord(new(ControllerCommand.Interact)));
        Assert.Equal(new ControllerChord(ControllerButtons.Back), Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.Inventory)));
        Assert.Equal(new ControllerChord(ControllerButtons.Y), Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.PickUp)));
        Assert.Equal(new ControllerChord(ControllerButtons.Up), Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.BeltSlot1)));
        // Belt slots sit on the d-pad, and slots 6 and 10 share Right, differing only in the
        // trigger held with it.
        Assert.Equal(new ControllerChord(ControllerButtons.Right, ControllerButtons.LeftTrigger), Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.BeltSlot6)));
        Assert.Equal(new ControllerChord(ControllerButtons.Right, ControllerButtons.RightTrigger), Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.BeltSlot10)));
        Assert.True(Chord(new(ControllerCommand.Shortcut, ClientShortcutAction.Character)).IsUnbound);
        // Character has no pad default, and unbound chords are left out so that only real chords
        // must be distinct.
        var bound = defaults.Where(binding => !binding.Chord.IsUnbound).Select(binding => binding.Chord).ToList();
        Assert.Equal(bound.Count, bound.Distinct().Count());
        Assert.Equal(defaults, ControllerBindingCatalog.Normalize(null));
    }

    [Fact]
    public void ControllerEditor_RefusesATakenOrInvalidChord_AndSavesTheLayout()
    {
        ControllerBinding[]? saved = null;
        var editor = new ControllerBindingEditor(ControllerBindingCatalog.GetDefaults(), [], InterfaceLanguage.English, bindings => saved = bindings, false);
        var character = Array.FindIndex(ControllerBindingCatalog.GetDefaults(), binding => binding.Target.Shortcut == ClientShortcutAction.Character);

        // Y already belongs to Pick up, so binding it to Character is refused until Pick up is
        // cleared.
        Assert.Equal("Already assigned: Pick up. Clear it first.", editor.BindController(character, new ControllerChord(ControllerButtons.Y)));
        // Start alone is refused; the text asks for one button, optionally with LT, RT or LS held
        // first.
        Assert.Equal("Choose one button; hold LT, RT or LS first.", editor.BindController(character, new ControllerChord(ControllerButtons.Start)));
        // The controller editor rejects keyboard input outright.
        Assert.Equal("Use a controller button.", editor.BindKey(character, new KeyEventArgs(Keys.C)));
        // Y with LT held is free and is accepted, and its label puts the held trigger first.
        Assert.Null(editor.BindController(character, new ControllerChord(ControllerButtons.Y, ControllerButtons.LeftTrigger)));
        Assert.Equal("LT+Y", editor.Label(character));
        editor.Save();
        Assert.Equal(new ControllerChord(ControllerButtons.Y, ControllerButtons.LeftTrigger), saved![character].Chord);
        // ResetAll returns Character to its unbound default.
        editor.ResetAll();
        Assert.False(editor.IsBound(character));
    }
}
