/*
 * Shows a character's magic catalogue as category tabs, a list of up to seven rows for the chosen
 * category, and a detail panel with shortcut, auto-use and health-threshold controls. Full
 * snapshots arrive through Apply(MagicStateMessage), and single learned-magic changes are patched
 * in with Apply(LearnedMagicChangedMessage). User edits are never sent from here: each one becomes
 * a single pending MagicPreferenceChangeMessage that the caller drains with TakePreferenceRequest,
 * and a newer edit replaces an unsent one. Drawing is layered: window skin, a cached content layer
 * that also rebuilds the hit areas and icon placements, an animated slider fill, a cached
 * foreground, and finally icon textures. Pointer handlers test against the hit areas from the last
 * content pass, which are stored relative to the window origin, and every state change calls
 * Invalidate to clear both caches.
 */
using System.Drawing;
using System.Diagnostics;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.World;

internal sealed class MagicWindow : GameFloatingWindow, IDisposable
{
    internal const float WindowWidth = 700;
    internal const float WindowHeight = 590;

    private const float Inset = 12;
    private const float PanelGap = 12;
    /// <summary>
    /// The list panel keeps this fixed width, and the detail panel takes whatever content width
    /// remains after the gap.
    /// </summary>
    private const float ListWidth = 320;
    private const float PanelInset = 10;
    private const float HeaderHeight = 34;
    /// <summary>
    /// Rows are spaced RowHeight + RowGap = 58 apart below the header, so row i starts at panel top
    /// + 34 + 58·i.
    /// </summary>
    private const float RowHeight = 54;
    private const float RowGap = 4;
    private const float IconSize = 42;
    /// <summary>
    /// Also used as the height of the shortcut and auto-use buttons.
    /// </summary>
    private const float ThresholdSliderHeight = 30;
    /// <summary>
    /// One full cycle of the animated threshold fill; the phase passed to the fill wraps every 3.5
    /// seconds.
    /// </summary>
    private const double FlowCycleMilliseconds = 3500;
    /// <summary>
    /// Caps how many list rows are drawn, and makes the largest scroll offset equal to the entry
    /// count minus seven.
    /// </summary>
    private const int VisibleRows = 7;

    /// <summary>
    /// Tab order. RebuildTabs keeps only the categories that have entries, in this order.
    /// </summary>
    private static readonly MagicCategory[] CategoryOrder =
    [
        MagicCategory.Passive, MagicCategory.Neutral, MagicCategory.Fire,
        MagicCategory.Ice, MagicCategory.Lightning, MagicCategory.Wind,
        MagicCategory.Holy, MagicCategory.Dark, MagicCategory.Phantom
    ];
    /// <summary>
    /// Each label must appear verbatim in the localized shortcut note, because
    /// DrawShortcutInputNote highlights it there and throws if it is missing.
    /// </summary>
    private static readonly string[] ShortcutKeyLabels = ["Ctrl", "Esc", "Backspace"];
    private static readonly Color4 SelectedRow = new(0.58f, 0.40f, 0.12f, 0.34f);
    private static readonly Color4 HoveredRow = new(1, 1, 1, 0.08f);
    /// <summary>
    /// Tint for the animated fill drawn under the health-threshold slider.
    /// </summary>
    private static readonly Color4 HealthColour = new(0.6117647f, 0.22745098f, 0.21176471f, 0.8862745f);

    private readonly MagicIconCatalog _icons;
    private readonly UiTextureCache _cache = new();
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Reference timestamp from which the fill animation phase is measured.
    /// </summary>
    private readonly long _flowStarted = Stopwatch.GetTimestamp();
    /// <summary>
    /// Rebuilt on every content pass; pointer handlers between draws test against the set from the
    /// latest pass.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Filled during the content pass and read afterwards by DrawIcons, which draws textures on top
    /// of the cached layer.
    /// </summary>
    private readonly List<IconPlacement> _iconPlacements = [];
    /// <summary>
    /// Active state for non-persistent toggle magics, set by the caller; persistent ones read
    /// AttackEnabled from the learned data instead.
    /// </summary>
    private readonly HashSet<MagicType> _activeAttackMagics = [];
    /// <summary>
    /// One slider shared by whichever selected magic supports a trigger;
    /// SynchronizeHealthThresholdSlider reloads its range and value from that magic.
    /// </summary>
    private readonly UiSlider _healthThresholdSlider = new(1, 30, 0, 100, 70);

    /// <summary>
    /// Null when the snapshot has no categories, in which case GetSelectedEntries returns nothing.
    /// </summary>
    private UiTabControl<MagicCategory>? _tabs;
    /// <summary>
    /// Categories behind the current tabs, compared in RebuildTabs so unchanged sets keep the
    /// existing control and selection.
    /// </summary>
    private MagicCategory[] _categories = [];
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Latest full snapshot; null until the first Apply.
    /// </summary>
    private MagicStateMessage? _state;
    private HitArea? _hovered;
    /// <summary>
    /// Definition id of the magic in the detail panel; null means no selection.
    /// </summary>
    private long? _detailMagicDefinitionId;
    /// <summary>
    /// Index, within the selected category, of the first row drawn.
    /// </summary>
    private int _scrollOffset;
    private bool _capturingShortcut;
    /// <summary>
    /// Holds only the most recent edit; a later QueuePreference overwrites one the caller has not
    /// yet taken.
    /// </summary>
    private MagicPreferenceChangeMessage? _pendingPreference;
    /// <summary>
    /// True between BeginDrag and pointer release; while set, SynchronizeHealthThresholdSlider
    /// leaves the slider alone so the dragged value is not overwritten.
    /// </summary>
    private bool _draggingHealthThreshold;

