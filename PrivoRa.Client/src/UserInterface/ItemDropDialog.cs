/*
 * Shows a centered modal dialog where the player picks how many of an item to drop or to offer in
 * a trade, and defines the colour palette it is drawn with. Opening sets the item, the upper limit
 * and the purpose, then lays out the window and puts focus on the confirm button. Pointer and
 * keyboard input go through Perform, which either changes Amount or returns a confirmation action
 * for the caller. The panel is drawn through a texture cache, so every visible change calls
 * Invalidate. Arrange must run, as opening does, before pointer input, because it sets the scale
 * used to map client points.
 */
using System.Drawing;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.UserInterface;

internal sealed record InterfacePalette(
    Color4 Panel,
    Color4 Border,
    Color4 Field,
    Color4 FieldBorder,
    Color4 Button,
    Color4 ButtonBorder,
    Color4 Text,
    Color4 MutedText)
{
    /// <summary>
    /// Set only through object initializers, as the Ametrine preset does.
    /// </summary>
    public bool Decorated { get; init; }

    public static InterfacePalette Ametrine { get; } =
        new(
            new Color4(0.055f, 0.057f, 0.06f, 0.98f),
            new Color4(0.66f, 0.53f, 0.32f, 1f),
            new Color4(0.025f, 0.027f, 0.03f, 0.96f),
            new Color4(0.3f, 0.27f, 0.21f, 1f),
            new Color4(0.15f, 0.13f, 0.095f, 1f),
            new Color4(0.49f, 0.39f, 0.24f, 1f),
            new Color4(0.94f, 0.89f, 0.78f, 1f),
            new Color4(0.65f, 0.63f, 0.57f, 1f)) {
            Decorated = true
        };
}

internal sealed class ItemDropDialog : UiWindow, IDisposable
{
    private const float Width = 540f;
    private const float Height = 264f;
    private enum Purpose
    {
        Drop,
        Trade
    }

    /// <summary>
    /// Index order matters: 0–5 are quantity steps, 6 is confirm and 7 is cancel, and later code
    /// refers to them by these positions.
    /// </summary>
    private readonly UiButton<ItemDropDialogAction>[] _buttons;
    private readonly UiStackLayout _quantityControls;
    private readonly UiStackLayout _actions;
    private readonly UiTextureCache _cache = new();
    private readonly UiFocusScope _focus = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    private UiScale _scale;
    /// <summary>
    /// The button that received PointerDown. PointerUp acts only if the release lands on this same
    /// button.
    /// </summary>
    private UiButton<ItemDropDialogAction>? _pressedButton;
    private string _itemName = string.Empty;
    /// <summary>
    /// Upper bound for Amount. The lower bound is always 1.
    /// </summary>
    private int _maximum;
    private Purpose _purpose;

    public ItemDropDialog(UiRasterizer renderer, InterfaceLanguage language) : base(
        Width,
        Height,
        34f,
        Width,
        Height,
        Width,
        Height,
        defaultAnchor: UiWindowAnchor.Center)
    {
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        _buttons =
        [
            new UiButton<ItemDropDialogAction>(70f, 30f, language.ShopMinimumButton, ItemDropDialogAction.Minimum),
            new UiButton<ItemDropDialogAction>(62f, 30f, "−10", ItemDropDialogAction.DecreaseTen),
            new UiButton<ItemDropDialogAction>(54f, 30f, "−", ItemDropDialogAction.Decrease),
            new UiButton<ItemDropDialogAction>(54f, 30f, "+", ItemDropDialogAction.Increase),
            new UiButton<ItemDropDialogAction>(62f, 30f, "+10", ItemDropDialogAction.IncreaseTen),
            new UiButton<ItemDropDialogAction>(70f, 30f, language.ShopMaximumButton, ItemDropDialogAction.Maximum),
            new UiButton<ItemDropDialogAction>(150f, 36f, language.ItemDropAction, ItemDropDialogAction.Confirm),
            new UiButton<ItemDropDialogAction>(150f, 36f, language.Cancel, ItemDropDialogAction.Cancel)
        ];
        // The first six buttons form the quantity row and the last two form the action row. Both
        // rows share the same button objects as _buttons.
        _quantityControls = new UiStackLayout(UiStackOrientation.Horizontal, 6f, _buttons.AsSpan(0, 6).ToArray());
        _actions = new UiStackLayout(UiStackOrientation.Horizontal, 12f, _buttons.AsSpan(6).ToArray());
    }

    public int Amount { get; private set; }
    public bool IsTrade => _purpose == Purpose.Trade;

    public void Open(string itemName, int maximum, UiViewport viewport)
    {
        OpenCore(itemName, maximum, Purpose.Drop, viewport);
    }

