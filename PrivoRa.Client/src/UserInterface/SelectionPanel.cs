/*
 * Shows a character selection screen: a centred panel with a scrollable list of character rows
 * (four visible at once), a status line and a start button, plus a footer band of character and
 * session buttons and a header with two more buttons. Arrange computes every bounds rectangle and
 * stores the viewport whose scale turns client points into logical ones, so drawing and pointer
 * input depend on it having run. Pointer and keyboard calls change hover, pressed, focus and
 * selection state, and each change invalidates only the cache of the layer that shows that state.
 * Draw then paints the header, footer and panel through three separate caches. Actions come back
 * as return values of PointerUp, ActivateButton and ActivatePrimary, while selection changes raise
 * SelectedCharacterChanged.
 */
using System.Drawing;

using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;

namespace PrivoRa.Client.UserInterface;

/// <summary>
/// Owns five text styles and three texture caches, all released in Dispose.
/// </summary>
internal sealed class SelectionPanel : IDisposable
{
    /// <summary>
    /// Rows shown at once; the list height, the scrolling range and the scroll bar all derive from
    /// it.
    /// </summary>
    private const int VisibleCharacterCount = 4;
    private const float PanelPadding = 20;
    private const float TitleHeight = 34;
    private const float RowHeight = 80;
    private const float RowSpacing = 6;
    private const float SelectedOutlineOverflow = 1;
    private const float StartButtonHeight = 30;
    private const float StartButtonPadding = 12;
    private const float StatusHeight = 40;
    private const float FooterHeight = 54;
    private const float FooterMargin = 18;
    /// <summary>
    /// 20*2 + 34 + 80*4 + 6*3 + 12 + 40 + 12 + 30 = 506, the same stack Arrange builds from title
    /// to start button plus the bottom padding, when placement.Height equals it.
    /// </summary>
    internal const float PreferredHeight =
        PanelPadding * 2 + TitleHeight + RowHeight * VisibleCharacterCount
        + RowSpacing * (VisibleCharacterCount - 1) + StartButtonPadding + StatusHeight
        + StartButtonPadding + StartButtonHeight;
    /// <summary>
    /// One row per character in input order; a row's index is also its focus index, because
    /// _focusOrder begins with these rows.
    /// </summary>
    private readonly CharacterRow[] _characters;
    private readonly UiButton<SelectionAction> _startButton;
    private readonly UiButton<SelectionAction> _createButton;
    private readonly UiButton<SelectionAction> _deleteButton;
    private readonly UiButton<SelectionAction> _logOutButton;
    private readonly UiButton<SelectionAction> _exitButton;
    private readonly UiButton<SelectionAction> _patchNotesButton;
    private readonly UiButton<SelectionAction> _settingsButton;
    private readonly UiStackLayout _footerActions;
    private readonly UiStackLayout _sessionActions;
    private readonly SceneHeader<SelectionAction> _header;
    private readonly UiFocusScope _focus = new();
    /// <summary>
    /// Rows first, then start, create, delete, log out and exit, then the header buttons;
    /// InvalidateFocus and the pointer loops rely on this order.
    /// </summary>
    private readonly UiFocusableNode[] _focusOrder;
    /// <summary>
    /// The three caches split drawing into the header buttons, the central panel (title, status,
    /// rows, scroll bar, start button) and the footer band.
    /// </summary>
    private readonly UiTextureCache _headerCache = new();
    private readonly UiTextureCache _panelCache = new();
    private readonly UiTextureCache _footerCache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _leadingStyle;
    private UiTextStyle _trailingStyle;
    private UiTextStyle _locationStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Button that received PointerDown; PointerUp activates it only if the release lands on it
    /// too.
    /// </summary>
    private UiButton<SelectionAction>? _pressedButton;
    /// <summary>
    /// Meaningful only when at least one character exists; SelectedCharacter checks the count
    /// first.
    /// </summary>
    private int _selectedIndex;
    /// <summary>
    /// Index of the top visible row, kept within 0 to max(0, count - 4) by Scroll and Reveal.
    /// </summary>
    private int _firstVisibleIndex;
    private bool _drawBorder;
    /// <summary>
    /// Derived from the viewport that Arrange stores.
    /// </summary>
    private UiScale _scale => _viewport.Scale;
    private UiViewport _viewport;
    private RectangleF _panelBounds;
    private RectangleF _titleBounds;
    private RectangleF _listBounds;
    private RectangleF _statusBounds;
    private RectangleF _footerBounds;
    private SelectionStatus _status;

