/*
 * A floating window lists the player's owned mounts and shows the selected mount's grade, its
 * bonuses, the next upgrade and the full grade chain, all taken from the latest MountStateMessage
 * snapshot. Text, panels and buttons are drawn through a UI cache callback, and each run of that
 * callback rebuilds the window-relative hit areas and artwork slots. Draw then paints the mount
 * textures live over the cached image. Clicks fill single-slot pending requests that an outside
 * caller drains with the Take methods. The result overloads of Apply turn server outcomes into
 * status text, and every state change invalidates the cache.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using System.Drawing;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;
internal sealed class MountWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Layout sizes in window units. Inset also serves as the button font size in CreateStyles.
    /// </summary>
    private const float Width = 1000, Height = 610, Inset = 12, PanelGap = 10, ListWidth = 210, PanelInset = 10;
    private const float HeaderHeight = 34, RowHeight = 54, RowGap = 4;
    /// <summary>
    /// Rows shown at once in the list; the scroll offset stays between 0 and Mounts.Count -
    /// VisibleRows.
    /// </summary>
    private const int VisibleRows = 6;
    private static readonly Color4 SelectedRow = new(.58f, .40f, .12f, .34f), HoveredRow = new(1, 1, 1, .08f);
    private readonly MountArtwork _artwork;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Rectangles here are relative to the window's top-left corner, so moving the window leaves
    /// them valid until the next redraw.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Artwork slots recorded while the cache is rasterized, kept window-relative; Draw paints the
    /// texture into each slot on every frame.
    /// </summary>
    private readonly List<(RectangleF Bounds, int Shape, bool Portrait)> _art = [];
    private UiTextStyle _titleStyle, _nameStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle;
    private InterfaceLanguage _language;
    private MountStateMessage? _state;
    private HitArea? _hovered;
    /// <summary>
    /// Id of the mount shown in the detail and upgrade panels; null when no owned mount can be
    /// picked.
    /// </summary>
    private long? _detailMountId;
    private int _scrollOffset;
    private string? _status;
    /// <summary>
    /// Each pending slot holds one request; a newer click overwrites a request the caller has not
    /// yet taken.
    /// </summary>
    private MountSpendingConfirmation? _pendingSpending;
    private MountEquipMessage? _pendingEquip;
    private bool _pendingToggle;

    public MountWindow(UiRasterizer renderer, InterfaceLanguage language, MirProfile profile) : base(
        Width, Height, HeaderHeight, Width, Height, Width, Height, null, UiWindowAnchor.Center, 0, false, true, true)
    {
        // The styles created here are owned by the window and released by DisposeStyles.
        _language = language;
        _artwork = new(profile);
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        (_nameStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
    }

    /// <summary>
    /// Replaces the snapshot and clears the old hit areas, which may point at mounts that no longer
    /// exist.
    /// </summary>
    public void Apply(MountStateMessage state)
    {
        _state = state;
        _hitAreas.Clear();
        // Clamps the offset so the list stays filled when it shrinks: 10 mounts at offset 4
        // dropping to 7 mounts gives max(0, 7-6) = 1, so the offset becomes 1.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, state.Mounts.Count - VisibleRows));
        // Keeps the current selection if it is still owned; otherwise picks the equipped mount,
        // then the first mount when its id is positive, else clears it.
        if (_detailMountId is not { } detail || state.Mounts.All(entry => entry.Id != detail))
            _detailMountId = state.EquippedOwnedMountId != 0 ? state.EquippedOwnedMountId : state.Mounts.FirstOrDefault().Id is > 0 and var id ? id : null;
        EnsureSelectionVisible();
        // Hover is reset because the hit area it referred to was just cleared.
        _hovered = null; _cache.Invalidate();
    }
    public void Show() => OpenWindow();
    /// <summary>
    /// Success clears the status line; each known failure maps to its localized text and any other
    /// value falls back to MountUnavailable.
    /// </summary>
    public void Apply(MountPurchaseResult result) { _status = result is MountPurchaseResult.Success ? null : result is MountPurchaseResult.InsufficientGold ? _language.MountInsufficientGold : result is MountPurchaseResult.Stale ? _language.MountStale : result is MountPurchaseResult.CollectionFull ? _language.MountCollectionFull : _language.MountUnavailable; _cache.Invalidate(); }
    public void Apply(MountUpgradeResult result) { _status = result is MountUpgradeResult.Success ? null : result is MountUpgradeResult.InsufficientGold ? _language.MountInsufficientGold : result is MountUpgradeResult.NotOwned ? _language.MountNotOwned : result is MountUpgradeResult.AlreadyInUse ? _language.MountAlreadyInUse : result is MountUpgradeResult.Mounted ? _language.MountMustDismount : result is MountUpgradeResult.MaximumGrade ? _language.MountMaximumGrade : result is MountUpgradeResult.Stale ? _language.MountStale : result is MountUpgradeResult.InventoryNotEmpty ? _language.MountInventoryNotEmpty : _language.MountUnavailable; _cache.Invalidate(); }
    public void Apply(MountEquipResult result) { _status = result is MountEquipResult.Success ? null : result is MountEquipResult.NotOwned ? _language.MountNotOwned : result is MountEquipResult.AlreadyInUse ? _language.MountAlreadyInUse : result is MountEquipResult.Mounted ? _language.MountMustDismount : result is MountEquipResult.InventoryNotEmpty ? _language.MountInventoryNotEmpty : _language.MountUnavailable; _cache.Invalidate(); }
    /// <summary>
    /// Changes only the Mounted flag through a record copy. Hit areas are dropped because button
    /// enablement depends on that flag. Without a snapshot it only redraws.
    /// </summary>
    public void ApplyMounted(bool mounted) { if (_state is { } state) _state = state with { Mounted = mounted }; _hitAreas.Clear(); _cache.Invalidate(); }
    public void Apply(MountToggleResult result) { _status = result is MountToggleResult.Success ? null : result is MountToggleResult.NoMountEquipped ? _language.MountNoEquipped : result is MountToggleResult.MapRestricted ? _language.MountMapRestricted : result is MountToggleResult.Busy ? _language.MountBusy : _language.MountUnavailable; _cache.Invalidate(); }
    /// <summary>
    /// The Take methods read and clear their slot, so each request is handed out once.
    /// </summary>
    public MountSpendingConfirmation? TakeSpendingConfirmation() { var value = _pendingSpending; _pendingSpending = null; return value; }
    public MountEquipMessage? TakeEquipRequest() { var value = _pendingEquip; _pendingEquip = null; return value; }
    public bool TakeToggleRequest() { var value = _pendingToggle; _pendingToggle = false; return value; }

    /// <summary>
    /// Returns true whenever the pointer is over a scrollable list, even at an end, so the wheel
    /// event counts as used. Any negative delta moves down one row: with 8 mounts at offset 2, a
    /// delta of -120 clamps 3 back to 2 and still returns true.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || _state is not { } state || state.Mounts.Count <= VisibleRows) return false;
        var next = Math.Clamp(_scrollOffset + (delta < 0 ? 1 : -1), 0, state.Mounts.Count - VisibleRows);
        if (next != _scrollOffset) { _scrollOffset = next; _hovered = null; _cache.Invalidate(); }
        return true;
    }

    /// <summary>
    /// Builds the new styles before disposing the old ones, then creates the title style. The
    /// status is cleared because it holds text in the old language.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        (_nameStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = styles;
        _language = language; _status = null; _cache.Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        ArrangeWindow(viewport);
        // The Ametrine palette is used whatever palette the caller passes.
        palette = InterfacePalette.Ametrine;
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50);
        // The cached contents go first so the artwork drawn below lands on top of the slot
        // backgrounds.
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        var texture = graphicsDevice.InterfaceArtwork.Get(_artwork.ImageIndex);
        // Without the interface texture the slots keep only their dark backdrop.
        if (texture == null) return;
        foreach (var art in _art)
        {
            var source = _artwork.Source(art.Shape, texture.Width, texture.Height, art.Portrait);
            // Slots whose shape yields no source region are left empty.
            if (!source.HasValue) continue;
            var src = source.Value;
            var target = art.Bounds;
            // Turns the window-relative slot into screen space.
            target.Offset(Bounds.Location);
            // Fits the source inside the slot, keeping its aspect ratio, and centers it: a 92x60
            // region in a 46x46 slot scales by min(0.5, 0.77) = 0.5 to 46x30, offset 8 down.
            var scale = Math.Min(target.Width / src.Width, target.Height / src.Height);
            target = new(target.X + (target.Width - src.Width * scale) / 2, target.Y + (target.Height - src.Height * scale) / 2, src.Width * scale, src.Height * scale);
            graphicsDevice.DrawTextureRegion(texture, src, target, viewport, TextureBlend.Alpha);
        }
    }

    /// <summary>
    /// The close button follows the language's flow direction.
    /// </summary>
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    protected override void OnLeftPointerDown(PointF point)
    {
        // Points outside every hit area go to the base window handler. Disabled buttons register
        // no hit area, so they end up there too.
        if (FindHitArea(point) is not { } area) { base.OnLeftPointerDown(point); return; }
        _status = null;
        switch (area.Action)
        {
            case MountAction.SelectRow:
                _detailMountId = area.MountId; EnsureSelectionVisible(); break;
            case MountAction.Purchase:
                // The purchase button is enabled only when a base tier exists, i.e. a grade with
                // PreviousMountId 0.
                var baseTier = _state!.Value.Grades.Single(grade => grade.PreviousMountId == 0);
                // A purchase confirmation carries the base tier's id and price and no upgrade
                // payload; an upgrade carries the reverse.
                _pendingSpending = new(_language.MountPurchaseConfirmation(baseTier.Price), new(baseTier.Id, baseTier.Price), null);
                break;
            case MountAction.Upgrade:
                var mount = _state!.Value.Mounts.Single(entry => entry.Id == area.MountId);
                // The next grade is the one whose PreviousMountId is the mount's current
                // definition id; the upgrade button is enabled only when one exists.
                var next = _state.Value.Grades.Single(grade => grade.PreviousMountId == mount.MountDefinitionId);
                _pendingSpending = new(_language.MountUpgradeConfirmation(mount.Id, next.Presentation.Name, next.Price), null, new(mount.Id, mount.MountDefinitionId, next.Price));
                break;
            case MountAction.Equip:
                _pendingEquip = new(area.MountId); break;
            case MountAction.Unequip:
                // An equip request for mount 0 asks to unequip.
                _pendingEquip = new(0); break;
            case MountAction.Toggle:
                _pendingToggle = true; break;
            default: throw new ArgumentOutOfRangeException();
        }
        // Plays click feedback and redraws for every handled action.
        UiButtonFeedback.Play(); _cache.Invalidate();
    }

    protected override void OnPointerMove(PointF point)
    {
        var value = FindHitArea(point);
        // HitArea is a record struct, so an area rebuilt with the same bounds, action and id still
        // compares equal and triggers no redraw.
        if (_hovered == value) return;
        _hovered = value; _cache.Invalidate();
    }

    protected override void InvalidateChrome() => _cache.Invalidate();

    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        // Cleared first so that hit areas and artwork slots match exactly what this pass draws.
        // Without a snapshot only the chrome is drawn and nothing is clickable.
        _hitAreas.Clear(); _art.Clear();
        renderer.Text(_language.MountTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 262), _titleStyle, palette.Text);
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        var state = _state;
        if (!state.HasValue)
            return;

        renderer.Text(state.Value.Gold.ToString("N0") + " " + _language.ShopGold, new(Bounds.Right - 260, Bounds.Top + 7, 214, 20), _buttonStyle, palette.Text);
        // Panels fill the width: 12 + 210 + 10 + 478 + 10 + 268 = 988 of 1000. The detail panel's
        // 410, plus an 8 gap and the 114-high progression strip, ends level with the 532-high
        // list.
        var listPanel = new RectangleF(Bounds.Left + Inset, Bounds.Top + 44, ListWidth, 532);
        var detailPanel = new RectangleF(listPanel.Right + PanelGap, listPanel.Top, 478, 410);
        var upgradePanel = new RectangleF(detailPanel.Right + PanelGap, listPanel.Top, 268, detailPanel.Height);
        DrawPanel(renderer, listPanel, palette); DrawPanel(renderer, upgradePanel, palette);
        DrawList(renderer, palette, listPanel, state.Value);

        var selected = state.Value.Mounts.Where(entry => entry.Id == _detailMountId).Select(entry => (MountInstanceEntry?)entry).SingleOrDefault();
        // An owned selection shows its own grade; with none, the base tier is previewed. Single
        // throws if the mount's definition is not among the grades.
        var current = selected is { } mount
            ? state.Value.Grades.Single(value => value.Id == mount.MountDefinitionId)
            : state.Value.Grades.Where(value => value.PreviousMountId == 0).Select(value => (MountWindowEntry?)value).SingleOrDefault();
        if (current is { } grade)
        {
            // The grade that follows the current one, or null at the top of the chain.
            var upgrade = state.Value.Grades.Where(value => value.PreviousMountId == grade.Id).Select(value => (MountWindowEntry?)value).SingleOrDefault();
            DrawSelected(renderer, palette, detailPanel, state.Value, selected, grade);
            DrawUpgrade(renderer, palette, upgradePanel, state.Value, selected, grade, upgrade);
            DrawProgression(renderer, palette, new(detailPanel.Left, detailPanel.Bottom + 8, upgradePanel.Right - detailPanel.Left, 114), state.Value, grade, upgrade);
        }
        if (!string.IsNullOrEmpty(_status))
            renderer.Text(_status, new(listPanel.Left, Bounds.Bottom - 28, 976, 20), _smallStyle, palette.Text);
    }

    private void DrawList(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, MountStateMessage state)
    {
        // The collection cap of 10 appears here and in the purchase button checks below.
        renderer.Text($"{_language.MountAvailable} · {state.Mounts.Count}/{10}", new(panel.Left + 10, panel.Top + 6, panel.Width - 20, 22), _sectionStyle, palette.Text);
        if (state.Mounts.Count == 0)
        {
            // The empty-list message tells apart "no grades defined" and "none owned".
            renderer.Text(state.Grades.Count == 0 ? _language.MountNoDefinitions : _language.MountNoOwned,
                new(panel.Left + 10, panel.Top + HeaderHeight, panel.Width - 20, 80), _bodyStyle, palette.MutedText);
        }
        var row = 0;
        foreach (var entry in state.Mounts.Skip(_scrollOffset).Take(VisibleRows))
        {
            var grade = state.Grades.Single(value => value.Id == entry.MountDefinitionId);
            // Rows step by RowHeight + RowGap = 58, so the third visible row (row 2) starts 34 +
            // 116 = 150 below the panel top.
            var bounds = new RectangleF(panel.Left + 6, panel.Top + HeaderHeight + row++ * (RowHeight + RowGap), panel.Width - Inset, RowHeight);
            var area = AddHitArea(bounds, MountAction.SelectRow, entry.Id);
            var selected = _detailMountId == entry.Id;
            renderer.FillRounded(bounds, 1, selected ? SelectedRow : _hovered == area ? HoveredRow : palette.Button);
            renderer.OutlineRounded(bounds, 1, selected ? palette.Border : palette.FieldBorder);
            AddArt(renderer, new(bounds.Left + 4, bounds.Top + 4, 46, 46), grade, true, palette);
            renderer.Text(grade.Presentation.Name, new(bounds.Left + 56, bounds.Top + 3, bounds.Width - 60, 20), _bodyStyle, palette.Text);
            renderer.Text($"#{entry.Id}", new(bounds.Left + 56, bounds.Top + 22, bounds.Width - 60, 14), _smallStyle, palette.MutedText);
            renderer.Text(Status(state, entry), new(bounds.Left + 56, bounds.Top + 36, bounds.Width - 60, 16), _smallStyle, selected ? palette.Text : palette.MutedText);
        }
        // Shows the visible range when the list overflows: offset 2 with 8 mounts reads "3–8 / 8".
        if (state.Mounts.Count > VisibleRows)
            renderer.Text($"{_scrollOffset + 1}–{Math.Min(state.Mounts.Count, _scrollOffset + VisibleRows)} / {state.Mounts.Count}", new(panel.Left + 10, panel.Top + HeaderHeight + 6 * (RowHeight + RowGap), panel.Width - 20, 18), _smallStyle, palette.MutedText);
        var baseTier = state.Grades.Where(grade => grade.PreviousMountId == 0).Select(grade => (MountWindowEntry?)grade).SingleOrDefault();
        // Purchase is enabled only below 10 mounts, when a base tier exists and the gold covers
        // its price. At 10 the label changes to "collection full".
        DrawButton(renderer, palette, new(panel.Left + 10, panel.Bottom - 58, panel.Width - 20, 30), state.Mounts.Count >= 10 ? _language.MountCollectionFull : _language.MountBuyBrown,
            MountAction.Purchase, 0, state.Mounts.Count < 10 && baseTier is { } price && state.Gold >= price.Price);
        if (baseTier is { } value)
            renderer.Text($"{value.Price:N0} {_language.ShopGold}", new(panel.Left + 10, panel.Bottom - 27, panel.Width - 20, 20), _buttonStyle, palette.Text);
    }

    /// <summary>
    /// A mount that is not the equipped one reads as owned, or as assigned to its character; the
    /// equipped one reads as equipped, or riding while mounted.
    /// </summary>
    private string Status(MountStateMessage state, MountInstanceEntry entry) => state.EquippedOwnedMountId != entry.Id ? entry.AssignedCharacterId == 0 ? _language.MountOwned : _language.MountAssignedTo(entry.AssignedCharacterName) : !state.Mounted ? _language.MountEquipped : _language.MountRiding;

    /// <summary>
    /// With no owned selection the panel shows the previewed grade without action buttons. A mount
    /// can be used only if it is equipped here or unassigned.
    /// </summary>
    private void DrawSelected(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, MountStateMessage state, MountInstanceEntry? selected, MountWindowEntry grade)
    {
        renderer.Text(grade.Presentation.Name, new(panel.Left + 10, panel.Top + 4, panel.Width - 20, 27), _nameStyle, palette.Text);
        renderer.Text(selected is { } entry ? Status(state, entry) : _language.MountNoOwned, new(panel.Left + 10, panel.Top + 33, panel.Width - 20, 23), _bodyStyle, palette.MutedText);
        AddArt(renderer, new(panel.Left + 2, panel.Top + 62, panel.Width - 4, 284), grade, false, palette);
        renderer.Text(_language.MountEquippedBonuses, new(panel.Left + 8, panel.Bottom - 59, panel.Width - 16, 20), _buttonStyle, palette.Text);
        if (selected is not { } value) return;
        var equipped = state.EquippedOwnedMountId == value.Id;
        var available = equipped || value.AssignedCharacterId == 0;
        var actionY = panel.Bottom - 33;
        // Two buttons of (478 - 116) / 2 = 181 with an 8 gap span 54 to 424, the same span as the
        // single 370-wide button.
        var firstWidth = (panel.Width - 116) / 2;
        if (equipped)
        {
            // Ride/dismiss is always enabled for the equipped mount; unequip is disabled while
            // mounted.
            DrawButton(renderer, palette, new(panel.Left + RowHeight, actionY, firstWidth, 30), state.Mounted ? _language.MountDismount : _language.MountRide, MountAction.Toggle, value.Id, true);
            DrawButton(renderer, palette, new(panel.Left + RowHeight + firstWidth + 8, actionY, firstWidth, 30), _language.MountUnequip, MountAction.Unequip, 0, !state.Mounted);
        }
        else DrawButton(renderer, palette, new(panel.Left + RowHeight, actionY, panel.Width - 108, 30), available ? _language.MountEquip : _language.MountAssignedTo(value.AssignedCharacterName), MountAction.Equip, value.Id, available && !state.Mounted);
    }

    /// <summary>
    /// At the maximum grade the current grade is shown in place of a next one, and the "next"
    /// column and price are left out.
    /// </summary>
    private void DrawUpgrade(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, MountStateMessage state, MountInstanceEntry? selected, MountWindowEntry grade, MountWindowEntry? next)
    {
        renderer.Text(next is null ? _language.MountMaximumGrade : _language.MountNextHeading, new(panel.Left + Inset, panel.Top + 6, panel.Width - 24, 24), _sectionStyle, palette.Text);
        var presented = next ?? grade;
        AddArt(renderer, new(panel.Left + Inset, panel.Top + 37, 62, 62), presented, true, palette);
        renderer.Text(presented.Presentation.Name, new(panel.Left + 84, panel.Top + 42, panel.Width - 94, 48), _sectionStyle, palette.Text);
        const float Header = 111, Current = 84, Next = 44;
        var headerY = panel.Top + Header;
        var currentX = panel.Right - Current;
        var nextX = panel.Right - Next;
        renderer.Text(_language.MountBonusHeading, new(panel.Left + Inset, headerY, panel.Width - 108, 20), _smallStyle, palette.MutedText);
        renderer.Text(_language.MountNowHeading, new(currentX, headerY, 38, 20), _smallStyle, palette.MutedText);
        if (next is not null) renderer.Text(_language.MountNextColumn, new(nextX, headerY, 38, 20), _smallStyle, palette.MutedText);
        headerY += 24;
        // Lists each stat type found in either grade once, with CriticalChance first and the rest
        // in enum order.
        var types = grade.EquippedStats.Entries.Concat(presented.EquippedStats.Entries).Select(value => value.Type).Distinct()
            .OrderBy(type => type == StatType.CriticalChance ? -1 : (byte)type).ToArray();
        foreach (var stat in types)
        {
            renderer.Line(new(panel.Left + 10, headerY), new(panel.Right - 10, headerY), palette.FieldBorder);
            renderer.Text(_language.MountBonusStatName(stat), new(panel.Left + Inset, headerY + 2, panel.Width - 108, 22), _smallStyle, palette.Text);
            renderer.Text(InterfaceLanguage.FormatStatModifier(stat, grade.EquippedStats[stat]), new(currentX, headerY + 2, Current - 46, 22), _smallStyle, palette.MutedText);
            if (next is not null) renderer.Text(InterfaceLanguage.FormatStatModifier(stat, presented.EquippedStats[stat]), new(nextX, headerY + 2, Next - 6, 22), _smallStyle, new Color4(.60f, .86f, .52f, 1));
            headerY += 25;
        }
        if (next is { } value)
            renderer.Text($"{value.Price:N0} {_language.ShopGold}", new(panel.Left + Inset, panel.Bottom - 87, panel.Width - 24, 25), _buttonStyle, palette.Text);
        // Upgrade needs an owned mount that is equipped here or unassigned, not mounted, with a
        // next grade and enough gold. With no selection it is disabled, so id 0 is never sent.
        var free = selected is { } entry && (state.EquippedOwnedMountId == entry.Id || entry.AssignedCharacterId == 0);
        DrawButton(renderer, palette, new(panel.Left + Inset, panel.Bottom - 54, panel.Width - 24, 32), _language.MountUpgrade,
            MountAction.Upgrade, selected?.Id ?? 0, free && !state.Mounted && next is { } nextGrade && state.Gold >= nextGrade.Price);
    }

    /// <summary>
    /// Walks PreviousMountId links starting from 0 to order the grades, then splits the strip into
    /// equal cells: (756 - 16) / 4 = 185 per cell for four grades.
    /// </summary>
    private void DrawProgression(UiRasterizer renderer, InterfacePalette palette, RectangleF panel, MountStateMessage state, MountWindowEntry current, MountWindowEntry? next)
    {
        DrawPanel(renderer, panel, palette);
        var chain = new List<MountWindowEntry>();
        var previous = 0L;
        while (state.Grades.FirstOrDefault(value => value.PreviousMountId == previous) is { Id: not 0 } grade) { chain.Add(grade); previous = grade.Id; }
        var cell = (panel.Width - 16) / chain.Count;
        for (var index = 0; index < chain.Count; index++)
        {
            var grade = chain[index];
            var bounds = new RectangleF(panel.Left + 8 + index * cell, panel.Top + 6, cell - 8, panel.Height - Inset);
            renderer.OutlineRounded(bounds, 1, grade.Id == current.Id ? palette.Border : palette.FieldBorder);
            AddArt(renderer, new(bounds.Left + 2, bounds.Top + 2, bounds.Width - 4, 65), grade, false, palette);
            renderer.Text(grade.Presentation.Name, new(bounds.Left + 4, bounds.Top + 68, bounds.Width - 8, 17), _buttonStyle, palette.Text);
            // The label reads as "grade i of n", tagged with "now" for the current grade or "next"
            // for the upgrade target.
            renderer.Text($"{_language.MountGrade(index + 1, chain.Count)}{(grade.Id == current.Id ? " · " + _language.MountNowHeading : grade.Id == next?.Id ? " · " + _language.MountNextColumn : "")}",
                new(bounds.Left + 4, bounds.Top + 84, bounds.Width - 8, 15), _buttonStyle, palette.MutedText);
        }
    }

    /// <summary>
    /// Paints the slot backdrop into the cache and records the inner rectangle, shrunk 1 unit
    /// inside the outline and made window-relative, for Draw to fill.
    /// </summary>
    private void AddArt(UiRasterizer renderer, RectangleF bounds, MountWindowEntry grade, bool portrait, InterfacePalette palette)
    {
        renderer.Fill(bounds, new(.018f, .022f, .022f, 1)); renderer.OutlineRounded(bounds, 1, palette.FieldBorder);
        bounds.Inflate(-1, -1); bounds.Offset(-Bounds.Left, -Bounds.Top);
        _art.Add((bounds, grade.Presentation.Shape, portrait));
    }

    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, MountAction action, long mountId, bool enabled)
    {
        // Only enabled buttons get a hit area; the flag passed below is true for Upgrade and
        // Toggle.
        var area = enabled ? AddHitArea(bounds, action, mountId) : (HitArea?)null;
        var hovered = area is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, action is MountAction.Upgrade or MountAction.Toggle, hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private HitArea AddHitArea(RectangleF bounds, MountAction action, long mountId)
    {
        // Stored relative to the window so FindHitArea can compare against window-local points.
        var area = new HitArea(new(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, mountId);
        _hitAreas.Add(area); return area;
    }

    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        // Casting to the nullable type lets FirstOrDefault return null on a miss rather than a
        // default struct. The first area in drawing order wins.
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// Scrolls just enough to bring the selected row into view: offset 0 with the selection at
    /// index 7 becomes 7 - 6 + 1 = 2, showing rows 2 to 7.
    /// </summary>
    private void EnsureSelectionVisible()
    {
        if (_state is not { } state || _detailMountId is not { } mountId) return;
        var index = state.Mounts.ToList().FindIndex(entry => entry.Id == mountId);
        if (index < _scrollOffset) _scrollOffset = index;
        else if (index >= _scrollOffset + VisibleRows) _scrollOffset = index - VisibleRows + 1;
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    { renderer.FillRounded(bounds, 1, new(0, 0, 0, .18f)); renderer.OutlineRounded(bounds, 1, palette.FieldBorder); }

    /// <summary>
    /// Returns the five body styles in the same order the callers deconstruct them; the title style
    /// comes from UiWindowChrome.
    /// </summary>
    private static (UiTextStyle Name, UiTextStyle Section, UiTextStyle Body, UiTextStyle Small, UiTextStyle Button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (renderer.CreateTextStyle(language.Locale, 20, TextAlignment.Leading, language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"),
         renderer.CreateTextStyle(language.Locale, 16, TextAlignment.Leading, language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"),
         renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"),
         renderer.CreateTextStyle(language.Locale, 11, TextAlignment.Leading, language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Segoe UI"),
         renderer.CreateTextStyle(language.Locale, Inset, TextAlignment.Center, language.ReadingDirection, paragraphAlignment: ParagraphAlignment.Center, fontFamily: "Georgia"));
    /// <summary>
    /// Releases all six styles, including the title style.
    /// </summary>
    private void DisposeStyles() { _titleStyle.Dispose(); _buttonStyle.Dispose(); _smallStyle.Dispose(); _bodyStyle.Dispose(); _sectionStyle.Dispose(); _nameStyle.Dispose(); }
    /// <summary>
    /// Cancels any pointer interaction in progress before releasing the styles and the cache.
    /// </summary>
    public void Dispose() { CancelInteraction(); DisposeStyles(); _cache.Dispose(); }

    /// <summary>
    /// Value equality over bounds, action and mount id is what hover tracking compares.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, MountAction Action, long MountId);
    private enum MountAction { SelectRow, Purchase, Upgrade, Equip, Unequip, Toggle }
}
