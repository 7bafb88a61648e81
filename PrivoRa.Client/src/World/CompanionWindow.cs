/*
 * Runs the companion window: a scrollable list of owned companions, a detail column for the chosen
 * one, a bag and equipment panel, and a separate reroll view that replaces all of these while it
 * is open. The window sends nothing itself. Clicks fill single pending request fields, and the
 * caller drains them through the Take methods; server replies come back through the Apply
 * overloads, which update state and the status line. Static layout is rasterized into a background
 * cache and a foreground cache. Item icons, companion artwork and gold icons are drawn on top each
 * frame. The foreground pass rebuilds the window-relative hit areas that pointer handling reads,
 * so clicks act on what was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// A fixed-size floating window that owns its text styles, two text boxes and both raster caches,
/// and releases them in Dispose. The two item grids call back into this window to look up bag and
/// equipment items in the shared character inventory.
/// </summary>
internal sealed class CompanionWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// The window size in interface units. The constructor passes these two values for every size
    /// argument of the base window.
    /// </summary>
    private const float Width = 1000F;
    private const float Height = 650F;
    /// <summary>
    /// The right margin of the bag panel; only GetBagPanelBounds uses it.
    /// </summary>
    private const float Inset = 12F;
    /// <summary>
    /// The width of the companion list column; DrawForeground also uses it as the width of the gold
    /// amount label in the title bar.
    /// </summary>
    private const float ListWidth = 210F;
    /// <summary>
    /// The gap between the list and detail columns; it is also the space between the 34-unit title
    /// band and the top of the bag panel.
    /// </summary>
    private const float PanelGap = 12F;
    private const float PanelInset = 10F;
    /// <summary>
    /// Offset of the first list row below the list's top, and height of the status lines. Many
    /// width calculations also subtract it as a plain 32 units.
    /// </summary>
    private const float HeaderHeight = 32F;
    /// <summary>
    /// Together with RowGap this gives a 62-unit row step: row n starts at panel.Top + 32 + n * 62,
    /// so row 6 (the last visible) spans 404 to 462 below the panel top.
    /// </summary>
    private const float RowHeight = 58F;
    private const float RowGap = 4F;
    /// <summary>
    /// DrawPreview, Apply and EnsureSelectionVisible use the literal 7 instead of this constant, so
    /// those places must change with it to keep thumbnails, scroll limits and rows aligned.
    /// </summary>
    private const int VisibleRows = 7;
    /// <summary>
    /// The bag grid always shows 8 × 5 = 40 cells. Cells at or beyond the inventory's companion bag
    /// capacity are shaded dark and are disabled by the grid's slot predicate.
    /// </summary>
    private const int BagColumns = 8;
    private const int BagRows = 5;
    /// <summary>
    /// The grid takes 8 * 40 = 320 of these 344 units, which leaves a 12-unit margin on each side
    /// when GetBagBounds centres it.
    /// </summary>
    private const float BagPanelWidth = 344F;
    private const float BagCellSize = 40F;
    private const float EquipmentCellSize = 40F;
    /// <summary>
    /// One entry per companion equipment slot, indexed 0 to 3. DrawEmptyEquipmentIcons draws these
    /// faded when the slot holds nothing.
    /// </summary>
    private static readonly int[] EquipmentBackImageIndexes = [2770, 2750, 2752, 1588];
    private static readonly Color4 SelectedRow = new(0.58F, 0.40F, 0.12F, 0.34F);
    private static readonly Color4 HoveredRow = new(1F, 1F, 1F, 0.08F);
    /// <summary>
    /// The Ametrine palette with a darker, translucent field colour, used only for the slot
    /// backgrounds of both item grids.
    /// </summary>
    private static readonly InterfacePalette SlotPalette = InterfacePalette.Ametrine with { Field = new Color4(0.012F, 0.013F, 0.015F, 0.42F) };
    /// <summary>
    /// The text colour for a new reroll bonus that will be kept. It is also used for the mode
    /// description and for the "keep new" button.
    /// </summary>
    private static readonly Color4 AcceptedBonusColour = new(0.6156863F, 0.85490197F, 0.60784316F, 1);
    /// <summary>
    /// The colour for a new reroll bonus that will be thrown away.
    /// </summary>
    private static readonly Color4 DiscardedBonusColour = new(0.98039216F, 0.5019608F, 0.44705883F, 1);
    /// <summary>
    /// The dim grey tint applied to placeholder artwork in empty equipment slots.
    /// </summary>
    private static readonly Color4 EmptySlotImageTint = new(0.29411766F, 0.29411766F, 0.29411766F, 1F);
    /// <summary>
    /// Artwork keyed by companion definition id, rebuilt on every state Apply. DrawIllustration
    /// reads it with the indexer, so any definition it draws must be in the latest state.
    /// </summary>
    private readonly Dictionary<long, CompanionArtwork> _illustrations = new();
    private readonly ItemTextureCatalog _textures;
    private readonly CharacterInventory _inventory;
    private readonly MonsterTextureCatalog _monsterTextures;
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// This editor backs the adopt-name box. The Adopt request sends its trimmed text, and the
    /// Adopt button stays disabled while it is blank.
    /// </summary>
    private readonly TextEditor _nameEditor = new();
    private readonly UiTextBox _nameInput;
    /// <summary>
    /// This editor backs the automatic reroll minimum. The Minimum property reparses its text every
    /// time it is read.
    /// </summary>
    private readonly TextEditor _minimumEditor = new();
    private readonly UiTextBox _minimumInput;
    private readonly UiComboBox<long> _appearanceInput;
    private readonly UiComboBox<StatType> _targetInput;
    /// <summary>
    /// Holds the panels and grid slot backgrounds. Only a full Invalidate, InvalidateChrome or a
    /// language change clears it.
    /// </summary>
    private readonly UiTextureCache _backgroundCache = new();
    /// <summary>
    /// Holds text, buttons, rows and the hit areas built alongside them. Hover, status, scroll and
    /// caret changes clear it without touching the background cache.
    /// </summary>
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Cleared and refilled on each foreground rasterization, in drawing order. The rectangles are
    /// relative to the window's top-left, so they still fit after the window moves while the cache
    /// is reused.
    /// </summary>
    private readonly List<HitArea> _hitAreas = [];
    /// <summary>
    /// Icon rectangles recorded by DrawGoldLabel during the foreground pass, also relative to the
    /// window. DrawGoldIcons later draws the gold texture at each of them.
    /// </summary>
    private readonly List<RectangleF> _goldIconBounds = [];
    private InterfaceLanguage _language;
    private readonly ItemGrid _bagGrid;
    private readonly ItemGrid _equipmentGrid;
    private UiTextStyle _nameStyle;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _smallStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _bonusStyle;
    /// <summary>
    /// The latest companion snapshot from the server; it stays null until the first Apply, and most
    /// drawing is skipped until then.
    /// </summary>
    private CompanionStateMessage? _state;
    /// <summary>
    /// The hit area under the pointer. It is a record struct, so equality compares bounds, action
    /// and id by value; that is how rows and buttons detect that they are hovered.
    /// </summary>
    private HitArea? _hovered;
    /// <summary>
    /// The owned companion instance shown in the detail or reroll view; null when none is owned.
    /// </summary>
    private long? _detailCompanionId;
    /// <summary>
    /// The definition whose artwork and unlock controls are being previewed. It can differ from the
    /// instance's applied appearance until ApplyAppearance is clicked and the server confirms.
    /// </summary>
    private long? _detailAppearanceId;
    /// <summary>
    /// Index of the first visible owned companion, kept between 0 and count - 7.
    /// </summary>
    private int _scrollOffset;
    /// <summary>
    /// A one-line message from the last server result; clicks clear it, and a non-null value takes
    /// priority over the computed reroll status.
    /// </summary>
    private string? _status;
    /// <summary>
    /// Each pending request field holds one request. A second click before the caller takes it
    /// replaces the first.
    /// </summary>
    private CompanionUnlockMessage? _pendingUnlock;
    private CompanionSelectMessage? _pendingSelect;
    private CompanionAdoptMessage? _pendingAdopt;
    private CompanionAppearanceMessage? _pendingAppearance;
    private CompanionRerollRequestMessage? _pendingReroll;
    /// <summary>
    /// The last reroll report, whichever companion and level it was for. RerollReport filters it to
    /// the current view.
    /// </summary>
    private CompanionRerollStateMessage? _rerollState;
    private bool _rerollOpen;
    /// <summary>
    /// The selected bonus-level tab; DrawRerollDetails only offers 3, 5, 7 and 10. It is also sent
    /// with every reroll request.
    /// </summary>
    private int _rerollLevel = 3;
    /// <summary>
    /// Whether the reroll view is in automatic mode. The user sets it with the mode buttons, and
    /// Apply(CompanionRerollStateMessage) overwrites it only while a roll is active.
    /// </summary>
    private bool _automatic;
    /// <summary>
    /// Whether the last left press was taken by a combo box, so the double-click that follows does
    /// nothing more.
    /// </summary>
    private bool _selectorClick;

    /// <summary>
    /// Centres an 18-wide gold icon and the measured text, 6 units apart, inside bounds. The icon
    /// goes on the left for left-to-right languages and on the right for right-to-left ones. For
    /// example, bounds 210 wide and text 50 wide give contentLeft = left + (210 - 50 - 18 - 6) / 2
    /// = left + 68; the icon covers 68–86 and the text starts at 92. Only the icon rectangle is
    /// recorded here; the texture is drawn later.
    /// </summary>
    private void DrawGoldLabel(UiRasterizer renderer, string text, RectangleF bounds,
        Color4 colour)
    {
        using UiTextLayout textLayout = renderer.CreateTextLayout(text, _buttonStyle,
            new SizeF(bounds.Width - 18F - 6F, bounds.Height));
        // Measuring with trailing whitespace included keeps labels that end in spaces centred by
        // their full width.
        float textWidth = textLayout.Layout.Metrics.WidthIncludingTrailingWhitespace;
        const float iconSize = 18F;
        const float spacing = 6F;
        float contentLeft = bounds.Left + (bounds.Width - textWidth - iconSize - spacing) / 2F;
        bool rightToLeft = _language.FlowDirection == UiFlowDirection.RightToLeft;
        RectangleF icon =
            new(rightToLeft ? contentLeft + textWidth + spacing : contentLeft,
                bounds.Top + (bounds.Height - 16F) / 2F, iconSize, 16F);
        // Stored relative to the window, like the hit areas, because the foreground cache that
        // called this can be reused after the window moves.
        icon.Offset(-Bounds.Left, -Bounds.Top);
        _goldIconBounds.Add(icon);
        renderer.Text(text,
            new RectangleF(rightToLeft ? contentLeft : contentLeft + iconSize + spacing, bounds.Top,
                textWidth + 1F, bounds.Height),
            _buttonStyle, colour);
    }

    /// <summary>
    /// Draws the gold texture for each rectangle that DrawGoldLabel recorded during the last
    /// foreground rasterization. The icon is taken from the belt's profile, and the method draws
    /// nothing if that texture is not loaded.
    /// </summary>
    private void DrawGoldIcons(GraphicsDevice graphics, UiViewport viewport)
    {
        MirProfile belt = _inventory.BeltProfile;

        if (!_textures.TryGet(belt, ItemPresentation.GetGoldIconIndex(belt),
                out GraphicsTexture? goldIcon))
            return;
        foreach (RectangleF icon in _goldIconBounds)
        {
            icon.Offset(Bounds.Location);
            graphics.DrawTexture(goldIcon,
                ItemPresentation.GetCellIconBounds(icon, goldIcon!.Width, goldIcon.Height, 1F),
                viewport);
        }
    }

    /// <summary>
    /// The detail portrait frame: 12 units in from each side, 34 below the panel top and 220 tall.
    /// DrawDetails outlines the same rectangle, so the outline and the artwork drawn later line up.
    /// </summary>
    private static RectangleF GetPortraitBounds(RectangleF panel) =>
        new(panel.Left + 12F, panel.Top + 34F, panel.Width - 24F, 220F);

    /// <summary>
    /// Rebuilds the artwork map from scratch for every definition in the snapshot. Dictionary.Add
    /// throws if a snapshot lists the same definition id twice.
    /// </summary>
    private void SelectIllustrations(CompanionStateMessage state)
    {
        _illustrations.Clear();
        foreach (CompanionWindowEntry entry in state.Companions)
            _illustrations.Add(entry.Definition.Id,
                CompanionArtwork.Select(entry.Definition.Profile, entry.Definition.ImageOffset));
    }

    /// <summary>
    /// Draws companion art straight to the GPU each frame, on top of the cached foreground, and not
    /// at all in the reroll view. Each visible row gets a 48 × 48 thumbnail at its left edge, which
    /// is why DrawList starts row text 60 units in. The detail portrait follows when a companion is
    /// selected.
    /// </summary>
    private void DrawPreview(GraphicsDevice graphics, UiViewport viewport)
    {
        if (_rerollOpen || _state is not { } state)
            return;
        RectangleF content = GetWindowContentBounds();
        RectangleF listPanel = GetListBounds(content);
        int listIndex = 0;
        // The slice must match DrawList's Skip(_scrollOffset).Take(VisibleRows), or thumbnails
        // would sit next to the wrong names.
        foreach (CompanionInstanceEntry instance in state.OwnedCompanions.Skip(_scrollOffset)
                     .Take(7))
        {
            // Single throws unless exactly one definition matches the instance's applied
            // appearance, so every owned companion's appearance must be in the same snapshot.
            CompanionDefinition definition = state.Companions
                .Single(entry => entry.Definition.Id == instance.AppearanceDefinitionId).Definition;
            DrawIllustration(graphics, viewport, definition,
                new RectangleF(listPanel.Left + PanelInset + 4F,
                    listPanel.Top + HeaderHeight + listIndex++ * (RowHeight + RowGap) + 5F, 48F,
                    48F), true);
        }

        if (_detailCompanionId is not { } detailCompanionId)
            return;
        // Casting to the nullable struct makes FirstOrDefault return null when nothing matches,
        // not a default entry. The portrait uses the previewed appearance, not the applied one.
        if (state.Companions.Cast<CompanionWindowEntry?>().FirstOrDefault(
                entry => entry!.Value.Definition.Id == _detailAppearanceId) is { } detailEntry)
            DrawIllustration(graphics, viewport, detailEntry.Definition,
                GetPortraitBounds(GetDetailBounds(content)), false);
    }

    /// <summary>
    /// Fills a dark square, shrinks it by one unit per side, then draws the definition's interface
    /// artwork scaled to fit and centred if that texture exists. Otherwise it falls back to the
    /// animated standing sprite facing down. List thumbnails pass true for the last argument and
    /// the detail portrait passes false.
    /// </summary>
    private void DrawIllustration(GraphicsDevice graphics, UiViewport viewport,
        CompanionDefinition definition, RectangleF bounds, bool portrait)
    {
        graphics.DrawSolid(bounds, viewport.Scale.Factor,
            new Color4(0.018F, 0.022F, 0.022F, 1F));
        bounds.Inflate(-1F, -1F);
        if (_illustrations[definition.Id] is
            { } localIllustration
            && graphics.InterfaceArtwork.Get(localIllustration.ImageIndex) is { } illustrationTexture)
        {
            RectangleF source =
                localIllustration.Source(illustrationTexture.Width, illustrationTexture.Height,
                    portrait);
            // This preserves the aspect ratio by using the tighter axis. In a 46 × 46 box a 100 ×
            // 200 source gives scale min(0.46, 0.23) = 0.23, so it is drawn 23 × 46 and offset
            // 11.5 from the left.
            float artworkScale = MathF.Min(bounds.Width / source.Width, bounds.Height / source.Height);
            RectangleF destination = new(
                bounds.Left + (bounds.Width - source.Width * artworkScale) / 2F,
                bounds.Top + (bounds.Height - source.Height * artworkScale) / 2F,
                source.Width * artworkScale,
                source.Height * artworkScale);
            graphics.DrawTextureRegion(illustrationTexture, source, destination, viewport,
                TextureBlend.Alpha, 1F);
            // Returning here means the sprite fallback below never runs when artwork was found.
            return;
        }

        MonsterTextureCatalog.MonsterSpriteSet sprites =
            _monsterTextures.GetCompanion(definition.Profile, definition.ImageOffset);
        MonsterAnimationLayout animation = sprites.GetAnimation(MonsterSpriteAction.Standing);
        // The frame comes from the global millisecond clock, so every copy animates in step with
        // no stored state. With 150 ms frames and 4 frames, tick 1000 gives 1000 / 150 = 6, and 6
        // % 4 = 2.
        int frameNumber =
            (int)(Environment.TickCount64 / animation.FrameMilliseconds % animation.FrameCount);

        if (!sprites.TryGetFrame(MonsterSpriteAction.Standing, MapDirection.Down, frameNumber,
                out MonsterTextureCatalog.MonsterSpriteFrame sprite))
            return;
        GraphicsTexture spriteTexture = sprite.Body;
        // The sprite fills at most 85% of the box and is never scaled above 1× for list thumbnails
        // or 4× for the portrait. A 60 × 80 sprite in a 46-unit box gets min(39.1 / 60, 39.1 / 80)
        // ≈ 0.49 and is drawn about 29 × 39.
        float scale = MathF.Min(portrait ? 1F : 4F,
            MathF.Min(bounds.Width * 0.85F / spriteTexture.Width,
                bounds.Height * 0.85F / spriteTexture.Height));
        float width = spriteTexture.Width * scale;
        float height = spriteTexture.Height * scale;
        graphics.DrawTexture(spriteTexture,
            new RectangleF(bounds.Left + (bounds.Width - width) / 2F,
                bounds.Top + (bounds.Height - height) / 2F, width, height), viewport,
            TextureBlend.Alpha, 1F, TextureLight.None, sprites.Effect);
    }

    /// <summary>
    /// The stat currently chosen in the automatic-reroll target combo.
    /// </summary>
    private PrivoRa.Shared.StatType Target => _targetInput.Selected;

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, spaces or separators. Empty, invalid
    /// and overflowing text all read as 0, which callers treat as below the minimum of 1.
    /// </summary>
    private int Minimum =>
        int.TryParse(_minimumEditor.Text, NumberStyles.None, CultureInfo.InvariantCulture,
            out int minimum)
            ? minimum
            : 0;

    /// <summary>
    /// Returns the stored report only if it is for the companion in the detail view and the current
    /// level tab. That way a report about another companion or level never drives buttons or
    /// status.
    /// </summary>
    private CompanionRerollStateMessage? RerollReport =>
        _rerollState is { } report && report.CompanionId == _detailCompanionId &&
        report.Progress.Level == _rerollLevel
            ? report
            : null;

    /// <summary>
    /// True while the matching report is running, waiting on a keep-or-discard choice, or paused.
    /// It locks the level tabs, mode buttons, target combo and minimum box.
    /// </summary>
    private bool RerollBusy =>
        RerollReport is { } report && (report.Running ||
                                       CompanionRerollRules.HasPendingResult(report.Progress) ||
                                       report.Progress.Status ==
                                       CompanionRerollStatus.Paused);

    /// <summary>
    /// Builds styles, text boxes and combos, then both grids. The grids' callbacks read the
    /// inventory and state live, so they need no refresh when those change.
    /// </summary>
    public CompanionWindow(UiRasterizer renderer, InterfaceLanguage language,
        CharacterInventory inventory, ItemTextureCatalog textures,
        MonsterTextureCatalog monsterTextures, UiTextInputScope textInput) :
        base(Width, Height, 34F, Width, Height, Width, Height)
    {
        _language = language;
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        _renderer = renderer;
        _inventory = inventory;
        _textures = textures;
        _monsterTextures = monsterTextures;
        (_nameStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) =
            CreateStyles(renderer, language);
        _bonusStyle = renderer.CreateTextStyle(language.Locale, 24F, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI");
        // The adopt name starts non-empty, which is one of the Adopt button's enabling conditions.
        _nameEditor.SetText("Pig");
        // The name box receives the full Invalidate, while the minimum box only clears the
        // foreground cache and the status message.
        _nameInput = new UiTextBox(0, 0, _nameEditor, _bodyStyle, false, textInput, 32,
            Invalidate);
        // The minimum starts at 1, the lowest value QueueReroll will send.
        _minimumEditor.SetText("1");
        _minimumInput = new UiTextBox(0, 0, _minimumEditor, _bodyStyle, false, textInput, 3,
            _foregroundCache.Invalidate, () => _status = null);
        // Both combos start with one placeholder option until RefreshAppearanceOptions and
        // RefreshTargetOptions replace it.
        _appearanceInput = new UiComboBox<long>(0, 30F, 30F, 6,
            [new UiComboOption<long>(0L, language.CompanionNoDefinitions)]);
        _targetInput = new UiComboBox<StatType>(0, 30F, 30F, 6,
            [new UiComboOption<StatType>(StatType.None, language.CompanionRerollChoose)]);
        // This has to run after the minimum editor is seeded, because it clamps that text against
        // the selected target's maximum for level 3.
        RefreshTargetOptions();
        // The capacity callback and the slot predicate both read the inventory's companion bag
        // capacity at call time, so capacity changes take effect without rebuilding the grid.
        _bagGrid = new ItemGrid(BagColumns, BagRows, false,
            () => _inventory.CompanionBagCapacity,
            slot => slot < _inventory.CompanionBagCapacity, GetBagItem, textures,
            _foregroundCache.Invalidate, cellSize: BagCellSize);
        // All four equipment slots count as usable only while the snapshot reports an equipped
        // companion id above zero; with no state the lifted comparison is false.
        _equipmentGrid = new ItemGrid(4, 1, false, () => 4,
            _ => _state?.EquippedCompanionId > 0, GetEquipmentItem, textures,
            _foregroundCache.Invalidate, cellSize: EquipmentCellSize);
    }

    /// <summary>
    /// Offers a tooltip only in the main view with the appearance drop-down closed. A hovered
    /// equipment item wins over a hovered bag item.
    /// </summary>
    public ItemTooltipItem? HoveredItem =>
        IsOpen && !_rerollOpen && !_appearanceInput.IsExpanded
            ? (_equipmentGrid.HoveredItem ?? _bagGrid.HoveredItem) switch
            {
                { } value => value.ToTooltipItem(),
                _ => null
            }
            : null;

    public bool HasTextInputFocus => _nameInput.IsFocused || _minimumInput.IsFocused;

    /// <summary>
    /// Drops focus from both text boxes and clears both caches, so the caret disappears on the next
    /// draw.
    /// </summary>
    public void DefocusText()
    {
        _nameInput.SetFocused(false);
        _minimumInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// Set by right-clicks and double-clicks on items; the caller clears it through TakeItemMove,
    /// and a cancel clears it too.
    /// </summary>
    public ItemMoveRequestMessage? PendingItemMove { get; private set; }
    public ItemUseRequestMessage? PendingItemUse { get; private set; }

    /// <summary>
    /// Applies a companion snapshot. The order matters: the reroll view closes if its companion is
    /// gone, the artwork is rebuilt, scroll is clamped, then the detail companion and previewed
    /// appearance fall back if they vanished. Scroll and combo options are refreshed from those
    /// ids.
    /// </summary>
    public void Apply(CompanionStateMessage state, bool openWindow)
    {
        if (_rerollOpen && _detailCompanionId is { } prior &&
            state.OwnedCompanions.All(entry => entry.Id != prior))
            _rerollOpen = false;
        _state = state;
        SelectIllustrations(state);
        // The scroll offset is clamped to the new count: with 9 owned the largest offset is 2, and
        // with 7 or fewer it is 0.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, state.OwnedCompanions.Count - 7));

        // If the detail companion is gone, the equipped one is chosen, else the first owned one.
        // FirstOrDefault on an empty list yields an Id of 0, hence the > 0 test, which leaves null
        // when nothing is owned.
        if (!_detailCompanionId.HasValue ||
            state.OwnedCompanions.All(entry => entry.Id != _detailCompanionId.Value))
            _detailCompanionId = state.EquippedCompanionId != 0
                ? state.EquippedCompanionId
                : state.OwnedCompanions.FirstOrDefault().Id is var first && first > 0
                    ? first
                    : (long?)null;

        CompanionInstanceEntry? selectedInstance = state.OwnedCompanions.Cast<CompanionInstanceEntry?>()
            .FirstOrDefault(entry => entry!.Value.Id == _detailCompanionId);
        // A previewed appearance that still exists is kept. Otherwise it falls back to the
        // selected instance's applied appearance, or to the first definition's id, which is 0 when
        // there are no definitions.
        if (!_detailAppearanceId.HasValue ||
            state.Companions.All(entry => entry.Definition.Id != _detailAppearanceId.Value))
            _detailAppearanceId = selectedInstance?.AppearanceDefinitionId ??
                                  state.Companions.FirstOrDefault().Definition.Id;

        // This must come after the clamp above, because bringing the detail companion into view
        // can move the offset again.
        EnsureSelectionVisible();
        RefreshAppearanceOptions();
        // Hover is cleared because the hit areas it matched will be rebuilt by the next foreground
        // draw.
        _hovered = null;
        if (openWindow)
            OpenWindow();
        Invalidate();
    }

    /// <summary>
    /// Turns an unlock result into status text, where success clears it. Only the foreground cache
    /// is cleared because status is drawn there; the snapshot that follows redraws the rest.
    /// </summary>
    public void Apply(CompanionUnlockResult result)
    {
        _status = result switch
        {
            CompanionUnlockResult.Success => null,
            CompanionUnlockResult.PreviousCompanionRequired => _language.CompanionPreviousRequired,
            CompanionUnlockResult.InsufficientGold => _language.CompanionInsufficientGold,
            _ => _language.CompanionUnavailable
        };
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Select results follow the same pattern, including the refusal while the companion bag is not
    /// empty.
    /// </summary>
    public void Apply(CompanionSelectResult result)
    {
        _status = result switch
        {
            CompanionSelectResult.Success => null,
            CompanionSelectResult.AlreadyInUse => _language.CompanionAlreadyInUse,
            CompanionSelectResult.BagNotEmpty => _language.CompanionBagNotEmpty,
            _ => _language.CompanionUnavailable
        };
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Adopt results follow the same pattern; any result not listed shows the generic unavailable
    /// text.
    /// </summary>
    public void Apply(CompanionAdoptResult result)
    {
        _status = result switch
        {
            CompanionAdoptResult.Success => null,
            CompanionAdoptResult.InsufficientGold => _language.CompanionInsufficientGold,
            CompanionAdoptResult.CollectionFull => _language.CompanionCollectionFull,
            _ => _language.CompanionUnavailable
        };
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Appearance results follow the same pattern; a locked appearance gets its own message.
    /// </summary>
    public void Apply(CompanionAppearanceResult result)
    {
        _status = result switch
        {
            CompanionAppearanceResult.Success => null,
            CompanionAppearanceResult.Locked => _language.CompanionLocked,
            _ => _language.CompanionUnavailable
        };
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// The caller polls this; it returns the pending unlock once and clears it, so each click
    /// yields at most one message.
    /// </summary>
    public CompanionUnlockMessage? TakeUnlockRequest()
    {
        CompanionUnlockMessage? request = _pendingUnlock;
        _pendingUnlock = null;
        return request;
    }

    /// <summary>
    /// Returns the pending select or clear request once; a clear carries companion id 0.
    /// </summary>
    public CompanionSelectMessage? TakeSelectRequest()
    {
        CompanionSelectMessage? request = _pendingSelect;
        _pendingSelect = null;
        return request;
    }

    /// <summary>
    /// Returns the pending adopt request once.
    /// </summary>
    public CompanionAdoptMessage? TakeAdoptRequest()
    {
        CompanionAdoptMessage? request = _pendingAdopt;
        _pendingAdopt = null;
        return request;
    }

    /// <summary>
    /// Returns the pending appearance change once.
    /// </summary>
    public CompanionAppearanceMessage? TakeAppearanceRequest()
    {
        CompanionAppearanceMessage? request = _pendingAppearance;
        _pendingAppearance = null;
        return request;
    }

    /// <summary>
    /// Returns the pending reroll request once; QueueReroll overwrites any request not yet taken.
    /// </summary>
    public CompanionRerollRequestMessage? TakeRerollRequest()
    {
        CompanionRerollRequestMessage? request = _pendingReroll;
        _pendingReroll = null;
        return request;
    }

    /// <summary>
    /// Applies a reroll report. It can reopen the reroll view, sync the level tab and target, adopt
    /// the server's mode while a roll is active, and set status from the result. Text focus and
    /// open combos are dropped so no half-finished edit sits over server values.
    /// </summary>
    public void Apply(CompanionRerollStateMessage state)
    {
        // A first report, or a report for a different companion than the last one, counts as a new
        // roll.
        bool newRoll = _rerollState is not { } prior || prior.CompanionId != state.CompanionId;
        _rerollState = state;
        if (state.Open)
        {
            _rerollOpen = true;
            _detailCompanionId = state.CompanionId;
        }

        // The target options are re-filtered only when the server's level differs from the local
        // tab, so a user's target choice survives same-level updates.
        bool selectionSync = _rerollLevel != state.Progress.Level;
        _rerollLevel = state.Progress.Level;
        if (selectionSync)
            RefreshTargetOptions();
        // The server's manual or automatic flag replaces the local choice only for a new roll or
        // while one is running, pending or paused. Otherwise the user's mode button selection
        // persists.
        if (newRoll || state.Running ||
            CompanionRerollRules.HasPendingResult(state.Progress) ||
            state.Progress.Status == CompanionRerollStatus.Paused)
            _automatic = state.Progress.Automatic;
        // The target and minimum are copied into the inputs only when the server reports a target
        // other than None.
        if (state.Progress.Target != StatType.None)
        {
            _targetInput.SetSelected(state.Progress.Target);
            _minimumEditor.SetText(
                state.Progress.Minimum.ToString(CultureInfo.InvariantCulture));
        }

        _nameInput.SetFocused(false);
        _appearanceInput.Collapse();
        _targetInput.Collapse();
        _minimumInput.SetFocused(false);
        // Manual successes report whether the new bonus was accepted or discarded; automatic
        // successes show nothing, and the status text covers progress. The first matching arm
        // wins, so the specific Success cases must stay above the bare one.
        _status = state.Result switch
        {
            CompanionRerollResult.Success when !state.Progress.Automatic &&
                                                 state.Outcome ==
                                                 CompanionRerollOutcome.Accepted => _language
                .CompanionRerollAccepted,
            CompanionRerollResult.Success when !state.Progress.Automatic &&
                                                 state.Outcome ==
                                                 CompanionRerollOutcome.Discarded => _language
                .CompanionRerollDiscarded,
            CompanionRerollResult.Success => null,
            CompanionRerollResult.Stale => _language.CompanionRerollStale,
            CompanionRerollResult.Locked => _language.CompanionRerollLocked,
            CompanionRerollResult.PendingChoice => _language.CompanionRerollPending,
            CompanionRerollResult.NoElixir => _language.CompanionRerollNoElixir,
            CompanionRerollResult.InvalidTarget => _language.CompanionRerollInvalidTarget,
            CompanionRerollResult.CurrentBonusBetter => _language.CompanionRerollCurrentBetter,
            _ => _language.CompanionRerollUnavailable
        };
        Invalidate();
    }

    /// <summary>
    /// Forwards the bag grid's pending item click, if any.
    /// </summary>
    public int? TakeItemClick()
    {
        return _bagGrid.TakeItemClick();
    }

    /// <summary>
    /// Forwards the equipment grid's pending item click, if any.
    /// </summary>
    public int? TakeEquipmentClick()
    {
        return _equipmentGrid.TakeItemClick();
    }

    /// <summary>
    /// Returns the pending item move once and clears it.
    /// </summary>
    public ItemMoveRequestMessage? TakeItemMove()
    {
        ItemMoveRequestMessage? move = PendingItemMove;
        PendingItemMove = null;
        return move;
    }

    /// <summary>
    /// Returns the pending item use once and clears it.
    /// </summary>
    public ItemUseRequestMessage? TakeItemUse()
    {
        ItemUseRequestMessage? use = PendingItemUse;
        PendingItemUse = null;
        return use;
    }

    /// <summary>
    /// Both grids get the same item ids, while the bag grid gets only the bag slot and the
    /// equipment grid only the equipment slot.
    /// </summary>
    public void SetItemInteraction(long? selectedItemId, long? pendingItemId, int? pendingBagSlot,
        int? pendingEquipmentSlot)
    {
        _bagGrid.SetItemInteraction(selectedItemId, pendingItemId, pendingBagSlot);
        _equipmentGrid.SetItemInteraction(selectedItemId, pendingItemId, pendingEquipmentSlot);
    }

    /// <summary>
    /// Clears the cached state of both grids and both raster caches, so everything is redrawn.
    /// </summary>
    public void Invalidate()
    {
        _bagGrid.Invalidate();
        _equipmentGrid.Invalidate();
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// The mouse wheel goes first to the active combo: the target combo in the reroll view,
    /// otherwise the appearance combo. The list scrolls only when that wheel is over it, the
    /// drop-down is closed and more than 7 companions exist. A negative delta moves down one row.
    /// The method returns true at the ends as well, so the wheel is still consumed.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (_rerollOpen ? _targetInput.Scroll(point, delta) : _appearanceInput.Scroll(point, delta))
        {
            _foregroundCache.Invalidate();
            return true;
        }

        if (_rerollOpen || _appearanceInput.IsExpanded ||
            GetListBounds(GetWindowContentBounds()) is var list && !list.Contains(point) ||
            _state is not { } state || state.OwnedCompanions.Count <= VisibleRows)
            return false;
        int offset = Math.Clamp(_scrollOffset + (delta < 0 ? 1 : -1), 0,
            state.OwnedCompanions.Count - VisibleRows);
        if (offset != _scrollOffset)
        {
            _scrollOffset = offset;
            _hovered = null;
            _foregroundCache.Invalidate();
        }

        return true;
    }

    /// <summary>
    /// The new styles are created before the old ones are disposed, then the title and bonus styles
    /// are rebuilt and handed to the text boxes. Combo options are rebuilt so stat and appearance
    /// names appear in the new language.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle nameStyle, UiTextStyle sectionStyle, UiTextStyle bodyStyle, UiTextStyle smallStyle, UiTextStyle buttonStyle) =
            CreateStyles(renderer, language);
        DisposeStyles();
        _titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        (_nameStyle, _sectionStyle, _bodyStyle, _smallStyle, _buttonStyle) =
            (nameStyle, sectionStyle, bodyStyle, smallStyle, buttonStyle);
        _bonusStyle = renderer.CreateTextStyle(language.Locale, 24F, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI");
        _nameInput.SetTextStyle(_bodyStyle);
        _minimumInput.SetTextStyle(_bodyStyle);
        _language = language;
        RefreshAppearanceOptions();
        RefreshTargetOptions();
        _status = null;
        Invalidate();
    }

    /// <summary>
    /// Ignores the palette passed in and always uses Ametrine. Inputs are arranged for the active
    /// view on every frame. The layers are drawn in this order: skin, background cache, grid and
    /// empty-slot icons, foreground cache, then companion art and gold icons on top.
    /// </summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen)
            return;
        palette = InterfacePalette.Ametrine;
        ArrangeWindow(viewport);
        RectangleF content = GetWindowContentBounds();
        if (_rerollOpen)
        {
            RectangleF detail = GetRerollTargetBounds(content);
            _targetInput.Arrange(
                new RectangleF(detail.Left + 16F, detail.Top + 52F, detail.Width - 32F - 148F - 6F,
                    30F), _language.FlowDirection);
            // The target combo accepts input only in automatic mode and while no roll is busy.
            _targetInput.IsEnabled = _automatic && !RerollBusy;
            _minimumInput.Arrange(new RectangleF(detail.Right - 164F, detail.Top + 52F, 148F, 30F),
                _language.FlowDirection);
        }
        else
        {
            RectangleF list = GetListBounds(content);
            _nameInput.Arrange(
                new RectangleF(list.Left + PanelInset, list.Bottom - 90F, list.Width - 20F, 30F),
                _language.FlowDirection);
            RectangleF detail = GetDetailBounds(content);
            _appearanceInput.Arrange(
                new RectangleF(detail.Left + 12F, detail.Top + 284F, detail.Width - 24F - 170F - 6F,
                    30F), _language.FlowDirection);
        }

        // The bag panel is computed from the window bounds, not the content bounds, because the
        // bag column is anchored to the window's right edge.
        RectangleF bagPanel = GetBagBounds(Bounds);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        graphicsDevice.DrawUiCache(
            _backgroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawBackground(renderer, palette), 1F);
        if (!_rerollOpen)
        {
            _bagGrid.DrawIcons(graphicsDevice, viewport, bagPanel);
            DrawEmptyEquipmentIcons(graphicsDevice, viewport);
            _equipmentGrid.DrawIcons(graphicsDevice, viewport, GetEquipmentBounds(Bounds));
        }

        // Clearing the foreground on every frame while a text box has focus keeps the caret and
        // typed text current.
        if (HasTextInputFocus)
            _foregroundCache.Invalidate();

        graphicsDevice.DrawUiCache(
            _foregroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, palette), 1F);
        DrawPreview(graphicsDevice, viewport);
        DrawGoldIcons(graphicsDevice, viewport);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// A left press is checked in priority order: a combo selector, the automatic minimum box, the
    /// name box, the item grids, then the hit areas. A press that hits none of them starts a window
    /// drag. Any hit-area action clears the status, plays the button sound and invalidates
    /// everything.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        _selectorClick = HandleSelectorClick(point);
        if (_selectorClick)
            return;

        if (_rerollOpen && _automatic && !RerollBusy && _minimumInput.Contains(point))
        {
            _minimumInput.PointerDown(_renderer, point, ExtendPointerSelection);
            return;
        }

        _minimumInput.SetFocused(false);

        if (!_rerollOpen && _nameInput.Contains(point))
        {
            _nameInput.PointerDown(_renderer, point, false);
            Invalidate();
            return;
        }

        _nameInput.SetFocused(false);
        if (!_rerollOpen && (_equipmentGrid.BeginLeftPointerDown(point, GetEquipmentBounds(Bounds)) ||
                             _bagGrid.BeginLeftPointerDown(point, GetBagBounds(Bounds))))
            return;
        if (FindHitArea(point) is not { } area)
        {
            BeginWindowInteraction(point);
            return;
        }

        _status = null;
        switch (area.Action)
        {
            case CompanionAction.SelectRow:
                // Leaving a companion while its automatic roll is running asks the server to stop
                // that roll.
                if (_rerollState is { Running: true } running &&
                    _detailCompanionId != area.CompanionId)
                    QueueReroll(CompanionRerollAction.Stop);
                _rerollOpen = false;
                _detailCompanionId = area.CompanionId;
                // If the row's companion has gone, FirstOrDefault yields a default entry and its
                // appearance id is 0.
                _detailAppearanceId = _state?.OwnedCompanions
                    .FirstOrDefault(value => value.Id == area.CompanionId).AppearanceDefinitionId;
                EnsureSelectionVisible();
                RefreshAppearanceOptions();
                break;
            case CompanionAction.Unlock:
                _pendingUnlock = new CompanionUnlockMessage(area.CompanionId);
                break;
            case CompanionAction.Select:
                _pendingSelect = new CompanionSelectMessage(area.CompanionId);
                break;
            case CompanionAction.Clear:
                // Clearing is sent as a select of companion id 0.
                _pendingSelect = new CompanionSelectMessage(0L);
                break;
            case CompanionAction.Adopt:
                // The name is trimmed before sending; the button is enabled only when the
                // untrimmed text is not blank.
                _pendingAdopt = new CompanionAdoptMessage(_nameEditor.Text.Trim());
                break;
            case CompanionAction.ApplyAppearance:
                if (_detailCompanionId is { } companionId &&
                    _detailAppearanceId is { } appearanceId)
                    _pendingAppearance = new CompanionAppearanceMessage(companionId, appearanceId);
                break;
            case CompanionAction.OpenReroll:
                // Clearing grid hover stops item tooltips, and the query fetches the reroll report
                // for the current companion and level.
                _rerollOpen = true;
                _bagGrid.ResetHover();
                _equipmentGrid.ResetHover();
                QueueReroll(CompanionRerollAction.Query);
                break;
            case CompanionAction.CloseReroll:
                if (_rerollState is { Running: true })
                    QueueReroll(CompanionRerollAction.Stop);
                _rerollOpen = false;
                break;
            case CompanionAction.RerollLevel:
                // For level tabs the hit area's id field holds the level itself, for example 5.
                // The minimum resets to 1 and the targets are re-filtered for that level before
                // querying.
                _rerollLevel = (int)area.CompanionId;
                _minimumEditor.SetText("1");
                RefreshTargetOptions();
                QueueReroll(CompanionRerollAction.Query);
                break;
            case CompanionAction.ManualMode:
                _automatic = false;
                break;
            case CompanionAction.AutomaticMode:
                _automatic = true;
                break;
            case CompanionAction.Roll:
                QueueReroll(CompanionRerollAction.Roll);
                break;
            case CompanionAction.Start:
                QueueReroll(CompanionRerollAction.Start);
                break;
            case CompanionAction.Stop:
                QueueReroll(CompanionRerollAction.Stop);
                break;
            case CompanionAction.Resume:
                QueueReroll(CompanionRerollAction.Resume);
                break;
            case CompanionAction.Accept:
                QueueReroll(CompanionRerollAction.Accept);
                break;
            case CompanionAction.Decline:
                QueueReroll(CompanionRerollAction.Decline);
                break;
            default:
                // Every action that DrawList, DrawDetails and DrawRerollDetails register is
                // handled above.
                throw new ArgumentOutOfRangeException();
        }

        UiButtonFeedback.Play();
        Invalidate();
    }

    /// <summary>
    /// Does nothing if the first press was taken by a combo or a drop-down is open. In the reroll
    /// view only the minimum box responds. In the main view the name box takes it, and anything
    /// else is treated as activating the item under the pointer.
    /// </summary>
    protected override void OnLeftDoublePointerDown(PointF point)
    {
        if (_selectorClick || _appearanceInput.IsExpanded || _targetInput.IsExpanded)
            return;
        if (_rerollOpen)
        {
            if (_automatic && !RerollBusy && _minimumInput.Contains(point))
                _minimumInput.PointerDown(_renderer, point, ExtendPointerSelection);

            return;
        }

        if (_nameInput.Contains(point))
        {
            _nameInput.PointerDown(_renderer, point, ExtendPointerSelection);
            return;
        }

        ActivateBagItem(point);
    }

    /// <summary>
    /// Quick transfer: an equipment slot under the pointer takes precedence, otherwise the bag
    /// slot, which may be -1, is tried. The move targets the slot that the inventory picks for the
    /// companion bag owner type, and it does nothing if there is no such slot.
    /// </summary>
    protected override void OnRightPointerDown(PointF point)
    {
        if (_rerollOpen || _appearanceInput.IsExpanded)
            return;
        int equipmentSlot = _equipmentGrid.GetSlot(point, GetEquipmentBounds(Bounds));
        int bagSlot = _bagGrid.GetSlot(point, GetBagBounds(Bounds));
        if (!(equipmentSlot >= 0
                ? _inventory.TryGetCompanionEquipment(equipmentSlot, out var equipment)
                : _inventory.TryGetCompanionBag(bagSlot, out equipment)))
            return;
        if (_inventory.GetQuickTransferSlot(equipment.Id, ItemOwnerType.CompanionBag) is not
            { } destination)
            return;
        PendingItemMove = new ItemMoveRequestMessage(equipment.Id, ItemOwnerType.CompanionBag,
            destination);
    }

    /// <summary>
    /// Double-clicking an equipment slot acts like a right-click. For a bag item the first rule
    /// that fits wins: consumables and activatable items are used, items with a companion equipment
    /// slot move there, and other items go to the character equipment slot chosen from the occupied
    /// slots.
    /// </summary>
    private void ActivateBagItem(PointF point)
    {
        if (_equipmentGrid.GetSlot(point, GetEquipmentBounds(Bounds)) >= 0)
        {
            OnRightPointerDown(point);
            return;
        }

        int slot = _bagGrid.GetSlot(point, GetBagBounds(Bounds));
        if (!_inventory.TryGetCompanionBag(slot, out var item))
            return;
        ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
        if (definition.Type == ItemType.Consumable ||
            ItemUseRules.CanActivate(definition.SubType))
        {
            PendingItemUse = new ItemUseRequestMessage(item.Id);
            return;
        }

        if (CompanionEquipmentRules.GetSlot(definition) is { } companionSlot)
        {
            PendingItemMove = new ItemMoveRequestMessage(item.Id,
                ItemOwnerType.CompanionEquipment, (int)companionSlot);
            return;
        }

        EquipmentSlot destinationSlot =
            EquipmentRules.SelectDestination(definition.Profile, definition.Type,
                _inventory.Equipment.Select(value => value.Slot));
        if (destinationSlot != EquipmentSlot.None)
            PendingItemMove = new ItemMoveRequestMessage(item.Id, ItemOwnerType.CharacterEquipment,
                (int)destinationSlot);
    }

    /// <summary>
    /// Passes pointer movement to the active combo and, in the main view with the drop-down closed,
    /// to both grids. The foreground is redrawn only when the hovered hit area changes.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        if (_rerollOpen ? _targetInput.PointerMove(point) : _appearanceInput.PointerMove(point))
            _foregroundCache.Invalidate();
        if (!_rerollOpen && !_appearanceInput.IsExpanded)
        {
            _bagGrid.PointerMove(point, GetBagBounds(Bounds));
            _equipmentGrid.PointerMove(point, GetEquipmentBounds(Bounds));
        }

        HitArea? value = FindHitArea(point);
        if (_hovered == value)
            return;
        _hovered = value;
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Ends any press or drag that either grid started.
    /// </summary>
    protected override void OnLeftPointerUp()
    {
        _bagGrid.EndLeftPointerInteraction();
        _equipmentGrid.EndLeftPointerInteraction();
    }

    /// <summary>
    /// Drops unsent item requests and any grid interaction, and closes both drop-downs.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        PendingItemMove = null;
        PendingItemUse = null;
        _bagGrid.CancelInteraction();
        _equipmentGrid.CancelInteraction();
        _appearanceInput.Collapse();
        _targetInput.Collapse();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Closing the window stops a running reroll and returns to the main view with focus, hover and
    /// interactions cleared, so reopening starts clean.
    /// </summary>
    protected override void OnClosed()
    {
        if (_rerollState is { Running: true })
            QueueReroll(CompanionRerollAction.Stop);
        _rerollOpen = false;
        _nameInput.SetFocused(false);
        _minimumInput.SetFocused(false);
        _bagGrid.ResetHover();
        _equipmentGrid.ResetHover();
        CancelInteraction();
    }

    /// <summary>
    /// Clears both caches because the chrome is painted into them.
    /// </summary>
    protected override void InvalidateChrome()
    {
        _backgroundCache.Invalidate();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// The reroll view gets one panel over the whole content area. The main view gets the list
    /// panel, the bag panel and both grids' slot backgrounds; the detail column has no panel of its
    /// own.
    /// </summary>
    private void DrawBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        RectangleF content = GetWindowContentBounds();
        if (_rerollOpen)
        {
            DrawPanel(renderer, content, palette);
            return;
        }

        RectangleF list = GetListBounds(content);
        DrawPanel(renderer, list, palette);
        DrawPanel(renderer, GetBagPanelBounds(Bounds), palette);
        _bagGrid.DrawBackground(renderer, GetBagBounds(Bounds), SlotPalette);
        _equipmentGrid.DrawBackground(renderer, GetEquipmentBounds(Bounds), SlotPalette);
    }

    /// <summary>
    /// The hit areas and gold icon rectangles are cleared first because everything drawn after this
    /// registers new ones. The title, close button and gold amount are drawn in both views. The
    /// reroll view then returns early, so the name box, grids and appearance drop-down are not
    /// drawn in it.
    /// </summary>
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        _hitAreas.Clear();
        _goldIconBounds.Clear();
        renderer.Text(_rerollOpen
                ? $"{_language.MenuCompanion} · {_language.CompanionRerollTitle}"
                : _language.CompanionTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 262),
            _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        DrawGoldLabel(renderer, $"{_inventory.Gold:N0}",
            new RectangleF(Bounds.Right - 262, Bounds.Top + 7F, ListWidth, 22F), palette.Text);
        RectangleF content = GetWindowContentBounds();
        if (_rerollOpen)
        {
            if (_state is { } rerollState)
                DrawRerollDetails(renderer, palette, content, rerollState);

            return;
        }

        RectangleF list = GetListBounds(content);
        RectangleF detail = GetDetailBounds(content);
        // Status sits 41 units above the window bottom, spanning the detail column.
        if (!string.IsNullOrEmpty(_status))
            renderer.Text(_status,
                new RectangleF(detail.Left + 12, Bounds.Bottom - 41F, detail.Width - 24,
                    HeaderHeight), _smallStyle, palette.Text);
        if (_state is { } state)
        {
            DrawList(renderer, palette, list, state);
            DrawDetails(renderer, palette, detail, state);
        }

        _nameInput.Draw(renderer, palette);
        if (_nameInput.TryGetCaret(out RectangleF caret))
            renderer.Fill(caret, palette.Text);
        DrawBagHeading(renderer, palette);
        // Cells beyond the current bag capacity are darkened, matching the grid's disabled-slot
        // predicate.
        _bagGrid.DrawForeground(renderer, GetBagBounds(Bounds), palette, _smallStyle,
            (draw, cell, slot) =>
            {
                if (slot >= _inventory.CompanionBagCapacity)
                    draw.Fill(cell, new Color4(0F, 0F, 0F, 0.45F));
            });
        _equipmentGrid.DrawForeground(renderer, GetEquipmentBounds(Bounds), palette, _smallStyle);
        // The appearance drop-down is drawn last so its open list overlays the detail panel.
        _appearanceInput.DrawDropDown(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// The header shows the owned count against a fixed limit of 10. Each visible row registers a
    /// SelectRow hit area and is filled as selected, hovered or plain, in that order of priority.
    /// The adopt section appears only when the snapshot has a root definition with a
    /// previous-companion id of 0 and the Mir3 profile.
    /// </summary>
    private void DrawList(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        CompanionStateMessage state)
    {
        renderer.Text($"{_language.CompanionOwnedList} · {state.OwnedCompanions.Count}/{10}",
            new RectangleF(panel.Left + PanelInset, panel.Top + 5F, panel.Width - 20F, 22F),
            _sectionStyle, palette.Text);
        if (state.OwnedCompanions.Count == 0)
            renderer.Text(_language.CompanionNoneOwned,
                new RectangleF(panel.Left + PanelInset, panel.Top + HeaderHeight, panel.Width - 20F,
                    70F), _bodyStyle, palette.MutedText);
        int row = 0;
        foreach (CompanionInstanceEntry instance in
                 state.OwnedCompanions.Skip(_scrollOffset).Take(VisibleRows))
        {
            RectangleF bounds = new(panel.Left + PanelInset,
                panel.Top + HeaderHeight + row++ * (RowHeight + RowGap), panel.Width - 20F,
                RowHeight);
            HitArea target = AddHitArea(bounds, CompanionAction.SelectRow, instance.Id);
            bool selected = instance.Id == _detailCompanionId;
            renderer.FillRounded(bounds, 5F,
                selected ? SelectedRow :
                _hovered == target ? HoveredRow : palette.Button);
            renderer.OutlineRounded(bounds, 5F, selected ? palette.ButtonBorder : palette.FieldBorder,
                selected ? 2F : 1F);
            renderer.Text(instance.Name,
                new RectangleF(bounds.Left + 60F, bounds.Top + 4F, bounds.Width - 64F, 22F),
                _bodyStyle, palette.Text);
            // An equipped companion shows as selected, one assigned to another character shows
            // that name, and any other shows as available.
            string assignment = state.EquippedCompanionId == instance.Id
                ? _language.CompanionSelected
                : instance.AssignedCharacterName.Length != 0
                    ? _language.CompanionAssignedTo + " " + instance.AssignedCharacterName
                    : _language.CompanionAvailable;
            renderer.Text(
                $"{_language.CompanionLevel} {instance.Level} · {assignment}",
                new RectangleF(bounds.Left + 60F, bounds.Top + 26F, bounds.Width - 64F, 29F),
                _smallStyle, palette.MutedText);
        }

        // The price used for adopting comes from the first definition that matches this rule.
        if (state.Companions.Cast<CompanionWindowEntry?>().FirstOrDefault(value =>
                value!.Value.Definition.Profile == MirProfile.Mir3 &&
                value.Value.Definition.PreviousCompanionId == 0) is not { } newEntry)
            return;
        renderer.Text(_language.CompanionName,
            new RectangleF(panel.Left + PanelInset, panel.Bottom - 114F, panel.Width - 20F, 20F),
            _smallStyle, palette.MutedText);
        RectangleF adoptBounds = new(panel.Left + PanelInset, panel.Bottom - 53F, panel.Width - 20F,
            30F);
        // Adopt needs fewer than 10 owned, enough gold for the root's price and a non-blank name;
        // at 10 the label switches to the collection-full text and the button is disabled.
        DrawButton(
            renderer, palette, adoptBounds,
            state.OwnedCompanions.Count >= 10
                ? _language.CompanionCollectionFull
                : _language.CompanionAdopt, CompanionAction.Adopt, 0L,
            state.OwnedCompanions.Count < 10 && _inventory.Gold >= newEntry.Definition.Price &&
            !string.IsNullOrWhiteSpace(_nameEditor.Text));
        DrawGoldLabel(renderer, $"{newEntry.Definition.Price:N0}",
            new RectangleF(panel.Left + PanelInset, panel.Bottom - 23F, panel.Width - 20F, 20F),
            palette.Text);
    }

    /// <summary>
    /// Shows the prompt when no companion is in detail, and stops if the previewed definition is
    /// missing. Otherwise it lays out name, assignment, portrait frame, appearance controls,
    /// experience and hunger meters, the four bonus rows and the two action buttons.
    /// </summary>
    private void DrawDetails(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        CompanionStateMessage state)
    {
        if (state.OwnedCompanions.Cast<CompanionInstanceEntry?>()
                .FirstOrDefault(entry => entry!.Value.Id == _detailCompanionId) is not { } instance)
        {
            renderer.Text(_language.CompanionSelectPrompt,
                new RectangleF(panel.Left + PanelInset, panel.Top + 42F, panel.Width - 20F, 60F),
                _bodyStyle, palette.MutedText);
            return;
        }

        if (state.Companions.Cast<CompanionWindowEntry?>().FirstOrDefault(
                entry => entry!.Value.Definition.Id == _detailAppearanceId) is not { } entry)
            return;
        CompanionDefinition definition = entry.Definition;
        bool selected = state.EquippedCompanionId == instance.Id;
        renderer.Text(instance.Name,
            new RectangleF(panel.Left + 12F, panel.Top, panel.Width * 0.5F, 28F), _nameStyle,
            palette.Text);
        renderer.Text(
            $"{_language.CompanionLevel} {instance.Level} · {(selected ? _language.CompanionSelected : instance.AssignedCharacterName.Length != 0 ? _language.CompanionAssignedTo + " " + instance.AssignedCharacterName : _language.CompanionAvailable)}",
            new RectangleF(panel.Left + panel.Width * 0.5F, panel.Top + 3F,
                panel.Width * 0.5F - 12F, 25F), _smallStyle, palette.Text);
        renderer.OutlineRounded(GetPortraitBounds(panel), 1F, palette.FieldBorder, 1F);
        renderer.Text(_language.CompanionChooseAppearance,
            new RectangleF(panel.Left + 12F, panel.Top + 260F, panel.Width - 24F, 22F), _bodyStyle,
            palette.Text);
        _appearanceInput.Draw(renderer, _buttonStyle, palette);
        // An appearance can be unlocked if it has no prerequisite, or if its prerequisite
        // definition is already unlocked.
        bool canUnlockNext = definition.PreviousCompanionId == 0 || state.Companions.Any(
            value => value.Definition.Id == definition.PreviousCompanionId && value.Unlocked);
        RectangleF action = new(panel.Right - 182F, panel.Top + 284F, 170F, 30F);
        // For a locked appearance the button gets empty text and DrawGoldLabel writes the unlock
        // price over it. An unlocked appearance is clickable only if it is not already applied.
        DrawButton(renderer, palette, action,
            entry.Unlocked
                ? instance.AppearanceDefinitionId == definition.Id
                    ? _language.CompanionCurrentAppearance
                    : _language.CompanionUseAppearance
                : string.Empty,
            entry.Unlocked ? CompanionAction.ApplyAppearance : CompanionAction.Unlock,
            definition.Id,
            entry.Unlocked
                ? instance.AppearanceDefinitionId != definition.Id
                : canUnlockNext && _inventory.Gold >= definition.Price);
        if (!entry.Unlocked)
            DrawGoldLabel(renderer, $"{_language.CompanionUnlock} ({definition.Price:N0})",
                action,
                canUnlockNext && _inventory.Gold >= definition.Price
                    ? palette.Text
                    : palette.MutedText);
        renderer.Text(entry.Unlocked
                ? _language.CompanionAppearanceFree
                : canUnlockNext
                    ? _language.CompanionAppearanceUnlockOnce : _language.CompanionPreviousRequired,
            new RectangleF(panel.Left + 12F, panel.Top + 318F, panel.Width - 24F, 26F), _smallStyle,
            palette.MutedText);
        // Level 10 counts as maximum: the meter shows the max-level text and is drawn full.
        bool atMaximum = instance.Level == 10;
        // Experience is shown as a fraction of the amount required for this level, so 150 of 600
        // draws a quarter-full bar.
        int required =
            CompanionProgressionRules.RequiredExperience(instance.Level);
        DrawMeter(renderer, palette,
            new RectangleF(panel.Left + 12F, panel.Top + 350F, panel.Width - 24F, 24F),
            _language.CompanionExperience,
            atMaximum ? _language.CompanionMaxLevel : $"{instance.Experience:N0} / {required:N0}",
            atMaximum ? 1F : (float)instance.Experience / required,
            new Color4(0.34F, 0.65F, 0.47F, 1F));
        // Hunger is measured against the level's maximum; at 20 or below the bar turns reddish.
        DrawMeter(renderer, palette,
            new RectangleF(panel.Left + 12F, panel.Top + 379F, panel.Width - 24F, 24F),
            _language.CompanionHunger,
            $"{instance.Hunger} / {CompanionProgressionRules.MaximumHunger(instance.Level)}",
            (float)instance.Hunger / CompanionProgressionRules.MaximumHunger(instance.Level),
            instance.Hunger > 20
                ? palette.Border
                : new Color4(0.82F, 0.38F, 0.25F, 1F));
        renderer.Text(_language.CompanionLevelBonuses,
            new RectangleF(panel.Left + 12F, panel.Top + 408F, panel.Width - 24F, 22F), _sectionStyle,
            palette.Text);
        // The four bonus rows sit at fixed levels 3, 5, 7 and 10, spaced 21 units apart.
        DrawBonus(renderer, palette, panel, 3, instance.Level3Bonus, 433F);
        DrawBonus(renderer, palette, panel, 5, instance.Level5Bonus, 454F);
        DrawBonus(renderer, palette, panel, 7, instance.Level7Bonus, 475F);
        DrawBonus(renderer, palette, panel, 10, instance.Level10Bonus, 496F);
        // The two buttons split panel width minus 32: the first starts 12 in and the second 20
        // plus one width in, leaving 8 between them.
        float actionWidth = (panel.Width - HeaderHeight) / 2F;
        // Rerolling opens only for the equipped companion once it has reached level 3.
        DrawButton(renderer, palette,
            new RectangleF(panel.Left + 12F, panel.Top + 526F, actionWidth, 30F),
            _language.CompanionRerollBonuses, CompanionAction.OpenReroll, instance.Id,
            selected && instance.Level >= 3);
        // For the equipped companion this button clears the selection and is drawn highlighted.
        // For one assigned elsewhere it shows that assignment and is disabled; for any other it
        // selects.
        DrawButton(renderer, palette,
            new RectangleF(panel.Left + 20F + actionWidth, panel.Top + 526F, actionWidth, 30F),
            selected ? _language.CompanionClearSelection :
            instance.AssignedCharacterName.Length != 0 ? _language.CompanionAssignedTo + " " + instance.AssignedCharacterName :
            _language.CompanionSelect, selected ? CompanionAction.Clear : CompanionAction.Select,
            instance.Id, selected || instance.AssignedCharacterName.Length == 0, selected);
    }

    /// <summary>
    /// Lays out a 96-wide label, a track from 98 in that is 206 narrower than bounds, and a
    /// 102-wide value after a 6-unit gap. The fill is inset 2 units and clamped to 0–1, and nothing
    /// is filled at zero or below; with bounds 400 wide the track is 194 and a quarter fills 47.5.
    /// </summary>
    private void DrawMeter(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds,
        string label, string value, float fraction, Color4 colour)
    {
        renderer.Text(label, new RectangleF(bounds.Left, bounds.Top, 96F, 22F), _smallStyle,
            palette.Text);
        RectangleF track = new(bounds.Left + 98F, bounds.Top + 5F, bounds.Width - 206F, 12F);
        renderer.FillRounded(track, 5F, palette.Field);
        renderer.OutlineRounded(track, 5F, palette.FieldBorder, 1F);
        if (fraction > 0F)
            renderer.FillRounded(
                new RectangleF(track.Left + 2F, track.Top + 2F,
                    (track.Width - 4F) * Math.Clamp(fraction, 0F, 1F), track.Height - 4F),
                3F, colour);
        renderer.Text(value, new RectangleF(track.Right + 6F, bounds.Top, 102F, 22F), _smallStyle,
            palette.Text);
    }

    /// <summary>
    /// Draws the faded placeholder for each empty equipment slot; a slot is skipped if its texture
    /// is not loaded.
    /// </summary>
    private void DrawEmptyEquipmentIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        RectangleF bounds = GetEquipmentBounds(Bounds);
        for (int slot = 0; slot < 4; slot++)
        {
            if (_inventory.TryGetCompanionEquipment(slot, out _) ||
                !_textures.TryGet(MirProfile.Mir3, EquipmentBackImageIndexes[slot],
                    out GraphicsTexture? texture))
                continue;
            RectangleF cell = new(bounds.Left + slot * EquipmentCellSize, bounds.Top,
                EquipmentCellSize,
                EquipmentCellSize);
            graphicsDevice.DrawTintedTexture(texture,
                ItemPresentation.GetCellIconBounds(cell, texture!.Width, texture.Height, 1F),
                viewport, TextureBlend.Alpha, EmptySlotImageTint);
        }
    }

    /// <summary>
    /// Draws the equipment heading, the four slot names under their cells, help text, the bag
    /// heading with used / capacity, and bag help under the grid.
    /// </summary>
    private void DrawBagHeading(UiRasterizer renderer, InterfacePalette palette)
    {
        RectangleF panel = GetBagPanelBounds(Bounds);
        renderer.Text(_language.CompanionEquipment,
            new RectangleF(panel.Left + 12F, panel.Top + PanelInset, panel.Width - 24F, 24F), _sectionStyle,
            palette.Text);
        RectangleF equipment = GetEquipmentBounds(Bounds);
        for (int slot = 0; slot < 4; slot++)
            renderer.Text(_language.CompanionEquipmentSlotName((CompanionEquipmentSlot)slot),
                new RectangleF(equipment.Left + slot * EquipmentCellSize, equipment.Bottom + 2F,
                    EquipmentCellSize, 18F), _smallStyle, palette.MutedText);
        renderer.Text(_language.CompanionAutoFeedHelp,
            new RectangleF(panel.Left + 12F, equipment.Bottom + 26F, panel.Width - 24F, 48F),
            _smallStyle, palette.MutedText);
        renderer.Text(_language.CompanionBag,
            new RectangleF(panel.Left + 12F, panel.Top + 164F, panel.Width - 24F, 24F), _sectionStyle,
            palette.Text);
        renderer.Text($"{_inventory.CompanionBag.Count:N0} / {_inventory.CompanionBagCapacity:N0}",
            new RectangleF(panel.Left + 12F, panel.Top + 190F, panel.Width - 24F, 22F), _smallStyle,
            palette.MutedText);
        renderer.Text(_language.CompanionBagHelp,
            new RectangleF(panel.Left + 12F, GetBagBounds(Bounds).Bottom + 16F, panel.Width - 24F,
                60F), _smallStyle, palette.MutedText);
    }

    /// <summary>
    /// Draws the reroll view for the detail companion, using only the report for this companion and
    /// tab. It covers the back button, level tabs, mode buttons, current and new bonus cards,
    /// target inputs, a status line, context buttons and elixir and usage counts. It returns
    /// without drawing if the companion is gone.
    /// </summary>
    private void DrawRerollDetails(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        CompanionStateMessage state)
    {
        if (state.OwnedCompanions.Cast<CompanionInstanceEntry?>()
                .FirstOrDefault(entry => entry!.Value.Id == _detailCompanionId) is not { } instance)
            return;
        bool equipped = state.EquippedCompanionId == instance.Id;
        CompanionRerollStateMessage? rerollState = RerollReport;
        bool pendingResult = rerollState is { } pending &&
                             CompanionRerollRules.HasPendingResult(pending.Progress);
        bool busy = RerollBusy;
        DrawButton(renderer, palette,
            new RectangleF(panel.Left + PanelInset, panel.Top + 8F, 72F, 26F), $"‹ {_language.Back}",
            CompanionAction.CloseReroll, instance.Id, true);
        renderer.Text($"{instance.Name} · {_language.CompanionLevel} {instance.Level}",
            new RectangleF(panel.Left + 100F, panel.Top + 9F, panel.Width - 112F, 24F),
            _sectionStyle, palette.Text);
        renderer.Text(_language.CompanionChooseBonusLevel,
            new RectangleF(panel.Left + 16F, panel.Top + 48F, panel.Width - 32F, 24F), _bodyStyle,
            palette.MutedText);
        // Four equal tabs share panel width minus 20 for insets and 18 for three 6-unit gaps. A
        // tab is enabled when the companion is equipped, has reached that level and nothing is
        // busy.
        int[] levels = [3, 5, 7, 10];
        float tabWidth = (panel.Width - 20F - 18F) / 4F;
        for (int index = 0; index < levels.Length; index++)
        {
            int level = levels[index];
            RectangleF bounds = new(panel.Left + PanelInset + index * (tabWidth + 6F),
                panel.Top + 74F, tabWidth, 30F);
            DrawButton(renderer, palette, bounds, $"{_language.CompanionLevel} {level}",
                CompanionAction.RerollLevel, level,
                equipped && instance.Level >= level && !busy, level == _rerollLevel);
        }

        // The current bonus comes from the instance for the selected tab, then is replaced by the
        // report's current value when a matching report exists.
        Stats bonus = _rerollLevel switch
        {
            3 => instance.Level3Bonus,
            5 => instance.Level5Bonus,
            7 => instance.Level7Bonus,
            10 => instance.Level10Bonus,
            _ => new Stats(Array.Empty<ItemStat>())
        };
        if (rerollState is { } state2)
            bonus = state2.Current;
        DrawButton(renderer, palette,
            new RectangleF(panel.Left + 12F, panel.Top + 112F, 156F, 32F),
            _language.CompanionManualReroll, CompanionAction.ManualMode, instance.Id, !busy,
            !_automatic);
        DrawButton(renderer, palette,
            new RectangleF(panel.Left + 176F, panel.Top + 112F, 156F, 32F),
            _language.CompanionAutomaticReroll, CompanionAction.AutomaticMode, instance.Id, !busy,
            _automatic);
        renderer.Text(
            _automatic ? _language.CompanionAutomaticBehaviour : _language.CompanionManualBehaviour,
            new RectangleF(panel.Left + 348F, panel.Top + 112F, panel.Width - 360F, 38F), _smallStyle,
            AcceptedBonusColour);
        float cardWidth = (panel.Width - 36F) / 2F;
        // The new-bonus card shows a value only when the report holds a positive new amount;
        // otherwise it shows a dash.
        string newBonus = rerollState is { Progress.NewAmount: > 0 } state3
            ? FormatBonus(
                new Stats([new ItemStat(state3.Progress.NewStat, state3.Progress.NewAmount)]))
            : "—";
        Color4 bonusColour = palette.MutedText;
        string outcome = _language.CompanionRerollNoRoll;
        if (rerollState is { Progress.NewAmount: > 0 } state4)
        {
            // In automatic mode the roll counts as kept when it hit the target stat and the
            // current bonus already holds that amount. In manual mode the rules decide whether it
            // would be accepted.
            bool willAccept = state4.Progress.Automatic
                ? state4.Progress.NewStat == state4.Progress.Target &&
                  bonus[state4.Progress.NewStat] == state4.Progress.NewAmount
                : CompanionRerollRules.CanAccept(bonus, state4.Progress.NewStat,
                    state4.Progress.NewAmount);
            bonusColour = willAccept ? AcceptedBonusColour : DiscardedBonusColour;
            outcome = state4.Progress.Automatic
                ? willAccept ? _language.CompanionRerollAutoApplied :
                _language.CompanionRerollAutoDiscarded
                : willAccept ? _language.CompanionRerollPending :
                _language.CompanionRerollCurrentBetter;
        }

        DrawRerollBonus(renderer, palette,
            new RectangleF(panel.Left + 12F, panel.Top + 162F, cardWidth, 100F),
            _language.CompanionCurrentBonus, FormatBonus(bonus),
            _automatic ? _language.CompanionAutoCurrentHint : _language.CompanionManualBehaviour, palette.Text);
        DrawRerollBonus(renderer, palette,
            new RectangleF(panel.Left + 24F + cardWidth, panel.Top + 162F, cardWidth, 100F),
            _language.CompanionNewBonus, newBonus, outcome, bonusColour);
        RectangleF targetPanel = GetRerollTargetBounds(panel);
        DrawPanel(renderer, targetPanel, palette);
        renderer.Text(_automatic ? _language.CompanionAutoTarget : _language.CompanionManualTitle,
            new RectangleF(targetPanel.Left + 16F, targetPanel.Top + PanelInset,
                targetPanel.Width - HeaderHeight, 24F), _sectionStyle, palette.MutedText);
        if (_automatic)
        {
            renderer.Text(_language.CompanionRerollTarget,
                new RectangleF(_targetInput.Bounds.Left, targetPanel.Top + 32F,
                    _targetInput.Bounds.Width, 20F),
                _smallStyle, palette.Text);
            renderer.Text(_language.CompanionRerollMinimum,
                new RectangleF(_minimumInput.Bounds.Left, targetPanel.Top + 32F,
                    _minimumInput.Bounds.Width, 20F),
                _smallStyle, palette.Text);
            _targetInput.Draw(renderer, _buttonStyle, palette);
            _minimumInput.Draw(renderer, busy ? palette with { Text = palette.MutedText } : palette);
            if (_minimumInput.TryGetCaret(out RectangleF caret))
                renderer.Fill(caret, palette.Text);
            renderer.Text(_language.CompanionTargetRange(GetTargetMaximum()),
                new RectangleF(targetPanel.Left + 16F, targetPanel.Top + 92F,
                    targetPanel.Width - HeaderHeight, 26F), _smallStyle, palette.MutedText);
        }
        else
            renderer.Text(_language.CompanionManualHelp,
                new RectangleF(targetPanel.Left + 16F, targetPanel.Top + 44F,
                    targetPanel.Width - HeaderHeight, 74F), _bodyStyle, palette.Text);
        // In automatic mode the minimum must fall in 1 to the target's maximum. Rolling needs the
        // equipped companion at this level, at least one matching elixir and an existing bonus.
        // Starting needs, only in automatic mode, a valid minimum that CanAccept allows against
        // the current bonus.
        bool targetValid = Minimum >= 1 && Minimum <= GetTargetMaximum();
        bool canRoll = equipped && instance.Level >= _rerollLevel &&
                       rerollState is { Elixirs: > 0 } && bonus.Entries.Count > 0;
        bool canStart = !_automatic || targetValid && bonus.Entries.Count > 0 &&
            CompanionRerollRules.CanAccept(bonus, Target, Minimum);
        // A set _status always wins. Otherwise the first true condition in this chain picks the
        // line, so reordering it changes which message a player sees.
        string status = _status ??
                        (!equipped
                            ? _language.CompanionRerollUnavailable
                            : pendingResult
                                ? _language.CompanionRerollPending
                                : rerollState is not { } current
                                    ? _language.CompanionRerollLoading
                                    : current.Running
                                        ? _language.CompanionRerollRunning
                                        : current.Progress.Status == CompanionRerollStatus.Paused
                                            ? _language.CompanionRerollPaused
                                            : current.Progress is
                                              { Automatic: true, Status: CompanionRerollStatus.Complete }
                                                ? _language.CompanionRerollComplete
                                                : _automatic && !targetValid
                                                    ? _language.CompanionTargetRange(GetTargetMaximum())
                                                    : !canStart
                                                        ? _language.CompanionRerollInvalidTarget
                                                        : current.Progress.Status ==
                                                          CompanionRerollStatus.Stopped
                                                            ? _language.CompanionRerollStopped
                                                            : current.Elixirs == 0
                                                                ? _language.CompanionRerollNoElixir
                                                                : _language.CompanionRerollReady);
        renderer.Text(status,
            new RectangleF(panel.Left + 16F, panel.Top + 414F, panel.Width - HeaderHeight,
                HeaderHeight), _bodyStyle, palette.Text);
        // The two action slots are at the right edge: "third" at the far right and "second" 244
        // units to its left.
        RectangleF third =
            new(panel.Right - 244F, panel.Top + 450F, 232F, HeaderHeight);
        RectangleF second = new(third.Left - 244F, third.Top, 232F, HeaderHeight);
        // The button set follows the report state: keep new or keep current while a choice is
        // pending, stop while running, resume or stop for a paused automatic roll. A stopped
        // automatic roll gets resume-last and new. The default is a start or single-roll button.
        if (pendingResult)
        {
            bool canAccept = CompanionRerollRules.CanAccept(bonus,
                rerollState!.Value.Progress.NewStat, rerollState.Value.Progress.NewAmount);
            DrawButton(renderer, palette with { Text = AcceptedBonusColour }, third,
                _language.CompanionKeepNew,
                CompanionAction.Accept, instance.Id, canAccept);
            DrawButton(renderer, palette, second,
                _language.CompanionKeepCurrent,
                CompanionAction.Decline, instance.Id, true);
        }
        else if (rerollState is { Running: true })
            DrawButton(renderer, palette, third, _language.CompanionRerollStop,
                CompanionAction.Stop, instance.Id, true);
        else if (rerollState is
                 {
                     Progress.Automatic: true, Progress.Status: CompanionRerollStatus.Paused
                 })
        {
            DrawButton(renderer, palette, third, _language.CompanionRerollResume,
                CompanionAction.Resume, instance.Id, canRoll);
            DrawButton(renderer, palette, second, _language.CompanionRerollStop,
                CompanionAction.Stop, instance.Id, equipped);
        }
        else if (rerollState is
                 {
                     Progress.Automatic: true, Progress.Status: CompanionRerollStatus.Stopped
                 } stopped)
        {
            // Resuming a stopped automatic roll is allowed only with the same target and minimum
            // that the roll stopped with.
            DrawButton(renderer, palette, second, _language.CompanionRerollResumeLast,
                CompanionAction.Resume, instance.Id,
                canRoll && _automatic && Target == stopped.Progress.Target &&
                Minimum == stopped.Progress.Minimum);
            DrawButton(renderer, palette, third, _language.CompanionRerollNew,
                _automatic ? CompanionAction.Start : CompanionAction.Roll, instance.Id,
                canRoll && canStart);
        }
        else
        {
            DrawButton(renderer, palette, third, _automatic ? _language.CompanionRerollStart :
                _language.CompanionRerollOnce,
                _automatic ? CompanionAction.Start : CompanionAction.Roll, instance.Id,
                canRoll && canStart);
        }

        // Both counts show 0 until a matching report arrives.
        renderer.Text(
            $"{_language.CompanionMatchingElixirs}: {rerollState?.Elixirs ?? 0}    {_language.CompanionRerollsUsed}: {rerollState?.Progress.Used ?? 0}",
            new RectangleF(panel.Left + 16F, panel.Top + 488F, panel.Width - HeaderHeight, 22F),
            _bodyStyle,
            palette.Text);
        renderer.Text(_language.CompanionRerollCost,
            new RectangleF(panel.Left + 16F, panel.Top + 514F, panel.Width - HeaderHeight, 22F),
            _smallStyle,
            palette.MutedText);
        // The target drop-down is drawn last so its list overlays the buttons below it.
        if (_automatic)
            _targetInput.DrawDropDown(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// The target panel lies 274 below the content top. Draw uses the same rectangle to place the
    /// target combo and minimum box, so they line up with the panel drawn here.
    /// </summary>
    private static RectangleF GetRerollTargetBounds(RectangleF panel) =>
        new(panel.Left + 12F, panel.Top + 274F, panel.Width - 24F, 130F);

    private void DrawRerollBonus(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds,
        string title, string bonus, string hint, Color4 bonusColour)
    {
        DrawPanel(renderer, bounds, palette);
        renderer.Text(title,
            new RectangleF(bounds.Left + 16F, bounds.Top + PanelInset, bounds.Width - 32F, 22F), _sectionStyle,
            palette.MutedText);
        renderer.Text(bonus, new RectangleF(bounds.Left + 16F, bounds.Top + 36F, bounds.Width - 32F, 34F),
            _bonusStyle, bonusColour);
        renderer.Text(hint,
            new RectangleF(bounds.Left + 16F, bounds.Top + 78F, bounds.Width - 32F, 24F), _smallStyle,
            palette.MutedText);
    }

    /// <summary>
    /// Only the first stat entry is shown; an empty bonus shows a dash.
    /// </summary>
    private string FormatBonus(Stats bonus) => bonus.Entries.Count == 0
        ? "—"
        : _language.StatName(bonus.Entries[0].Type) + " " +
          InterfaceLanguage.FormatStatModifier(bonus.Entries[0].Type, bonus.Entries[0].Amount);

    /// <summary>
    /// Does nothing without a detail companion, and drops Start while the minimum is out of range.
    /// The revision is taken from the last report only when it is for this companion, otherwise 0.
    /// Other actions send the minimum clamped, so a blank box, read as 0, goes out as 1.
    /// </summary>
    private void QueueReroll(CompanionRerollAction action)
    {
        if (_detailCompanionId is not { } companionId)
            return;
        int minimum = Minimum;
        if (action == CompanionRerollAction.Start &&
            (minimum < 1 || minimum > GetTargetMaximum()))
            return;
        _pendingReroll = new CompanionRerollRequestMessage(companionId,
            _rerollState is { } state && state.CompanionId == companionId
                ? state.Progress.Revision
                : 0, action, _rerollLevel, Target, Math.Clamp(minimum, 1, GetTargetMaximum()));
    }

    /// <summary>
    /// Shows only the bonus options for the current level tab with localized names, then re-clamps
    /// the minimum for the new selection.
    /// </summary>
    private void RefreshTargetOptions()
    {
        _targetInput.SetOptions(CompanionBonusRules.Options.Where(
                option => option.Level == _rerollLevel)
            .Select(option => new UiComboOption<StatType>(option.Stat, _language.StatName(option.Stat)))
            .ToArray());
        ClampMinimum();
    }

    /// <summary>
    /// First throws if the current level has no option for the selected target, so Target must
    /// always name an option of this level.
    /// </summary>
    private int GetTargetMaximum() => CompanionBonusRules.Options
        .First(option => option.Level == _rerollLevel && option.Stat == Target).Maximum;

    /// <summary>
    /// Rewrites the minimum text into range: "abc" reads as 0 and becomes "1", and "25" with a
    /// maximum of 12 becomes "12".
    /// </summary>
    private void ClampMinimum()
    {
        _minimumEditor.SetText(Math.Clamp(Minimum, 1, GetTargetMaximum())
            .ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Draws a divider and one bonus row. A row without a bonus shows a dash once the companion has
    /// reached that level, otherwise the locked text. Single expects the detail companion in the
    /// state, which holds because DrawDetails calls this only after finding it.
    /// </summary>
    private void DrawBonus(UiRasterizer renderer, InterfacePalette palette, RectangleF panel,
        int level, Stats bonus, float top)
    {
        ItemStat? entry = bonus.Entries.Count > 0 ? bonus.Entries[0] : null;
        renderer.Line(new PointF(panel.Left + 12F, panel.Top + top),
            new PointF(panel.Right - 12F, panel.Top + top), palette.FieldBorder, 1F);
        renderer.Text($"{_language.CompanionLevel} {level}",
            new RectangleF(panel.Left + 16F, panel.Top + top, 100F, 20F), _smallStyle,
            palette.Text);
        int currentLevel = _state!.Value.OwnedCompanions.Single(companion => companion.Id == _detailCompanionId).Level;
        string value = entry is null
            ? currentLevel >= level ? "—" : _language.CompanionLocked
            : InterfaceLanguage.FormatStatModifier(entry.Value.Type, entry.Value.Amount) + " " +
              _language.StatName(entry.Value.Type);
        renderer.Text(value, new RectangleF(panel.Left + 120F, panel.Top + top, panel.Width - 132F, 20F),
            _smallStyle, entry is null ? palette.MutedText : palette.Text);
    }

    /// <summary>
    /// Turns the companion equipment item in a slot into grid data, or returns null for an empty
    /// slot.
    /// </summary>
    private ItemGridItem? GetEquipmentItem(int slot) =>
        _inventory.TryGetCompanionEquipment(slot, out var item)
            ? new ItemGridItem(item.Id, _inventory.GetDefinition(item.ItemDefinitionId),
                item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats,
                item.IsLocked, item.Progress)
            : null;

    /// <summary>
    /// Does the same for a companion bag slot.
    /// </summary>
    private ItemGridItem? GetBagItem(int slot) =>
        _inventory.TryGetCompanionBag(slot, out var item)
            ? new ItemGridItem(item.Id, _inventory.GetDefinition(item.ItemDefinitionId),
                item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats,
                item.IsLocked, item.Progress)
            : null;

    /// <summary>
    /// Disabled buttons register no hit area, so clicks on them fall through to a window drag.
    /// Adopt and ApplyAppearance buttons are always drawn with the selected surface.
    /// </summary>
    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds,
        string text, CompanionAction action, long companionId, bool enabled, bool selected = false)
    {
        HitArea? area = enabled ? AddHitArea(bounds, action, companionId) : null;
        bool hovered = area is { } value && _hovered == value;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled,
            selected || action is CompanionAction.Adopt or CompanionAction.ApplyAppearance,
            hovered);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    /// <summary>
    /// Stores the rectangle relative to the window, matching FindHitArea and the cached foreground.
    /// </summary>
    private HitArea AddHitArea(RectangleF bounds, CompanionAction action, long companionId)
    {
        HitArea area = new(
            new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width,
                bounds.Height), action, companionId);
        _hitAreas.Add(area);
        return area;
    }

    /// <summary>
    /// Converts the point to window-relative coordinates and returns the first area in drawing
    /// order that contains it.
    /// </summary>
    private HitArea? FindHitArea(PointF point)
    {
        PointF local = new(point.X - Bounds.Left, point.Y - Bounds.Top);
        return _hitAreas.Cast<HitArea?>().FirstOrDefault(
            value => value!.Value.LocalBounds.Contains(local));
    }

    /// <summary>
    /// Scrolls just enough to bring the detail companion into the 7-row window. With offset 0 and
    /// the companion at index 9, the offset becomes 9 - 7 + 1 = 3.
    /// </summary>
    private void EnsureSelectionVisible()
    {
        if (_state is not { } state || _detailCompanionId is not { } companionId)
            return;
        int selectedIndex = state.OwnedCompanions.ToList()
            .FindIndex(entry => entry.Id == companionId);
        if (selectedIndex < _scrollOffset)
            _scrollOffset = selectedIndex;
        else if (selectedIndex >= _scrollOffset + 7)
            _scrollOffset = selectedIndex - 7 + 1;
    }

    /// <summary>
    /// Rebuilds the appearance choices, each labelled as current, owned or locked for the detail
    /// companion, and selects the previewed id. First throws if that companion is missing from the
    /// snapshot. With a single definition the combo is disabled because there is nothing to switch
    /// to.
    /// </summary>
    private void RefreshAppearanceOptions()
    {
        if (_state is not { } state || _detailCompanionId is not { } companionId ||
            state.Companions.Count == 0)
        {
            _appearanceInput.IsEnabled = false;
            return;
        }

        long current = state.OwnedCompanions.First(entry => entry.Id == companionId)
            .AppearanceDefinitionId;
        _appearanceInput.SetOptions(state.Companions.Select(entry =>
            {
                CompanionDefinition definition = entry.Definition;
                return new UiComboOption<long>(definition.Id,
                    $"{definition.Name} ({(definition.Profile == MirProfile.Mir2 ? "Mir 2" : "Mir 3")}) · {(definition.Id == current ? _language.CompanionCurrentAppearance : entry.Unlocked ? _language.CompanionOwned : _language.CompanionLocked)}");
            })
            .ToArray());
        _appearanceInput.SetSelected(_detailAppearanceId!.Value);
        _appearanceInput.IsEnabled = state.Companions.Count > 1;
    }

    /// <summary>
    /// Returns true when the press belongs to the active combo, either on it or anywhere while it
    /// is open, in which case a press outside just closes it. In the reroll view this applies only
    /// in automatic mode, and a new target re-clamps the minimum. Picking an appearance only
    /// changes the preview; applying it needs the action button.
    /// </summary>
    private bool HandleSelectorClick(PointF point)
    {
        if (_rerollOpen)
        {
            if (!_automatic ||
                !_targetInput.IsExpanded && !_targetInput.Contains(point)) return false;
            if (_targetInput.Contains(point))
            {
                if (_targetInput.Click(point))
                    ClampMinimum();
            }
            else
                _targetInput.Collapse();
        }
        else
        {
            if (!_appearanceInput.IsExpanded && !_appearanceInput.Contains(point))
                return false;

            if (_appearanceInput.Contains(point))
            {
                if (_appearanceInput.Click(point))
                    _detailAppearanceId = _appearanceInput.Selected;
            }
            else _appearanceInput.Collapse();

            _bagGrid.ResetHover();
            _equipmentGrid.ResetHover();
        }

        DefocusText();
        _status = null;
        UiButtonFeedback.Play();
        _foregroundCache.Invalidate();
        return true;
    }

    private static RectangleF GetListBounds(RectangleF content) => new(content.Left, content.Top,
        ListWidth, content.Height);

    /// <summary>
    /// The detail column fills what is left between the list and the bag column: content width
    /// minus 210, 344 and 24.
    /// </summary>
    private static RectangleF GetDetailBounds(RectangleF content) => new(
        content.Left + ListWidth + PanelGap, content.Top,
        content.Width - ListWidth - BagPanelWidth - 24F, content.Height);

    /// <summary>
    /// The bag panel hangs off the window's right edge, 46 below the top (34 title plus 12 gap),
    /// and is 58 shorter than the window.
    /// </summary>
    private static RectangleF GetBagPanelBounds(RectangleF bounds) => new(
        bounds.Right - Inset - BagPanelWidth, bounds.Top + 34F + PanelGap, BagPanelWidth,
        bounds.Height - 34F - 24F);

    /// <summary>
    /// The 320 × 200 bag grid is centred in the bag panel and starts 216 below its top, under the
    /// equipment section and the bag heading.
    /// </summary>
    private static RectangleF GetBagBounds(RectangleF bounds)
    {
        RectangleF panel = GetBagPanelBounds(bounds);
        return new RectangleF(panel.Left + (panel.Width - BagColumns * BagCellSize) / 2F,
            panel.Top + 216F, BagColumns * BagCellSize, BagRows * BagCellSize);
    }

    /// <summary>
    /// The four equipment cells, 160 wide in total, are centred 44 below the bag panel top, which
    /// puts them (344 - 160) / 2 = 92 in from the panel's left.
    /// </summary>
    private static RectangleF GetEquipmentBounds(RectangleF bounds)
    {
        RectangleF panel = GetBagPanelBounds(bounds);
        return new RectangleF(panel.Left + (panel.Width - 4F * EquipmentCellSize) / 2F, panel.Top + 44F,
            4F * EquipmentCellSize, EquipmentCellSize);
    }

    /// <summary>
    /// A translucent dark fill with a thin border, used for every panel and bonus card.
    /// </summary>
    private static void DrawPanel(UiRasterizer renderer, RectangleF bounds,
        InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 1F, new Color4(0F, 0F, 0F, 0.18F));
        renderer.OutlineRounded(bounds, 1F, palette.FieldBorder, 1F);
    }

    /// <summary>
    /// Creates the name, section, body, small and button styles in the language's locale and
    /// reading direction. Only the button style centres its text.
    /// </summary>
    private static (UiTextStyle Name, UiTextStyle Section, UiTextStyle Body, UiTextStyle Small,
        UiTextStyle Button
        ) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (
            renderer.CreateTextStyle(language.Locale, 20F, TextAlignment.Leading,
                language.ReadingDirection, ParagraphAlignment.Center,
                FontWeight.Normal, "Georgia"),
            renderer.CreateTextStyle(language.Locale, 14F, TextAlignment.Leading,
                language.ReadingDirection, ParagraphAlignment.Center,
                FontWeight.Normal, "Georgia"),
            renderer.CreateTextStyle(language.Locale, 13F, TextAlignment.Leading,
                language.ReadingDirection, ParagraphAlignment.Center,
                FontWeight.Normal, "Georgia"),
            renderer.CreateTextStyle(language.Locale, 11F, TextAlignment.Leading,
                language.ReadingDirection, ParagraphAlignment.Center,
                FontWeight.Normal, "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 12F, TextAlignment.Center,
                language.ReadingDirection, ParagraphAlignment.Center,
                FontWeight.Normal, "Georgia"));

    /// <summary>
    /// Disposes all seven styles, including the title and bonus styles that are created outside
    /// CreateStyles.
    /// </summary>
    private void DisposeStyles()
    {
        _titleStyle.Dispose();
        _bonusStyle.Dispose();
        _buttonStyle.Dispose();
        _smallStyle.Dispose();
        _bodyStyle.Dispose();
        _sectionStyle.Dispose();
        _nameStyle.Dispose();
    }

    /// <summary>
    /// Cancels interaction, then releases the text boxes, styles and both caches that this window
    /// owns.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        _nameInput.Dispose();
        _minimumInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    /// <summary>
    /// The actions a hit area can trigger; every member has a case in OnLeftPointerDown.
    /// </summary>
    private enum CompanionAction
    {
        SelectRow,
        Unlock,
        Select,
        Clear,
        Adopt,
        ApplyAppearance,
        OpenReroll,
        CloseReroll,
        RerollLevel,
        ManualMode,
        AutomaticMode,
        Roll,
        Start,
        Stop,
        Resume,
        Accept,
        Decline
    }

    /// <summary>
    /// CompanionId usually holds an owned instance id, but for Unlock and ApplyAppearance it holds
    /// a definition id and for RerollLevel the level number.
    /// </summary>
    private readonly record struct HitArea(RectangleF LocalBounds, CompanionAction Action,
        long CompanionId);
}
