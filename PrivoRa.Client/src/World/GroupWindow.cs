/*
 * Draws the party panel and turns clicks into pending requests that the caller drains through the
 * Take methods, each of which returns its request once and then resets it. The static text and
 * buttons are painted into a texture cache by DrawContents. As it paints, DrawContents clears and
 * refills the hit-area list, so click handlers match points against the layout from the latest
 * paint. Kick and leave both need two clicks, tracked in _armedKickCharacterId and
 * _confirmingLeave, and arming one clears the other. Any change that should appear on screen
 * invalidates the cache.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Color4 = Vortice.Mathematics.Color4;

namespace PrivoRa.Client.World;

/// <summary>
/// The in-game view of the player's party — a panel listing each member. Online rows
/// carry a live map, while a member who has logged out stays listed as offline. The
/// leader may remove other members.
/// </summary>
internal sealed class GroupWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Ordinary members' names use MemberColour and the leader's uses LeaderColour. ArmedKickColour
    /// replaces the palette button colour on a kick button after its first click.
    /// </summary>
    private static readonly Color4 MemberColour = new Color4(0.45f, 0.85f, 0.45f, 1f);
    private static readonly Color4 LeaderColour = new Color4(1f, 0.72f, 0.35f, 1f);
    private static readonly Color4 ArmedKickColour = new Color4(0.90f, 0.32f, 0.28f, 1f);

    private const float WindowWidth = 320f;
    private const float Inset = 16f;
    private const float ButtonHeight = 30f;
    private const float ButtonGap = 6f;
    private const float RowHeight = 50f;
    private const float RowGap = 4f;
    /// <summary>
    /// Vertical step from one row's top to the next, 50 + 4 = 54, so the third row starts 108 below
    /// the first.
    /// </summary>
    private const float RowPitch = RowHeight + RowGap;
    private const float SectionGap = 10f;
    private const float HintHeight = 16f;
    private const float KickWidth = 56f;
    private const float KickHeight = 22f;
    private const float IconSize = 40f;
    private const float RowTextLeft = 55f;

    /// <summary>
    /// Party data read on every paint and click; this window only reads it and reacts through
    /// Refresh.
    /// </summary>
    private readonly GroupClientState _state;
    private readonly CharacterPortraitCatalog _portraits;
    /// <summary>
    /// Turns a map id into the text shown for online rows; _requestTravel receives a member's map
    /// id and X/Y as a Point.
    /// </summary>
    private readonly Func<long, string> _mapName;
    private readonly Action<long, Point> _requestTravel;
    private readonly Action _openInviteDialog;

    /// <summary>
    /// The language and the text styles built from it are replaced together in SetLanguage; the
    /// window owns the styles and frees them in DisposeStyles.
    /// </summary>
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _smallTrailingStyle;
    private UiTextStyle _buttonStyle;

    private readonly UiTextureCache _cache = new UiTextureCache();
    /// <summary>
    /// Bounds are stored relative to the window's top-left, so they still match clicks after the
    /// window moves without a repaint.
    /// </summary>
    private readonly List<HitArea> _hitAreas = new();
    /// <summary>
    /// Zero means no kick is armed; otherwise it holds the character id whose kick button was
    /// clicked once.
    /// </summary>
    private long _armedKickCharacterId;
    private bool _confirmingLeave;
    /// <summary>
    /// Compared by value with freshly built hit areas, so the highlight survives a repaint while
    /// bounds, action and value stay equal.
    /// </summary>
    private HitArea? _hovered;
    /// <summary>
    /// Set by clicks and cleared by the matching Take method; for _pendingInspectObjectId, zero
    /// means nothing is pending.
    /// </summary>
    private bool _pendingLeave;
    private GroupKickMessage? _pendingKick;
    private bool? _pendingAllowChange;
    private long _pendingInspectObjectId;

    public GroupWindow(UiRasterizer renderer, InterfaceLanguage language, GroupClientState state, CharacterPortraitCatalog portraits,
        Func<long, string> mapName, Action<long, Point> requestTravel,
        Action openInviteDialog)
        : base(WindowWidth, 140f, 34f, WindowWidth, 100f, WindowWidth, 680f)
    {
        _language = language;
        _state = state;
        _portraits = portraits;
        _mapName = mapName;
        _requestTravel = requestTravel;
        _openInviteDialog = openInviteDialog;
        (_titleStyle, _bodyStyle, _smallStyle, _smallTrailingStyle, _buttonStyle) = CreateStyles(renderer, language);
    }

    public void Open()
    {
        OpenWindow();
        // Forces a fresh paint so reopening shows the current party rather than the texture left
        // from the last time the window was open.
        _cache.Invalidate();
    }

    /// <summary>Rebuilds after effectively any change to the party.</summary>
    public void Refresh()
    {
        // Outside a group the confirm state has no button to belong to, so it is dropped rather
        // than showing the confirm label on the next join.
        if (!_state.InGroup) _confirmingLeave = false;

        // The armed member may have left the group since; drop a stale pair.
        if (_armedKickCharacterId != 0 && _state.Members.FindIndex(member => member.CharacterId == _armedKickCharacterId) < 0)
        {
            _armedKickCharacterId = 0;
        }

        // The hit areas are rebuilt for the new member list, so an old hovered area may now point
        // at a moved or vanished row.
        _hovered = null;
        _cache.Invalidate();
    }

    /// <summary>
    /// The Take methods are one-shot hand-offs: a request is returned once, and the next call gives
    /// the empty value until another click sets it.
    /// </summary>
    public bool TakeLeaveRequest()
    {
        var request = _pendingLeave;
        _pendingLeave = false;
        return request;
    }

    public GroupKickMessage? TakeKickRequest()
    {
        var request = _pendingKick;
        _pendingKick = null;
        return request;
    }

    public bool? TakeAllowChangeRequest()
    {
        var request = _pendingAllowChange;
        _pendingAllowChange = null;
        return request;
    }

    /// <summary>
    /// Returns 0 when no inspect is pending.
    /// </summary>
    public long TakeInspectRequest()
    {
        var request = _pendingInspectObjectId;
        _pendingInspectObjectId = 0;
        return request;
    }

    public bool Scroll(PointF point, int delta)
    {
        // Returns true whenever the point is over the window, which claims the wheel event;
        // nothing in the panel moves.
        return Contains(point);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are built before the old ones are disposed, so if creation throws the
        // window still holds usable styles.
        var next = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _bodyStyle, _smallStyle, _smallTrailingStyle, _buttonStyle) = next;
        _language = language;
        _cache.Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // The height is recomputed each frame from the member count, so joins and leaves resize
        // the window while it keeps its position.
        SetWindowSizePreservingPosition(WindowWidth, ComputeHeight());
        ArrangeWindow(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, RowHeight, false);
        // The cached texture holds everything except portraits; DrawContents is passed as its
        // painter.
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));

        // Portraits draw over the cache, each scaled from its own bitmap.
        var content = GetWindowContentBounds(Inset);
        var rowsTop = GetRowsTop(content);
        for (var index = 0; index < _state.Members.Count; index++)
        {
            var member = _state.Members[index];
            _portraits.Get(member.Profile, member.Class, member.Gender).DrawIcon(
                graphicsDevice, viewport,
                new RectangleF(content.Left + 5f, rowsTop + (index * RowPitch) + 5f, IconSize, IconSize));
        }
    }

    /// <summary>
    /// The close button's side follows the language's flow direction.
    /// </summary>
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Clicks that miss every hit area fall through to the base window handling.
        if (FindHitArea(point) is not { } hit)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        switch (hit.Action)
        {
            case GroupAction.OpenInvite:
                _openInviteDialog();
                break;

            case GroupAction.Switch:
                // Flips the switch; it never sends a group invite itself.
                _pendingAllowChange = !_state.AllowInvites;
                break;

            case GroupAction.Kick:
                // A first click arms this member. A second click on the same member queues the
                // kick and disarms. A click on a different member re-arms on that one.
                if (_armedKickCharacterId == hit.Value)
                {
                    _pendingKick = new GroupKickMessage(hit.Value);
                    _armedKickCharacterId = 0;
                }
                else
                {
                    // Arming a kick cancels any leave confirmation, so at most one confirmation is
                    // shown at a time.
                    _confirmingLeave = false;
                    _armedKickCharacterId = hit.Value;
                }
                break;

            case GroupAction.Leave:
                // The same two-step rule as kick: the first click shows the confirm label, the
                // second queues the leave, and arming leave disarms any kick.
                if (_confirmingLeave)
                {
                    _pendingLeave = true;
                    _confirmingLeave = false;
                }
                else
                {
                    _armedKickCharacterId = 0;
                    _confirmingLeave = true;
                }
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        // Every handled click repaints, so the confirm label and the armed kick colour appear at
        // once.
        UiButtonFeedback.Play();
        _cache.Invalidate();
    }

    /// <summary>
    /// Right-clicking an online member's row requests an inspect of them.
    /// </summary>
    protected override void OnRightPointerDown(PointF point)
    {
        // Offline members and the player's own row are ignored; the request carries
        // PlayerObjectId, not CharacterId.
        if (TryGetRowMember(point, out var member) && member.IsOnline && member.CharacterId != _state.SelfCharacterId)
        {
            _pendingInspectObjectId = member.PlayerObjectId;
        }
    }

    /// <summary>
    /// Middle-clicking an online member's row travels there, with no confirmation.
    /// </summary>
    protected override void OnMiddlePointerDown(PointF point)
    {
        if (TryGetRowMember(point, out var member) && member.IsOnline && member.CharacterId != _state.SelfCharacterId)
        {
            _requestTravel(member.MapId, new Point(member.X, member.Y));
        }
    }

    protected override void OnPointerMove(PointF point)
    {
        var hovered = FindHitArea(point);
        // The cache is repainted only when the pointer enters a different hit area, not on every
        // move within the same button.
        if (_hovered == hovered) return;
        _hovered = hovered;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _hovered = null;
    }

    protected override void InvalidateChrome()
    {
        _cache.Invalidate();
    }

    public void Dispose()
    {
        // Interaction is cancelled first, then the styles and the cache texture are released.
        CancelInteraction();
        DisposeStyles();
        _cache.Dispose();
    }

    private bool CanInvite()
    {
        // Anyone outside a group, or the leader of a party with room for one more.
        return !_state.InGroup || _state.SelfIsLeader && _state.Members.Count < 10;
    }

    private float ComputeHeight()
    {
        // Worked example with 3 members: 30 + 10 + 3×54 − 4 = 198, plus 16 + 10 = 224, plus 66 =
        // 290. With no members it is 30 + 26 + 66 = 122.
        var listHeight = ButtonHeight;
        if (_state.Members.Count > 0)
        {
            listHeight += SectionGap + (_state.Members.Count * RowPitch) - RowGap;
        }

        listHeight += HintHeight + 10f;
        return 66f + listHeight;
    }

    private float GetRowsTop(RectangleF content)
    {
        // Rows start below the button strip plus one section gap; drawing, row hit-testing and
        // portraits all use this, so they stay aligned.
        return content.Top + ButtonHeight + SectionGap;
    }

    private bool TryGetRowMember(PointF point, out GroupMemberRow member)
    {
        var content = GetWindowContentBounds(Inset);
        var rowsTop = GetRowsTop(content);
        for (var index = 0; index < _state.Members.Count; index++)
        {
            // Uses the same rectangles as DrawRows, so a click in the 4 px gap between rows
            // matches no member.
            var rowBounds = new RectangleF(content.Left, rowsTop + (index * RowPitch), content.Width, RowHeight);
            if (rowBounds.Contains(point))
            {
                member = _state.Members[index];
                return true;
            }
        }

        member = default;
        return false;
    }

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Buttons re-add their hit areas on every paint, so the list is emptied first; otherwise
        // stale areas would pile up and still match clicks.
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        // The member count and the cap appear in the title only while in a group.
        var title = _state.InGroup
            ? $"{_language.MenuGroup} {_state.Members.Count}/{10}"
            : _language.MenuGroup;
        renderer.Text(title, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        var content = GetWindowContentBounds(Inset);

        var switchLabel = _language.GroupInvitesLabel(_state.AllowInvites);
        // Width is estimated at 7 px per character plus 20 px padding, with a 96 px minimum; a
        // 12-character label gives 104.
        var switchWidth = Math.Max(96f, switchLabel.Length * 7f + 20f);
        var switchBounds = new RectangleF(content.Right - switchWidth, content.Top, switchWidth, ButtonHeight);
        DrawButton(renderer, palette, switchBounds, switchLabel, GroupAction.Switch, 0);

        if (_state.InGroup)
        {
            var leaveLabel = _confirmingLeave ? _language.GuildConfirmLeave : _language.GroupLeave;
            var leaveWidth = Math.Max(86f, leaveLabel.Length * 7f + 20f);
            // Leave is right-anchored just left of the invites switch, separated by ButtonGap.
            DrawButton(renderer, palette, new RectangleF(switchBounds.Left - ButtonGap - leaveWidth, content.Top, leaveWidth, ButtonHeight),
                leaveLabel, GroupAction.Leave, 0);
        }

        if (CanInvite())
        {
            // Invite sits at the content's left edge with a fixed width of 86 px.
            DrawButton(renderer, palette, new RectangleF(content.Left, content.Top, 86f, ButtonHeight),
                _language.GuildInvite, GroupAction.OpenInvite, 0);
        }

        var rowsTop = GetRowsTop(content);
        DrawRows(renderer, palette, content, rowsTop);

        // The hint sits one section gap below the last row; with no members it takes the rows'
        // starting position. This matches ComputeHeight.
        var hintTop = _state.Members.Count > 0
            ? rowsTop + (_state.Members.Count * RowPitch) - RowGap + SectionGap
            : content.Top + ButtonHeight + SectionGap;
        renderer.Text(_state.InGroup ? _language.GroupRowHint : _language.GroupInvitePrompt,
            new RectangleF(content.Left, hintTop, content.Width, HintHeight), _smallStyle, palette.MutedText);
    }

    private void DrawRows(UiRasterizer renderer, InterfacePalette palette, RectangleF content, float rowsTop)
    {
        // Kick buttons appear only for the leader, and never on the leader's row or the player's
        // own row.
        var canKick = _state.SelfIsLeader;
        for (var index = 0; index < _state.Members.Count; index++)
        {
            var member = _state.Members[index];
            var rowBounds = new RectangleF(content.Left, rowsTop + (index * RowPitch), content.Width, RowHeight);
            renderer.FillRounded(rowBounds, 5f, palette.Button);
            renderer.OutlineRounded(rowBounds, 5f, palette.FieldBorder, 1f);

            var canKickThis = canKick && !member.IsLeader && member.CharacterId != _state.SelfCharacterId;
            var textLeft = rowBounds.Left + RowTextLeft;
            // When a kick button is drawn, the text area loses the button's width plus an 8 px
            // margin so names don't run under it.
            var textRight = rowBounds.Right - 8f - (canKickThis ? KickWidth + 8f : 0f);

            renderer.Text(member.Name, new RectangleF(textLeft, rowBounds.Top + 6f, textRight - textLeft, 20f),
                _bodyStyle, member.IsLeader ? LeaderColour : MemberColour);

            // Offline rows stay listed with a reconnect notice rather than the last map
            // they were seen in.
            var location = member.IsOnline ? _mapName(member.MapId) : "Offline - waiting to reconnect";
            renderer.Text(location, new RectangleF(textLeft, rowBounds.Top + 28f, textRight - textLeft, 16f),
                _smallStyle, palette.Text);

            // The member's class and level sit on the right.
            renderer.Text($"{_language.ClassName(member.Class)} {member.Level}",
                new RectangleF(textLeft, rowBounds.Top + 8f, textRight - textLeft - 8f, 16f),
                _smallTrailingStyle, palette.MutedText);

            if (canKickThis)
            {
                var kickBounds = new RectangleF(rowBounds.Right - KickWidth - 8f, rowBounds.Top + 14f, KickWidth, KickHeight);
                // The hit area's value is the CharacterId, which the Kick case compares with
                // _armedKickCharacterId.
                var hit = AddHitArea(kickBounds, GroupAction.Kick, member.CharacterId);
                var armed = _armedKickCharacterId == member.CharacterId;
                // The `with` expression gives a copy of the palette with only the button colour
                // changed; the shared palette is left untouched.
                UiWindowChrome.DrawButtonSurface(renderer, kickBounds,
                    armed ? palette with { Button = ArmedKickColour } : palette,
                    true, false, _hovered == hit, false);
                renderer.Text(_language.GuildKick, kickBounds, _buttonStyle, palette.Text);
            }
        }
    }

    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, GroupAction action, long value)
    {
        var hit = AddHitArea(bounds, action, value);
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, true, false, _hovered == hit, false);
        renderer.Text(text, bounds, _buttonStyle, palette.Text);
    }

    private HitArea AddHitArea(RectangleF bounds, GroupAction action, long value)
    {
        // Converts to window-local coordinates by subtracting the window's current top-left.
        var hit = new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, value);
        _hitAreas.Add(hit);
        return hit;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The cast to nullable lets FirstOrDefault return null on a miss instead of a default
        // HitArea, which would carry the OpenInvite action. The first match in paint order wins.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Small, UiTextStyle SmallTrailing, UiTextStyle Button) CreateStyles(
        UiRasterizer renderer, InterfaceLanguage language)
    {
        // The tuple order must match the deconstructions in the constructor and SetLanguage:
        // title, 13 pt body, 11 pt leading, 11 pt trailing, 12 pt centred button.
        return (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 13f, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 11f, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 11f, Vortice.DirectWrite.TextAlignment.Trailing, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 12f, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection,
                Vortice.DirectWrite.ParagraphAlignment.Center));
    }

    private void DisposeStyles()
    {
        // Styles are disposed in reverse order of creation.
        _buttonStyle.Dispose();
        _smallTrailingStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    private enum GroupAction
    {
        OpenInvite,
        Leave,
        Switch,
        Kick
    }

    /// <summary>
    /// Value holds a character id for Kick areas and 0 for the other actions.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, GroupAction Action, long Value);
}
