/*
 * Shows a death panel that counts down to an automatic respawn and offers a respawn button,
 * drawing its contents through a texture cache that is rebuilt only after an invalidation. Show
 * opens the window and stores a stopwatch deadline. Update, given the current timestamp,
 * recomputes the whole seconds left and invalidates the cache only when that number changes. The
 * pointer handlers re-arrange the window and button from the viewport before hit-testing, so each
 * call needs the current viewport. A completed click sets ReviveRequested and disables the button,
 * and the flag stays set until MarkRequestSent, OnClosed or the next Show clears it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using Vortice.Mathematics;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.UserInterface;

internal sealed class DeathWindow : UiWindow, IDisposable
{
    private const float Width = 420F;
    private const float Height = 200F;
    private readonly UiButton<DeathAction> _respawn;
    private readonly UiTextureCache _cache = new();

    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Deadline in Stopwatch ticks, not milliseconds, so Update can compare it directly with the
    /// raw timestamps it receives.
    /// </summary>
    private long _autoRespawnAt;
    /// <summary>
    /// -1 means nothing has been shown yet, so the first Update always differs from any real
    /// seconds value and triggers a redraw; DrawPanel clamps it to 0 for display.
    /// </summary>
    private int _displayedSeconds = -1;

    public DeathWindow(UiRasterizer renderer, InterfaceLanguage language)
        : base(Width, Height, 34F, Width, Height, Width, Height, null, UiWindowAnchor.Center, 0F, false, true, initiallyOpen: false)
    {
        _language = language;
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        _bodyStyle = CreateStyle(renderer, language, 15F);
        _buttonStyle = CreateStyle(renderer, language, 15F);
        _respawn = new UiButton<DeathAction>(170F, 30F, language.Respawn, DeathAction.Respawn);
    }

    public bool ReviveRequested { get; private set; }

    public void Show(int autoRespawnMilliseconds, long timestamp)
    {
        OpenWindow();
        ReviveRequested = false;
        _respawn.IsEnabled = true;
        _respawn.IsPressed = false;
        // For example, 5000 ms at a Stopwatch frequency of 10,000,000 Hz puts the deadline
        // 50,000,000 ticks after the given timestamp.
        _autoRespawnAt = timestamp + ToStopwatchTicks(autoRespawnMilliseconds);
        // Resetting to -1 forces the next Update to invalidate, even when the new countdown starts
        // on the value the previous death last showed.
        _displayedSeconds = -1;
        _cache.Invalidate();
    }

    public void Update(long timestamp)
    {
        if (!IsOpen)
            return;

        int seconds = GetSeconds(timestamp);
        // Skipping unchanged values means this path rebuilds the cached panel at most once per
        // second rather than every frame.
        if (seconds == _displayedSeconds)
            return;

        _displayedSeconds = seconds;
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        // Arranging on every draw keeps the bounds and button position in step with viewport size
        // changes.
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        ArrangeButton(bounds);
        // A translucent black fill over the whole viewport dims the scene behind the window.
        graphicsDevice.DrawSolid(viewport.Bounds, viewport.Scale.Factor, new Color4(0F, 0F, 0F, 0.48F));
        graphicsDevice.WindowSkin.Draw(viewport, bounds, 50F);
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor, renderer => DrawPanel(renderer, bounds, palette));
    }

    public bool PointerDown(MouseButtons button, PointF point, UiViewport viewport)
    {
        if (!IsOpen)
            return false;

        ArrangeWindow(viewport);
        ArrangeButton(Bounds);
        // A left press on the button only marks it pressed; the revive happens on release in
        // PointerUp, so releasing elsewhere cancels it.
        if (button == MouseButtons.Left && _respawn.Contains(point))
        {
            _respawn.IsPressed = true;
            _cache.Invalidate();
            return true;
        }

        // Left presses outside the button start the base window interaction, which PointerMove
        // continues and PointerUp ends.
        if (button == MouseButtons.Left)
            BeginWindowInteraction(point);

        // Returns true for any mouse button while the window is open, so the press counts as
        // handled even when nothing here reacts to it.
        return true;
    }

    public bool PointerUp(MouseButtons button, PointF point, UiViewport viewport)
    {
        if (!IsOpen)
            return false;

        ArrangeWindow(viewport);
        ArrangeButton(Bounds);
        // Activation needs a left release over the button after a press that started on it;
        // pressing the button, moving off and releasing clears IsPressed without reviving.
        bool activate = button == MouseButtons.Left && _respawn.IsPressed && _respawn.Contains(point);
        _respawn.IsPressed = false;
        if (activate)
            RequestRevive();
        // Ended unconditionally, so any release stops an interaction begun in PointerDown.
        EndWindowInteraction();
        _cache.Invalidate();
        return true;
    }

    public void PointerMove(PointF point, UiViewport viewport)
    {
        if (!IsOpen)
            return;

        ArrangeWindow(viewport);
        // The interaction moves the window before the button is arranged, so the hover test uses
        // the button's position after the move.
        MoveWindowInteraction(point);
        ArrangeButton(Bounds);
        bool hovered = _respawn.Contains(point);
        if (hovered == _respawn.IsHovered)
            return;

        _respawn.IsHovered = hovered;
        _cache.Invalidate();
    }

    public Cursor GetCursor(PointF point, UiViewport viewport)
    {
        ArrangeWindow(viewport);
        // The window is arranged even when closed; a closed window always reports the default
        // cursor.
        return IsOpen ? GetWindowCursor(point) : Cursors.Default;
    }

    /// <summary>
    /// Clears only the flag and leaves the button disabled, so one death yields at most one request
    /// until Show is called again.
    /// </summary>
    public void MarkRequestSent() => ReviveRequested = false;

    public void RequestRevive()
    {
        // The disabled button doubles as an "already requested" guard, so repeated calls after the
        // first do nothing.
        if (!IsOpen || !_respawn.IsEnabled)
            return;

        _respawn.Activate();
        _respawn.IsEnabled = false;
        ReviveRequested = true;
        _cache.Invalidate();
    }

    /// <summary>
    /// Closing drops a request that was not yet marked sent and clears the pressed look.
    /// </summary>
    protected override void OnClosed()
    {
        ReviveRequested = false;
        _respawn.IsPressed = false;
    }

    /// <summary>
    /// New styles are built before the old ones are disposed, so if building throws, the window
    /// keeps its working styles.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        UiTextStyle title = UiWindowChrome.CreateTitleStyle(renderer, language);
        UiTextStyle body = CreateStyle(renderer, language, 15F);
        UiTextStyle button = CreateStyle(renderer, language, 15F);
        _titleStyle.Dispose();
        _bodyStyle.Dispose();
        _buttonStyle.Dispose();
        _titleStyle = title;
        _bodyStyle = body;
        _buttonStyle = button;
        _language = language;
        _respawn.Text = language.Respawn;
        _cache.Invalidate();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _titleStyle.Dispose();
        _bodyStyle.Dispose();
        _buttonStyle.Dispose();
    }

    private void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.DeathTitle, UiWindowChrome.GetArtworkTitleBounds(bounds, 52F), _titleStyle, palette.Text);
        // Clamping turns the initial -1 into 0 for the label.
        renderer.Text(_language.AutoRespawn(Math.Max(0, _displayedSeconds)), new RectangleF(bounds.Left + 24F, bounds.Top + 68F, bounds.Width - 48F, 36F), _bodyStyle, palette.Text);
        _respawn.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// Centers the button horizontally with its top 54 units above the window bottom; with the
    /// 420-unit window and a desired width of 170, the left offset is (420 - 170) / 2 = 125.
    /// </summary>
    private void ArrangeButton(RectangleF bounds)
        => _respawn.Arrange(
            new RectangleF(bounds.Left + ((bounds.Width - _respawn.DesiredSize.Width) / 2F), bounds.Bottom - 54F, _respawn.DesiredSize.Width, _respawn.DesiredSize.Height),
            _language.FlowDirection);

    private int GetSeconds(long timestamp)
    {
        // At or past the deadline the countdown reads 0.
        if (timestamp >= _autoRespawnAt)
            return 0;

        // Rounds up, so 2.3 s remaining shows 3 and the label only reaches 0 at the deadline
        // itself.
        return (int)Math.Ceiling(Stopwatch.GetElapsedTime(timestamp, _autoRespawnAt).TotalSeconds);
    }

    private static UiTextStyle CreateStyle(UiRasterizer renderer, InterfaceLanguage language, float size)
        => renderer.CreateTextStyle(
            language.Locale,
            size,
            TextAlignment.Center,
            language.ReadingDirection);

    /// <summary>
    /// checked makes an oversized tick count throw OverflowException instead of wrapping; a
    /// negative delay yields a deadline in the past, so the countdown reads 0 at once.
    /// </summary>
    private static long ToStopwatchTicks(int milliseconds) => checked((long)((milliseconds / 1000D) * Stopwatch.Frequency));

    private enum DeathAction
    {
        Respawn
    }
}
