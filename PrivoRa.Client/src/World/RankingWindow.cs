/*
 * Shows a paged, filterable table of ranked characters and a footer where the player sets whether
 * others may observe them. The window never sends anything itself. Clicks, wheel moves and filter
 * changes only set pending fields, and the caller drains them through TakeRequest,
 * TakeObservableChange and TakeObservationTarget. Server replies come back through the two Apply
 * overloads, and Apply drops any page that no longer matches the current filters and page index.
 * All drawing goes through a texture cache that each state change invalidates. DrawContents
 * rebuilds the clickable hit areas every time it runs, and FlowBounds mirrors the whole layout for
 * right-to-left languages.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed class RankingWindow : GameFloatingWindow, IDisposable
{
    private const float WindowWidth = 1000f;
    /// <summary>
    /// With this height, the table runs from 100 to 512 below the top, the footer text starts at
    /// 524, the reward line sits at 560 to 588, and the page buttons start at 662 - 20 - 28 = 614.
    /// </summary>
    private const float WindowHeight = 662f;
    private const float Inset = 20f;
    private const float FilterHeight = 30f;
    private const float HeaderHeight = 32f;
    private const float RowHeight = 38f;
    /// <summary>
    /// The rows area is 10 × 38 = 380 pixels tall. Any rows beyond ten on a received page are
    /// reached by scrolling within that page, not by changing pages.
    /// </summary>
    private const int VisibleRows = 10;
    private const float FooterHeight = 28f;
    /// <summary>
    /// Nine columns, one per heading in DrawContents, with the last one holding the Observe button.
    /// They sum to 948, which equals the table width 1000 - 2 × 20 - 12, leaving 12 pixels for the
    /// scrollbar.
    /// </summary>
    private static readonly float[] ColumnWidths = [72f, 142f, 72f, 104f, 74f, 128f, 112f, 100f, 144f];
    private readonly UiComboBox<byte> _profileFilter;
    private readonly UiComboBox<byte> _classFilter;
    private readonly UiComboBox<bool> _onlineFilter;
    private readonly UiComboBox<bool> _observablePermission;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _centerStyle;
    private UiTextStyle _numberStyle;
    private UiTextStyle _nameStyle;
    private UiTextStyle _headingStyle;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Rebuilt on every DrawContents call. Bounds are stored relative to the window's top-left
    /// corner, so lookups still line up after the window moves, as long as the inner layout is
    /// unchanged.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Null means no matching page has arrived yet; the table then shows the loading text and the
    /// Next button is disabled.
    /// </summary>
    private RankingPageMessage? _page;
    private ObservableStateMessage? _observableState;
    /// <summary>
    /// Set only by HandleObservableClick and handed out once by TakeObservableChange.
    /// </summary>
    private ObservableChangeMessage? _pendingObservableChange;
    private int _pageIndex;
    private bool _requestPending;
    /// <summary>
    /// Zero means no observation was requested; otherwise it holds the character id of the last
    /// Observe button clicked, until TakeObservationTarget reads it.
    /// </summary>
    private long _observeCharacterId;
    private HitArea? _hovered;
    private int _firstVisibleRow;
    /// <summary>
    /// Zero means no row is hovered. It compares against RankingRow.CharacterId, so the highlight
    /// follows the character rather than the screen position.
    /// </summary>
    private long _hoveredCharacterId;
    /// <summary>
    /// True while the left button drags the scrollbar; cleared on pointer up, on cancel and
    /// whenever a new page is applied.
    /// </summary>
    private bool _scrollCaptured;

    public RankingWindow(UiRasterizer renderer, InterfaceLanguage language)
        : base(WindowWidth, WindowHeight, 34f, WindowWidth, WindowHeight, WindowWidth, WindowHeight, null)
    {
        _language = language;
        (_titleStyle, _bodyStyle, _smallStyle, _centerStyle) = CreateStyles(renderer, language);
        (_numberStyle, _nameStyle, _headingStyle) = CreateTableStyles(renderer, language);
        _profileFilter = new UiComboBox<byte>(100f, FilterHeight, FilterHeight, CreateProfileOptions(language));
        _classFilter = new UiComboBox<byte>(100f, FilterHeight, FilterHeight, CreateClassOptions(language));
        _onlineFilter = new UiComboBox<bool>(100f, FilterHeight, FilterHeight, CreateOnlineOptions(language));
        _observablePermission = new UiComboBox<bool>(120f, FilterHeight, FilterHeight, CreateObservableOptions(language));
        // Stays disabled until Apply(ObservableStateMessage) reports that the feature is available
        // and the setting can be changed.
        _observablePermission.IsEnabled = false;
    }

    /// <summary>
    /// Only the profile filter is reset, to the given profile. The class and online filters keep
    /// their previous selections. The first page is queued for the next TakeRequest.
    /// </summary>
    public void Open(MirProfile profile)
    {
        _profileFilter.SetSelected((byte)profile);
        _pageIndex = 0;
        _firstVisibleRow = 0;
        _page = null;
        _requestPending = true;
        OpenWindow();
        _cache.Invalidate();
    }

    public void Apply(RankingPageMessage page)
    {
        // A reply for an older query, such as one sent before the filters or page changed, is
        // ignored, so a slow response cannot overwrite the current view.
        if (!IsOpen || page.ProfileFilter != _profileFilter.Selected || page.ClassFilter != _classFilter.Selected
            || page.OnlineOnly != _onlineFilter.Selected || page.PageIndex != _pageIndex)
        {
            return;
        }

        _page = page;
        // The new page may have fewer rows than the old one, so the scroll position is clamped to
        // the new MaximumScroll.
        _firstVisibleRow = Math.Min(_firstVisibleRow, MaximumScroll);
        _hoveredCharacterId = 0;
        _scrollCaptured = false;
        _cache.Invalidate();
    }

    public void Apply(ObservableStateMessage state)
    {
        _observableState = state;
        _observablePermission.SetSelected(state.Observable);
        // The combo still shows the server's value even when it is disabled.
        _observablePermission.IsEnabled = state.FeatureAvailable && state.CanChange;
        _cache.Invalidate();
    }

    /// <summary>
    /// Returns the permission combo to its "on" option and disables it. With the state null, the
    /// footer shows the in-game-only text and hides the reward line.
    /// </summary>
    public void ClearObservableState()
    {
        _observableState = null;
        _pendingObservableChange = null;
        _observablePermission.SetSelected(true);
        _observablePermission.IsEnabled = false;
        _cache.Invalidate();
    }

    /// <summary>
    /// One-shot: the pending flag is cleared here, so each query is sent once. A request queued
    /// while the window is closed stays pending until it opens.
    /// </summary>
    public RankingRequestMessage? TakeRequest()
    {
        if (!_requestPending || !IsOpen)
        {
            return null;
        }

        _requestPending = false;
        return new RankingRequestMessage(
            _profileFilter.Selected,
            _classFilter.Selected,
            _onlineFilter.Selected,
            _pageIndex);
    }

    public ObservableChangeMessage? TakeObservableChange()
    {
        ObservableChangeMessage? change = _pendingObservableChange;
        _pendingObservableChange = null;
        return change;
    }

    public void RequestRefresh()
    {
        if (IsOpen)
        {
            _requestPending = true;
        }
    }

    public long TakeObservationTarget()
    {
        long characterId = _observeCharacterId;
        _observeCharacterId = 0;
        return characterId;
    }

    /// <summary>
    /// Open combo boxes take the wheel first. Over the rows, each wheel event moves exactly one row
    /// whatever its size, so delta = -120 gives SetScroll(first + 1). Anywhere else in the window,
    /// a negative delta moves to the next page and a positive one to the previous page.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || delta == 0)
        {
            return false;
        }

        if (_profileFilter.Scroll(point, delta) || _classFilter.Scroll(point, delta)
            || _onlineFilter.Scroll(point, delta) || _observablePermission.Scroll(point, delta))
        {
            _cache.Invalidate();
            return true;
        }

        if (RowsBounds.Contains(point))
        {
            SetScroll(_firstVisibleRow - Math.Sign(delta));
        }
        else
        {
            ChangePage(delta < 0 ? 1 : -1);
        }

        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The old styles are disposed before the new ones replace them. The combo options are
        // rebuilt as well, because their labels come from the language.
        DisposeStyles();
        (_titleStyle, _bodyStyle, _smallStyle, _centerStyle) = CreateStyles(renderer, language);
        (_numberStyle, _nameStyle, _headingStyle) = CreateTableStyles(renderer, language);
        _language = language;
        _profileFilter.SetOptions(CreateProfileOptions(language));
        _classFilter.SetOptions(CreateClassOptions(language));
        _onlineFilter.SetOptions(CreateOnlineOptions(language));
        _observablePermission.SetOptions(CreateObservableOptions(language));
        _cache.Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        // Layout is recomputed before drawing so Bounds is current for both the skin and the
        // cached contents.
        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, r => DrawContents(r, palette));
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Combo boxes are tested first so that an expanded list overlapping the table gets the click
    /// before the rows or buttons beneath it. Any other click collapses every list, then tries the
    /// scrollbar thumb track, then the drawn hit areas. A click that hits none of these goes to the
    /// base window.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (HandleComboClick(_profileFilter, point, ResetQuery) || HandleComboClick(_classFilter, point, ResetQuery)
            || HandleComboClick(_onlineFilter, point, ResetQuery) || HandleObservableClick(point))
        {
            UiButtonFeedback.Play();
            _cache.Invalidate();
            return;
        }

        CollapseDropDowns();
        if (MaximumScroll > 0)
        {
            if (ScrollBounds.Contains(point))
            {
                _scrollCaptured = true;
                ScrollToPoint(point);
                return;
            }
        }

        if (FindHitArea(point) is not { } hit)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        // Disabled buttons swallow the click without feedback, so it does not reach the base
        // window either.
        if (!hit.Enabled)
        {
            return;
        }

        switch (hit.Action)
        {
            case RankingAction.Previous:
                ChangePage(-1);
                break;
            case RankingAction.Next:
                ChangePage(1);
                break;
            case RankingAction.Observe:
                _observeCharacterId = hit.Value;
                break;
            default:
                // Unreachable with the three actions defined below.
                throw new ArgumentOutOfRangeException();
        }

        UiButtonFeedback.Play();
        _cache.Invalidate();
    }

    /// <summary>
    /// Returns true whenever the point is inside the combo, even if the selection did not change,
    /// so the click is consumed. When this combo opens, the others are collapsed so only one list
    /// is open at a time.
    /// </summary>
    private bool HandleComboClick<TValue>(UiComboBox<TValue> combo, PointF point, Action changed)
    {
        if (!combo.Contains(point))
        {
            return false;
        }

        bool selectionChanged = combo.Click(point);
        if (combo.IsExpanded)
        {
            CollapseDropDowns(combo);
        }

        if (selectionChanged)
        {
            changed();
        }

        return true;
    }

    /// <summary>
    /// Only acts when the state allows a change. The local state is updated optimistically to the
    /// new value and a change message is queued. Reselecting the current value queues nothing.
    /// </summary>
    private bool HandleObservableClick(PointF point)
    {
        if (_observableState is not { FeatureAvailable: true, CanChange: true } state
            || !_observablePermission.Contains(point))
        {
            return false;
        }

        bool selectionChanged = _observablePermission.Click(point);
        if (_observablePermission.IsExpanded)
        {
            CollapseDropDowns(_observablePermission);
        }

        if (selectionChanged && _observablePermission.Selected != state.Observable)
        {
            _pendingObservableChange = new ObservableChangeMessage(_observablePermission.Selected);
            _observableState = state with { Observable = _observablePermission.Selected };
        }

        return true;
    }

    /// <summary>
    /// The exception is matched by reference, so passing any one combo keeps exactly that one open.
    /// </summary>
    private void CollapseDropDowns(object? except = null)
    {
        if (!ReferenceEquals(_profileFilter, except))
        {
            _profileFilter.Collapse();
        }

        if (!ReferenceEquals(_classFilter, except))
        {
            _classFilter.Collapse();
        }

        if (!ReferenceEquals(_onlineFilter, except))
        {
            _onlineFilter.Collapse();
        }

        if (!ReferenceEquals(_observablePermission, except))
        {
            _observablePermission.Collapse();
        }
    }

    /// <summary>
    /// A filter change always returns to the first page and discards the shown page, because its
    /// rows no longer match.
    /// </summary>
    private void ResetQuery()
    {
        _pageIndex = 0;
        _firstVisibleRow = 0;
        _hoveredCharacterId = 0;
        _page = null;
        _requestPending = true;
    }

    /// <summary>
    /// The last page is derived from the loaded page. For example, TotalRows 45 and PageSize 20
    /// give (44) / 20 = 2, so Next on page index 2 is a no-op. With no page loaded, or zero rows,
    /// the upper bound is the current index, so only moving backwards is possible.
    /// </summary>
    private void ChangePage(int delta)
    {
        int lastPage = _page is { TotalRows: > 0 } page ? (page.TotalRows - 1) / page.PageSize : _pageIndex;
        int newIndex = Math.Clamp(_pageIndex + delta, 0, lastPage);
        if (newIndex == _pageIndex)
        {
            return;
        }

        _pageIndex = newIndex;
        _firstVisibleRow = 0;
        _hoveredCharacterId = 0;
        _page = null;
        _requestPending = true;
    }

    protected override void OnPointerMove(PointF point)
    {
        if (_scrollCaptured && MaximumScroll > 0)
        {
            ScrollToPoint(point);
        }

        // The non-short-circuit | makes sure every combo receives the move, so each can update its
        // own hover state.
        bool filtersChanged = _profileFilter.PointerMove(point) | _classFilter.PointerMove(point)
            | _onlineFilter.PointerMove(point) | _observablePermission.PointerMove(point);
        HitArea? hit = FindHitArea(point);
        long rowCharacter = FindRow(point)?.CharacterId ?? 0;
        // The cache is only invalidated when the hovered button, hovered row or combo hover
        // actually changed, which avoids a redraw on every mouse move.
        if (hit == _hovered && _hoveredCharacterId == rowCharacter && !filtersChanged)
        {
            return;
        }

        _hovered = hit;
        _hoveredCharacterId = rowCharacter;
        _cache.Invalidate();
    }

    /// <summary>
    /// Drops hover, drag and open lists so nothing stays highlighted or captured after the
    /// interaction is cancelled.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        _hovered = null;
        _hoveredCharacterId = 0;
        _scrollCaptured = false;
        CollapseDropDowns();
    }

    protected override void InvalidateChrome()
    {
        _cache.Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        _scrollCaptured = false;
    }

    public void Dispose()
    {
        // Cancels interaction first, then frees the text styles and the cache texture this window
        // created.
        CancelInteraction();
        DisposeStyles();
        _cache.Dispose();
    }

    /// <summary>
    /// The hit area is registered during drawing, so clickable regions always match what was drawn.
    /// Hover is checked with record equality against the area found on the previous move, so a
    /// rebuilt area with the same bounds, action, value and enabled flag still counts as hovered.
    /// </summary>
    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds,
        string text, RankingAction action, long value, bool enabled)
    {
        HitArea area = AddHitArea(bounds, action, value, enabled);
        bool hovered = enabled && _hovered == area;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, false, hovered, false);
        renderer.Text(text, bounds, _centerStyle, enabled ? palette.Text : palette.MutedText);
    }

    private HitArea AddHitArea(RectangleF bounds, RankingAction action, long value, bool enabled)
    {
        HitArea area = new(new RectangleF(
            bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height),
            action, value, enabled);
        _hitAreas.Add(area);
        return area;
    }

    /// <summary>
    /// Returns the first area in draw order that contains the point, after converting it to
    /// window-local coordinates.
    /// </summary>
    private HitArea? FindHitArea(PointF point)
    {
        PointF local = new(point.X - Bounds.Left, point.Y - Bounds.Top);
        foreach (HitArea area in _hitAreas)
        {
            if (area.LocalBounds.Contains(local))
            {
                return area;
            }
        }

        return null;
    }

    private static UiComboOption<byte>[] CreateProfileOptions(InterfaceLanguage language)
    {
        // 255 is the "all profiles" choice; the other values are the profile numbers sent in the
        // request.
        return
        [
            new UiComboOption<byte>(255, language.RankingAllProfiles),
            new UiComboOption<byte>(0, "Mir 2"),
            new UiComboOption<byte>(1, "Mir 3"),
        ];
    }

    private static UiComboOption<byte>[] CreateClassOptions(InterfaceLanguage language)
    {
        List<UiComboOption<byte>> options =
        [
            new UiComboOption<byte>(255, language.RankingAllClasses),
        ];
        // One option per CharacterClass value, in enum order, after the "all classes" option that
        // uses 255.
        options.AddRange(Enum.GetValues<CharacterClass>().Select(characterClass =>
            new UiComboOption<byte>((byte)characterClass, language.ClassName(characterClass))));
        return options.ToArray();
    }

    private static UiComboOption<bool>[] CreateOnlineOptions(InterfaceLanguage language)
    {
        return
        [
            new UiComboOption<bool>(false, language.RankingAllStatuses),
            new UiComboOption<bool>(true, language.RankingOnlineOnly),
        ];
    }

    private static UiComboOption<bool>[] CreateObservableOptions(InterfaceLanguage language)
    {
        return
        [
            new UiComboOption<bool>(true, language.ObservableOn),
            new UiComboOption<bool>(false, language.ObservableOff),
        ];
    }

    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Small, UiTextStyle Center) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        // Title, body, small and centred styles. The body and small styles are leading-aligned and
        // vertically centred, and they follow the language's reading direction.
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language, false),
            renderer.CreateTextStyle(language.Locale, 14f, alignment: TextAlignment.Leading,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 12f, alignment: TextAlignment.Leading,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 14f, alignment: TextAlignment.Center,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center));
    }

    private static (UiTextStyle Number, UiTextStyle Name, UiTextStyle Heading) CreateTableStyles(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        return (
            renderer.CreateTextStyle(language.Locale, 14f, alignment: TextAlignment.Trailing,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 16f, alignment: TextAlignment.Leading,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"),
            renderer.CreateTextStyle(language.Locale, 14f, alignment: TextAlignment.Leading,
                readingDirection: language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"));
    }

    /// <summary>
    /// Disposes all seven styles; both SetLanguage and Dispose rely on this before replacing or
    /// dropping them.
    /// </summary>
    private void DisposeStyles()
    {
        _headingStyle.Dispose();
        _nameStyle.Dispose();
        _numberStyle.Dispose();
        _centerStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Clears the hit areas and adds them again in draw order: the footer permission combo, the
    /// page buttons, then one Observe button per visible row. Combo drop-down lists are drawn last
    /// so they sit above the table and footer.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.Rankings, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        float filterTop = Bounds.Top + 34f + Inset;
        // Three filter groups with two 14-pixel gaps fill the inner width: (1000 - 40 - 28) / 3 ≈
        // 310.7 per group. Each label gets 76 pixels and the combo starts 82 pixels in.
        float groupWidth = (Bounds.Width - (Inset * 2f) - 28f) / 3f;
        DrawFilter(_profileFilter, _language.ItemProfileLabel, 0);
        DrawFilter(_classFilter, _language.GuildColumnClass, 1);
        DrawFilter(_onlineFilter, _language.GuildColumnStatus, 2);

        RectangleF table = TableBounds;
        renderer.Fill(table, new Color4(0.025f, 0.030f, 0.027f, 0.88f));
        renderer.Outline(table, palette.FieldBorder);
        string[] headings =
        [
            _language.RankingRank,
            _language.GuildColumnName,
            _language.ItemProfileLabel,
            _language.GuildColumnClass,
            _language.GuildColumnLevel,
            _language.RankingExperience,
            _language.RankingRecentDamage,
            _language.GuildColumnStatus,
            string.Empty,
        ];
        for (int i = 0; i < headings.Length; i++)
        {
            RectangleF cell = ColumnBounds(i, TableBounds.Top, HeaderHeight);
            cell.Inflate(-8f, 0f);
            renderer.Text(headings[i], cell, _headingStyle, palette.Text);
        }

        renderer.Line(new PointF(table.Left, RowsBounds.Top), new PointF(table.Right, RowsBounds.Top), palette.FieldBorder);
        // The absolute row index is passed for striping, so stripes stay attached to rows as the
        // list scrolls.
        if (_page is { } page)
        {
            int last = Math.Min(page.Rows.Count, _firstVisibleRow + VisibleRows);
            for (int index = _firstVisibleRow; index < last; index++)
            {
                DrawRow(renderer, palette, RowsBounds.Top + ((index - _firstVisibleRow) * RowHeight), page.Rows[index], index);
            }

            // A page that arrived with no rows shows the empty text; a page not yet received shows
            // the loading text.
            if (page.Rows.Count == 0)
            {
                renderer.Text(_language.RankingEmpty, RowsBounds, _centerStyle, palette.MutedText);
            }
        }
        else
        {
            renderer.Text(_language.RankingLoading, RowsBounds, _centerStyle, palette.MutedText);
        }

        // MaximumScroll > 0 implies a page with more than ten rows, which is what makes the
        // dereference of _page valid. For example, 25 rows give a thumb 380 × 10 / 25 = 152 tall
        // and MaximumScroll 15; first row 15 puts the thumb 228 pixels down, at the bottom.
        if (MaximumScroll > 0)
        {
            renderer.FillRounded(ScrollBounds, 3f, palette.Field);
            float height = ScrollBounds.Height * VisibleRows / _page!.Value.Rows.Count;
            float top = ScrollBounds.Top + ((ScrollBounds.Height - height) * _firstVisibleRow / MaximumScroll);
            renderer.FillRounded(new RectangleF(ScrollBounds.Left + 1f, top, ScrollBounds.Width - 2f, height), 3f,
                palette.ButtonBorder);
        }

        float footerTop = RowsBounds.Bottom + 12f;
        renderer.Line(new PointF(Bounds.Left + Inset, footerTop - 5f), new PointF(Bounds.Right - Inset, footerTop - 5f),
            palette.Border);
        // The label is measured so the permission combo sits 6 pixels after it, and the state text
        // starts 6 pixels after the 128-pixel combo.
        using (UiTextLayout permissionLayout = renderer.CreateTextLayout(_language.ObservablePermission, _bodyStyle,
            new SizeF(300f, FooterHeight)))
        {
            float permissionWidth = MathF.Ceiling(permissionLayout.Layout.Metrics.Width);
            float permissionX = Bounds.Left + Inset + permissionWidth + 6f;
            float stateX = permissionX + 128f + 6f;
            renderer.Text(_language.ObservablePermission,
                FlowBounds(Bounds.Left + Inset, footerTop, permissionWidth, FooterHeight), _bodyStyle, palette.Text);
            _observablePermission.Arrange(FlowBounds(permissionX, footerTop, 128f, FooterHeight), _language.FlowDirection);
            _observablePermission.Draw(renderer, _centerStyle, palette);
            // No state means the in-game-only text. Then a missing feature means the disabled
            // text, a state that cannot change means the safe-zone-only text, and otherwise the
            // ready text.
            string observableState = _observableState is not { FeatureAvailable: var available } state
                ? _language.ObservableInGameOnly
                : !available ? _language.ObservationDisabled
                : !state.CanChange ? _language.ObservableSafeZoneOnly
                : _language.ObservablePreferenceReady;
            renderer.Text(observableState, FlowBounds(stateX, footerTop,
                Bounds.Right - Inset - stateX, FooterHeight), _smallStyle, palette.MutedText);
            // The reward line appears only when the feature exists. It uses normal text colour
            // when observation is on and muted colour when it is off.
            if (_observableState is { FeatureAvailable: true } reward)
            {
                renderer.Text(_language.ObservableReward(reward.Observable,
                    reward.ExperienceBonusPercent, reward.DropBonusPercent, reward.GoldBonusPercent),
                    FlowBounds(Bounds.Left + Inset, footerTop + FooterHeight + 8f, Bounds.Width - (Inset * 2f),
                        FooterHeight), _smallStyle,
                    reward.Observable ? palette.Text : palette.MutedText);
            }
        }

        float button = Bounds.Bottom - Inset - FooterHeight;
        renderer.Line(new PointF(Bounds.Left + Inset, button - 8f), new PointF(Bounds.Right - Inset, button - 8f),
            palette.FieldBorder);
        DrawButton(renderer, palette, FlowBounds(Bounds.Left + Inset, button, 120f, FooterHeight),
            _language.RankingPrevious, RankingAction.Previous, 0, _pageIndex > 0);
        // Next is enabled while rows remain past this page; for example, page index 1, size 20 and
        // 45 total rows give 40 < 45.
        bool canNext = _page is { } nextPage && (_pageIndex + 1) * nextPage.PageSize < nextPage.TotalRows;
        DrawButton(renderer, palette, FlowBounds(Bounds.Right - Inset - 120f, button, 120f, FooterHeight),
            _language.RankingNext, RankingAction.Next, 0, canNext);
        // Rounds up to a whole page count, for example (45 + 19) / 20 = 3. A zero-row result still
        // shows one page. Before a page arrives, only the current number is shown.
        string pageText = _page is { } pageState
            ? _language.RankingPage(_pageIndex + 1, Math.Max(1, (pageState.TotalRows + pageState.PageSize - 1) / pageState.PageSize))
            : _language.RankingPage(_pageIndex + 1);
        renderer.Text(pageText, new RectangleF(Bounds.Left + 150f, button, Bounds.Width - 300f, FooterHeight),
            _centerStyle, palette.Text);
        _profileFilter.DrawDropDown(renderer, _centerStyle, palette);
        _classFilter.DrawDropDown(renderer, _centerStyle, palette);
        _onlineFilter.DrawDropDown(renderer, _centerStyle, palette);
        _observablePermission.DrawDropDown(renderer, _centerStyle, palette);
        return;

        void DrawFilter<T>(UiComboBox<T> combo, string label, int index)
        {
            float left = Bounds.Left + Inset + (index * (groupWidth + 14f));
            renderer.Text(label, FlowBounds(left, filterTop, 76f, FilterHeight), _bodyStyle, palette.Text);
            combo.Arrange(FlowBounds(left + 82f, filterTop, groupWidth - 82f, FilterHeight), _language.FlowDirection);
            combo.Draw(renderer, _centerStyle, palette);
        }
    }

    /// <summary>
    /// Starts 100 pixels below the window top and is 32 + 380 tall, which leaves room for the title
    /// band and the filter row above it.
    /// </summary>
    private RectangleF TableBounds => FlowBounds(Bounds.Left + Inset, Bounds.Top + 100f,
        Bounds.Width - (Inset * 2f) - 12f, HeaderHeight + (VisibleRows * RowHeight));
    private RectangleF RowsBounds => new(TableBounds.Left, TableBounds.Top + HeaderHeight,
        TableBounds.Width, VisibleRows * RowHeight);
    private RectangleF ScrollBounds => FlowBounds(Bounds.Right - Inset - 8f, RowsBounds.Top, 8f,
        RowsBounds.Height);
    /// <summary>
    /// Zero when no page is loaded or it has ten rows or fewer; otherwise the index of the last
    /// allowed first-visible row.
    /// </summary>
    private int MaximumScroll => Math.Max(0, (_page?.Rows.Count ?? 0) - VisibleRows);
    private bool DropDownOpen => _profileFilter.IsExpanded || _classFilter.IsExpanded || _onlineFilter.IsExpanded
        || _observablePermission.IsExpanded;

    /// <summary>
    /// Mirrors a left-to-right rectangle across the window for right-to-left languages. For
    /// example, with Bounds from 100 to 1100, left 120 and width 120 become 100 + 1100 - 120 - 120
    /// = 960, which is still 20 pixels from the edge.
    /// </summary>
    private RectangleF FlowBounds(float left, float top, float width, float height)
    {
        float physicalLeft = _language.FlowDirection == UiFlowDirection.LeftToRight
            ? left
            : Bounds.Left + Bounds.Right - left - width;
        return new RectangleF(physicalLeft, top, width, height);
    }

    /// <summary>
    /// Sums the widths of the preceding columns and then mirrors the result, so in right-to-left
    /// layout column 0 ends up at the right.
    /// </summary>
    private RectangleF ColumnBounds(int column, float top, float height)
    {
        float left = Bounds.Left + Inset;
        for (int index = 0; index < column; index++)
        {
            left += ColumnWidths[index];
        }

        return FlowBounds(left, top, ColumnWidths[column], height);
    }

    /// <summary>
    /// Hover is cleared because different rows and buttons now sit under the pointer; the next
    /// pointer move recomputes it.
    /// </summary>
    private void SetScroll(int first)
    {
        int clamped = Math.Clamp(first, 0, MaximumScroll);
        if (clamped == _firstVisibleRow)
        {
            return;
        }

        _firstVisibleRow = clamped;
        _hoveredCharacterId = 0;
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// Centres the thumb on the pointer. With 25 rows the thumb is 152 tall. A pointer 76 below the
    /// top gives 0, and a pointer 304 below the top gives (304 - 76) / 228 = 1, that is, row 15.
    /// Callers only reach this with MaximumScroll &gt; 0, so the page exists and the divisor is
    /// positive.
    /// </summary>
    private void ScrollToPoint(PointF point)
    {
        float height = ScrollBounds.Height * VisibleRows / _page!.Value.Rows.Count;
        float value = (point.Y - ScrollBounds.Top - (height / 2f)) / (ScrollBounds.Height - height);
        SetScroll((int)MathF.Round(value * MaximumScroll));
    }

    private RankingRow? FindRow(PointF point)
    {
        // Returns nothing while any list is open, so the row highlight does not show through a
        // drop-down.
        if (DropDownOpen || !RowsBounds.Contains(point) || _page is not { } page)
        {
            return null;
        }

        // A pointer below the last row of a short page maps past the end and yields null.
        int index = _firstVisibleRow + (int)((point.Y - RowsBounds.Top) / RowHeight);
        return index < page.Rows.Count ? page.Rows[index] : null;
    }

    private void DrawRow(UiRasterizer renderer, InterfacePalette palette, float top, RankingRow row, int index)
    {
        RectangleF full = new(TableBounds.Left, top, TableBounds.Width, RowHeight);
        // The hover highlight takes priority over striping; only rows at even absolute indices get
        // the faint stripe.
        if (row.CharacterId == _hoveredCharacterId)
        {
            renderer.Fill(full, new Color4(0.58f, 0.45f, 0.23f, 0.21f));
            renderer.Outline(full, palette.ButtonBorder);
        }
        else if (index % 2 == 0)
        {
            renderer.Fill(full, new Color4(1f, 1f, 1f, 0.025f));
        }

        renderer.Line(new PointF(full.Left, full.Bottom), new PointF(full.Right, full.Bottom),
            new Color4(0.50f, 0.46f, 0.34f, 0.16f));
        void Text(int column, string value, UiTextStyle style)
        {
            RectangleF cell = ColumnBounds(column, top, RowHeight);
            cell.Inflate(-8f, 0f);
            renderer.Text(value, cell, style, palette.Text);
        }

        DrawRank(renderer, palette, row.Rank, ColumnBounds(0, top, RowHeight));
        Text(1, row.IsTopRanked ? $"♛ {row.Name}" : row.Name, _nameStyle);
        Text(2, _language.ItemProfileName(row.Profile), _bodyStyle);
        Text(3, _language.ClassName(row.Class), _bodyStyle);
        Text(4, row.Level.ToString("N0"), _numberStyle);
        Text(5, row.Experience.ToString("N0"), _numberStyle);
        Text(6, row.DamageLastMinute.ToString("N0"), _numberStyle);
        RectangleF statusCell = ColumnBounds(7, top, RowHeight);
        bool rightToLeft = _language.FlowDirection == UiFlowDirection.RightToLeft;
        Color4 statusColor = row.Online ? new Color4(0.51f, 0.78f, 0.57f, 1f) : palette.MutedText;
        // The status dot sits at the leading edge of the status cell, and the text is offset past
        // it on the matching side.
        float dotX = rightToLeft ? statusCell.Right - 16f : statusCell.Left + 8f;
        renderer.FillRounded(new RectangleF(dotX, top + ((RowHeight - 6f) / 2f), 6f, 6f), 3f, statusColor);
        RectangleF stateText = new(statusCell.Left + (rightToLeft ? 6f : 23f), top, statusCell.Width - 29f, RowHeight);
        renderer.Text(row.Online ? _language.GuildOnline : _language.GuildOffline, stateText, _smallStyle, statusColor);
        RectangleF observeCell = ColumnBounds(8, top, RowHeight);
        observeCell.Inflate(-7f, -5f);
        // The button carries the row's character id, and it is clickable only when the character
        // is both online and observable.
        DrawButton(renderer, palette, observeCell, _language.RankingObserve, RankingAction.Observe,
            row.CharacterId, row.Online && row.Observable);
    }

    /// <summary>
    /// Ranks above 3 are drawn as plain numbers. Any lower rank gets a coloured wreath; ranks other
    /// than 1 and 2 use the third colour.
    /// </summary>
    private void DrawRank(UiRasterizer renderer, InterfacePalette palette, int rank, RectangleF bounds)
    {
        if (rank > 3)
        {
            renderer.Text(rank.ToString("N0"), bounds, _centerStyle, palette.Text);
            return;
        }

        Color4 gold = rank switch
        {
            1 => new Color4(0.86f, 0.68f, 0.30f, 1f),
            2 => new Color4(0.76f, 0.79f, 0.80f, 1f),
            _ => new Color4(0.76f, 0.47f, 0.26f, 1f),
        };
        float centerX = bounds.Left + (bounds.Width / 2f);
        float centerY = bounds.Top + (bounds.Height / 2f);

        // On each side, five strokes sit at -65, -37, -9, 19 and 47 degrees on an ellipse with
        // radii 15 and 14. Each of the first four is joined by a line to the next point, forming a
        // curved branch.
        foreach (int side in new[] { -1, 1 })
        {
            for (int feather = 0; feather < 5; feather++)
            {
                float angle = MathF.PI * (-65f + (feather * 28f)) / 180f;
                float x = centerX + (side * MathF.Cos(angle) * 15f);
                float y = centerY + (MathF.Sin(angle) * 14f);
                renderer.Line(new PointF(x, y), new PointF(x + (side * 3f), y - 3f), gold, 2f);
                if (feather < 4)
                {
                    // Converts degrees to radians, so nextAngle is exactly the angle of the
                    // following stroke.
                    const float featherSpacing = MathF.PI / 180f;
                    float nextAngle = angle + (28f * featherSpacing);
                    renderer.Line(new PointF(x, y), new PointF(centerX + (side * MathF.Cos(nextAngle) * 15f),
                        centerY + (MathF.Sin(nextAngle) * 14f)), gold);
                }
            }
        }

        renderer.Text(rank.ToString(), bounds, _titleStyle, gold);
    }
    /// <summary>
    /// Value is the character id for Observe and 0 for the page buttons. Record value equality is
    /// what the hover check relies on.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, RankingAction Action, long Value, bool Enabled);
    private enum RankingAction
    {
        Previous,
        Next,
        Observe,
    }
}