    /// <summary>
    /// Builds rows, buttons and layouts but no bounds; those come from Arrange. A missing or
    /// unmatched selectedCharacterId selects the first row.
    /// </summary>
    public SelectionPanel(UiRasterizer renderer, InterfaceLanguage language,
        IReadOnlyList<SelectionCharacter> characters, long? selectedCharacterId = null)
    {
        _language = language;
        (_titleStyle, _leadingStyle, _trailingStyle, _locationStyle, _buttonStyle) =
            CreateTextStyles(renderer, language);
        _characters = characters.Select(character => new CharacterRow(character)).ToArray();
        _startButton = new UiButton<SelectionAction>(1, StartButtonHeight, language.StartGame,
            SelectionAction.StartGame) { IsPrimary = true };
        _createButton = new UiButton<SelectionAction>(156, StartButtonHeight,
            language.CreateCharacter, SelectionAction.CreateCharacter);
        _deleteButton = new UiButton<SelectionAction>(156, StartButtonHeight,
            language.DeleteCharacter, SelectionAction.DeleteCharacter);
        _logOutButton = new UiButton<SelectionAction>(156, StartButtonHeight,
            language.LogOut, SelectionAction.LogOut);
        _exitButton = new UiButton<SelectionAction>(156, StartButtonHeight, language.Exit,
            SelectionAction.ExitGame);
        _patchNotesButton = new UiButton<SelectionAction>(150, StartButtonHeight,
            language.PatchNotes, SelectionAction.PatchNotes);
        _settingsButton = new UiButton<SelectionAction>(150, StartButtonHeight, language.Settings,
            SelectionAction.Settings);
        _footerActions = new UiStackLayout(UiStackOrientation.Horizontal, 6,
            _createButton, _deleteButton);
        _sessionActions = new UiStackLayout(UiStackOrientation.Horizontal, 6, _logOutButton, _exitButton);
        _header = new SceneHeader<SelectionAction>([], [_patchNotesButton, _settingsButton]);
        // The collection initializer appends the buttons after the rows copied from _characters.
        List<UiFocusableNode> focusOrder = new(_characters) { _startButton, _createButton, _deleteButton,
            _logOutButton, _exitButton, };
        focusOrder.AddRange(_header.Buttons);
        _focusOrder = focusOrder.ToArray();

        if (_characters.Length > 0)
        {
            // Example: ids 7, 9, 12 with selectedCharacterId 12 give index 2; id 5 gives -1, which
            // falls back to 0.
            int selectedIndex = selectedCharacterId is { } id
                ? Array.FindIndex(_characters, character => character.Character.Id == id) : 0;
            _selectedIndex = selectedIndex < 0 ? 0 : selectedIndex;
            _characters[_selectedIndex].IsSelected = true;
        }
    }

    public event Action<SelectionCharacter>? SelectedCharacterChanged;

    public string LanguageName => _language.Name;

    /// <summary>
    /// Sum of the rebuild counters of all three caches.
    /// </summary>
    public long CacheRebuildCount => _headerCache.RebuildCount + _panelCache.RebuildCount
        + _footerCache.RebuildCount;

    public SelectionCharacter? SelectedCharacter => _characters.Length == 0
        ? null : _characters[_selectedIndex].Character;

