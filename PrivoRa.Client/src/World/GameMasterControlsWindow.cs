/*
 * Shows one check box per GameMasterControl value, reflecting game master toggles reported by the
 * server, and queues the user's clicks as change requests. Apply copies a status message into the
 * boxes. A completed click on a box flips it and enqueues a GameMasterControlChangeMessage, which
 * the caller drains one at a time with TakeChangeRequest. Everything except the window skin is
 * drawn through a UiTextureCache, so every change to hover, press, checked state, text or
 * close-button state invalidates it. The window owns its text styles, replaces them in SetLanguage
 * and releases them in Dispose.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class GameMasterControlsWindow : GameFloatingWindow, IDisposable
{
    private const float WindowWidth = 300;
    private const float ContentInset = 26;
    private const float ContentVerticalInset = 12;
    private const float ControlHeight = 30;
    private const float ControlSpacing = 6;
    /// <summary>
    /// Width and height are passed as size, minimum and maximum alike, so the window is fixed at
    /// 300 by 232.
    /// </summary>
    private const float WindowHeight = 232;

    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// One box per enum value in declaration order; Apply and RefreshText fill the boxes by
    /// position from five-entry arrays, so the enum's order and count must match those arrays.
    /// </summary>
    private readonly UiCheckBox<GameMasterControl>[] _controls;
    /// <summary>
    /// Changes made here and not yet taken by the caller; emptied when a status reports the user is
    /// no longer an admin.
    /// </summary>
    private readonly Queue<GameMasterControlChangeMessage> _pendingChanges = [];
    private readonly UiStackLayout _layout;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// The box under the current left press; it is toggled only if the pointer is still over it at
    /// release.
    /// </summary>
    private UiCheckBox<GameMasterControl>? _pressed;

    public GameMasterControlsWindow(
        UiRasterizer renderer,
        InterfaceLanguage language)
        : base(
            WindowWidth,
            WindowHeight,
            34,
            WindowWidth,
            WindowHeight,
            WindowWidth,
            WindowHeight,
            null,
            UiWindowAnchor.Center,
            resizable: false,
            closable: true,
            initiallyOpen: false)
    {
        _language = language;
        (_titleStyle, _labelStyle, _buttonStyle) = CreateStyles(renderer, language);
        // The box width of 248 equals 300 minus twice the 26 inset, the width ArrangeControls
        // gives the layout.
        _controls = Enum.GetValues<GameMasterControl>()
            .Select(action => new UiCheckBox<GameMasterControl>(248, ControlHeight, action))
            .ToArray();
        _layout = new UiStackLayout(UiStackOrientation.Vertical, ControlSpacing, _controls);
        RefreshText();
    }

    public GameMasterControlChangeMessage? TakeChangeRequest() =>
        _pendingChanges.TryDequeue(out var message) ? message : null;

    public void Apply(GameMasterStatusMessage status)
    {
        // A non-admin status closes the window and drops unsent changes, yet the boxes below are
        // still updated from the message.
        if (!status.IsAdmin)
        {
            Close();
            _pendingChanges.Clear();
        }

        // Positions follow the enum order of _controls, so each value lands on its matching box.
        var values = new[]
        {
            status.Invisible,
            status.Immortal,
            status.Targetable,
            status.RevealMapMonsters,
            status.RevealMapPlayers
        };

        for (var index = 0; index < _controls.Length; index++)
            _controls[index].IsChecked = values[index];
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // New styles are built before the old ones are disposed, so if creation throws, the window
        // keeps its previous working styles.
        var (title, label, button) = CreateStyles(renderer, language);
        _titleStyle.Dispose();
        _labelStyle.Dispose();
        _buttonStyle.Dispose();
        _titleStyle = title;
        _labelStyle = label;
        _buttonStyle = button;
        _language = language;
        RefreshText();
        _cache.Invalidate();
    }

    public override void Arrange(UiViewport viewport)
    {
        ArrangeWindow(viewport);
        ArrangeControls();
    }

    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen) return;
        // Arranged on every drawn frame so the controls follow viewport changes before the cached
        // content is drawn.
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer =>
        {
            UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
            renderer.Text(
                _language.GameMasterControlsTitle,
                UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f),
                _titleStyle,
                palette.Text);
            DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
            foreach (var control in _controls)
                control.Draw(renderer, _labelStyle, palette);
        });
    }

    protected override UiFlowDirection CloseButtonFlowDirection =>
        _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Arranged again here so hit tests use the window's current position even if no Draw has
        // run since it moved.
        ArrangeControls();
        foreach (var control in _controls)
        {
            if (!control.Contains(point)) continue;
            control.IsPressed = true;
            _pressed = control;
            _cache.Invalidate();
            // A press on a box is consumed here, so base.OnLeftPointerDown does not start a window
            // interaction; a press anywhere else does.
            return;
        }

        base.OnLeftPointerDown(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        ArrangeControls();
        var changed = false;
        foreach (var control in _controls)
        {
            var hovered = control.Contains(point);
            if (control.IsHovered == hovered) continue;
            control.IsHovered = hovered;
            changed = true;
        }
        if (changed) _cache.Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        if (_pressed is null) return;
        // IsHovered is kept current by OnPointerMove, so pressing a box, moving off it and
        // releasing cancels the toggle.
        if (_pressed.IsHovered)
        {
            // The box flips locally at once; the next Apply overwrites it with whatever the server
            // reports.
            _pressed.IsChecked = !_pressed.IsChecked;
            _pendingChanges.Enqueue(new GameMasterControlChangeMessage(
                _pressed.Action,
                _pressed.IsChecked));
            UiButtonFeedback.Play();
        }
        _pressed.IsPressed = false;
        _pressed = null;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        foreach (var control in _controls)
        {
            control.IsHovered = false;
            control.IsPressed = false;
        }
        _pressed = null;
    }

    protected override void InvalidateChrome() =>
        _cache.Invalidate();

    public void Dispose()
    {
        // Interaction is cancelled first so capture flags and pressed states are cleared before
        // the styles and cache are released.
        CancelInteraction();
        _buttonStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    private void ArrangeControls()
    {
        ArrangeCloseButton(_language.FlowDirection);
        // Content starts 12 below the title bar and spans from 26 in on the left to 26 in on the
        // right, e.g. a window at left 100 lays controls out from x 126 with width 248.
        var top = TitleBounds.Bottom + ContentVerticalInset;
        _layout.Arrange(
            new RectangleF(
                Bounds.Left + ContentInset,
                top,
                WindowWidth - ContentInset * 2,
                _layout.DesiredSize.Height),
            _language.FlowDirection);
    }

    private void RefreshText()
    {
        var labels = new[]
        {
            _language.GameMasterInvisible,
            _language.GameMasterImmortal,
            _language.GameMasterTargetable,
            _language.GameMasterMapMonsters,
            _language.GameMasterMapPlayers
        };
        for (var index = 0; index < _controls.Length; index++)
            _controls[index].Text = labels[index];
    }

    /// <summary>
    /// Labels use 14-point leading-aligned text and the button style 13-point centered text, both
    /// vertically centered and following the language's locale and reading direction.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Label, UiTextStyle Button) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language) => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale,
                14,
                TextAlignment.Leading,
                language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                13,
                TextAlignment.Center,
                language.ReadingDirection,
                ParagraphAlignment.Center));
}
