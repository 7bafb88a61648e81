/*
 * Single-line text entry that edits through a TextEditor and renders through a cached text layout.
 * Positions move between two systems. Source positions index the editor's string. Display
 * positions index the laid-out text, which shows one bullet per text element in password mode and
 * has the pending composition spliced over the selection while composing. Focus goes through the
 * shared UiTextInputScope, which calls ApplyFocused back. Edits are clamped to a text-element
 * limit and end by invalidating the layout and raising the callbacks.
 */
using PrivoRa.Client.Graphics;
using System;
using System.Drawing;
using System.Globalization;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

internal sealed class UiTextBox : UiFocusableNode, IDisposable
{
    private const float HorizontalPadding = 8;
    private const float VerticalPadding = 2;

    private readonly TextEditor _editor;
    private readonly bool _isPassword;
    private readonly UiTextInputScope _textInput;
    /// <summary>
    /// Counted in text elements as StringInfo parses them, not in UTF-16 chars.
    /// </summary>
    private readonly int _maximumTextElements;
    private readonly Action? _invalidated;
    private readonly Action? _textChanged;
    private UiTextStyle _textStyle;
    private UiTextLayout? _layout;
    /// <summary>
    /// These are the inputs of the cached layout. EnsureLayout rebuilds when any of them differs or
    /// when _layoutDirty is set, and the flag covers changes that are not compared, such as the
    /// style.
    /// </summary>
    private string _layoutText;
    private SizeF _layoutSize;
    private bool _layoutDirty;
    /// <summary>
    /// Non-null only while a composition is in progress, and empty right after BeginComposition.
    /// </summary>
    private string? _composition;
    private int _compositionCursor;
    /// <summary>
    /// Tick at which the blink cycle restarts. Edits and caret moves reset it so the caret shows at
    /// once.
    /// </summary>
    private long _caretResetTime;

    public UiTextBox(
        float width,
        float height,
        TextEditor editor,
        UiTextStyle textStyle,
        bool isPassword,
        UiTextInputScope textInput,
        int maximumTextElements = int.MaxValue,
        Action? invalidated = null,
        Action? textChanged = null)
    {
        _editor = editor;
        _isPassword = isPassword;
        _textInput = textInput;
        _maximumTextElements = maximumTextElements;
        _invalidated = invalidated;
        _textChanged = textChanged;
        _textStyle = textStyle;
        _layoutText = string.Empty;
        _layoutDirty = true;
        _caretResetTime = Environment.TickCount64;
        DesiredSize = new SizeF(width, height);
    }

    public override SizeF DesiredSize { get; }

    public bool Contains(PointF point) => Bounds.Contains(point);

    public void SetTextStyle(UiTextStyle value)
    {
        _layout?.Dispose();
        _layout = null;
        _textStyle = value;
        InvalidateLayout();
    }

    /// <summary>
    /// Focus is routed through the scope, which unfocuses any other box and then calls ApplyFocused
    /// on this one.
    /// </summary>
    public override void SetFocused(bool focused)
    {
        if (focused)
            _textInput.Focus(this);
        else
            _textInput.Defocus(this);
    }

    internal void ApplyFocused(bool focused)
    {
        base.SetFocused(focused);
        // Losing focus drops any pending composition.
        if (!focused)
            CancelComposition();
        ResetCaretBlink();
        _invalidated?.Invoke();
    }

    public void Draw(UiRasterizer renderer, InterfacePalette palette)
    {
        RectangleF inner = GetInnerBounds();
        EnsureLayout(renderer, inner.Size);
        UiWindowChrome.DrawInset(renderer, Bounds, palette, IsFocused, false);
        renderer.PushClip(inner);

        // No selection highlight while composing, because the composition has replaced the
        // selected text on screen.
        if (_composition is null && _editor.SelectionLength > 0)
        {
            // Editor positions are source positions and must be converted, or password-mode
            // highlights would be misplaced for multi-char elements.
            int selectionStart = ToDisplayPosition(_editor.SelectionStart);
            int selectionEnd = ToDisplayPosition(
                _editor.SelectionStart + _editor.SelectionLength);
            foreach (RectangleF selection in _layout!.GetSelection(
                selectionStart, selectionEnd - selectionStart))
                renderer.Fill(
                    Offset(selection, inner.Location), palette.ButtonBorder);
        }

        renderer.Text(_layout!, inner.Location, palette.Text);
        if (_composition is not null && _composition.Length > 0)
        {
            int compositionStart = GetCompositionDisplayStart();
            foreach (RectangleF underline in _layout.GetSelection(
                compositionStart, _composition.Length))
            {
                var line = Offset(underline, inner.Location);
                // Each composition rectangle is reduced to a 1-pixel line at its bottom, which
                // underlines the pending text.
                line.Y = line.Bottom - 1;
                line.Height = 1;
                renderer.Fill(line, palette.Border);
            }
        }

        renderer.PopClip();
    }