    /// <summary>
    /// Only a changed status invalidates, and only the panel cache, since the status line is drawn
    /// there.
    /// </summary>
    public void SetStatus(SelectionStatus status)
    {
        if (_status == status)
        {
            return;
        }
        _status = status;
        _panelCache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Reference comparison: a different instance with equal content still rebuilds the styles.
        if (ReferenceEquals(_language, language))
        {
            return;
        }
        InvalidateAll();
        // The old styles stay alive until the new ones exist and the buttons hold their new texts,
        // and are disposed last, in reverse creation order.
        UiTextStyle oldTitle = _titleStyle;
        UiTextStyle oldLeading = _leadingStyle;
        UiTextStyle oldTrailing = _trailingStyle;
        UiTextStyle oldLocation = _locationStyle;
        UiTextStyle oldButton = _buttonStyle;
        _language = language;
        (_titleStyle, _leadingStyle, _trailingStyle, _locationStyle, _buttonStyle) =
            CreateTextStyles(renderer, language);
        _startButton.Text = language.StartGame;
        _createButton.Text = language.CreateCharacter;
        _deleteButton.Text = language.DeleteCharacter;
        _logOutButton.Text = language.LogOut;
        _exitButton.Text = language.Exit;
        _patchNotesButton.Text = language.PatchNotes;
        _settingsButton.Text = language.Settings;
        oldButton.Dispose();
        oldLocation.Dispose();
        oldTrailing.Dispose();
        oldLeading.Dispose();
        oldTitle.Dispose();
    }

    /// <summary>
    /// Every call invalidates all three caches, so repeating it with the same viewport still forces
    /// a full repaint.
    /// </summary>
    public void Arrange(UiViewport viewport,
        SelectionPanelPlacement placement)
    {
        InvalidateAll();
        _viewport = viewport;
        _header.Arrange(viewport.Bounds, _language.FlowDirection);
        // On the left the panel starts the margin in from the viewport's left edge; on the right
        // its right edge sits the margin in from the viewport's right. Example: viewport 0 to
        // 1920, margin 40, width 400 gives left 1480.
        float left = placement.Side == SelectionPanelSide.Left
            ? viewport.Bounds.Left + placement.Margin
            : viewport.Bounds.Right - placement.Margin - placement.Width;
        // Vertically centred: viewport height 1080 and placement height 506 give a top of 287.
        _panelBounds = new RectangleF(left, viewport.Bounds.Top
                + (viewport.Bounds.Height - placement.Height) / 2,
            placement.Width, placement.Height);
        _drawBorder = placement.DrawBorder;
        float x = _panelBounds.Left + PanelPadding;
        float width = _panelBounds.Width - PanelPadding * 2;
        _titleBounds = UiWindowChrome.GetArtworkTitleBounds(_panelBounds);
        // The list starts below the title strip and padding and is exactly tall enough for four
        // rows and three gaps: 80*4 + 6*3 = 338.
        _listBounds = new RectangleF(x, _panelBounds.Top + TitleHeight + PanelPadding, width,
            RowHeight * VisibleCharacterCount + RowSpacing * (VisibleCharacterCount - 1));
        _statusBounds = new RectangleF(x, _listBounds.Bottom + StartButtonPadding, width, StatusHeight);
        // The start button spans the full content width below the status area.
        float startY = _statusBounds.Bottom + StartButtonPadding;
        _startButton.Arrange(new RectangleF(x, startY, width, StartButtonHeight), _language.FlowDirection);
        // The footer is laid out against the whole viewport, not the panel.
        ArrangeFooter(viewport.Bounds);
        ArrangeCharacterRows();
    }

    /// <summary>
    /// Header and footer are painted first, then the optional window skin, then the panel cache
    /// over it. Each callback supplies what its cache holds.
    /// </summary>
    public void Draw(GraphicsDevice graphicsDevice, InterfacePalette palette)
    {
        graphicsDevice.DrawUiCache(_headerCache, _header.Bounds, _scale.Factor,
            renderer => _header.Draw(renderer, _buttonStyle, palette));
        graphicsDevice.DrawUiCache(_footerCache, _footerBounds, _scale.Factor,
            renderer => DrawFooter(renderer, palette));
        if (_drawBorder)
        {
            graphicsDevice.WindowSkin.Draw(_viewport, _panelBounds);
        }
        graphicsDevice.DrawUiCache(_panelCache, _panelBounds, _scale.Factor,
            renderer => DrawPanel(renderer, palette));
    }

