/*
 * Holds the one text box with focus and the one that has captured the pointer, and forwards text,
 * editing, clipboard and composition calls to the focused box. A pointer press is wrapped in the
 * route from RoutePointerDown. Starting the route clears capture and a focus-requested flag. A box
 * hit during routing calls Focus or Capture, which sets the flag. Disposing the route clears focus
 * if no box asked for it.
 */
using PrivoRa.Client.Graphics;
using System;
using System.Drawing;

namespace PrivoRa.Client.UserInterface;

internal sealed class UiTextInputScope
{
    private UiTextBox? _focused;
    private UiTextBox? _captured;
    private bool _focusRequested;

    public bool HasFocus => _focused is not null;

    internal PointerDownRoute RoutePointerDown(bool active = true)
    {
        if (active)
        {
            _captured = null;
            _focusRequested = false;
        }

        return new PointerDownRoute(this, active);
    }

    internal void Focus(UiTextBox textBox)
    {
        // The flag is set even when the box is already focused, so pressing on the focused box
        // keeps its focus.
        _focusRequested = true;
        if (ReferenceEquals(_focused, textBox))
            return;
        // The old box is told first, so at most one box reports focus at any time.
        _focused?.ApplyFocused(false);
        _focused = textBox;
        textBox.ApplyFocused(true);
    }

    internal void Defocus(UiTextBox textBox)
    {
        if (!ReferenceEquals(_focused, textBox))
            return;
        ClearFocus();
    }

    public void ClearFocus()
    {
        _captured = null;
        UiTextBox? focused = _focused;
        // The field is cleared before the callback, so HasFocus is already false while
        // ApplyFocused runs.
        _focused = null;
        focused?.ApplyFocused(false);
    }

    internal void Capture(UiTextBox textBox)
    {
        Focus(textBox);
        _captured = textBox;
    }

    public bool PointerMove(UiRasterizer renderer, PointF point)
    {
        UiTextBox? captured = _captured;
        if (captured is null)
            return false;
        captured.ExtendPointerSelection(renderer, point);
        return true;
    }

    public void PointerUp() => _captured = null;

    public void Input(string text) => _focused?.Input(text);

    public void Handle(UiRasterizer renderer, TextCommand command, bool extendSelection)
        => _focused?.Handle(renderer, command, extendSelection);

    public string? Copy() => _focused?.Copy();
    public string? Cut() => _focused?.Cut();
    public void Paste(string text) => _focused?.Paste(text);

    public bool BeginComposition()
    {
        if (_focused is null)
            return false;
        _focused.BeginComposition();
        return true;
    }

    public void UpdateComposition(string text, int cursor)
    {
        _focused?.UpdateComposition(text, cursor);
    }

    public void CommitComposition(string text)
    {
        _focused?.CommitComposition(text);
    }

    public void CancelComposition()
    {
        _focused?.CancelComposition();
    }

    public PointF? GetCandidatePosition(UiRasterizer renderer)
        => _focused?.GetCandidatePosition(renderer);

    private void CompletePointerDown()
    {
        if (_focusRequested || _focused is null)
            return;
        ClearFocus();
    }

    internal readonly struct PointerDownRoute : IDisposable
    {
        private readonly UiTextInputScope _scope;
        private readonly bool _active;

        public PointerDownRoute(UiTextInputScope scope, bool active)
        {
            _scope = scope;
            _active = active;
        }

        public void Dispose()
        {
            if (_active)
                _scope.CompletePointerDown();
        }
    }
}
