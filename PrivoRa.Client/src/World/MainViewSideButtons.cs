/*
 * Draws the side button cluster and handles its pointer input. A three-bar menu button and a "GM"
 * button sit beside the main view, and an automation button with a town-work button stacked above
 * it sits in the viewport's bottom-right corner. Draw calls Arrange every frame and then renders
 * each button surface into its own texture cache, so any state change that alters a button's look
 * must invalidate the matching cache. Pointer events go through FindButton to set the hovered and
 * pressed buttons, and an action fires only when the left button is released over the same button
 * it went down on. The GM and town-work buttons are shown and hit-tested only while their
 * predicates return true, and the automation icon, its light sweep and its hint follow the mode
 * the automationMode function returns.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using Vortice.DirectWrite;
using GraphicsDevice = PrivoRa.Client.Graphics.GraphicsDevice;
namespace PrivoRa.Client.World;

internal sealed class MainViewSideButtons : IGameFloatingWindow
{
    /// <summary>
    /// Identifies each button for hover, press and hint selection. Automation is reached through
    /// the default branch of the switches in PointerUp and DrawHint, so any member added here would
    /// be handled as automation there.
    /// </summary>
    private enum SideButton
    {
        Menu,
        GameMaster,
        TownWork,
        Automation
    }

    /// <summary>
    /// MenuSize is the side of the menu and GM squares. MenuGap separates those two from the main
    /// view and from each other, and also separates the town-work button from the automation button
    /// below it.
    /// </summary>
    private const float MenuSize = 35f;
    private const float MenuGap = 6f;
    private const float AutomationSize = 50f;
    private const float AutomationEdgeInset = 10f;
    /// <summary>
    /// The three menu bars are 19 wide and 3 tall with 4 between them, a stack 3*3 + 2*4 = 17 high
    /// that DrawMenuIcon centres in the 35-pixel menu square.
    /// </summary>
    private const float BarWidth = 19f;
    private const float BarHeight = 3f;
    private const float BarGap = 4f;
    private const float HintHeight = 24f;
    private const float HintMaximumWidth = 180f;
    private const float HintPadding = 6f;
    private const float HintOffset = 10f;
    /// <summary>
    /// Length in seconds of one pass of the light across the automation icon; CreateAutomationLight
    /// wraps the elapsed time by this period.
    /// </summary>
    private const float AutomationLightSweepSeconds = 4.5f;

    private readonly MainViewHud _mainView;
    private readonly Func<AutomationMode> _automationMode;
    private readonly Func<bool> _canTownWork;
    private readonly Func<bool> _canGameMaster;
    private readonly Action _menuActivated;
    private readonly Action _townWorkActivated;
    private readonly Action _gameMasterActivated;
    private readonly Action _automationActivated;
    private readonly UiButton<SideButton> _gameMasterButton;
    private readonly AutomationIconCatalog _automationIcons;

    private InterfaceLanguage _language;
    private UiTextStyle _hintStyle;
    /// <summary>
    /// Region of the menu button's cache texture; Arrange sets it equal to _menuBounds each time.
    /// </summary>
    private RectangleF _menuCacheBounds;
    private RectangleF _menuBounds;
    private RectangleF _automationBounds;
    private RectangleF _townWorkBounds;
    /// <summary>
    /// Starts off-screen at (-1, -1) until the first pointer event; PointerDown and PointerMove
    /// update it and DrawHint places the hint next to it.
    /// </summary>
    private PointF _pointer = new(-1f, -1f);
    private SideButton? _hovered;
    private SideButton? _pressed;
    /// <summary>
    /// Mode used for the last drawn frame and the time its light sweep began; Draw resets both when
    /// the mode changes so the sweep restarts from its first position.
    /// </summary>
    private AutomationMode _drawnAutomationMode;
    private long _automationAnimationStartedAt;
    /// <summary>
    /// Hint text that _cachedHintWidth was measured for; setting it to null makes DrawHint measure
    /// again and redraw the hint.
    /// </summary>
    private string? _cachedHint;
    private float _cachedHintWidth;

    /// <summary>
    /// _cache holds only the menu button; the automation, GM, town-work and hint surfaces each have
    /// their own cache so they can be redrawn separately.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private readonly UiTextureCache _automationCache = new();
    private readonly UiTextureCache _gameMasterCache = new();
    private readonly UiTextureCache _townWorkCache = new();
    private readonly UiTextureCache _hintCache = new();

    public MainViewSideButtons(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        InterfaceLanguage language,
        MainViewHud mainView,
        Func<AutomationMode> automationMode,
        Func<bool> canTownWork,
        Func<bool> canGameMaster,
        Action menuActivated,
        Action townWorkActivated,
        Action gameMasterActivated,
        Action automationActivated)
    {
        _mainView = mainView;
        _automationMode = automationMode;
        _canTownWork = canTownWork;
        _canGameMaster = canGameMaster;
        _menuActivated = menuActivated;
        _townWorkActivated = townWorkActivated;
        _gameMasterActivated = gameMasterActivated;
        _automationActivated = automationActivated;
        _gameMasterButton = new UiButton<SideButton>(
            MenuSize,
            MenuSize,
            "GM",
            SideButton.GameMaster);
        _automationIcons = new AutomationIconCatalog(graphicsDevice, dataDirectory);
        _language = language;
        _hintStyle = CreateHintStyle(graphicsDevice.Ui, language);
        // Reads the current mode up front so the first Draw does not see a change and restart the
        // sweep again.
        _drawnAutomationMode = automationMode();
        _automationAnimationStartedAt = Stopwatch.GetTimestamp();
    }

    public bool IsClosable => false;

    /// <summary>A pressed button keeps the cluster interacting until its release.</summary>
    public bool IsInteracting => _pressed is not null;

    /// <summary>
    /// Does nothing; IsClosable reports false for this cluster.
    /// </summary>
    public void Close()
    {
    }

    public bool Contains(PointF point)
    {
        // && binds tighter than ||, so each predicate gates only its own button. The set of
        // buttons tested matches FindButton.
        return _menuBounds.Contains(point) ||
            _automationBounds.Contains(point) ||
            _canTownWork() && _townWorkBounds.Contains(point) ||
            _canGameMaster() && _gameMasterButton.Contains(point);
    }

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        // Runs before any drawing so the bounds follow changes in the main view's position and the
        // viewport size.
        Arrange(viewport);
        var automationMode = _automationMode();
        // The hint text depends on the mode, so a mode change drops the measured hint and its
        // cache along with restarting the light sweep.
        if (_drawnAutomationMode != automationMode)
        {
            _drawnAutomationMode = automationMode;
            _automationAnimationStartedAt = Stopwatch.GetTimestamp();
            _cachedHint = null;
            _hintCache.Invalidate();
        }

        graphicsDevice.DrawUiCache(
            _cache,
            _menuCacheBounds,
            viewport.Scale.Factor,
            renderer =>
            {
                DrawContents(renderer, palette);
            });
        graphicsDevice.DrawUiCache(
            _automationCache,
            _automationBounds,
            viewport.Scale.Factor,
            renderer => DrawButton(
                renderer,
                palette,
                SideButton.Automation,
                _automationBounds));
        if (_canGameMaster())
        {
            graphicsDevice.DrawUiCache(
                _gameMasterCache,
                _gameMasterButton.Bounds,
                viewport.Scale.Factor,
                renderer => _gameMasterButton.Draw(renderer, _hintStyle, palette));
        }

        if (_canTownWork())
        {
            graphicsDevice.DrawUiCache(
                _townWorkCache,
                _townWorkBounds,
                viewport.Scale.Factor,
                renderer => DrawButton(
                    renderer,
                    palette,
                    SideButton.TownWork,
                    _townWorkBounds));
            // The town icon is drawn straight to the device each frame on top of the cached button
            // surface, not inside the cache.
            if (_automationIcons.TryGet(AutomationIcon.Town, out var townWorkIcon))
            {
                graphicsDevice.DrawTexture(
                    townWorkIcon,
                    _townWorkBounds,
                    viewport);
            }
        }

        // The automation icon stays outside any cache because its light position changes every
        // frame while a mode is active.
        DrawAutomationIcon(
            graphicsDevice,
            viewport,
            palette,
            automationMode);
        // Drawn last so the hint appears above every button.
        DrawHint(graphicsDevice, viewport, palette, automationMode);
    }

    public void Arrange(UiViewport viewport)
    {
        var main = _mainView.Bounds;
        // Room for the menu and GM squares side by side: 35 * 2 + 6 = 76.
        const float buttonsWidth = MenuSize * 2f + MenuGap;
        // The first choice is to the right of the main view. For example, with main.Right = 800
        // and a viewport right edge of 900, 800 + 6 + 76 = 882 <= 900, so the menu goes at x 806
        // and the GM button at 847.
        if (main.Right + MenuGap + buttonsWidth <= viewport.Bounds.Right)
        {
            _menuBounds = new RectangleF(
                main.Right + MenuGap,
                main.Top,
                MenuSize,
                MenuSize);
            _gameMasterButton.Arrange(
                new RectangleF(
                    _menuBounds.Right + MenuGap,
                    main.Top,
                    MenuSize,
                    MenuSize),
                _language.FlowDirection);
        }
        else if (main.Left - MenuGap - buttonsWidth >= viewport.Bounds.Left)
        {
            _menuBounds = new RectangleF(
                main.Left - MenuGap - MenuSize,
                main.Top,
                MenuSize,
                MenuSize);
            _gameMasterButton.Arrange(
                new RectangleF(
                    _menuBounds.Left - MenuGap - MenuSize,
                    main.Top,
                    MenuSize,
                    MenuSize),
                _language.FlowDirection);
        }
        else
        {
            // Neither side has room, so the menu x is clamped inside the viewport and the GM
            // button is stacked below the menu at the same x.
            var x = Math.Clamp(
                main.Right + MenuGap,
                viewport.Bounds.Left,
                viewport.Bounds.Right - MenuSize);
            _menuBounds = new RectangleF(x, main.Top, MenuSize, MenuSize);
            _gameMasterButton.Arrange(
                new RectangleF(x, _menuBounds.Bottom + MenuGap, MenuSize, MenuSize),
                _language.FlowDirection);
        }
        // Refreshed on every Arrange, so the GM button's enabled state follows the predicate
        // without any extra call.
        _gameMasterButton.IsEnabled = _canGameMaster();

        // A 50-pixel square inset 10 from the viewport's right and bottom edges. The town-work
        // square directly above it is computed even while that button is hidden.
        _automationBounds = new RectangleF(
            viewport.Bounds.Right - AutomationEdgeInset - AutomationSize,
            viewport.Bounds.Bottom - AutomationEdgeInset - AutomationSize,
            AutomationSize,
            AutomationSize);
        _townWorkBounds = new RectangleF(
            _automationBounds.Left,
            _automationBounds.Top - MenuGap - AutomationSize,
            AutomationSize,
            AutomationSize);
        _menuCacheBounds = _menuBounds;
    }

    public bool PointerDown(
        MouseButtons button,
        PointF point,
        int clickCount,
        bool extendSelection)
    {
        // Takes only left presses that start on a button. Returning false tells the caller the
        // press was not taken.
        if (button != MouseButtons.Left || FindButton(point) is not { } pressed)
        {
            return false;
        }

        // Records the press position so the hint is placed at it even before any move event
        // arrives.
        _pointer = point;
        _pressed = pressed;
        _gameMasterButton.IsPressed = pressed == SideButton.GameMaster;
        // SetHovered invalidates only when the hover target changes, so the explicit invalidations
        // below are still needed to show the pressed look.
        SetHovered(pressed);
        _cache.Invalidate();
        _automationCache.Invalidate();
        _gameMasterCache.Invalidate();
        _townWorkCache.Invalidate();
        return true;
    }

    public void PointerMove(PointF point)
    {
        _pointer = point;
        SetHovered(FindButton(point));
    }

    public bool PointerUp(MouseButtons button)
    {
        if (button != MouseButtons.Left || _pressed is not { } pressed)
        {
            return false;
        }

        // PointerMove keeps _hovered current while the button is held, so dragging off and
        // releasing cancels the action. The release is still consumed by returning true.
        var clicked = _hovered == pressed;
        _pressed = null;
        _gameMasterButton.IsPressed = false;
        _cache.Invalidate();
        _automationCache.Invalidate();
        _gameMasterCache.Invalidate();
        _townWorkCache.Invalidate();
        if (clicked)
        {
            switch (pressed)
            {
                case SideButton.Menu:
                    UiButtonFeedback.Play();
                    _menuActivated();
                    break;
                // The GM case calls the button's own Activate instead of UiButtonFeedback.Play.
                case SideButton.GameMaster:
                    _gameMasterButton.Activate();
                    _gameMasterActivated();
                    break;
                case SideButton.TownWork:
                    UiButtonFeedback.Play();
                    _townWorkActivated();
                    break;
                // Reached only for Automation, the one remaining SideButton value.
                default:
                    UiButtonFeedback.Play();
                    _automationActivated();
                    break;
            }
        }

        return true;
    }

    public void CancelInteraction()
    {
        // Skips the cache invalidations when there is no press or hover to clear.
        if (_pressed is null && _hovered is null)
        {
            return;
        }

        _pressed = null;
        _gameMasterButton.IsPressed = false;
        SetHovered(null);
        _cache.Invalidate();
        _automationCache.Invalidate();
        _gameMasterCache.Invalidate();
        _townWorkCache.Invalidate();
    }

    public Cursor GetCursor(PointF point) => Cursors.Default;

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new style is created before the old one is disposed, so _hintStyle never refers to a
        // disposed style. The GM cache is invalidated as well because the GM label is drawn with
        // the hint style.
        var previousHintStyle = _hintStyle;
        _hintStyle = CreateHintStyle(renderer, language);
        _language = language;
        _cachedHint = null;
        _hintCache.Invalidate();
        _gameMasterCache.Invalidate();
        previousHintStyle.Dispose();
    }

    public void Dispose()
    {
        _automationIcons.Dispose();
        _hintStyle.Dispose();
        _hintCache.Dispose();
        _automationCache.Dispose();
        _gameMasterCache.Dispose();
        _townWorkCache.Dispose();
        _cache.Dispose();
    }

    private void DrawContents(
        UiRasterizer renderer,
        InterfacePalette palette)
    {
        DrawButton(renderer, palette, SideButton.Menu, _menuBounds);
        DrawMenuIcon(renderer, palette);
    }

    private void DrawButton(
        UiRasterizer renderer,
        InterfacePalette palette,
        SideButton button,
        RectangleF bounds)
    {
        UiWindowChrome.DrawButtonSurface(
            renderer,
            bounds,
            palette,
            enabled: true,
            primary: false,
            highlighted: _hovered == button,
            pressed: _pressed == button);
    }

    private void DrawMenuIcon(
        UiRasterizer renderer,
        InterfacePalette palette)
    {
        // Centres the bars: horizontally (35 - 19) / 2 = 8, vertically (35 - 17) / 2 = 9 from the
        // square's top.
        var x = _menuBounds.Left + (_menuBounds.Width - BarWidth) / 2f;
        var top = _menuBounds.Top + (_menuBounds.Height - (BarHeight * 3f + BarGap * 2f)) / 2f;
        // Hover changes the bar colour. This shows up only because SetHovered invalidates _cache.
        var color = _hovered == SideButton.Menu ? palette.Text : palette.MutedText;
        for (var index = 0; index < 3; index++)
        {
            renderer.FillRounded(
                new RectangleF(x, top + index * (BarHeight + BarGap), BarWidth, BarHeight),
                BarHeight / 2f,
                color);
        }
    }

    private void DrawAutomationIcon(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette,
        AutomationMode mode)
    {
        // Following and travelling share one icon, and an unknown mode throws.
        var icon = mode switch
        {
            AutomationMode.Idle => AutomationIcon.Off,
            AutomationMode.AutoHunting => AutomationIcon.Hunting,
            AutomationMode.AutoFollowing => AutomationIcon.Travelling,
            AutomationMode.AutoTravelling => AutomationIcon.Travelling,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        if (_automationIcons.TryGet(
            icon,
            out var iconTexture))
        {
            graphicsDevice.DrawTexture(
                iconTexture,
                _automationBounds,
                viewport,
                TextureBlend.Alpha,
                1f,
                CreateAutomationLight(palette, mode),
                TextureEffect.None);
        }
    }

    private TextureLight CreateAutomationLight(
        InterfacePalette palette,
        AutomationMode mode)
    {
        // Idle returns the default light, so no sweep is applied to the off icon.
        if (mode == AutomationMode.Idle)
        {
            return default;
        }

        // The phase runs from 0 up to 4.5 s and wraps. The position -0.25 + phase / 4.5 * 1.5
        // therefore moves from -0.25 to 1.25; for example, 2.25 s in gives 0.5.
        var phase = Stopwatch
            .GetElapsedTime(_automationAnimationStartedAt)
            .TotalSeconds % AutomationLightSweepSeconds;
        return new TextureLight(
            palette.Text,
            -0.25f + (float)phase / AutomationLightSweepSeconds * 1.5f,
            0.3f,
            0.4f);
    }

    private void DrawHint(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette,
        AutomationMode mode)
    {
        // A hint is shown only while a button is hovered.
        if (_hovered is not { } button)
        {
            return;
        }

        var text = button switch
        {
            SideButton.Menu => _language.MenuTitle,
            SideButton.GameMaster => _language.GameMasterControlsTitle,
            SideButton.TownWork => _language.DoTownWork,
            _ => GetAutomationHint(mode)
        };
        // Measures again only when the text changes. The width is the text width rounded up plus
        // 12, capped at 180; for example, text 63.2 wide gives 64 + 12 = 76.
        if (_cachedHint != text)
        {
            _cachedHint = text;
            using var layout = graphicsDevice.Ui.CreateTextLayout(
                text,
                _hintStyle,
                new SizeF(HintMaximumWidth, HintHeight));
            _cachedHintWidth = Math.Min(
                HintMaximumWidth,
                MathF.Ceiling(layout.Layout.Metrics.WidthIncludingTrailingWhitespace) + 12f);
            _hintCache.Invalidate();
        }

        // Also capped to the viewport width so the clamps below always have a valid range.
        var width = Math.Min(_cachedHintWidth, viewport.Bounds.Width);
        // Placed 10 to the right of the pointer, flipped to its left if it would pass the
        // viewport's right edge, then clamped inside the viewport.
        var left = _pointer.X + HintOffset;
        if (left + width > viewport.Bounds.Right)
        {
            left = _pointer.X - width - HintOffset;
        }
        left = Math.Clamp(left, viewport.Bounds.Left, viewport.Bounds.Right - width);
        // Placed above the pointer, flipped below it if it would pass the viewport's top, then
        // clamped so its 24-pixel height stays inside.
        var top = _pointer.Y - HintHeight - HintOffset;
        if (top < viewport.Bounds.Top)
        {
            top = _pointer.Y + HintOffset;
        }
        top = Math.Clamp(top, viewport.Bounds.Top, viewport.Bounds.Bottom - HintHeight);

        var bounds = new RectangleF(left, top, width, HintHeight);
        graphicsDevice.DrawUiCache(
            _hintCache,
            bounds,
            viewport.Scale.Factor,
            renderer =>
            {
                UiWindowChrome.DrawCompactSurface(renderer, bounds, palette);
                renderer.Text(
                    text,
                    bounds,
                    _hintStyle,
                    palette.Text);
            });
    }

    private string GetAutomationHint(AutomationMode mode) =>
        mode switch
        {
            AutomationMode.Idle => _language.AutomationIdle,
            AutomationMode.AutoHunting => _language.AutomationHunting,
            AutomationMode.AutoFollowing => _language.AutomationFollowing,
            AutomationMode.AutoTravelling => _language.AutomationTravelling,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so where bounds overlap the menu takes
    /// precedence over GM, and automation over town work.
    /// </summary>
    private SideButton? FindButton(PointF point)
    {
        if (_menuBounds.Contains(point))
        {
            return SideButton.Menu;
        }

        if (_canGameMaster() && _gameMasterButton.Contains(point))
        {
            return SideButton.GameMaster;
        }

        if (_automationBounds.Contains(point))
        {
            return SideButton.Automation;
        }

        if (_canTownWork() && _townWorkBounds.Contains(point))
        {
            return SideButton.TownWork;
        }
        return null;
    }

    /// <summary>
    /// Acts only on a real change. It clears the cached hint so the newly hovered button's text is
    /// measured, and it invalidates every cache because each surface shows hover state.
    /// </summary>
    private void SetHovered(SideButton? hovered)
    {
        if (_hovered == hovered)
        {
            return;
        }

        _hovered = hovered;
        _gameMasterButton.IsHovered = hovered == SideButton.GameMaster;
        _cachedHint = null;
        _cache.Invalidate();
        _automationCache.Invalidate();
        _gameMasterCache.Invalidate();
        _townWorkCache.Invalidate();
        _hintCache.Invalidate();
    }

    /// <summary>
    /// Size-12 Segoe UI, centred both horizontally and vertically in the language's reading
    /// direction. It is used both for hints and for the GM button label.
    /// </summary>
    private static UiTextStyle CreateHintStyle(
        UiRasterizer renderer,
        InterfaceLanguage language) =>
        renderer.CreateTextStyle(
            language.Locale,
            12f,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center,
            FontWeight.Normal,
            "Segoe UI",
            false);
}