    /// <summary>
    /// Band background, a one-pixel top rule, then the four footer buttons at the positions
    /// ArrangeFooter gave them.
    /// </summary>
    private void DrawFooter(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawBand(renderer, _footerBounds, palette);
        renderer.Fill(new RectangleF(_footerBounds.Left, _footerBounds.Top, _footerBounds.Width, 1),
            palette.FieldBorder);
        _createButton.Draw(renderer, _buttonStyle, palette);
        _deleteButton.Draw(renderer, _buttonStyle, palette);
        _logOutButton.Draw(renderer, _buttonStyle, palette);
        _exitButton.Draw(renderer, _buttonStyle, palette);
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        // Without the skin border the panel paints its own rounded background.
        if (!_drawBorder)
        {
            renderer.FillRounded(_panelBounds, 8, palette.Panel);
        }
        UiWindowChrome.DrawArtworkHeading(renderer, _panelBounds, palette);
        renderer.Text(_language.CharacterSelection, _titleBounds, _titleStyle, palette.Text);
        // The status text uses the button style; SelectionStatus.None leaves the status area
        // empty.
        if (_status != SelectionStatus.None)
        {
            renderer.Text(_language.Get(_status), _statusBounds, _buttonStyle, palette.Text);
        }
        // With no characters the list area shows the create-character label in muted text; the row
        // loop and scroll bar below then draw nothing.
        if (_characters.Length == 0)
        {
            renderer.Text(_language.CreateCharacter, _listBounds, _buttonStyle, palette.MutedText);
        }
        // Clip one pixel beyond the list on each side; only rows marked visible by
        // ArrangeCharacterRows are drawn inside it.
        renderer.PushClip(new RectangleF(_listBounds.Left - 1, _listBounds.Top - 1,
            _listBounds.Width + 2, _listBounds.Height + 2));
        foreach (CharacterRow character in _characters)
        {
            if (character.IsVisible)
            {
                character.Draw(renderer, _language, _leadingStyle, _trailingStyle,
                    _locationStyle, palette);
            }
        }
        renderer.PopClip();
        DrawScrollBar(renderer, palette);
        // Separator six pixels above the start button, spanning the list width.
        renderer.Line(new PointF(_listBounds.Left, _startButton.Bounds.Top - 6),
            new PointF(_listBounds.Right, _startButton.Bounds.Top - 6), palette.FieldBorder, 1);
        _startButton.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// Asks the focus scope for the next index in _focusOrder and applies it through SetFocus, so
    /// cache invalidation and scrolling follow.
    /// </summary>
    public void FocusNext(bool reverse) => SetFocus(_focus.GetNextIndex(_focusOrder.Length, reverse));

    /// <summary>
    /// Moves one row per call whatever the magnitude; a positive delta scrolls toward the first
    /// character. Example: 10 characters give a maximum top index of 6; from 0, delta -120 yields
    /// 1, and at 6 a further negative delta stays at 6.
    /// </summary>
    public void Scroll(int delta)
    {
        int maximumFirstVisibleIndex = Math.Max(0, _characters.Length - VisibleCharacterCount);
        _firstVisibleIndex = Math.Clamp(
            _firstVisibleIndex - Math.Sign(delta), 0, maximumFirstVisibleIndex);
        ArrangeCharacterRows();
    }

    /// <summary>
    /// Rows are hit-tested first and select on press; buttons only become pressed and wait for
    /// PointerUp. A press on empty space hands the focus scope index -1 with no node and leaves the
    /// selection unchanged.
    /// </summary>
    public void PointerDown(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        _pressedButton = null;
        for (int i = 0; i < _characters.Length; i++)
        {
            if (_characters[i].Contains(point))
            {
                SetFocus(i);
                SetSelected(i);
                return;
            }
        }
        // Every entry after the rows is cast to a button, so _focusOrder must hold only buttons
        // past the character rows; anything else throws InvalidCastException.
        for (int i = _characters.Length; i < _focusOrder.Length; i++)
        {
            UiButton<SelectionAction> button = (UiButton<SelectionAction>)_focusOrder[i];
            if (button.Contains(point))
            {
                SetFocus(i);
                button.IsPressed = true;
                InvalidateButton(button);
                _pressedButton = button;
                return;
            }
        }
        SetFocus(-1);
    }

    /// <summary>
    /// Invalidates only when a hover flag changes, so moving inside one element repaints nothing.
    /// </summary>
    public void PointerMove(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        foreach (CharacterRow character in _characters)
        {
            bool isHovered = character.Contains(point);
            if (character.IsHovered == isHovered)
            {
                continue;
            }
            character.IsHovered = isHovered;
            _panelCache.Invalidate();
        }
        for (int i = _characters.Length; i < _focusOrder.Length; i++)
        {
            UiButton<SelectionAction> button = (UiButton<SelectionAction>)_focusOrder[i];
            bool isHovered = button.Contains(point);
            if (button.IsHovered == isHovered)
            {
                continue;
            }
            button.IsHovered = isHovered;
            InvalidateButton(button);
        }
    }

    /// <summary>
    /// Returns an action only for a press and release on the same button; releasing elsewhere gives
    /// null but still clears the pressed look. Without a prior press it returns null.
    /// </summary>
    public SelectionAction? PointerUp(Point clientPoint)
    {
        PointF point = _scale.ToLogical(clientPoint);
        SelectionAction? action = _pressedButton?.Contains(point) == true
            ? _pressedButton.Activate() : null;
        if (_pressedButton is not null)
        {
            _pressedButton.IsPressed = false;
            InvalidateButton(_pressedButton);
        }
        _pressedButton = null;
        return action;
    }

    /// <summary>
    /// Returns null when focus is on a row or nowhere, since index -1 is also below the row count.
    /// </summary>
    public SelectionAction? ActivateButton() => _focus.Index < _characters.Length ? null
        : ((UiButton<SelectionAction>)_focusOrder[_focus.Index]).Activate();

    /// <summary>
    /// Activates the start button only while it is enabled.
    /// </summary>
    public SelectionAction? ActivatePrimary() => _startButton.IsEnabled ? _startButton.Activate() : null;

    /// <summary>
    /// Caches first, then the five styles in reverse creation order.
    /// </summary>
    public void Dispose()
    {
        _footerCache.Dispose();
        _panelCache.Dispose();
        _headerCache.Dispose();
        _buttonStyle.Dispose();
        _locationStyle.Dispose();
        _trailingStyle.Dispose();
        _leadingStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// The footer spans the viewport's bottom 54 pixels, and both groups are centred vertically on
    /// the create button's height. Left-to-right puts the character actions at the left margin and
    /// the session actions at the right; right-to-left swaps the sides.
    /// </summary>
    private void ArrangeFooter(RectangleF viewport)
    {
        _footerBounds = new RectangleF(viewport.Left, viewport.Bottom - FooterHeight,
            viewport.Width, FooterHeight);
        float y = _footerBounds.Top + (_footerBounds.Height - _createButton.DesiredSize.Height) / 2;
        bool isLeftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        float footerX = isLeftToRight
            ? viewport.Left + FooterMargin : viewport.Right - FooterMargin
                - _footerActions.DesiredSize.Width;
        // Example: viewport width 1920 and a session group 300 wide place it at x = 1920 - 18 -
        // 300 = 1602 in left-to-right.
        float sessionX = isLeftToRight
            ? viewport.Right - FooterMargin - _sessionActions.DesiredSize.Width
            : viewport.Left + FooterMargin;
        _footerActions.Arrange(new RectangleF(footerX, y, _footerActions.DesiredSize.Width,
            _footerActions.DesiredSize.Height), _language.FlowDirection);
        _sessionActions.Arrange(new RectangleF(sessionX, y, _sessionActions.DesiredSize.Width,
            _sessionActions.DesiredSize.Height), _language.FlowDirection);
    }

    /// <summary>
    /// Hides every row, then shows and positions only the window of up to four rows from
    /// _firstVisibleIndex. Example: top index 2 places row 3 at list top + 86.
    /// </summary>
    private void ArrangeCharacterRows()
    {
        _panelCache.Invalidate();
        foreach (CharacterRow character in _characters)
        {
            character.IsVisible = false;
        }
        int end = Math.Min(_firstVisibleIndex + VisibleCharacterCount, _characters.Length);
        // Rows stop 10 pixels short of the list's right edge, clearing the 4-pixel scroll bar
        // track drawn there.
        float contentWidth = _listBounds.Width - 10;
        for (int i = _firstVisibleIndex; i < end; i++)
        {
            CharacterRow character = _characters[i];
            character.IsVisible = true;
            character.Arrange(new RectangleF(_listBounds.Left, _listBounds.Top
                    + (i - _firstVisibleIndex) * (RowHeight + RowSpacing),
                contentWidth, RowHeight), _language.FlowDirection);
        }
    }

    /// <summary>
    /// Returns with four or fewer rows, which also keeps the divisor below positive. Example: 10
    /// characters and a 338 track give a thumb of 338*4/10 = 135.2 and travel 202.8; top index 3
    /// puts the thumb 202.8*3/6 = 101.4 below the track top.
    /// </summary>
    private void DrawScrollBar(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_characters.Length <= VisibleCharacterCount)
        {
            return;
        }
        RectangleF track = new(_listBounds.Right - 4, _listBounds.Top, 4, _listBounds.Height);
        float thumbHeight = track.Height * VisibleCharacterCount / _characters.Length;
        float travel = track.Height - thumbHeight;
        float thumbTop = track.Top + travel * _firstVisibleIndex
            / (_characters.Length - VisibleCharacterCount);
        RectangleF thumb = new(track.Left, thumbTop, track.Width, thumbHeight);
        renderer.FillRounded(track, track.Width / 2, palette.FieldBorder);
        renderer.FillRounded(thumb, thumb.Width / 2, palette.Border);
    }

    private void SetSelected(int index)
    {
        // No-op on the current index, so the event fires only on a real change.
        if (_selectedIndex == index)
        {
            return;
        }
        _panelCache.Invalidate();
        _characters[_selectedIndex].IsSelected = false;
        _selectedIndex = index;
        _characters[_selectedIndex].IsSelected = true;
        SelectedCharacterChanged?.Invoke(_characters[_selectedIndex].Character);
    }

    private void SetFocus(int index)
    {
        int oldIndex = _focus.Index;
        // The focus scope decides whether the index changed; only then are the old and new layers
        // invalidated. Focusing a row scrolls it into view but does not select it; only
        // PointerDown selects.
        if (!_focus.Set(index, index >= 0 ? _focusOrder[index] : null))
        {
            return;
        }
        InvalidateFocus(oldIndex);
        InvalidateFocus(_focus.Index);
        if (_focus.Index < _characters.Length && _focus.Index >= 0)
        {
            Reveal(_focus.Index);
        }
    }

    /// <summary>
    /// Maps a focus index to its layer: up to and including the row count covers the rows and the
    /// start button, both in the panel; the next four are footer buttons; the rest are header
    /// buttons. Example with 3 characters and two header buttons: 0 to 3 panel, 4 to 7 footer, 8
    /// and 9 header.
    /// </summary>
    private void InvalidateFocus(int index)
    {
        if (index < 0)
        {
            return;
        }
        if (index <= _characters.Length)
        {
            _panelCache.Invalidate();
        }
        else if (index < _focusOrder.Length - _header.Buttons.Length)
        {
            _footerCache.Invalidate();
        }
        else
        {
            _headerCache.Invalidate();
        }
    }

    /// <summary>
    /// Start button lives in the panel, header buttons in the header, every other button in the
    /// footer.
    /// </summary>
    private void InvalidateButton(UiButton<SelectionAction> button)
    {
        if (button == _startButton)
        {
            _panelCache.Invalidate();
        }
        else if (_header.Buttons.Contains(button))
        {
            _headerCache.Invalidate();
        }
        else
        {
            _footerCache.Invalidate();
        }
    }

    private void InvalidateAll()
    {
        _headerCache.Invalidate();
        _panelCache.Invalidate();
        _footerCache.Invalidate();
    }

    /// <summary>
    /// Scrolls the smallest amount that brings the row into the four-row window, then re-lays out
    /// the rows. Example: top 0 and index 5 give top 2, showing rows 2 to 5; top 3 and index 1 give
    /// top 1.
    /// </summary>
    private void Reveal(int index)
    {
        if (index < _firstVisibleIndex)
        {
            _firstVisibleIndex = index;
        }
        else if (index >= _firstVisibleIndex + VisibleCharacterCount)
        {
            _firstVisibleIndex = index - VisibleCharacterCount + 1;
        }
        ArrangeCharacterRows();
    }

    private static (UiTextStyle TitleStyle, UiTextStyle LeadingStyle, UiTextStyle TrailingStyle,
        UiTextStyle LocationStyle, UiTextStyle ButtonStyle) CreateTextStyles(
        UiRasterizer renderer, InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language),
        renderer.CreateTextStyle(language.Locale, 18, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Georgia"),
        renderer.CreateTextStyle(language.Locale, 15, TextAlignment.Trailing,
            language.ReadingDirection, ParagraphAlignment.Center),
        renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center),
        renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Center,
            language.ReadingDirection, ParagraphAlignment.Center));

    /// <summary>
    /// A focusable list entry with selection, hover and visibility flags; its bounds come from
    /// ArrangeCharacterRows.
    /// </summary>
    private sealed class CharacterRow : UiFocusableNode
    {
        public CharacterRow(SelectionCharacter character)
        {
            // The real width comes from ArrangeCharacterRows.
            DesiredSize = new SizeF(1, RowHeight);
            Character = character;
        }

        public override SizeF DesiredSize { get; }
        public SelectionCharacter Character { get; }
        public bool IsSelected { get; set; }
        public bool IsHovered { get; set; }
        public bool IsVisible { get; set; }

        /// <summary>
        /// Hidden rows keep bounds from an earlier arrangement, so the visibility check is what
        /// stops scrolled-away rows from being hit.
        /// </summary>
        public bool Contains(PointF point) => IsVisible && Bounds.Contains(point);

        public void Draw(UiRasterizer renderer, InterfaceLanguage language,
            UiTextStyle leadingStyle, UiTextStyle trailingStyle, UiTextStyle locationStyle,
            InterfacePalette palette)
        {
            // Selected, focused and hovered rows all share one highlighted surface.
            UiWindowChrome.DrawButtonSurface(renderer, Bounds, palette, enabled: true, pressed: false,
                highlighted: IsSelected || IsFocused || IsHovered);
            if (IsSelected)
            {
                // A 3-pixel accent 3 pixels inside the leading edge: Left + 3 in left-to-right,
                // Right - 6 (ending at Right - 3) in right-to-left.
                float accentX = language.FlowDirection == UiFlowDirection.LeftToRight
                    ? Bounds.Left + 3 : Bounds.Right - 6;
                renderer.Fill(new RectangleF(accentX, Bounds.Top + 9, 3, Bounds.Height - 18),
                    palette.Border);
            }
            RectangleF labelBounds = new(Bounds.Left + 14, Bounds.Top + 6, Bounds.Width - 28, 27);
            string characterClass = language.CharacterCreationWindow.Get(Character.Class);
            // The name takes the leading part of the label line, leaving 105 pixels at the
            // trailing end where the level text, drawn across the full line, ends. Example: a
            // 310-wide row gives label width 282 and name width 177.
            float nameWidth = labelBounds.Width - 105;
            RectangleF nameBounds = new(language.FlowDirection == UiFlowDirection.LeftToRight
                    ? labelBounds.Left : labelBounds.Right - nameWidth,
                labelBounds.Top, nameWidth, labelBounds.Height);
            renderer.Text(Character.Name, nameBounds, leadingStyle, palette.Text);
            renderer.Text($"{language.Level} {Character.Level}", labelBounds, trailingStyle,
                palette.Text);
            // The second line starts at Top + 34 (TitleHeight reused as an offset) and the
            // location line at Top + 55.
            renderer.Text(language.ItemProfileName(Character.Profile) + " · " + characterClass,
                new RectangleF(labelBounds.Left, Bounds.Top + TitleHeight, labelBounds.Width, 20),
                locationStyle, palette.Text);
            renderer.Text(Character.Location, new RectangleF(labelBounds.Left, Bounds.Top + 55,
                labelBounds.Width, 18), locationStyle, palette.MutedText);
        }
    }
}
