/*
 * A single sort button, 120x22, centred horizontally near the bottom of a window. It turns a press
 * that is released while still hovered into a one-shot request flag. Draw and every pointer-down
 * or pointer-move call re-arrange the button from the window rectangle passed in, so it follows
 * the window without any stored layout. Callers read the request through TakeRequest, and Cancel
 * clears the press, the hover and any pending request. The owned text style is disposed and
 * rebuilt on language changes and disposed with the button.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using TextAlignment = Vortice.DirectWrite.TextAlignment;
using ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment;
using FontWeight = Vortice.DirectWrite.FontWeight;

namespace PrivoRa.Client.World;

internal sealed class ItemSortButton : IDisposable
{
    private enum Action { Sort }
    private readonly System.Action _invalidate;
    private UiTextStyle _style;
    private bool _requested;
    /// <summary>
    /// Its 120x22 size matches the rectangle computed in Arrange.
    /// </summary>
    private readonly UiButton<Action> _button = new(120, 22, string.Empty, Action.Sort);

    public ItemSortButton(UiRasterizer renderer, InterfaceLanguage language, System.Action invalidate)
    {
        _invalidate = invalidate;
        _style = CreateStyle(renderer, language);
        _button.Text = language.SortItems;
    }

    public void Draw(UiRasterizer renderer, RectangleF window, InterfacePalette palette)
    {
        Arrange(window);
        _button.Draw(renderer, _style, palette);
    }

    public bool PointerDown(PointF point, RectangleF window)
    {
        Arrange(window);
        // A press outside the button returns false and leaves its state untouched.
        if (!_button.Contains(point)) return false;
        _button.IsPressed = true;
        _button.IsHovered = true;
        _invalidate();
        return true;
    }

    public void PointerMove(PointF point, RectangleF window)
    {
        Arrange(window);
        var hovered = _button.Contains(point);
        // Invalidates only when the hover state actually changes, not on every move.
        if (_button.IsHovered == hovered) return;
        _button.IsHovered = hovered;
        _invalidate();
    }

    public void PointerUp()
    {
        // A click counts only when the button was pressed and is still hovered at release.
        // Releasing elsewhere just clears the press.
        if (_button.IsPressed && _button.IsHovered)
        {
            _button.Activate();
            _requested = true;
        }

        _button.IsPressed = false;
        _invalidate();
    }

    /// <summary>
    /// Reads and clears the flag, so each accepted click yields exactly one true.
    /// </summary>
    public bool TakeRequest()
    {
        var requested = _requested;
        _requested = false;
        return requested;
    }

    public void Cancel()
    {
        _button.IsPressed = false;
        _button.IsHovered = false;
        _requested = false;
        _invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The old style is disposed before it is replaced.
        _style.Dispose();
        _style = CreateStyle(renderer, language);
        _button.Text = language.SortItems;
        _invalidate();
    }

    private static UiTextStyle CreateStyle(UiRasterizer renderer, InterfaceLanguage language) =>
        renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection,
            ParagraphAlignment.Center, FontWeight.Normal);

    private void Arrange(RectangleF window)
    {
        // x = left + (width - 120) / 2, so a window at left 0 and 300 wide puts the button at x =
        // 90. Its top is 32 above the window bottom, leaving a 10-pixel gap below the 22-pixel
        // button.
        _button.Arrange(new RectangleF(window.Left + (window.Width - 120) / 2, window.Bottom - 32, 120, 22),
            UiFlowDirection.LeftToRight);
    }

    public void Dispose() => _style.Dispose();
}