    public void OpenTrade(string itemName, int maximum, int amount, UiViewport viewport)
    {
        OpenCore(itemName, maximum, Purpose.Trade, viewport);
        // OpenCore has already set Amount to the maximum; this replaces it with the requested
        // amount. For example, with a maximum of 5, an amount of 0 becomes 1 and an amount of 9
        // becomes 5. Clamp cannot see min above max, because OpenCore rejects a maximum of 1 or
        // less.
        Amount = Math.Clamp(amount, 1, maximum);
        UpdateButtonState();
        _cache.Invalidate();
    }

    private void OpenCore(string itemName, int maximum, Purpose purpose, UiViewport viewport)
    {
        // A dialog needs at least two choices to be useful, so a maximum of 1 or less is rejected
        // before any state changes.
        if (maximum <= 1)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        _itemName = itemName;
        _maximum = maximum;
        _purpose = purpose;
        _buttons[6].Text = purpose == Purpose.Drop
            ? _language.ItemDropAction
            : _language.TradeOfferAction;
        // A drop starts at the full stack. Hover and press flags are cleared so nothing stale
        // carries over from the last time the dialog was open.
        Amount = maximum;
        _pressedButton = null;
        foreach (var button in _buttons)
        {
            button.IsHovered = false;
            button.IsPressed = false;
        }

        OpenWindow();
        Arrange(viewport);
        SetFocus(6);
        UpdateButtonState();
        _cache.Invalidate();
    }

    /// <summary>
    /// Only reports Cancel. It changes no dialog state.
    /// </summary>
    public GameConfirmationAction Cancel()
    {
        return GameConfirmationAction.Cancel;
    }

    /// <summary>
    /// Unlike opening, this accepts a maximum of 1. An Amount above the new limit is pulled down to
    /// it: at 25 with a new maximum of 10, Amount becomes 10 and the three increase buttons become
    /// disabled.
    /// </summary>
    public void UpdateMaximum(int maximum)
    {
        if (maximum <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        _maximum = maximum;
        Amount = Math.Min(Amount, maximum);
        UpdateButtonState();
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        var bounds = Bounds;
        // Each row is centred horizontally. For example, a row 402 wide in the 540-wide window
        // starts 69 units from the left edge. The quantity row sits 132 below the top, and the
        // action row 54 above the bottom.
        _quantityControls.Arrange(
            new RectangleF(
                bounds.Left + ((bounds.Width - _quantityControls.DesiredSize.Width) / 2f),
                bounds.Top + 132f,
                _quantityControls.DesiredSize.Width,
                _quantityControls.DesiredSize.Height),
            _language.FlowDirection);
        _actions.Arrange(
            new RectangleF(
                bounds.Left + ((bounds.Width - _actions.DesiredSize.Width) / 2f),
                bounds.Bottom - 54f,
                _actions.DesiredSize.Width,
                _actions.DesiredSize.Height),
            _language.FlowDirection);
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        // Dims the whole viewport behind the dialog before drawing the window skin and the cached
        // panel content.
        graphicsDevice.DrawSolid(viewport.Bounds, viewport.Scale.Factor, new Color4(0f, 0f, 0f, 0.58f));
        graphicsDevice.WindowSkin.Draw(viewport, Bounds);
        graphicsDevice.DrawUiCache(
            _cache,
            Bounds,
            viewport.Scale.Factor,
            renderer => DrawPanel(renderer, palette));
    }

    public void FocusNext(bool reverse)
    {
        SetFocus(_focus.GetNextIndex(_buttons.Length, reverse));
    }

    public void PointerDown(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        // The first button that contains the point wins. A press outside every button clears focus
        // with index -1.
        for (var index = 0; index < _buttons.Length; index++)
        {
            var candidate = _buttons[index];
            if (!candidate.Contains(point))
                continue;
            SetFocus(index);
            candidate.IsPressed = true;
            _pressedButton = candidate;
            _cache.Invalidate();
            return;
        }

        SetFocus(-1);
    }

    public void PointerMove(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);
        foreach (var button in _buttons)
        {
            var hovered = button.Contains(point);
            if (button.IsHovered == hovered)
                continue;
            button.IsHovered = hovered;
            _cache.Invalidate();
        }
    }

    public GameConfirmationAction? PointerUp(Point clientPoint)
    {
        var point = _scale.ToLogical(clientPoint);

        // Releasing away from the pressed button cancels the click. The pressed flag is still
        // cleared either way.
        var action = _pressedButton is not null && _pressedButton.Contains(point)
            ? Perform(_pressedButton.Activate())
            : null;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            _cache.Invalidate();
        }