    /// <summary>
    /// Text styles are created here for the starting language; SetLanguage replaces them and
    /// Dispose releases them.
    /// </summary>
    public MagicWindow(UiRasterizer renderer, InterfaceLanguage language, MagicIconCatalog icons, UiWindowLayout? layout)
        : base(WindowWidth, WindowHeight, 34, WindowWidth, WindowHeight, WindowWidth, WindowHeight, layout)
    {
        _language = language;
        _icons = icons;
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
    }

    /// <summary>
    /// Replaces the whole snapshot. Shortcut capture and any unsent preference are dropped because
    /// they were built from the old entries.
    /// </summary>
    public void Apply(MagicStateMessage state, bool openWindow = true)
    {
        _state = state;
        _capturingShortcut = false;
        _pendingPreference = null;
        // Tabs are rebuilt first because GetSelectedEntries filters by the selected tab.
        RebuildTabs(state);
        var entries = GetSelectedEntries(state);
        // Clamps the old offset to the new entry count; with 10 entries the maximum is 3, so an
        // offset of 5 becomes 3.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, entries.Length - VisibleRows));
        // Keeps the current selection if it is still in the selected category; otherwise it takes
        // the first entry when that has a positive id, and clears the selection if not.
        if (_detailMagicDefinitionId is not { } detail
            || !entries.Any(entry => entry.Definition.Id == detail))
            _detailMagicDefinitionId = entries.FirstOrDefault().Definition.Id is > 0 and var first
                ? first
                : null;
        // Runs after the selection is settled so the offset can move to show the selected row.
        EnsureSelectionVisible();
        SynchronizeHealthThresholdSlider();
        // Hover is cleared because it refers to hit areas from the previous layout.
        _hovered = null;
        if (openWindow)
            OpenWindow();
        Invalidate();
    }

    /// <summary>
    /// Patches one learned entry into the current snapshot. The update is ignored when there is no
    /// snapshot or it targets another character, and it throws when the magic is not in the
    /// catalogue. Selection, tabs and scroll stay as they are.
    /// </summary>
    public void Apply(LearnedMagicChangedMessage message)
    {
        if (_state is not { } current || current.CharacterId != message.Magic.CharacterId)
            return;
        var index = current.Entries.ToList().FindIndex(entry => entry.Definition.Id == message.Magic.MagicDefinitionId);
        if (index < 0)
            throw new InvalidDataException("The learned Magic update is outside the current catalogue.");

        // Builds a new entry array and message rather than changing the existing snapshot's
        // entries.
        var entries = current.Entries.ToArray();
        entries[index] = entries[index] with { Learned = message.Magic };
        _state = new MagicStateMessage(current.CharacterId, entries);
        SynchronizeHealthThresholdSlider();
        Invalidate();
    }

    /// <summary>
    /// Hands out the pending change once and clears it; null when nothing was queued.
    /// </summary>
    public MagicPreferenceChangeMessage? TakePreferenceRequest()
    {
        var result = _pendingPreference;
        _pendingPreference = null;
        return result;
    }

    /// <summary>
    /// Reports capture only while the window is open, even if the flag is still set.
    /// </summary>
    public bool IsCapturingShortcut => IsOpen && _capturingShortcut;

    public void SetAttackMagicEnabled(MagicType type, bool enabled)
    {
        // Add and Remove return false when membership did not change, so a redraw happens only on
        // a real change.
        if (enabled ? !_activeAttackMagics.Add(type) : !_activeAttackMagics.Remove(type))
            return;
        Invalidate();
    }

    /// <summary>
    /// Looks the type up across all categories, not only the visible tab. It returns false when
    /// there is no snapshot, the magic is unlearned, or the type has no auto-use; otherwise it
    /// queues the flipped AutoUse with the same shortcut and trigger.
    /// </summary>
    public bool QueueAutoUseToggle(MagicType type)
    {
        if (_state is not { } state)
            return false;
        // Casting to the nullable type makes a missing type yield null instead of a default entry;
        // SingleOrDefault still throws if two entries share a type.
        var entry = state.Entries.Cast<MagicWindowEntry?>()
            .SingleOrDefault(entry => entry!.Value.Definition.Type == type);
        if (entry is not { Learned: { } learned }
            || !MagicAutoUseRules.SupportsAutoUse(type))
            return false;
        QueuePreference(entry.Value, learned.ShortcutId, !learned.AutoUse);
        return true;
    }

    /// <summary>
    /// Applies to the selected magic; GetSelectedLearnedEntry throws if nothing is selected or the
    /// selection is unlearned. Auto-use and the saved trigger percent are kept.
    /// </summary>
    public void CaptureShortcut(int keyId, bool control)
    {
        var entry = GetSelectedLearnedEntry();
        QueuePreference(entry, MagicShortcutRules.Create(keyId, control), entry.Learned!.Value.AutoUse);
        _capturingShortcut = false;
        Invalidate();
    }

    public void ClearShortcut()
    {
        var entry = GetSelectedLearnedEntry();
        // -1 is the value GetShortcutText shows as unassigned.
        QueuePreference(entry, -1, entry.Learned!.Value.AutoUse);
        _capturingShortcut = false;
        Invalidate();
    }

    public void CancelShortcutCapture()
    {
        // Redraws only when capture was actually active.
        if (!_capturingShortcut)
            return;
        _capturingShortcut = false;
        Invalidate();
    }

