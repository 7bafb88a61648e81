/*
 * Shows one guild member's details in a floating window and lets the viewer edit that member's
 * title and permissions, kick them, or hand over leadership. Open reads the member from the shared
 * GuildClientState and copies the title and permissions into local working state; pointer handlers
 * change that copy and arm two-step confirmations. Actions send nothing themselves: they store a
 * pending message and close, and a caller collects it through TakeKickRequest or TakeEditRequest.
 * Drawing uses two texture caches, background contents and the title input, and the background
 * pass also rebuilds the clickable button areas that pointer handling tests against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Disposable because it owns the title input, five text styles and both texture caches, all
/// released in Dispose.
/// </summary>
internal sealed class GuildMemberDialog : GameFloatingWindow, IDisposable
{
    private const float Width = 460f;
    private const float Height = 388f;
    private const float Inset = 24f;
    private const float ButtonHeight = 30f;
    private const float CheckboxRowPitch = 36f;
    private const float ColumnGap = 16f;
    private const float ButtonGap = 6f;
    private static readonly Color4 LeaderColour = new(0.835f, 0.59f, 0.145f, 1f);

    // Guild Master has implicit leadership and so never appears in the checkbox rows.
    private const int PermissionRows = 3;
    /// <summary>
    /// Every GuildPermissions flag except Leader gets a checkbox. Leader is never toggled
    /// directly; only Submit adds it back.
    /// </summary>
    private static readonly GuildPermissions[] EditablePermissions =
        Enum.GetValues<GuildPermissions>().Where(flag => flag is not (GuildPermissions.None or GuildPermissions.Leader)).ToArray();

    private enum MemberAction
    {
        Save,
        Kick,
        TransferLeadership,
        TogglePermission,
    }

    /// <summary>
    /// Bounds are stored relative to the window's top-left corner, and FindHitArea converts the
    /// pointer the same way. Record equality lets hover tracking compare areas by value.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, MemberAction Action);

    private readonly UiRasterizer _renderer;
    private readonly GuildClientState _state;
    private readonly TextEditor _titleEditor = new();
    private readonly UiTextBox _titleInput;
    /// <summary>
    /// Built from EditablePermissions, so the order follows Enum.GetValues (ascending flag value),
    /// and ArrangeControls lays the boxes out column by column in that order.
    /// </summary>
    private readonly (UiCheckBox<MemberAction> Box, GuildPermissions Flag)[] _permissionBoxes;
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly List<HitArea> _hitAreas = [];
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _countStyle;
    private long _characterId;
    /// <summary>
    /// Working copy of the member's flags with Leader always masked out; Submit decides separately
    /// whether Leader goes back in.
    /// </summary>
    private GuildPermissions _permissions;
    /// <summary>
    /// The two confirmation flags are never set together: arming one clears the other.
    /// </summary>
    private bool _confirmingKick;
    private bool _confirmingTransfer;
    private string? _status;
    private HitArea? _hovered;
    /// <summary>
    /// Pending requests stay here until the matching Take method hands them out.
    /// </summary>
    private GuildKickMessage? _pendingKick;
    private GuildMemberEditMessage? _pendingEdit;

    public GuildMemberDialog(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput, GuildClientState state)
        : base(Width, Height, 34f, Width, Height, Width, Height, null, UiWindowAnchor.Center, resizable: false)
    {
        _renderer = renderer;
        _language = language;
        _state = state;
        (_titleStyle, _sectionStyle, _smallStyle, _buttonStyle, _countStyle) = CreateStyles(renderer, language);
        // The counter in DrawContents shows the same 20 as its limit.
        _titleInput = new UiTextBox(0f, 0f, _titleEditor, _sectionStyle, false, textInput, 20, Invalidate);
        _permissionBoxes = [.. EditablePermissions.Select(flag => (new UiCheckBox<MemberAction>(0f, ButtonHeight, MemberAction.TogglePermission) { Text = language.GuildPermissionName(flag) }, flag))];
    }

    public bool HasTextInputFocus => _titleInput.IsFocused;

    public void DefocusText()
    {
        _titleInput.SetFocused(false);
        Invalidate();
    }

    public void CompleteTextInput() => DefocusText();

    /// <summary>
    /// Does nothing when the member is not in the roster. Otherwise it resets the title,
    /// permissions, confirmations and status, so reopening never carries over an armed kick or an
    /// old message.
    /// </summary>
    public void Open(long characterId)
    {
        if (!TryGetMember(characterId, out var member)) return;
        _characterId = characterId;
        _titleEditor.SetText(member.Title);
        _permissions = member.Permissions & ~GuildPermissions.Leader;
        _confirmingKick = false;
        _confirmingTransfer = false;
        _status = null;
        OpenWindow();
        Invalidate();
    }

    /// <summary>
    /// Closes the window when the member has left the roster. Otherwise it only forces a redraw so
    /// changed name, level or online data appears.
    /// </summary>
    public void Refresh()
    {
        if (IsOpen && !TryGetMember(_characterId, out _))
        {
            Close();
            return;
        }
        Invalidate();
    }

    /// <summary>
    /// Returns the request once and then null, so a caller polling every frame sends each kick at
    /// most once.
    /// </summary>
    public GuildKickMessage? TakeKickRequest()
    {
        var request = _pendingKick;
        _pendingKick = null;
        return request;
    }

    public GuildMemberEditMessage? TakeEditRequest()
    {
        var request = _pendingEdit;
        _pendingEdit = null;
        return request;
    }

    /// <summary>
    /// The new styles are created before the old ones are disposed, so if creation throws the
    /// current styles stay in place. The status is cleared because it holds text in the previous
    /// language.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle title, UiTextStyle section, UiTextStyle small, UiTextStyle button, UiTextStyle count) = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _smallStyle, _buttonStyle, _countStyle) = (title, section, small, button, count);
        _titleInput.SetTextStyle(_sectionStyle);
        foreach (var (box, flag) in _permissionBoxes) box.Text = language.GuildPermissionName(flag);
        _language = language;
        _status = null;
        Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // Layout is redone every frame before drawing, so the checkbox and input bounds used by
        // the pointer handlers match the current viewport.
        ArrangeWindow(viewport);
        ArrangeControls();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // While the input has focus the foreground is rebuilt every frame so the caret is redrawn.
        if (HasTextInputFocus) _foregroundCache.Invalidate();
        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor, renderer => DrawInput(renderer, palette));
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Checks, in order, the title input, then the checkboxes, then the button areas, and only then
    /// passes the click to the base window. Input and checkboxes react only when CanEdit holds.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (CanEdit() && _titleInput.Contains(point))
        {
            _titleInput.PointerDown(_renderer, point, ExtendPointerSelection);
            Invalidate();
            return;
        }
        if (CanEdit())
        {
            foreach (var (box, flag) in _permissionBoxes)
            {
                if (!box.Contains(point)) continue;
                // XOR toggles the one flag: if _permissions is EditMember and that box is clicked,
                // the result has no flags.
                _permissions ^= flag;
                DefocusText();
                UiButtonFeedback.Play();
                Invalidate();
                return;
            }
        }
        // Hit areas come from the last drawn background, so a click can only land on a button that
        // was shown.
        if (FindHitArea(point) is not { } hit) { base.OnLeftPointerDown(point); return; }
        DefocusText();
        _status = null;
        switch (hit.Action)
        {
            case MemberAction.Save:
                Submit(transferLeadership: false);
                break;
            // Two clicks are needed: the first arms the confirmation and disarms a pending
            // transfer, the second queues the kick and closes.
            case MemberAction.Kick:
                if (_confirmingKick)
                {
                    _pendingKick = new GuildKickMessage(_characterId);
                    Close();
                }
                else
                {
                    _confirmingTransfer = false;
                    _confirmingKick = true;
                }
                break;
            case MemberAction.TransferLeadership:
                if (_confirmingTransfer) Submit(transferLeadership: true);
                else
                {
                    _confirmingKick = false;
                    _confirmingTransfer = true;
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        UiButtonFeedback.Play();
        Invalidate();
    }

    /// <summary>
    /// Invalidates only when a checkbox hover or the hovered button actually changed, so plain
    /// mouse movement does not rebuild both caches.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        var changed = false;
        foreach (var (box, _) in _permissionBoxes)
        {
            var hovered = CanEdit() && box.Contains(point);
            if (box.IsHovered == hovered) continue;
            box.IsHovered = hovered;
            changed = true;
        }
        var hit = FindHitArea(point);
        if (_hovered != hit)
        {
            _hovered = hit;
            changed = true;
        }
        if (changed) Invalidate();
    }

    protected override void OnCancelInteraction() => _hovered = null;

    protected override void InvalidateChrome() => Invalidate();

    public void Dispose()
    {
        CancelInteraction();
        _titleInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    /// <summary>
    /// Members the viewer cannot edit get their title drawn as plain text in the background
    /// instead.
    /// </summary>
    private void DrawInput(UiRasterizer renderer, InterfacePalette palette)
    {
        if (!CanEdit()) return;
        _titleInput.Draw(renderer, palette);
        if (_titleInput.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);
    }

    /// <summary>
    /// Returns false with a default row when no roster entry has this character id.
    /// </summary>
    private bool TryGetMember(long characterId, out GuildMemberRow member)
    {
        var index = _state.Members.FindIndex(row => row.CharacterId == characterId);
        member = index < 0 ? default : _state.Members[index];
        return index >= 0;
    }

    /// <summary>
    /// Reads the live roster, not _permissions, because the working copy never contains Leader.
    /// </summary>
    private bool IsLeader() => TryGetMember(_characterId, out var member) && member.Permissions.HasFlag(GuildPermissions.Leader);

    /// <summary>
    /// Needs EditMember, and a leader's row is editable only by that leader. A viewer with
    /// EditMember who is not leader, looking at the leader, gets false.
    /// </summary>
    private bool CanEdit() => _state.SelfHas(GuildPermissions.EditMember) && (!IsLeader() || _characterId == _state.SelfCharacterId);

    /// <summary>
    /// An invalid title sets the status line and leaves the window open with nothing queued. Leader
    /// is added back when the target already leads or leadership is being transferred: transferring
    /// to a member with EditMember sends EditMember plus Leader.
    /// </summary>
    private void Submit(bool transferLeadership)
    {
        if (!GuildRules.TryNormalizeTitle(_titleEditor.Text, out var title))
        {
            _status = _language.GuildTitleInvalid;
            return;
        }
        var permissions = _permissions & ~GuildPermissions.Leader;
        if (transferLeadership || IsLeader()) permissions |= GuildPermissions.Leader;
        _pendingEdit = new GuildMemberEditMessage(_characterId, title, permissions);
        Close();
    }

    /// <summary>
    /// Three rows per column: box index 4 lands in column 1, row 1, that is one column width plus
    /// 16 across and 36 down from the first box.
    /// </summary>
    private void ArrangeControls()
    {
        var content = GetWindowContentBounds(Inset);
        _titleInput.Arrange(new RectangleF(content.Left, content.Top + 74f, content.Width, ButtonHeight), _language.FlowDirection);
        var columnWidth = (content.Width - ColumnGap) / 2f;
        var checkboxesTop = _titleInput.Bounds.Bottom + ColumnGap;
        for (var index = 0; index < _permissionBoxes.Length; index++)
        {
            var column = index / PermissionRows;
            var row = index % PermissionRows;
            _permissionBoxes[index].Box.Arrange(new RectangleF(
                content.Left + column * (columnWidth + ColumnGap), checkboxesTop + row * CheckboxRowPitch,
                columnWidth, ButtonHeight), _language.FlowDirection);
        }
    }

    /// <summary>
    /// Hit areas are cleared first and, when the member is missing, the method returns before any
    /// button is drawn, so clicks then find nothing.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        if (!TryGetMember(_characterId, out var member)) return;
        renderer.Text(_language.GuildEditMember, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        var content = GetWindowContentBounds(Inset);
        var leader = member.Permissions.HasFlag(GuildPermissions.Leader);
        renderer.Text(leader ? $"{member.Name} · {_language.GuildLeaderTag}" : member.Name,
            new RectangleF(content.Left, content.Top, content.Width, 22f), _sectionStyle, leader ? LeaderColour : palette.Text);
        renderer.Text($"{_language.ClassName(member.Class)} {member.Level} · {_language.ItemProfileName(member.Profile)} · {(member.Online ? _language.GuildOnline : _language.GuildOffline)}",
            new RectangleF(content.Left, content.Top + 24f, content.Width, 18f), _smallStyle, palette.MutedText);
        if (!CanEdit())
        {
            renderer.Text(member.Title, new RectangleF(content.Left, content.Top + 56f, content.Width, 20f), _sectionStyle, palette.Text);
        }
        else
        {
            var header = new RectangleF(content.Left, content.Top + 50f, content.Width, 18f);
            renderer.Text(_language.GuildTitleLabel, header, _smallStyle, palette.MutedText);
            renderer.Text($"{_titleEditor.Text.Length}/{20}", header, _countStyle, palette.MutedText);
            foreach (var (box, flag) in _permissionBoxes)
            {
                // Checkbox state is synced from _permissions here, not in the click handler.
                box.IsChecked = (_permissions & flag) != 0;
                box.Draw(renderer, _smallStyle, palette);
            }
        }
        if (!string.IsNullOrEmpty(_status))
            renderer.Text(_status, new RectangleF(content.Left, content.Bottom - ButtonHeight - 38f, content.Width, 20f), _smallStyle, palette.MutedText);
        DrawButtonRow(renderer, palette, content, member, leader);
    }

    /// <summary>
    /// Right-hand buttons are placed from the right edge leftwards using each DrawButton result;
    /// Kick sits alone at the left edge.
    /// </summary>
    private void DrawButtonRow(UiRasterizer renderer, InterfacePalette palette, RectangleF content, GuildMemberRow member, bool leader)
    {
        var top = content.Bottom - ButtonHeight;
        var right = content.Right;
        if (CanEdit()) right = DrawButton(renderer, palette, right, top, 96f, _language.GuildSave, MemberAction.Save);
        // Transfer appears only when the viewer leads and the target does not.
        if (_state.SelfIsLeader && !leader)
            right = DrawButton(renderer, palette, right, top, 152f, _confirmingTransfer ? _language.GuildConfirmTransfer : _language.GuildTransferLeadership, MemberAction.TransferLeadership);
        // No Kick button for the leader, for the viewer's own row, or without RemoveMember.
        if (leader || member.CharacterId == _state.SelfCharacterId || !_state.SelfHas(GuildPermissions.RemoveMember)) return;
        var bounds = new RectangleF(content.Left, top, 118f, ButtonHeight);
        var hit = AddHitArea(bounds, MemberAction.Kick);
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled: true, highlighted: _hovered == hit, pressed: false);
        renderer.Text(_confirmingKick ? _language.GuildConfirmKick : _language.GuildKick, bounds, _buttonStyle, palette.Text);
    }

    /// <summary>
    /// Returns the next right edge: with right 400 and width 96 the button spans 304 to 400 and 298
    /// is returned.
    /// </summary>
    private float DrawButton(UiRasterizer renderer, InterfacePalette palette, float right, float top, float width, string text, MemberAction action)
    {
        var bounds = new RectangleF(right - width, top, width, ButtonHeight);
        var hit = AddHitArea(bounds, action);
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled: true, highlighted: _hovered == hit, pressed: false);
        renderer.Text(text, bounds, _buttonStyle, palette.Text);
        return bounds.Left - ButtonGap;
    }

    private HitArea AddHitArea(RectangleF bounds, MemberAction action)
    {
        var hit = new HitArea(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action);
        _hitAreas.Add(hit);
        return hit;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // Casting to a nullable type makes a miss return null instead of a default area with empty
        // bounds and the Save action.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// The count style is trailing-aligned so the counter sits at the far end of the header row it
    /// shares with the leading-aligned label.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 14f, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12f, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12f, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12f, Vortice.DirectWrite.TextAlignment.Trailing, language.ReadingDirection));

    private void DisposeStyles()
    {
        _countStyle.Dispose();
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Both caches are cleared together because most state changes affect both the background and
    /// the input layer.
    /// </summary>
    private void Invalidate()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }
}