        _pressedButton = null;
        return action;
    }

    public GameConfirmationAction? ActivateButton()
    {
        // Keyboard activation skips a focus of -1 and disabled buttons, so the unclamped Decrease
        // and Increase cannot move Amount past the limits from here.
        if (_focus.Index < 0 || !_buttons[_focus.Index].IsEnabled)
            return null;
        return Perform(_buttons[_focus.Index].Activate());
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The old styles are kept until the new ones are stored and the cache is invalidated, so
        // no field ever refers to a style that has already been disposed.
        var titleStyle = _titleStyle;
        var bodyStyle = _bodyStyle;
        var buttonStyle = _buttonStyle;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        _buttons[0].Text = language.ShopMinimumButton;
        _buttons[5].Text = language.ShopMaximumButton;
        _buttons[6].Text = _purpose == Purpose.Drop
            ? language.ItemDropAction
            : language.TradeOfferAction;
        _buttons[7].Text = language.Cancel;
        // Translated labels can change the desired widths of the rows, so open windows lay
        // themselves out again.
        if (IsOpen)
            Arrange(WindowViewport);
        _cache.Invalidate();
        buttonStyle.Dispose();
        bodyStyle.Dispose();
        titleStyle.Dispose();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _buttonStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    private GameConfirmationAction? Perform(ItemDropDialogAction action)
    {
        // Quantity actions change Amount and return null, which keeps the dialog open. Confirm and
        // Cancel return an action right away and leave Amount as it is.
        switch (action)
        {
            case ItemDropDialogAction.Minimum:
                Amount = 1;
                break;
            case ItemDropDialogAction.DecreaseTen:
                // Never goes below 1: Amount 7 becomes 1, not -3. IncreaseTen likewise stops at
                // _maximum.
                Amount = Math.Max(1, Amount - 10);
                break;
            case ItemDropDialogAction.Decrease:
                // Not clamped here. The range depends on UpdateButtonState disabling this button
                // at 1 and Increase at the maximum.
                Amount--;
                break;
            case ItemDropDialogAction.Increase:
                Amount++;
                break;
            case ItemDropDialogAction.IncreaseTen:
                Amount = Math.Min(_maximum, Amount + 10);
                break;
            case ItemDropDialogAction.Maximum:
                Amount = _maximum;
                break;
            case ItemDropDialogAction.Confirm:
                return _purpose == Purpose.Drop
                    ? GameConfirmationAction.ConfirmItemDrop
                    : GameConfirmationAction.ConfirmTradeAmount;
            case ItemDropDialogAction.Cancel:
                return GameConfirmationAction.Cancel;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }

        UpdateButtonState();
        _cache.Invalidate();
        return null;
    }

    private void UpdateButtonState()
    {
        // At Amount 1, Minimum, −10 and − are disabled. At Amount equal to the maximum, +, +10 and
        // Maximum are disabled.
        _buttons[0].IsEnabled = Amount > 1;
        _buttons[1].IsEnabled = Amount > 1;
        _buttons[2].IsEnabled = Amount > 1;
        _buttons[3].IsEnabled = Amount < _maximum;
        _buttons[4].IsEnabled = Amount < _maximum;
        _buttons[5].IsEnabled = Amount < _maximum;
    }

    /// <summary>
    /// Runs with the cache as its render target. The title, prompt and quantity line depend on the
    /// purpose, so opening with a different purpose invalidates the cache.
    /// </summary>
    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        var bounds = Bounds;
        UiWindowChrome.DrawArtworkHeading(renderer, bounds, palette);
        renderer.Text(
            _purpose == Purpose.Drop
                ? _language.ItemDropTitle
                : _language.TradeAmountTitle,
            UiWindowChrome.GetArtworkTitleBounds(bounds, 52f),
            _titleStyle,
            palette.Text);

        renderer.Text(
            _purpose == Purpose.Drop
                ? _language.ItemDropPrompt(_itemName)
                : _language.TradeAmountPrompt(_itemName),
            new RectangleF(bounds.Left + 28f, bounds.Top + 66f, bounds.Width - 56f, 34f),
            _bodyStyle,
            palette.Text);
        // N0 formats with digit grouping for the current culture and no decimals.
        renderer.Text(
            $"{_language.ShopQuantity}: {Amount:N0} / {_maximum:N0}",
            new RectangleF(bounds.Left + 28f, bounds.Top + 101f, bounds.Width - 56f, 26f),
            _bodyStyle,
            palette.Text);
        foreach (var button in _buttons)
            button.Draw(renderer, _buttonStyle, palette);
    }

    private void SetFocus(int index)
    {
        // An index of -1 clears focus. The cache is redrawn only when the focus scope reports that
        // the focus changed.
        UiFocusableNode? candidate = index >= 0 ? _buttons[index] : null;
        if (_focus.Set(index, candidate))
            _cache.Invalidate();
    }

    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) CreateTextStyles(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        var title = UiWindowChrome.CreateTitleStyle(renderer, language);
        var body = renderer.CreateTextStyle(
            language.Locale,
            15f,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        // Uses the same settings as the body style but is a separate object, because each style is
        // disposed on its own.
        var button = renderer.CreateTextStyle(
            language.Locale,
            15f,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        return (title, body, button);
    }
}
