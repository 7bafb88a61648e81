/*
 * Lists saved sign-in accounts five per page, each as a pair of sign-in and forget buttons,
 * followed by optional paging buttons and a button for signing in with another account. Arrange
 * rebuilds every button from _accounts and _page and resizes the window to fit. Any change to the
 * accounts, page, language or viewport goes through Arrange, which clears focus and press state.
 * Pointer and keyboard input resolve to a LoginAction. Paging actions are handled inside the panel
 * and return null, while sign-in and forget actions set SelectedAccount before being returned.
 */
namespace PrivoRa.Client.UserInterface;

using System;
using System.Collections.Generic;
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;

/// <summary>Saved-account selector.</summary>
internal sealed class SavedAccountPanel : UiWindow, IDisposable
{
    private const int PageSize = 5;
    private const float Width = 560F;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _buttonStyle;
    private readonly UiTextureCache _cache = new();
    private readonly UiFocusScope _focus = new();
    private readonly List<UiButton<LoginAction>> _buttons = [];
    /// <summary>
    /// The button pressed by the last PointerDown. PointerUp activates it only if the release is
    /// over the same button.
    /// </summary>
    private UiButton<LoginAction>? _pressed;
    private SavedAccount[] _accounts = Array.Empty<SavedAccount>();
    private int _page;
    private UiViewport _viewport;
    public SavedAccountPanel(UiRasterizer renderer, InterfaceLanguage language)
        : base(Width, 200F, 50F, Width, 200F, 560F, 530F)
    {
        _language = language;
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        _buttonStyle = renderer.CreateTextStyle(language.Locale, 16F, TextAlignment.Center,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", true);
    }

    public SavedAccount? SelectedAccount { get; private set; }

    internal IReadOnlyList<UiButton<LoginAction>> Buttons => _buttons;

    public void SetAccounts(SavedAccount[] accounts, bool show, UiViewport viewport)
    {
        _accounts = accounts;
        // Keeps the current page in range after the list shrinks. For example, with 7 accounts the
        // last page is (7 − 1) / 5 = 1, so a page of 2 drops to 1. An empty list gives (−1) / 5 =
        // 0.
        _page = Math.Min(_page, Math.Max(0, (accounts.Length - 1) / PageSize));
        SelectedAccount = null;
        // When show is false, the window's open state is left as it is.
        if (accounts.Length == 0)
            Close();
        else if (show)
            OpenWindow();

        Arrange(viewport);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language, UiViewport viewport)
    {
        _language = language;
        _titleStyle.Dispose();
        _buttonStyle.Dispose();
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        _buttonStyle = renderer.CreateTextStyle(language.Locale, 16F, TextAlignment.Center,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", true);
        Arrange(viewport);
    }

    public void Arrange(UiViewport viewport)
    {
        _viewport = viewport;
        _focus.Set(-1, null);
        _pressed = null;
        _buttons.Clear();
        // For example, 7 accounts on page 1 give Math.Min(5, 7 − 5) = 2 rows.
        var visible = Math.Min(PageSize, _accounts.Length - _page * PageSize);
        var hasPages = _accounts.Length > PageSize;
        // The window is 116 units plus 64 per row (at least one row), plus 44 when paging is
        // needed. For example, 2 rows with paging give 116 + 128 + 44 = 288.
        SetWindowSize(Width, 116 + Math.Max(1, visible) * 64 + (hasPages ? 44 : 0));
        ArrangeWindow(viewport);
        var y = Bounds.Top + 60F;
        var rightToLeft = _language.FlowDirection == UiFlowDirection.RightToLeft;
        // Each row adds its sign-in button and then its forget button, in that order. Activate
        // relies on this pairing to map a button back to its account.
        for (var i = 0; i < visible; i++)
        {
            var account = _accounts[_page * PageSize + i];
            var provider = account.Provider == PrivoRa.Shared.Networking.SignInProvider.Password
                ? _language.PasswordSignIn
                : account.Provider.ToString();
            // In right-to-left layouts the two buttons swap sides, so the sign-in button sits 24
            // units from the right edge.
            Add(390F, 56F, provider + "\n" + account.Email, LoginAction.LoginSavedAccount,
                Bounds.Left + (rightToLeft ? Width - 24F - 390F : 24F), y);
            Add(110F, 56F, _language.ForgetAccount, LoginAction.ForgetSavedAccount,
                Bounds.Left + (rightToLeft ? 24F : Width - 134F), y);
            y += 64F;
        }
        if (hasPages)
        {
            // Previous is disabled on the first page, and Next is disabled once the current page
            // reaches the end of the list.
            Add(150F, 36F, _language.MarketplacePrevious, LoginAction.PreviousAccountsPage,
                Bounds.Left + 24F, y, _page > 0);
            Add(150F, 36F, _language.MarketplaceNext, LoginAction.NextAccountsPage,
                Bounds.Right - 174F, y, (_page + 1) * PageSize < _accounts.Length);
            y += 44F;
        }
        Add(Width - 48F, 36F, _language.UseAnotherAccount, LoginAction.ShowManualLogin,
            Bounds.Left + 24F, y);
        _cache.Invalidate();
    }

    private void Add(float width, float height, string text, LoginAction action, float x, float y, bool enabled = true)
    {
        var button = new UiButton<LoginAction>(width, height, text, action) { IsEnabled = enabled };
        button.Arrange(new RectangleF(x, y, width, height), _language.FlowDirection);
        _buttons.Add(button);
    }

    public void Draw(GraphicsDevice graphics, InterfacePalette palette)
    {
        graphics.WindowSkin.Draw(WindowViewport, Bounds, 50F);
        graphics.DrawUiCache(_cache, Bounds, _viewport.Scale.Factor,
            renderer => DrawPanel(renderer, palette));
    }

    internal void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.SavedAccounts, UiWindowChrome.GetArtworkTitleBounds(Bounds),
            _titleStyle, palette.Text);
        foreach (var button in _buttons)
            button.Draw(renderer, _buttonStyle, palette);
    }

