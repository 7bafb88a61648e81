/*
 * Confirmation dialog with two modes that share the same two buttons: deleting a character after a
 * five-second countdown, or confirming a takeover with no wait. Open and OpenTakeover reset button
 * state, set each button's text and action for the mode, then open the window, arrange it and
 * focus Cancel. Draw calls Update with the current stopwatch time on every frame, and Update
 * enables the Delete button once the countdown reaches zero. Pointer input arrives in client
 * pixels and is converted with the scale stored by Arrange, so Arrange must run before the pointer
 * handlers are used. Button results come back as SelectionAction values for the caller, and every
 * visible change invalidates one shared texture cache.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.Mathematics;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.UserInterface;

internal sealed class DeleteCharacterDialog : UiWindow, IDisposable
{
    private const float Width = 480F;
    private const float Height = 240F;
    private const int CountdownSeconds = 5;
    private readonly UiButton<SelectionAction> _deleteButton;
    private readonly UiButton<SelectionAction> _cancelButton;
    private readonly UiTextureCache _cache = new();
    private readonly UiFocusScope _focus = new();

    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    private UiScale _scale;
    private string _characterName = string.Empty;
    /// <summary>
    /// Button that received the current press; PointerUp can only activate this one, so a release
    /// over the other button does nothing.
    /// </summary>
    private UiButton<SelectionAction>? _pressedButton;
    /// <summary>
    /// Stopwatch tick when deletion becomes allowed; only Open sets it.
    /// </summary>
    private long _deleteAvailableAt;
    private int _displayedSeconds = -1;
    /// <summary>
    /// Selects takeover texts and actions and suppresses the countdown line in DrawPanel.
    /// </summary>
    private bool _takeover;

    public DeleteCharacterDialog(UiRasterizer renderer, InterfaceLanguage language)
        : base(Width, Height, 34F, Width, Height, Width, Height)
    {
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        // Disabled from the start so Delete cannot be chosen until a countdown has run out.
        _deleteButton = new UiButton<SelectionAction>(170F, 30F, language.DeleteCharacter, SelectionAction.ConfirmDeleteCharacter) { IsEnabled = false };
        _cancelButton = new UiButton<SelectionAction>(170F, 30F, language.Cancel, SelectionAction.CancelDeleteCharacter);
    }

    public long CacheRebuildCount => _cache.RebuildCount;

    public void Open(string characterName, UiViewport viewport)
    {
        _takeover = false;
        _characterName = characterName;
        // Five seconds of stopwatch ticks from now; at 10,000,000 ticks per second the deadline
        // lies 50,000,000 ticks ahead.
        _deleteAvailableAt = Stopwatch.GetTimestamp() + (CountdownSeconds * Stopwatch.Frequency);
        // Matches what GetSeconds returns just after opening (the ceiling of slightly under 5), so
        // the first Update does not redraw needlessly.
        _displayedSeconds = CountdownSeconds;
        _deleteButton.IsEnabled = false;
        _deleteButton.Text = _language.DeleteCharacter;
        // Both actions are set again because OpenTakeover replaces them with the takeover actions.
        _deleteButton.Action = SelectionAction.ConfirmDeleteCharacter;
        _deleteButton.IsHovered = false;
        _deleteButton.IsPressed = false;
        _cancelButton.IsHovered = false;
        _cancelButton.IsPressed = false;
        _cancelButton.Action = SelectionAction.CancelDeleteCharacter;
        _pressedButton = null;
        OpenWindow();
        Arrange(viewport);
        // Cancel receives initial focus, so keyboard activation right after opening cancels rather
        // than confirms.
        SetFocus(1);
        _cache.Invalidate();
    }

    public void OpenTakeover(string characterName, UiViewport viewport)
    {
        _takeover = true;
        _characterName = characterName;
        // Takeover needs no wait, so the button starts enabled and the seconds value starts at 0.
        _displayedSeconds = 0;
        _deleteButton.IsEnabled = true;
        _deleteButton.Text = _language.CharacterTakeoverAction;
        _deleteButton.Action = SelectionAction.ConfirmCharacterTakeover;
        _deleteButton.IsHovered = false;
        _deleteButton.IsPressed = false;
        _cancelButton.IsHovered = false;
        _cancelButton.IsPressed = false;
        _cancelButton.Action = SelectionAction.CancelCharacterTakeover;
        _pressedButton = null;
        OpenWindow();
        Arrange(viewport);
        SetFocus(1);
        _cache.Invalidate();
    }

    public void Update(long timestamp)
    {
        if (!IsOpen)
            return;

        int seconds = GetSeconds(timestamp);
        if (seconds == _displayedSeconds)
            return;

        _displayedSeconds = seconds;
        // The Delete button is enabled exactly when the rounded-up countdown reaches 0, and
        // disabled at any other value.
        _deleteButton.IsEnabled = seconds == 0;
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        // Stored for the pointer handlers, which receive raw client points and convert them to
        // logical units with it.
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        _deleteButton.Arrange(UiWindowChrome.GetDialogButtonBounds(bounds, 0, 170F), _language.FlowDirection);
        _cancelButton.Arrange(UiWindowChrome.GetDialogButtonBounds(bounds, 1, 170F), _language.FlowDirection);
        // Button rectangles and scale may have changed, so the cached panel is redrawn.
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        // Updating from the draw path keeps the countdown and button state current without a
        // separate timer.
        Update(Stopwatch.GetTimestamp());

        graphicsDevice.DrawSolid(viewport.Bounds, viewport.Scale.Factor, new Color4(0F, 0F, 0F, 0.58F));
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50F);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawPanel(renderer, palette));
    }

    /// <summary>
    /// Moves focus through the two buttons, backwards when reverse is true.
    /// </summary>
    public void FocusNext(bool reverse)
        => SetFocus(_focus.GetNextIndex(2, reverse));

    public void PointerDown(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        if (_deleteButton.Contains(point))
        {
            Press(_deleteButton, 0);
            return;
        }

        if (_cancelButton.Contains(point))
        {
            Press(_cancelButton, 1);
            return;
        }

        // A press outside both buttons clears focus, because index -1 maps to no node.
        SetFocus(-1);
    }

    public void PointerMove(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        UpdateHover(_deleteButton, point);
        UpdateHover(_cancelButton, point);
    }

    public SelectionAction? PointerUp(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        // Activation needs a release over the same button that took the press; that button's
        // Activate result becomes the return value.
        SelectionAction? action = _pressedButton?.Contains(point) == true
            ? _pressedButton.Activate()
            : null;

        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }

        _pressedButton = null;
        return action;
    }

    public SelectionAction? ActivatePrimary()
        => ActivateButton();

    /// <summary>
    /// Focus 0 yields the Delete button's action only while it is enabled, focus 1 yields Cancel's,
    /// and no focus yields null.
    /// </summary>
    public SelectionAction? ActivateButton()
        => _focus.Index switch
        {
            0 when _deleteButton.IsEnabled => _deleteButton.Activate(),
            1 => _cancelButton.Activate(),
            _ => null
        };

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The same language object returns early, so styles are not rebuilt for nothing.
        if (ReferenceEquals(_language, language))
            return;

        // The old styles are kept until the new ones are in place and the cache is invalidated,
        // and only then disposed.
        UiTextStyle oldTitle = _titleStyle;
        UiTextStyle oldBody = _bodyStyle;
        UiTextStyle oldButton = _buttonStyle;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        // Button text follows the current mode, so switching language during a takeover keeps the
        // takeover label.
        _deleteButton.Text = _takeover ? language.CharacterTakeoverAction : language.DeleteCharacter;
        _cancelButton.Text = language.Cancel;
        _cache.Invalidate();
        oldButton.Dispose();
        oldBody.Dispose();
        oldTitle.Dispose();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _buttonStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        RectangleF bounds = Bounds;
        UiWindowChrome.DrawArtworkHeading(renderer, bounds, palette);
        renderer.Text(_takeover ? _language.CharacterTakeoverTitle : _language.DeleteConfirmationTitle,
            UiWindowChrome.GetArtworkTitleBounds(bounds, 52F), _titleStyle, palette.Text);
        renderer.Text(_takeover ? _language.CharacterTakeoverBody(_characterName) : _language.DeleteConfirmationBody(_characterName), new RectangleF(bounds.Left + 28F, bounds.Top + 64F, bounds.Width - 56F, 50F),
            _bodyStyle, palette.Text);
        // Only delete mode shows the countdown line: muted text while seconds remain, then the
        // ready text in the normal color at 0.
        if (!_takeover)
        {
            renderer.Text(_displayedSeconds > 0 ? _language.DeleteAvailableIn(_displayedSeconds) : _language.DeleteReady, new RectangleF(bounds.Left + 28F, bounds.Top + 118F, bounds.Width - 56F, 34F),
                _bodyStyle, _displayedSeconds > 0 ? palette.MutedText : palette.Text);
        }
        _deleteButton.Draw(renderer, _buttonStyle, palette);
        _cancelButton.Draw(renderer, _buttonStyle, palette);
    }

    private int GetSeconds(long timestamp)
    {
        if (timestamp >= _deleteAvailableAt)
            return 0;

        // Rounds up, so 4.2 s left shows 5.
        return (int)Math.Ceiling(Stopwatch.GetElapsedTime(timestamp, _deleteAvailableAt).TotalSeconds);
    }

    private void Press(UiButton<SelectionAction> button, int focusIndex)
    {
        SetFocus(focusIndex);
        button.IsPressed = true;
        _pressedButton = button;
        _cache.Invalidate();
    }

    private void UpdateHover(UiButton<SelectionAction> button, PointF point)
    {
        bool hovered = button.Contains(point);
        if (button.IsHovered == hovered)
            return;

        button.IsHovered = hovered;
        _cache.Invalidate();
    }

    private void SetFocus(int index)
    {
        // Indices 0 and 1 map to the buttons; any other index clears focus.
        UiFocusableNode? node = index switch
        {
            0 => _deleteButton,
            1 => _cancelButton,
            _ => null
        };
        // The cache is redrawn only when Set returns true.
        if (_focus.Set(index, node))
            _cache.Invalidate();
    }

    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 15F, TextAlignment.Center, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 15F, TextAlignment.Center, language.ReadingDirection));
}