    public void PlaceCaret(UiRasterizer renderer, PointF point, bool extendSelection)
    {
        // Cancelling first makes EnsureLayout rebuild without composition text, so the hit-tested
        // display position maps back to the source correctly.
        CancelComposition();
        RectangleF inner = GetInnerBounds();
        EnsureLayout(renderer, inner.Size);
        int displayPosition = _layout!.HitTest(
            new PointF(point.X - inner.Left, point.Y - inner.Top));
        _editor.MoveCaret(ToSourcePosition(displayPosition), extendSelection);
        ResetCaretBlink();
        _invalidated?.Invoke();
    }

    public void PointerDown(UiRasterizer renderer, PointF point,
        bool extendSelection)
    {
        _textInput.Capture(this);
        PlaceCaret(renderer, point, extendSelection);
    }

    internal void ExtendPointerSelection(UiRasterizer renderer, PointF point)
        => PlaceCaret(renderer, point, true);

    public void Input(string text)
    {
        // An empty result, from empty input or a full box, changes nothing and raises no
        // callbacks.
        string accepted = ClampToLimit(text);
        if (accepted.Length == 0)
            return;
        _editor.Insert(accepted);
        OnTextChanged();
    }

    public void Handle(UiRasterizer renderer, TextCommand command,
        bool extendSelection)
    {
        // The text is compared afterwards so that only commands that changed it raise
        // _textChanged. Pure caret moves only request a redraw.
        string textBefore = _editor.Text;
        switch (command)
        {
            case TextCommand.Previous:
                MoveHorizontally(renderer, true, extendSelection);
                break;
            case TextCommand.Next:
                MoveHorizontally(renderer, false, extendSelection);
                break;
            case TextCommand.Start:
                _editor.MoveToStart(extendSelection);
                break;
            case TextCommand.End:
                _editor.MoveToEnd(extendSelection);
                break;
            case TextCommand.Backspace:
                _editor.DeleteBackward();
                InvalidateLayout();
                break;
            case TextCommand.Delete:
                _editor.DeleteForward();
                InvalidateLayout();
                break;
            case TextCommand.SelectAll:
                _editor.SelectAll();
                break;
        }

        ResetCaretBlink();
        if (_editor.Text != textBefore)
            OnTextChanged();
        else
            _invalidated?.Invoke();
    }

    /// <summary>
    /// Password boxes never hand out their text. Null also means that nothing is selected.
    /// </summary>
    public string? Copy() => _isPassword || _editor.SelectionLength == 0
        ? null : _editor.SelectedText;

    public string? Cut()
    {
        string? text = Copy();
        if (text is not null)
        {
            // Inserting an empty string is how the selected text is removed.
            _editor.Insert(string.Empty);
            OnTextChanged();
        }
        return text;
    }

    public void Paste(string text) => Input(text);

    public void BeginComposition()
    {
        _composition = string.Empty;
        _compositionCursor = 0;
        InvalidateLayout();
        ResetCaretBlink();
        _invalidated?.Invoke();
    }

    public void UpdateComposition(string text, int cursor)
    {
        _composition = ClampToLimit(text);
        _compositionCursor = Math.Min(cursor, _composition.Length);
        InvalidateLayout();
        ResetCaretBlink();
        _invalidated?.Invoke();
    }

    public void CommitComposition(string text)
    {
        string committed = ClampToLimit(text);
        _composition = null;
        _compositionCursor = 0;
        // An empty commit still goes through Insert when a selection exists, because the
        // composition had been shown in place of that selection.
        if (committed.Length > 0 || _editor.SelectionLength > 0)
        {
            _editor.Insert(committed);
            OnTextChanged();
            return;
        }
        InvalidateLayout();
        ResetCaretBlink();
        _invalidated?.Invoke();
    }

    public void CancelComposition()
    {
        if (_composition is null)
            return;
        _composition = null;
        _compositionCursor = 0;
        InvalidateLayout();
        _invalidated?.Invoke();
    }

    public PointF GetCandidatePosition(UiRasterizer renderer)
    {
        RectangleF inner = GetInnerBounds();
        EnsureLayout(renderer, inner.Size);
        RectangleF caret = GetVisibleCaret(inner.Size);
        // Returns the bottom-left corner of the caret, which is just below the caret line.
        return new PointF(inner.Left + caret.Left, inner.Top + caret.Bottom);
    }

    public bool TryGetCaret(out RectangleF caret)
    {
        // Also returns false during the hidden half of the blink cycle. A layout must already
        // exist from Draw or another EnsureLayout call.
        if (!IsFocused || !CaretIsVisible())
        {
            caret = default;
            return false;
        }

        RectangleF inner = GetInnerBounds();
        caret = Offset(GetVisibleCaret(inner.Size), inner.Location);
        return true;
    }

    public void Dispose()
    {
        _textInput.Defocus(this);
        _layout?.Dispose();
    }