    /// <summary>
    /// Moves one row per wheel event whatever the size of delta; a negative delta scrolls toward
    /// later entries. Returns false outside the window, with no snapshot, on zero delta, or when
    /// all rows fit. Otherwise it returns true even at an end.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point) || _state is not { } state || delta == 0)
            return false;
        var entries = GetSelectedEntries(state);
        if (entries.Length <= VisibleRows)
            return false;
        // Example: 9 entries at offset 2 with a negative delta gives Clamp(3, 0, 2) = 2, so
        // nothing redraws but the event still counts as handled.
        var next = Math.Clamp(_scrollOffset + (delta < 0 ? 1 : -1), 0, entries.Length - VisibleRows);
        if (next != _scrollOffset)
        {
            _scrollOffset = next;
            _hovered = null;
            Invalidate();
        }
        return true;
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so an exception during
        // creation leaves the current styles usable.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) = styles;
        _language = language;
        // Tab labels are updated in place; tab order and selection do not change.
        SetTabText();
        Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        // Layout is arranged on every frame before drawing because the content pass, the fill and
        // pointer tests all read these bounds.
        ArrangeWindow(viewport);
        ArrangeTabs();
        ArrangeHealthThresholdSlider();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // The fill goes between the two cached layers, so the slider background from the content
        // layer is below it and the slider foreground is above it.
        if (IsHealthThresholdVisible())
            DrawHealthThresholdFill(graphicsDevice, viewport);
        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawHealthThresholdForeground(renderer, palette));
        // Icons are drawn last from the placements recorded by the most recent content pass.
        DrawIcons(graphicsDevice, viewport);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Arranges first because a click can arrive before any draw has positioned the tabs or slider.
    /// Order of priority: tabs, slider, recorded hit areas, then the base window.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        ArrangeTabs();
        ArrangeHealthThresholdSlider();
        // A click anywhere on the tab strip is consumed, even if it leaves the same tab selected.
        if (_tabs is { } tabs && tabs.Contains(point))
        {
            var selected = tabs.Selected;
            tabs.Select(point);
            if (tabs.Selected != selected)
            {
                _scrollOffset = 0;
                _capturingShortcut = false;
                _hovered = null;
                // Switching tabs selects the new category's first entry when it has a positive id,
                // and no entry otherwise.
                _detailMagicDefinitionId = _state is { } current
                    ? GetSelectedEntries(current).FirstOrDefault().Definition.Id is > 0 and var first
                        ? first
                        : null
                    : null;
                SynchronizeHealthThresholdSlider();
                UiButtonFeedback.Play();
                Invalidate();
            }

            return;
        }
        // The slider stays arranged while hidden, so visibility is checked here to keep hidden
        // bounds from starting a drag.
        if (IsHealthThresholdVisible() && _healthThresholdSlider.Contains(point))
        {
            _healthThresholdSlider.BeginDrag(point);
            _draggingHealthThreshold = true;
            Invalidate();
            return;
        }
        var area = FindHitArea(point);
        if (area is not { } hit)
        {
            base.OnLeftPointerDown(point);
            return;
        }
        if (_state is not { } state)
            return;
        // The hit area comes from the last draw; Single throws if its entry is no longer in the
        // snapshot.
        var entry = state.Entries.Single(value => value.Definition.Id == hit.MagicDefinitionId);
        switch (hit.Action)
        {
            case MagicAction.SelectRow:
                _detailMagicDefinitionId = hit.MagicDefinitionId;
                _capturingShortcut = false;
                EnsureSelectionVisible();
                SynchronizeHealthThresholdSlider();
                break;
            case MagicAction.CaptureShortcut:
                _capturingShortcut = true;
                break;
            case MagicAction.ToggleAutoUse:
                // This area is only created after DrawDetails has confirmed the entry is learned,
                // so Learned has a value here.
                QueuePreference(entry, entry.Learned!.Value.ShortcutId, !entry.Learned.Value.AutoUse);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        UiButtonFeedback.Play();
        Invalidate();
    }

    protected override void OnPointerMove(PointF point)
    {
        ArrangeTabs();
        ArrangeHealthThresholdSlider();
        var tabChanged = _tabs?.PointerMove(point) == true;
        // When hidden, the slider receives (-1, -1), a point outside its bounds, so it never
        // reacts to the pointer over its hidden area.
        var sliderChanged = _healthThresholdSlider.PointerMove(IsHealthThresholdVisible()
            ? point
            : new PointF(-1, -1));
        var hovered = FindHitArea(point);
        // Redraws only when the hovered area, the tab hover or the slider changed; HitArea
        // compares by value.
        if (_hovered == hovered && !tabChanged && !sliderChanged)
            return;
        _hovered = hovered;
        Invalidate();
    }

    /// <summary>
    /// A drag queues a single preference on release, using the slider value as the trigger percent
    /// and keeping the saved shortcut and auto-use. It relies on the selection still being a
    /// learned entry.
    /// </summary>
    protected override void OnLeftPointerUp()
    {
        if (!_draggingHealthThreshold)
        {
            base.OnLeftPointerUp();
            return;
        }

        _healthThresholdSlider.EndDrag();
        _draggingHealthThreshold = false;
        var entry = GetSelectedLearnedEntry();
        var learned = entry.Learned!.Value;
        QueuePreference(entry, learned.ShortcutId, learned.AutoUse, _healthThresholdSlider.Value);
        UiButtonFeedback.Play();
        Invalidate();
    }

    /// <summary>
    /// Aborts a drag and puts the slider back to the selected magic's saved trigger value.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        _healthThresholdSlider.CancelDrag();
        _draggingHealthThreshold = false;
        SynchronizeHealthThresholdSlider();
    }

    /// <summary>
    /// The close button is drawn inside the cached content, so chrome changes must clear the
    /// caches.
    /// </summary>
    protected override void InvalidateChrome() => Invalidate();
    /// <summary>
    /// Closing drops shortcut capture and any drag in progress, and restores the slider to the
    /// saved value.
    /// </summary>
    protected override void OnClosed()
    {
        _capturingShortcut = false;
        _healthThresholdSlider.CancelDrag();
        _draggingHealthThreshold = false;
        SynchronizeHealthThresholdSlider();
    }

    /// <summary>
    /// Hit areas and icon placements are cleared first so that afterwards they match only what this
    /// pass drew.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        _iconPlacements.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.MagicTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);

        ArrangeTabs();
        _tabs?.Draw(renderer, _buttonStyle, palette);

        var (listPanel, detailPanel) = GetPanelBounds();
        DrawPanel(renderer, listPanel, palette);
        DrawPanel(renderer, detailPanel, palette);
        // Without a snapshot only the empty panels are drawn, so no hit areas exist.
        if (_state is not { } state)
            return;
        var entries = GetSelectedEntries(state);
        DrawList(renderer, palette, listPanel, state, entries);
        DrawDetails(renderer, palette, detailPanel, entries);
    }

    private void DrawList(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        MagicStateMessage state, IReadOnlyList<MagicWindowEntry> entries)
    {
        renderer.Text(_language.MagicAvailable, new RectangleF(panel.Left + PanelInset, panel.Top + 6,
            panel.Width - 20, 22), _sectionStyle, palette.ButtonBorder);
        if (entries.Count == 0)
        {
            // Tells an empty catalogue apart from a category that has no entries.
            renderer.Text(state.Entries.Count == 0 ? _language.MagicNoDefinitions : _language.MagicNoCategoryDefinitions,
                new RectangleF(panel.Left + PanelInset, panel.Top + HeaderHeight, panel.Width - 20, 70),
                _bodyStyle, palette.MutedText);
            return;
        }

        var rowRenderIndex = 0;
        // Draws at most seven entries starting at the scroll offset; at offset 3 with ten entries,
        // entries 3 to 9 fill rows 0 to 6.
        foreach (var entry in entries.Skip(_scrollOffset).Take(VisibleRows))
        {
            var row = new RectangleF(panel.Left + PanelInset,
                panel.Top + HeaderHeight + rowRenderIndex++ * (RowHeight + RowGap),
                panel.Width - 20, RowHeight);
            var hitBounds = row;
            // The whole row selects. The area is recorded before the hover check, and the fresh
            // value equals the stored hover when bounds, action and id match.
            var action = AddHitArea(hitBounds, MagicAction.SelectRow, entry.Definition.Id);
            var selected = _detailMagicDefinitionId == entry.Definition.Id;
            var hovered = _hovered == action;
            // Selection takes precedence over hover in the row fill.
            renderer.FillRounded(row, 5, selected ? SelectedRow : hovered ? HoveredRow : palette.Button);
            renderer.OutlineRounded(row, 5, selected ? palette.ButtonBorder : palette.FieldBorder,
                selected ? 2 : 1);
            var iconBounds = new RectangleF(row.Left + 6, row.Top + 6, IconSize, IconSize);
            DrawIconSlot(renderer, iconBounds, palette);
            // Only the slot frame is rasterized here; DrawIcons draws the texture later from this
            // window-relative placement.
            _iconPlacements.Add(new IconPlacement(entry.Definition, ToLocalBounds(iconBounds)));
            renderer.Text(entry.Definition.Name, new RectangleF(row.Left + 56, row.Top + 5, row.Width - 64, 24),
                _bodyStyle, palette.Text);
            // Learned magic shows its level; unlearned magic shows the level at which it is first
            // learned.
            renderer.Text(entry.Learned is { } learned ? _language.MagicLevel(learned.Level)
                    : _language.MagicLearnAt(entry.Definition.RequiredLevel1),
                new RectangleF(row.Left + 56, row.Top + 29, row.Width - 64, 18),
                _smallStyle, palette.MutedText);
        }
    }

    private void DrawDetails(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        IReadOnlyList<MagicWindowEntry> entries)
    {
        // Looks only inside the current category; the nullable cast makes a missing id give null,
        // which shows the selection prompt.
        var selected = entries.Cast<MagicWindowEntry?>().FirstOrDefault(entry =>
            entry!.Value.Definition.Id == _detailMagicDefinitionId);
        if (selected is not { } entry)
        {
            renderer.Text(_language.MagicSelectPrompt, new RectangleF(panel.Left + PanelInset, panel.Top + 50,
                panel.Width - 20, 60), _bodyStyle, palette.MutedText);
            return;
        }

        var definition = entry.Definition;
        var iconBounds = new RectangleF(panel.Left + PanelInset, panel.Top + PanelInset, 56, 56);
        DrawIconSlot(renderer, iconBounds, palette);
        _iconPlacements.Add(new IconPlacement(definition, ToLocalBounds(iconBounds)));
        renderer.Text(definition.Name, new RectangleF(iconBounds.Right + PanelInset, iconBounds.Top + 3,
            panel.Right - iconBounds.Right - PanelInset - PanelInset, 26), _sectionStyle, palette.Text);
        // The active suffix comes from the learned AttackEnabled flag for persistent types, and
        // from the caller-maintained set for all other types.
        var status = entry.Learned is null ? _language.MagicNotLearned
            : _language.MagicLearned
              + (MagicToggleRules.IsPersistent(definition.Type) && entry.Learned.Value.AttackEnabled
                    || !MagicToggleRules.IsPersistent(definition.Type) && _activeAttackMagics.Contains(definition.Type)
                  ? " · " + _language.MagicActive
                  : null);
        renderer.Text(status, new RectangleF(iconBounds.Right + PanelInset, iconBounds.Top + 31,
            panel.Right - iconBounds.Right - PanelInset - PanelInset, 20), _smallStyle,
            entry.Learned is null ? palette.MutedText : palette.ButtonBorder);
        // The description is always taken from the English catalogue, whatever interface language
        // is active.
        renderer.Text(MagicDescriptionCatalog.GetEnglish(definition.Type),
            new RectangleF(panel.Left + PanelInset, panel.Top + 76, panel.Width - 20, 92),
            _bodyStyle, palette.Text);

        // Unlearned magic ends after the requirement text, so it gets no shortcut or auto-use hit
        // areas.
        if (entry.Learned is not { } learned)
        {
            renderer.Text(_language.MagicRequiredLevel(definition.RequiredLevel1),
                new RectangleF(panel.Left + PanelInset, panel.Top + 176, panel.Width - 20, 24),
                _bodyStyle, palette.Text);
            renderer.Text(_language.MagicBookInstruction(definition.Name, definition.RequiredLevel1),
                new RectangleF(panel.Left + PanelInset, panel.Top + 212, panel.Width - 20, 86),
                _bodyStyle, palette.MutedText);
            return;
        }

        renderer.Text(_language.MagicCurrentLevel(learned.Level),
            new RectangleF(panel.Left + PanelInset, panel.Top + 176, panel.Width - 20, 24), _bodyStyle, palette.Text);
        // Level n gives the requirements for level n + 1; at level 3 the maximum-level text is
        // shown instead.
        var next = GetNextRequirement(definition, learned.Level);
        renderer.Text(next is { } requirement
                ? _language.MagicExperience(learned.Experience, requirement.experience)
                : _language.MagicMaximumLevel,
            new RectangleF(panel.Left + PanelInset, panel.Top + 205, panel.Width - 20, 22), _bodyStyle, palette.Text);
        if (next is { } nextRequirement)
            renderer.Text(_language.MagicNextLevelRequirement(nextRequirement.level),
                new RectangleF(panel.Left + PanelInset, panel.Top + 230, panel.Width - 20, 20),
                _smallStyle, palette.MutedText);
        // Arms are tested in order, so a charge magic gets the charge note before any specific
        // type below is considered.
        var trainingNote = definition.Type switch
        {
            _ when MagicChargeRules.IsChargeMagic(definition.Type) => _language.MagicChargeTraining,
            MagicType.Mir2Fencing => _language.MagicFencingTraining,
            MagicType.Mir2Slaying => _language.MagicSlayingTraining,
            MagicType.Mir3PotionMastery or MagicType.Mir3Rejuvenation => _language.MagicPotionTraining,
            MagicType.Mir2Rage or MagicType.Mir2Fury or MagicType.Mir3Might
                or MagicType.Mir2Haste or MagicType.Mir3Assault => _language.MagicAttackModeTraining,
            MagicType.Mir2SpiritSword or MagicType.Mir3VineTreeDance or MagicType.Mir3Discipline
                => _language.MagicPassiveAttackTraining,
            MagicType.Mir2ShoulderDash => _language.MagicDashTraining,
            MagicType.Mir2DarkBody => _language.MagicKillTraining,
            MagicType.Mir2PetEnhancer => _language.MagicPetTraining,
            _ => MagicTypeRules.IsActiveMagic(definition.Type)
                ? _language.MagicCastTraining : _language.MagicTrainingUnavailable
        };
        renderer.Text(trainingNote, new RectangleF(panel.Left + PanelInset, panel.Top + 258, panel.Width - 20, 44),
            _smallStyle, palette.MutedText);

        renderer.Text(_language.MagicShortcut, new RectangleF(panel.Left + PanelInset, panel.Top + 310, 110, 24),
            _bodyStyle, palette.Text);
        // The shortcut button runs from 120 units inside the panel's left edge to the right inset.
        var shortcutBounds = new RectangleF(panel.Left + 120, panel.Top + 306,
            panel.Right - PanelInset - panel.Left - 120, ThresholdSliderHeight);
        var shortcutText = _capturingShortcut ? _language.MagicPressShortcut : GetShortcutText(learned.ShortcutId);
        DrawButton(renderer, palette, shortcutBounds, shortcutText, MagicAction.CaptureShortcut, definition.Id, true);
        DrawShortcutInputNote(renderer, palette,
            new RectangleF(panel.Left + PanelInset, panel.Top + 340, panel.Width - 20, 18));

        // Types without an auto-use control stop after the shortcut row.
        if (!ShowsAutoUseControl(definition.Type))
            return;
        renderer.Text(_language.MagicAutoUse, new RectangleF(panel.Left + PanelInset, panel.Top + 368, 140, 24),
            _bodyStyle, palette.Text);
        var autoBounds = new RectangleF(panel.Right - PanelInset - 92, panel.Top + 364, 92, ThresholdSliderHeight);
        DrawButton(renderer, palette, autoBounds, learned.AutoUse ? _language.MagicOn : _language.MagicOff,
            MagicAction.ToggleAutoUse, definition.Id, true);
        // Trigger-capable types show the slider's current value as text and draw the slider
        // background; Draw adds the fill and foreground.
        if (MagicAutoUseRules.SupportsTrigger(definition.Type))
        {
            renderer.Text(_language.MagicAutoUseTrigger(_healthThresholdSlider.Value,
                    MagicAutoUseRules.SupportsZeroTrigger(definition.Type)),
                new RectangleF(panel.Left + PanelInset, panel.Top + 400, panel.Width - 20, 20),
                _smallStyle, palette.MutedText);
            _healthThresholdSlider.DrawBackground(renderer, palette);
        }
        else
            renderer.Text(_language.MagicAutoUseNote,
                new RectangleF(panel.Left + PanelInset, panel.Top + 404, panel.Width - 20, 42),
                _smallStyle, palette.MutedText);
    }

    /// <summary>
    /// Auto-use types except the four listed get the on/off control. QueueAutoUseToggle checks only
    /// SupportsAutoUse, so it does not apply this exclusion.
    /// </summary>
    private static bool ShowsAutoUseControl(MagicType type)
        => MagicAutoUseRules.SupportsAutoUse(type)
           && type is not MagicType.Mir3Swordsmanship
               and not MagicType.Mir3SpiritSword
               and not MagicType.Mir3WillowDance and not MagicType.Mir3AdventOfDemon;

    /// <summary>
    /// Missing textures are skipped, leaving the empty slot frame visible.
    /// </summary>
    private void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        foreach (var placement in _iconPlacements)
        {
            if (!_icons.TryGet(placement.Definition, out var texture))
                continue;
            var target = ToWindowBounds(placement.LocalBounds);
            // Fits the texture inside the slot while keeping its aspect ratio and centres it; a
            // 64×32 texture in a 42×42 slot scales by 0.656 to 42×21 with 10.5 above and below.
            var scale = MathF.Min(target.Width / texture.Width, target.Height / texture.Height);
            var width = texture.Width * scale;
            var height = texture.Height * scale;
            var destination = new RectangleF(target.Left + (target.Width - width) / 2,
                target.Top + (target.Height - height) / 2, width, height);
            graphicsDevice.DrawTexture(texture, destination, viewport,
                TextureBlend.Alpha, 1, default, TextureEffect.None);
        }
    }

    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds,
        string text, MagicAction action, long magicDefinitionId, bool enabled)
    {
        // Disabled buttons record no hit area, so they cannot be clicked or hovered.
        var hitArea = enabled ? AddHitArea(bounds, action, magicDefinitionId) : (HitArea?)null;
        var hovered = hitArea is { } area && _hovered == area;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, false, hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 8, palette.Field);
        renderer.OutlineRounded(bounds, 8, palette.FieldBorder);
    }

    private static void DrawIconSlot(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 5, palette.Field);
        renderer.OutlineRounded(bounds, 5, palette.FieldBorder);
    }

    /// <summary>
    /// Highlights the first ordinal occurrence of each key label in the localized note; a
    /// translation missing any label throws.
    /// </summary>
    private void DrawShortcutInputNote(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds)
    {
        var note = _language.MagicShortcutInputNote;
        var styles = ShortcutKeyLabels.Select(key =>
        {
            var start = note.IndexOf(key, StringComparison.Ordinal);
            return start < 0
                ? throw new InvalidOperationException($"Magic shortcut help does not contain the '{key}' key label.")
                : new UiTextRangeStyle(start, key.Length, false);
        }).ToArray();
        using var layout = renderer.CreateTextLayout(note, _smallStyle, new SizeF(bounds.Width, bounds.Height));
        renderer.Text(layout, new PointF(bounds.Left, bounds.Top), palette.MutedText,
            styles, palette.ButtonBorder, palette.ButtonBorder);
    }

    /// <summary>
    /// Keeps the saved trigger percent, so shortcut and auto-use edits do not change the threshold.
    /// </summary>
    private void QueuePreference(MagicWindowEntry entry, int shortcutId, bool autoUse)
    {
        if (entry.Learned is not { } learned)
            throw new InvalidOperationException("Unlearned Magic has no saved preferences.");
        QueuePreference(entry, shortcutId, autoUse, learned.AutoUseTriggerPercent);
    }

    /// <summary>
    /// Both overloads require a learned entry. The trigger is raised to at least 1 unless the type
    /// allows zero, so 0 becomes 1 for such types; no upper bound is applied here.
    /// </summary>
    private void QueuePreference(MagicWindowEntry entry, int shortcutId, bool autoUse, int triggerPercent)
    {
        if (entry.Learned is not { } learned)
            throw new InvalidOperationException("Unlearned Magic has no saved preferences.");
        _pendingPreference = new MagicPreferenceChangeMessage(learned.Id, shortcutId, autoUse,
            Math.Max(MagicAutoUseRules.SupportsZeroTrigger(entry.Definition.Type) ? 0 : 1, triggerPercent));
    }

    /// <summary>
    /// Places the slider below the auto-use rows in the detail panel. This happens even while it is
    /// hidden, which is why callers check IsHealthThresholdVisible.
    /// </summary>
    private void ArrangeHealthThresholdSlider()
    {
        var (_, detailPanel) = GetPanelBounds();
        _healthThresholdSlider.Arrange(new RectangleF(detailPanel.Left + PanelInset, detailPanel.Top + 422,
            detailPanel.Width - 20, ThresholdSliderHeight), _language.FlowDirection);
    }

    /// <summary>
    /// Nothing is drawn when the filled part has no width.
    /// </summary>
    private void DrawHealthThresholdFill(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        var bounds = _healthThresholdSlider.FillBounds;
        if (bounds.Width <= 0)
            return;
        // The phase is the elapsed time modulo the cycle, divided by the cycle, giving [0, 1);
        // after 8000 ms it is 1000 / 3500 ≈ 0.286.
        var phase = (float)(Stopwatch.GetElapsedTime(_flowStarted).TotalMilliseconds % FlowCycleMilliseconds / FlowCycleMilliseconds);
        graphicsDevice.DrawVitalityFill(bounds, viewport.Scale.Factor, HealthColour, phase);
    }

    private void DrawHealthThresholdForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        if (!IsHealthThresholdVisible())
            return;
        _healthThresholdSlider.DrawForeground(renderer, _buttonStyle, palette,
            $"{_healthThresholdSlider.Value}%");
    }

    /// <summary>
    /// Uses the same conditions as DrawDetails for showing the slider: the selected entry is
    /// learned, shows the auto-use control, and supports a trigger.
    /// </summary>
    private bool IsHealthThresholdVisible()
        => _state is { } state && _detailMagicDefinitionId is { } id
           && state.Entries.Any(entry => entry.Definition.Id == id && entry.Learned is not null
               && ShowsAutoUseControl(entry.Definition.Type)
               && MagicAutoUseRules.SupportsTrigger(entry.Definition.Type));

    /// <summary>
    /// Loads the selected learned magic's saved trigger into the slider, with a minimum of 0 or 1
    /// depending on SupportsZeroTrigger and a maximum of 100. It does nothing while dragging or
    /// when there is no learned selection.
    /// </summary>
    private void SynchronizeHealthThresholdSlider()
    {
        if (_draggingHealthThreshold || _state is not { } state || _detailMagicDefinitionId is not { } id)
            return;
        var entry = state.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(entry => entry!.Value.Definition.Id == id);
        if (entry is not { Learned: { } learned })
            return;
        _healthThresholdSlider.SetRange(MagicAutoUseRules.SupportsZeroTrigger(entry.Value.Definition.Type) ? 0 : 1, 100);
        _healthThresholdSlider.SetValue(learned.AutoUseTriggerPercent);
    }

    /// <summary>
    /// Throws unless there is a snapshot, a selection, and that selection is learned; Single also
    /// throws if the id is not in the snapshot.
    /// </summary>
    private MagicWindowEntry GetSelectedLearnedEntry()
    {
        if (_state is not { } state || _detailMagicDefinitionId is not { } magicDefinitionId)
            throw new InvalidOperationException("No Magic is selected for shortcut input.");
        var entry = state.Entries.Single(value => value.Definition.Id == magicDefinitionId);
        return entry.Learned is null
            ? throw new InvalidOperationException("Unlearned Magic cannot receive a shortcut.")
            : entry;
    }

    private string GetShortcutText(int shortcutId)
    {
        // -1 is the unassigned value written by ClearShortcut.
        if (shortcutId == -1)
            return _language.MagicUnassigned;
        var keyId = MagicShortcutRules.GetKeyId(shortcutId);
        // Key ids 65 to 90 are shown as the ASCII letters A to Z, 48 to 57 as the digits 0 to 9,
        // and anything else by its Keys name; id 49 with control shows "Ctrl+1".
        var key = keyId switch
        {
            >= 65 and <= 90 => ((char)keyId).ToString(),
            >= 48 and <= 57 => (keyId - 48).ToString(),
            _ => ((Keys)keyId).ToString()
        };
        return MagicShortcutRules.UsesControl(shortcutId) ? "Ctrl+" + key : key;
    }

    /// <summary>
    /// Returns the level and experience needed for the next level. Level 3 has none, and a level
    /// outside 0 to 3 throws.
    /// </summary>
    private static (int level, long experience)? GetNextRequirement(MagicDefinition definition, int level)
        => level switch
        {
            0 => (definition.RequiredLevel1, definition.RequiredExperience1),
            1 => (definition.RequiredLevel2, definition.RequiredExperience2),
            2 => (definition.RequiredLevel3, definition.RequiredExperience3),
            3 => null,
            _ => throw new InvalidDataException("Learned Magic has an invalid level.")
        };

    private HitArea AddHitArea(RectangleF bounds, MagicAction action, long magicDefinitionId)
    {
        // Stored relative to the window so it stays valid if the window moves before the next
        // redraw.
        var area = new HitArea(ToLocalBounds(bounds), action, magicDefinitionId);
        _hitAreas.Add(area);
        return area;
    }

    private RectangleF ToLocalBounds(RectangleF bounds)
        => new(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height);

    private RectangleF ToWindowBounds(RectangleF localBounds)
        => new(localBounds.Left + Bounds.Left, localBounds.Top + Bounds.Top,
            localBounds.Width, localBounds.Height);

    /// <summary>
    /// Converts the point to window-relative coordinates; the first matching area in draw order
    /// wins.
    /// </summary>
    private HitArea? FindHitArea(PointF point)
    {
        var local = new PointF(point.X - Bounds.Left, point.Y - Bounds.Top);
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// Scrolls just far enough to show the selected row. With the selection at index 9 and offset
    /// 0, 9 ≥ 7 gives an offset of 3, which shows rows 3 to 9.
    /// </summary>
    private void EnsureSelectionVisible()
    {
        if (_state is not { } state || _detailMagicDefinitionId is not { } magicDefinitionId)
            return;
        var index = Array.FindIndex(GetSelectedEntries(state), entry => entry.Definition.Id == magicDefinitionId);
        if (index < 0)
            return;
        if (index < _scrollOffset)
            _scrollOffset = index;
        else if (index >= _scrollOffset + VisibleRows)
            _scrollOffset = index - VisibleRows + 1;
    }

    /// <summary>
    /// The tab strip spans the full content width at its desired height.
    /// </summary>
    private void ArrangeTabs()
    {
        if (_tabs is not { } tabs)
            return;
        var content = GetWindowContentBounds(Inset);
        tabs.Arrange(new RectangleF(content.Left, content.Top, content.Width, tabs.DesiredSize.Height),
            _language.FlowDirection);
    }

    /// <summary>
    /// Both panels start a gap below the tabs (or at the content top without tabs) and fill the
    /// remaining height.
    /// </summary>
    private (RectangleF List, RectangleF Detail) GetPanelBounds()
    {
        var content = GetWindowContentBounds(Inset);
        var top = _tabs is { } tabs ? content.Top + tabs.DesiredSize.Height + PanelGap : content.Top;
        var height = content.Bottom - top;
        return (new RectangleF(content.Left, top, ListWidth, height),
            new RectangleF(content.Left + ListWidth + PanelGap, top,
                content.Width - ListWidth - PanelGap, height));
    }

    /// <summary>
    /// Keeps the snapshot's order within the selected category; returns nothing when no tabs exist.
    /// </summary>
    private MagicWindowEntry[] GetSelectedEntries(MagicStateMessage state)
    {
        var tabs = _tabs;
        return tabs is null
            ? []
            : state.Entries.Where(entry => GetCategory(entry.Definition) == tabs.Selected).ToArray();
    }

    /// <summary>
    /// Passive magic is grouped under Passive whatever its affinity; an unknown element throws.
    /// </summary>
    private static MagicCategory GetCategory(MagicDefinition definition)
    {
        if (MagicTypeRules.IsPassive(definition.Type))
            return MagicCategory.Passive;
        return definition.Affinity switch
        {
            CombatElement.None => MagicCategory.Neutral,
            CombatElement.Fire => MagicCategory.Fire,
            CombatElement.Ice => MagicCategory.Ice,
            CombatElement.Lightning => MagicCategory.Lightning,
            CombatElement.Wind => MagicCategory.Wind,
            CombatElement.Holy => MagicCategory.Holy,
            CombatElement.Dark => MagicCategory.Dark,
            CombatElement.Phantom => MagicCategory.Phantom,
            _ => throw new ArgumentOutOfRangeException(nameof(definition))
        };
    }

    /// <summary>
    /// The tab control is rebuilt only when the set of non-empty categories changes, so an
    /// unchanged set keeps the current selection.
    /// </summary>
    private void RebuildTabs(MagicStateMessage state)
    {
        var categories = CategoryOrder
            .Where(category => state.Entries.Any(entry => GetCategory(entry.Definition) == category))
            .ToArray();
        if (_categories.SequenceEqual(categories))
            return;
        var selected = _tabs?.Selected;
        _categories = categories;
        if (categories.Length == 0)
        {
            _tabs = null;
            return;
        }

        _tabs = new UiTabControl<MagicCategory>(WindowWidth - Inset * 2,
            categories.Select(category => new UiTab<MagicCategory>(category, GetCategoryText(category))).ToArray());
        // The previous tab is kept if it still exists; otherwise the first entry's category is
        // used, and a non-empty category list guarantees that entry exists.
        _tabs.Select(selected is { } value && categories.Contains(value) ? value : GetCategory(state.Entries[0].Definition));
    }

    private void SetTabText()
    {
        if (_tabs is not { } tabs)
            return;
        foreach (var category in _categories)
            tabs.SetText(category, GetCategoryText(category));
    }

    private string GetCategoryText(MagicCategory category) => category switch
    {
        MagicCategory.Passive => _language.MagicPassiveTab,
        MagicCategory.Neutral => _language.MagicNeutralTab,
        MagicCategory.Fire => _language.ElementDisplayName(CombatElement.Fire),
        MagicCategory.Ice => _language.ElementDisplayName(CombatElement.Ice),
        MagicCategory.Lightning => _language.ElementDisplayName(CombatElement.Lightning),
        MagicCategory.Wind => _language.ElementDisplayName(CombatElement.Wind),
        MagicCategory.Holy => _language.ElementDisplayName(CombatElement.Holy),
        MagicCategory.Dark => _language.ElementDisplayName(CombatElement.Dark),
        MagicCategory.Phantom => _language.ElementDisplayName(CombatElement.Phantom),
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };

    /// <summary>
    /// Section, body and small text use 14, 13 and 12 leading-aligned styles; buttons use a centred
    /// 12 style.
    /// </summary>
    private static (UiTextStyle title, UiTextStyle section, UiTextStyle body,
        UiTextStyle small, UiTextStyle button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 14, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 13, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Leading, language.ReadingDirection),
            renderer.CreateTextStyle(language.Locale, 12, TextAlignment.Center, language.ReadingDirection));

    private void Invalidate()
    {
        _foregroundCache.Invalidate();
        _cache.Invalidate();
    }

    /// <summary>
    /// Disposes all five styles; SetLanguage and Dispose both rely on this.
    /// </summary>
    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Interaction is cancelled before the styles and caches are released.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        DisposeStyles();
        _foregroundCache.Dispose();
        _cache.Dispose();
    }

    private enum MagicCategory
    {
        Passive,
        Neutral,
        Fire,
        Ice,
        Lightning,
        Wind,
        Holy,
        Dark,
        Phantom
    }

    private enum MagicAction
    {
        SelectRow,
        CaptureShortcut,
        ToggleAutoUse
    }

    /// <summary>
    /// Value equality on this struct is what makes hover comparisons match across redraws.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, MagicAction Action, long MagicDefinitionId);
    /// <summary>
    /// Bounds are window-relative and converted back with ToWindowBounds when the icon is drawn.
    /// </summary>
    private readonly record struct IconPlacement(MagicDefinition Definition, RectangleF LocalBounds);
}