    public void FocusNext(bool reverse)
    {
        var index = _focus.Index;
        for (var attempt = 0; attempt < _buttons.Count; attempt++)
        {
            // With no focus, starts at the first button, or at the last when reverse is set.
            // Adding Count − 1 modulo Count steps backward by one. Each button is tried at most
            // once, and if none is enabled, focus stays as it was.
            index = index < 0 ? reverse ? _buttons.Count - 1 : 0 :
                (index + (reverse ? _buttons.Count - 1 : 1)) % _buttons.Count;
            if (_buttons[index].IsEnabled)
            {
                SetFocus(index);
                return;
            }
        }
    }

    private void SetFocus(int index)
    {
        _focus.Set(index, index < 0 ? null : _buttons[index]);
        _cache.Invalidate();
    }

    public void PointerDown(Point point)
    {
        var logical = _viewport.Scale.ToLogical(point);
        UiButton<LoginAction>? hit = null;
        // The first button under the pointer takes focus and is marked pressed. A press that
        // misses every button clears focus.
        for (var i = 0; i < _buttons.Count; i++)
            if (_buttons[i].Contains(logical))
            {
                SetFocus(i);
                hit = _buttons[i];
                hit.IsPressed = true;
                break;
            }
        _pressed = hit;
        if (hit is null)
            SetFocus(-1);
    }

    public void PointerMove(Point point)
    {
        var logical = _viewport.Scale.ToLogical(point);
        foreach (var button in _buttons)
        {
            var hovered = button.Contains(logical);
            if (button.IsHovered != hovered)
            {
                button.IsHovered = hovered;
                _cache.Invalidate();
            }
        }
    }

    public LoginAction? PointerUp(Point point)
    {
        var pressed = _pressed;
        _pressed = null;
        if (pressed is null)
            return null;

        pressed.IsPressed = false;
        _cache.Invalidate();
        return pressed.Contains(_viewport.Scale.ToLogical(point)) ? Activate(pressed) : null;
    }

    public LoginAction? ActivateFocused()
        => _focus.Index < 0 ? null : Activate(_buttons[_focus.Index]);

    private LoginAction? Activate(UiButton<LoginAction> button)
    {
        var action = button.Activate();
        if (action is LoginAction.PreviousAccountsPage or LoginAction.NextAccountsPage)
        {
            // Moves one page and rebuilds the buttons, which also clears focus. The caller
            // receives null because the panel has already handled the action.
            _page += action == LoginAction.PreviousAccountsPage ? -1 : 1;
            Arrange(_viewport);
            return null;
        }
        if (action is LoginAction.LoginSavedAccount or LoginAction.ForgetSavedAccount)
            SelectedAccount = _accounts[_page * PageSize + _buttons.IndexOf(button) / 2];
        return action;
    }

    public void Dispose()
    {
        _cache.Dispose();
        _titleStyle.Dispose();
        _buttonStyle.Dispose();
    }
}