    private void EnsureLayout(UiRasterizer renderer, SizeF size)
    {
        // The display text is rebuilt on every call to detect edits. Comparing the size makes a
        // resize rebuild the layout.
        string displayText = CreateDisplayText();
        if (!_layoutDirty && displayText == _layoutText && size == _layoutSize)
            return;
        _layout?.Dispose();
        _layout = renderer.CreateTextLayout(displayText, _textStyle, size);
        _layoutText = displayText;
        _layoutSize = size;
        _layoutDirty = false;
    }

    private string CreateDisplayText()
    {
        if (_composition is null)
            return ToDisplayText(_editor.Text);
        // The composition replaces the selection: the text before SelectionStart, then the
        // composition, then the text after the selection end. Only the outer parts go through
        // ToDisplayText.
        int compositionEnd =
            _editor.SelectionStart + _editor.SelectionLength;
        return ToDisplayText(_editor.Text[.._editor.SelectionStart]) +
            _composition + ToDisplayText(_editor.Text[compositionEnd..]);
    }

    private string ToDisplayText(string text) => _isPassword
        ? new string('●', StringInfo.ParseCombiningCharacters(text).Length)
        : text;

    private int ToDisplayPosition(int sourcePosition)
    {
        if (!_isPassword)
            return sourcePosition;
        // The end of the text is not an element start, so it maps to the element count. Example:
        // starts [0, 1, 3] for a 4-char string give source 3 → display 2 and source 4 → display 3.
        // Other positions must fall on element starts for BinarySearch to return the element
        // index.
        if (sourcePosition == _editor.Text.Length)
            return StringInfo.ParseCombiningCharacters(_editor.Text).Length;
        return Array.BinarySearch(
            StringInfo.ParseCombiningCharacters(_editor.Text), sourcePosition);
    }

    private int ToSourcePosition(int displayPosition)
    {
        if (!_isPassword)
            return displayPosition;
        var textElements = StringInfo.ParseCombiningCharacters(_editor.Text);
        // This is the inverse of ToDisplayPosition. In that example, display 2 → source 3 and
        // display 3 → source 4.
        return displayPosition == textElements.Length
            ? _editor.Text.Length : textElements[displayPosition];
    }

    private int GetDisplayCaret() => _composition is null
        ? ToDisplayPosition(_editor.Caret)
        : GetCompositionDisplayStart() + _compositionCursor;

    private int GetCompositionDisplayStart()
        => ToDisplayText(_editor.Text[.._editor.SelectionStart]).Length;

    private RectangleF GetInnerBounds() => new(Bounds.Left + HorizontalPadding,
        Bounds.Top + VerticalPadding, Bounds.Width - HorizontalPadding * 2,
        Bounds.Height - VerticalPadding * 2);

    private RectangleF GetVisibleCaret(SizeF layoutSize)
    {
        RectangleF caret = _layout!.GetCaret(GetDisplayCaret());
        // Keeps the caret inside the clipped inner area. With width 200 and caret width 1, a caret
        // laid out further right is held at x 199.
        caret.X = Math.Clamp(caret.X, 0, layoutSize.Width - caret.Width);
        return caret;
    }

    private void MoveHorizontally(UiRasterizer renderer, bool left,
        bool extendSelection)
    {
        RectangleF inner = GetInnerBounds();
        EnsureLayout(renderer, inner.Size);
        // Arrow keys move visually. Where the text at the caret is right-to-left, a left move goes
        // to the next logical position; in left-to-right text it goes to the previous one.
        bool moveNext = left == _layout!.IsRightToLeft(GetDisplayCaret());
        if (moveNext)
            _editor.MoveNext(extendSelection);
        else
            _editor.MovePrevious(extendSelection);
    }

    private void InvalidateLayout() => _layoutDirty = true;

    private string ClampToLimit(string value)
    {
        int currentElements = StringInfo.ParseCombiningCharacters(_editor.Text).Length;
        int selectedElements = StringInfo.ParseCombiningCharacters(
            _editor.SelectedText).Length;
        // The selected elements are added back because inserting replaces them. Example: limit 10
        // with 8 elements present and 2 selected leaves room for 4, so a 6-element input is cut at
        // the start index of its fifth element.
        int remaining = _maximumTextElements - currentElements + selectedElements;
        if (remaining <= 0)
            return string.Empty;
        int[] incoming = StringInfo.ParseCombiningCharacters(value);
        return incoming.Length <= remaining
            ? value : value[..incoming[remaining]];
    }

    private void OnTextChanged()
    {
        InvalidateLayout();
        ResetCaretBlink();
        _textChanged?.Invoke();
        _invalidated?.Invoke();
    }

    private void ResetCaretBlink() => _caretResetTime = Environment.TickCount64;

    private bool CaretIsVisible()
        => (Environment.TickCount64 - _caretResetTime) % 1000 < 500;

    private static RectangleF Offset(RectangleF rectangle, PointF offset)
        => new(rectangle.Left + offset.X, rectangle.Top + offset.Y,
            rectangle.Width, rectangle.Height);
}
