/*
 * Runs the character window, which has three tabs. The Character tab shows a paper doll with
 * equipment slots, the Stats tab shows the user's stats and an element table, and the Hermit tab
 * shows hermit stats and a reroll button. Drawing is layered: the window skin, then a cached
 * background, then the paper doll and icons drawn straight to the device, then a cached foreground
 * with text and slot overlays. Pointer handlers turn clicks into pending requests (slot click,
 * quick move, lock toggle, reroll open). The owner collects these through the Take methods, and
 * each Take returns a request once and then clears it.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using CombatElement = PrivoRa.Shared.World.CombatElement;

namespace PrivoRa.Client.World;

/// <summary>
/// Character, Stats and Hermit tabbed window. The paper-doll stays bound to the same
/// UserObject and CharacterInventory, so equipment swaps appear immediately.
/// </summary>
internal sealed class EquipmentWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Layout offsets in window pixels. PreviewTop and TabTop are measured from the window top,
    /// while ElementTableTop and HermitElementTableTop are measured from the top of the content
    /// rectangle returned by GetPreviewBounds.
    /// </summary>
    private const float ContentInset = 14F;
    private const float TabTop = 42F;
    private const float PreviewTop = 78F;
    private const float CompactStatRowHeight = 20F;
    private const float StatGroupGap = 6F;
    /// <summary>
    /// Chosen to sit below the last Stats row: rows start at 6, 32, 52, 72, 98, 118 and 144, and
    /// the last one ends at 164 (144 + 20), so the table rule at 168 leaves a 4px gap.
    /// </summary>
    private const float ElementTableTop = 168F;
    private const float ElementTableHeaderHeight = 22F;
    private const float ElementTableRowHeight = 24F;
    /// <summary>
    /// The element name text starts 29px into the row and is 83px wide, so it ends exactly at this
    /// width (29 + 83 = 112). That leaves the first 29px for the icon drawn by DrawElementIcons.
    /// </summary>
    private const float ElementNameColumnWidth = 112F;
    /// <summary>
    /// The Hermit rows start at 48, 74, 94 and 114, and the last one ends at 134 (114 + 20), so the
    /// table starts 6px below it.
    /// </summary>
    private const float HermitElementTableTop = 140F;

    /// <summary>
    /// Passed to the base constructor in more than one position, so the window is laid out at this
    /// fixed size.
    /// </summary>
    internal const float WindowWidth = 323F;
    internal const float WindowHeight = 457F;

    private enum HermitControlAction
    {
        OpenReroll
    }

    private enum CharacterWindowTab
    {
        Character,
        Stats,
        Hermit
    }

    /// <summary>
    /// Read every time the window draws and on every hit test, so equipment changes appear after
    /// the affected cache is invalidated or on the next device draw of the icons.
    /// </summary>
    private readonly CharacterInventory _inventory;
    private readonly UserObject _user;
    private readonly ItemTextureCatalog _textures;
    private readonly EquipmentPaperDoll _paperDoll;
    private readonly ElementStatIconCatalog _elementIcons;
    /// <summary>
    /// When true, the window still renders but creates no item click, move, lock or reroll
    /// requests, and the reroll button is neither drawn nor enabled.
    /// </summary>
    private readonly bool _readOnly;
    private readonly MirProfile _profile;
    /// <summary>
    /// Built once from the profile and gender; each placement ties an EquipmentSlot to a cell
    /// position and an optional back image index.
    /// </summary>
    private readonly EquipmentSlotPlacement[] _placements;
    private readonly UiTabControl<CharacterWindowTab> _tabs;
    private readonly UiButton<HermitControlAction> _hermitRerollButton;
    /// <summary>
    /// The background cache holds the heading, title, portrait well and empty cell backgrounds,
    /// which change only with the tab or the language. The foreground cache holds everything that
    /// changes with hover, selection or stats.
    /// </summary>
    private readonly UiTextureCache _background = new();
    private readonly UiTextureCache _foreground = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _closeStyle;
    private UiTextStyle _tabStyle;
    private UiTextStyle _statLabelStyle;
    private UiTextStyle _statValueStyle;
    /// <summary>
    /// Set from pointer movement on the Character tab only, and reset to None when the tab changes
    /// or the window closes.
    /// </summary>
    private EquipmentSlot _hoveredSlot;
    /// <summary>
    /// These three values are supplied from outside through SetItemInteraction and only affect the
    /// selection and pending overlays drawn in the foreground.
    /// </summary>
    private long? _selectedItemId;
    private long? _pendingItemId;
    private EquipmentSlot? _pendingDestinationSlot;
    /// <summary>
    /// True between a left press on the reroll button and the following release.
    /// _pendingHermitReroll is the result waiting to be read by TakeHermitRerollOpen.
    /// </summary>
    private bool _pressedHermitReroll;
    private bool _pendingHermitReroll;

    /// <summary>
    /// These three arrays are parallel: index i in Elements matches index i in ElementAttackStats
    /// and ElementResistanceStats, so any reorder or addition must be made in all three.
    /// </summary>
    private static readonly CombatElement[] Elements =
    [
        CombatElement.Fire, CombatElement.Ice, CombatElement.Lightning,
        CombatElement.Wind, CombatElement.Holy, CombatElement.Dark,
        CombatElement.Phantom
    ];

    private static readonly StatType[] ElementAttackStats =
    [
        StatType.FireAttack, StatType.IceAttack, StatType.LightningAttack,
        StatType.WindAttack, StatType.HolyAttack, StatType.DarkAttack,
        StatType.PhantomAttack
    ];

    private static readonly StatType[] ElementResistanceStats =
    [
        StatType.FireResistance, StatType.IceResistance, StatType.LightningResistance,
        StatType.WindResistance, StatType.HolyResistance, StatType.DarkResistance,
        StatType.PhantomResistance
    ];

    /// <summary>
    /// Dims the placeholder back image that DrawIcons shows in an empty slot, so it reads
    /// differently from a real item.
    /// </summary>
    private static readonly Color4 EmptySlotImageTint =
        new(0.294117647058824F, 0.294117647058824F, 0.294117647058824F, 1F);

    /// <summary>
    /// An element icon gets the inactive tint when its attack (and, where shown, its resistance) is
    /// zero, and full brightness otherwise.
    /// </summary>
    private static readonly Color4 InactiveElementTint = new(0.24F, 0.24F, 0.24F, 1F);
    private static readonly Color4 ActiveElementTint = new(1F, 1F, 1F, 1F);
    private static readonly Color4 ElementAttackColour = new(0F, 0.75F, 1F, 1F);
    private static readonly Color4 ElementResistanceColour = new(0.35F, 0.9F, 0.4F, 1F);
    /// <summary>
    /// Resistance values are split by sign: a positive value goes to the advantage column in green,
    /// and a negative one goes to the disadvantage column in red.
    /// </summary>
    private static readonly Color4 ElementVulnerabilityColour = new(0.8F, 0.36F, 0.36F, 1F);

    public EquipmentWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        UserObject user,
        CharacterInventory inventory,
        ItemTextureCatalog textures,
        EquipmentPaperDoll paperDoll,
        ElementStatIconCatalog elementIcons,
        UiWindowLayout? layout,
        MirProfile profile,
        CharacterGender gender,
        bool readOnly)
        : base(WindowWidth, WindowHeight, 34F, WindowWidth, WindowHeight, WindowWidth, WindowHeight, layout)
    {
        _language = language;
        _user = user;
        _inventory = inventory;
        _textures = textures;
        _paperDoll = paperDoll;
        _elementIcons = elementIcons;
        _readOnly = readOnly;
        _profile = profile;
        // Text styles are created last; they are native resources later released by DisposeStyles.
        _placements = EquipmentSlotLayout.Create(profile, gender);
        _tabs = new UiTabControl<CharacterWindowTab>(
            WindowWidth - ContentInset * 2F,
            new UiTab<CharacterWindowTab>(CharacterWindowTab.Character, language.CharacterTitle),
            new UiTab<CharacterWindowTab>(CharacterWindowTab.Stats, language.StatsTitle),
            new UiTab<CharacterWindowTab>(CharacterWindowTab.Hermit, language.HermitTitle));
        _hermitRerollButton = new UiButton<HermitControlAction>(WindowWidth - ContentInset * 2F, 28F,
            language.HermitAutoReroll, HermitControlAction.OpenReroll);
        (_titleStyle, _closeStyle, _tabStyle, _statLabelStyle, _statValueStyle) = CreateStyles(renderer, language);
    }

    /// <summary>
    /// Passed straight to the paper doll, which draws outside the caches, so no invalidation is
    /// needed here.
    /// </summary>
    public void UpdateHair(int hair, int colour) => _paperDoll.UpdateHair(hair, colour);

    /// <summary>
    /// Gives null unless the window is open, the Character tab is active, a slot is hovered and
    /// that slot holds an item. Other tabs always give null.
    /// </summary>
    public EquipmentItemSnapshot? HoveredItem
        => IsOpen && (CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Character
            && _hoveredSlot != EquipmentSlot.None
            && _inventory.TryGetEquipment(_hoveredSlot, out EquipmentItemSnapshot item) ? item : null;

    public EquipmentSlot? PendingItemClick { get; private set; }
    public ItemMoveRequestMessage? PendingItemMove { get; private set; }
    public ItemLockChangeMessage? PendingItemLockChange { get; private set; }

    /// <summary>
    /// Reads and clears the reroll request, so one release over the button opens the reroll view
    /// only once.
    /// </summary>
    public bool TakeHermitRerollOpen()
    {
        bool value = _pendingHermitReroll;
        _pendingHermitReroll = false;
        return value;
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        // The palette argument is replaced, so this window always draws with the Ametrine palette
        // whatever the caller passes.
        palette = InterfacePalette.Ametrine;
        // The window is arranged and the controls laid out before any drawing, so tab and button
        // positions match the current viewport.
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        ArrangeControls(bounds);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50F, false);
        // The cached background is drawn first, so the paper doll, icons and foreground overlays
        // that follow appear on top of the empty cell backgrounds.
        graphicsDevice.DrawUiCache(_background, bounds, viewport.Scale.Factor,
            renderer => DrawBackground(renderer, bounds, palette));
        if ((CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Character)
        {
            // The paper doll and item icons are drawn directly each frame rather than through a
            // cache.
            _paperDoll.Draw(viewport, GetPreviewBounds(bounds), _inventory);
            DrawIcons(graphicsDevice, viewport);
        }
        else
        {
            // Stats and Hermit share the icon column but use different stat sources and table
            // tops. Resistance is left out on Hermit, so there the icon tint depends only on
            // attack.
            bool hermitTab = (CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Hermit;
            DrawElementIcons(graphicsDevice, viewport, bounds,
                hermitTab ? _user.HermitStats : _user.Stats,
                hermitTab ? HermitElementTableTop : ElementTableTop,
                includeResistance: _tabs.Selected != CharacterWindowTab.Hermit);
        }
        // The foreground goes last so rarity borders, locks, selection, hover and pending marks
        // cover the icons below them.
        graphicsDevice.DrawUiCache(_foreground, bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, bounds, palette));
    }

    /// <summary>
    /// Only the foreground is cleared. Outside code calls this when drawn values such as stats or
    /// equipment change, since the cached text is otherwise reused.
    /// </summary>
    public void Invalidate() => _foreground.Invalidate();

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are built before the old ones are disposed, so if creation throws, the
        // window keeps its previous working styles.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _closeStyle, _tabStyle, _statLabelStyle, _statValueStyle) = styles;
        _language = language;
        _tabs.SetText(CharacterWindowTab.Character, language.CharacterTitle);
        _tabs.SetText(CharacterWindowTab.Stats, language.StatsTitle);
        _tabs.SetText(CharacterWindowTab.Hermit, language.HermitTitle);
        // Both caches are cleared because the title text lives in the background and the tab and
        // stat text live in the foreground.
        _background.Invalidate();
        _foreground.Invalidate();
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    protected override void InvalidateChrome() => _foreground.Invalidate();

    protected override void OnLeftPointerDown(PointF point)
    {
        // Controls are laid out again from the current bounds because the window may have moved
        // since the last draw, and the tab hit test depends on that layout.
        ArrangeControls(Bounds);
        if (_tabs.Contains(point))
        {
            CharacterWindowTab previous = (CharacterWindowTab)_tabs.Selected;
            _tabs.Select(point);
            // Hover, pending click and reroll press state belong to the old tab, so they are
            // cleared. Both caches are redrawn because the background also differs per tab.
            if (_tabs.Selected != previous)
            {
                ClearHermitInteractions();
                _hoveredSlot = EquipmentSlot.None;
                PendingItemClick = null;
                _background.Invalidate();
                _foreground.Invalidate();
            }
            return;
        }
        // On the Hermit tab a press outside the reroll button starts a window interaction, such as
        // dragging, instead.
        if ((CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Hermit)
        {
            if (!PressHermitControl(point))
                BeginWindowInteraction(point);
            return;
        }
        EquipmentSlot slot = GetSlot(point);
        // A press on a slot in read-only mode does nothing, not even a drag. A press outside all
        // slots starts a window interaction.
        if (!_readOnly && slot != EquipmentSlot.None)
            PendingItemClick = slot;
        else if (slot == EquipmentSlot.None)
            BeginWindowInteraction(point);
    }

    protected override void OnRightPointerDown(PointF point)
    {
        // A right click on an equipped item asks to move it into the character inventory. The
        // request is created only when the inventory reports a free quick-transfer slot number for
        // it.
        if (_readOnly || (CharacterWindowTab)_tabs.Selected != CharacterWindowTab.Character)
            return;

        EquipmentSlot slot = GetSlot(point);
        if (_inventory.TryGetEquipment(slot, out EquipmentItemSnapshot item)
            && _inventory.GetQuickTransferSlot(item.Id, ItemOwnerType.CharacterInventory) is int target)
        {
            PendingItemMove = new ItemMoveRequestMessage(item.Id, ItemOwnerType.CharacterInventory, target);
        }
    }

    protected override void OnMiddlePointerDown(PointF point)
    {
        // A middle click flips the item's lock: a locked item produces a request with false, an
        // unlocked one with true.
        if (_readOnly || (CharacterWindowTab)_tabs.Selected != CharacterWindowTab.Character)
            return;

        EquipmentSlot slot = GetSlot(point);
        if (_inventory.TryGetEquipment(slot, out EquipmentItemSnapshot item))
            PendingItemLockChange = new ItemLockChangeMessage(item.Id, !item.IsLocked);
    }

    protected override void OnPointerMove(PointF point)
    {
        ArrangeControls(Bounds);
        // The tabs report whether their hover state changed, and the foreground is only
        // invalidated then.
        if (_tabs.PointerMove(point))
            _foreground.Invalidate();
        if ((CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Hermit)
        {
            UpdateHermitHover(point);
            return;
        }
        EquipmentSlot slot = GetSlot(point);
        // The cache is invalidated only when the hovered slot changes, so moving within one cell
        // does not redraw.
        if (_hoveredSlot != slot)
        {
            _hoveredSlot = slot;
            _foreground.Invalidate();
        }
    }

    protected override void OnLeftPointerUp()
    {
        // Reroll fires on release only if the pointer is still over the button, so dragging off
        // before releasing cancels it. The press state is cleared either way.
        if (_pressedHermitReroll)
        {
            if (_hermitRerollButton.IsHovered)
            {
                _pendingHermitReroll = true;
                UiButtonFeedback.Play();
            }
            _pressedHermitReroll = false;
            _hermitRerollButton.IsPressed = false;
            _foreground.Invalidate();
        }
    }

    protected override void OnCancelInteraction()
    {
        // All unread requests and the reroll press are dropped, so nothing started before the
        // cancel is delivered afterwards.
        PendingItemClick = null;
        PendingItemMove = null;
        PendingItemLockChange = null;
        ClearHermitInteractions();
    }

    /// <summary>
    /// Like the other Take methods, this returns the stored request and clears it, so each request
    /// is read at most once.
    /// </summary>
    public EquipmentSlot? TakeItemClick()
    {
        EquipmentSlot? value = PendingItemClick;
        PendingItemClick = null;
        return value;
    }

    public ItemMoveRequestMessage? TakeItemMove()
    {
        ItemMoveRequestMessage? value = PendingItemMove;
        PendingItemMove = null;
        return value;
    }

    public ItemLockChangeMessage? TakeItemLockChange()
    {
        ItemLockChangeMessage? value = PendingItemLockChange;
        PendingItemLockChange = null;
        return value;
    }

    public void SetItemInteraction(long? selectedItemId, long? pendingItemId,
        EquipmentSlot? pendingDestinationSlot)
    {
        // Returns early when nothing changed, so calling this repeatedly with the same values
        // causes no foreground redraw.
        if (_selectedItemId == selectedItemId && _pendingItemId == pendingItemId
            && _pendingDestinationSlot == pendingDestinationSlot)
            return;
        _selectedItemId = selectedItemId;
        _pendingItemId = pendingItemId;
        _pendingDestinationSlot = pendingDestinationSlot;
        _foreground.Invalidate();
    }

    protected override void OnClosed()
    {
        _hoveredSlot = EquipmentSlot.None;
        CancelInteraction();
    }

    public void Dispose()
    {
        CancelInteraction();
        DisposeStyles();
        // Besides its own caches and styles, the window disposes the paper doll and element icon
        // catalog given to its constructor, so the caller must not use or dispose them after this.
        _elementIcons.Dispose();
        _paperDoll.Dispose();
        _foreground.Dispose();
        _background.Dispose();
    }

    private void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        // The heading and title are drawn on every tab, and the portrait well and cell backgrounds
        // only on the Character tab.
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(
            _language.CharacterTitle,
            UiWindowChrome.GetArtworkTitleBounds(Bounds, 52F),
            _titleStyle,
            palette.Text);
        if ((CharacterWindowTab)_tabs.Selected != CharacterWindowTab.Character)
            return;
        UiWindowChrome.DrawPortraitWell(renderer, GetPreviewBounds(bounds), palette);

        foreach (EquipmentSlotPlacement placement in _placements)
        {
            RectangleF cell = GetCellBounds(bounds, placement);
            ItemPresentation.DrawCellBackground(renderer, cell, palette);
        }
    }

    private void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        foreach (EquipmentSlotPlacement placement in _placements)
        {
            bool hasItem = _inventory.TryGetEquipment(placement.Slot,
                out EquipmentItemSnapshot item);
            // An empty slot with a negative back image index has no placeholder and is left blank.
            // A missing texture also skips the cell rather than failing.
            if (!hasItem && placement.BackImageIndex < 0)
                continue;
            if (!(hasItem
                    ? _textures.TryGet(_inventory.GetDefinition(item.ItemDefinitionId), out GraphicsTexture texture)
                    : _textures.TryGet(_profile, placement.BackImageIndex, out texture)))
            {
                continue;
            }

            RectangleF icon = ItemPresentation.GetCellIconBounds(
                GetCellBounds(Bounds, placement), texture.Width, texture.Height);
            // An equipped item is drawn at full colour; an empty slot shows its placeholder dimmed
            // with EmptySlotImageTint.
            if (hasItem)
                graphicsDevice.DrawTexture(texture, icon, viewport);
            else
                graphicsDevice.DrawTintedTexture(texture, icon, viewport,
                    TextureBlend.Alpha, EmptySlotImageTint);
        }
    }

    private void DrawElementIcons(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        RectangleF bounds,
        Stats stats,
        float tableTop,
        bool includeResistance)
    {
        // The rows are positioned with GetElementRowBounds, the same helper DrawElementTable uses,
        // so each icon lines up with its text row. The icon is centred vertically and inset 3px
        // from the row's left edge.
        RectangleF content = GetPreviewBounds(bounds);
        for (int i = 0; i < Elements.Length; i++)
        {
            if (!_elementIcons.TryGet(Elements[i], out GraphicsTexture icon))
                continue;
            RectangleF row = GetElementRowBounds(content, tableTop, i);
            RectangleF destination = new(row.Left + 3F,
                row.Top + (row.Height - icon.Height) / 2F, icon.Width, icon.Height);
            int attack = stats[ElementAttackStats[i]];
            // Without resistance the value is forced to 0, so only attack decides the tint.
            int value = includeResistance ? stats[ElementResistanceStats[i]] : 0;
            graphicsDevice.DrawTintedTexture(icon, destination, viewport,
                TextureBlend.Alpha, attack == 0 && value == 0
                    ? InactiveElementTint : ActiveElementTint);
        }
    }

    private void DrawForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle,
            palette, true);
        _tabs.Draw(renderer, _tabStyle, palette);
        if ((CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Stats)
        {
            DrawStats(renderer, bounds, palette);
            return;
        }
        if ((CharacterWindowTab)_tabs.Selected == CharacterWindowTab.Hermit)
        {
            DrawHermit(renderer, bounds, palette);
            return;
        }
        // The Character tab overlays are drawn per slot in this order: rarity border, durability,
        // lock and selection for equipped items, then hover, then the pending mark on top.
        foreach (EquipmentSlotPlacement placement in _placements)
        {
            RectangleF cell = GetCellBounds(bounds, placement);
            bool hasItem = _inventory.TryGetEquipment(placement.Slot,
                out EquipmentItemSnapshot item);
            if (hasItem)
            {
                ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
                ItemPresentation.DrawRarityBorder(renderer, cell, definition.Rarity);
                ItemPresentation.DrawDurability(renderer, cell, definition, item.CurrentDurability, item.EnhancementStats);
                if (item.IsLocked)
                    ItemPresentation.DrawLock(renderer, cell);
                if (item.Id == _selectedItemId)
                    ItemPresentation.DrawSelection(renderer, cell, palette);
            }
            else if (placement.Slot == EquipmentSlot.Light)
            {
                renderer.Text(_language.EquipmentSlotName(EquipmentSlot.Light),
                    cell, _tabStyle, palette.Text);
            }
            if (placement.Slot == _hoveredSlot)
                ItemPresentation.DrawHover(renderer, cell, palette);
            // A cell is marked pending when it is the destination slot, or when it holds the item
            // that is pending. The hasItem check guards the read of item, which has no value when
            // the slot is empty.
            if (placement.Slot != _pendingDestinationSlot
                && (!hasItem || item.Id != _pendingItemId))
                continue;
            ItemPresentation.DrawPending(renderer, cell);
        }
    }

    private void DrawHermit(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        RectangleF content = GetPreviewBounds(bounds);
        renderer.Text(_language.HermitPointBalance(_user.HermitSpentPoints, _user.HermitUnspentPoints),
            new RectangleF(content.Left, content.Top + 2F, content.Width, CompactStatRowHeight),
            _statLabelStyle, palette.Text);
        // Below level 40 the line shows the unlock notice instead of the bonus title; the stats
        // below are still drawn.
        renderer.Text(_user.Level < 40 ? _language.HermitUnlocksAtLevel40 : _language.HermitBonusTitle,
            new RectangleF(content.Left, content.Top + ElementTableRowHeight, content.Width, CompactStatRowHeight),
            _statLabelStyle, palette.MutedText);

        Stats stats = _user.HermitStats;
        float top = content.Top + 48F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.Health), CreateRow(stats, StatType.Mana));
        top += 26F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRangeRow(stats, StatType.MinAC, StatType.MaxAC),
            CreateRangeRow(stats, StatType.MinAMC, StatType.MaxAMC));
        top += CompactStatRowHeight;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.MaxDC), CreateRow(stats, StatType.MaxMC));
        top += CompactStatRowHeight;
        // SC has only a right-hand entry, so it sits under the magic column and the left half of
        // that row stays empty.
        DrawRightStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.MaxSC));
        DrawElementTable(renderer, palette, content, stats, HermitElementTableTop, false);
        // The reroll button is laid out on every arrange but drawn only when the window can send
        // requests.
        if (!_readOnly)
            _hermitRerollButton.Draw(renderer, _tabStyle, palette);
    }

    private void DrawStats(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette)
    {
        Stats stats = _user.Stats;
        RectangleF content = GetPreviewBounds(bounds);

        // Each row is 20px tall. Steps of 26 leave a 6px gap between stat groups, and steps of 20
        // keep rows within a group touching.
        float top = content.Top + 6F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.Health), CreateRow(stats, StatType.Mana));
        top += 26F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRangeRow(stats, StatType.MinAC, StatType.MaxAC),
            CreateRangeRow(stats, StatType.MinAMC, StatType.MaxAMC));
        top += CompactStatRowHeight;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRangeRow(stats, StatType.MinDC, StatType.MaxDC),
            CreateRangeRow(stats, StatType.MinMC, StatType.MaxMC));
        top += CompactStatRowHeight;
        DrawRightStatRow(renderer, palette, content, top,
            CreateRangeRow(stats, StatType.MinSC, StatType.MaxSC));
        top += 26F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.Accuracy), CreateRow(stats, StatType.Agility));
        top += CompactStatRowHeight;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.AttackSpeed), CreateRow(stats, StatType.Luck));
        top += 26F;
        DrawTwoStatRow(renderer, palette, content, top,
            CreateRow(stats, StatType.Carry), CreateRow(stats, StatType.Weight));
        DrawElementTable(renderer, palette, content, stats, ElementTableTop, true);
    }

    private void DrawTwoStatRow(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF content,
        float top,
        StatRow left,
        StatRow right)
    {
        // Each half loses 8px at the centre, leaving a 16px gutter. For a content width W, the
        // left value ends at W/2 - 8 and the right one starts at W/2 + 8.
        float half = content.Width / 2F;
        DrawInlineStat(renderer, palette,
            new RectangleF(content.Left, top, half - 8F, CompactStatRowHeight), left);
        DrawInlineStat(renderer, palette,
            new RectangleF(content.Left + half + 8F, top, half - 8F, CompactStatRowHeight), right);
    }

    private void DrawRightStatRow(UiRasterizer renderer, InterfacePalette palette,
        RectangleF content, float top, StatRow right)
    {
        float half = content.Width / 2F;
        DrawInlineStat(renderer, palette,
            new RectangleF(content.Left + half + 8F, top, half - 8F, CompactStatRowHeight), right);
    }

    private void DrawInlineStat(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        StatRow row)
    {
        // The label and value share one rectangle and differ only in alignment (leading and
        // trailing), so the label sits at the start edge and the value at the end edge in either
        // reading direction.
        renderer.Text(row.Label, bounds, _statLabelStyle, palette.MutedText);
        renderer.Text(row.Value, bounds, _statValueStyle, palette.Text);
    }

    private void DrawElementTable(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF content,
        Stats stats,
        float tableTop,
        bool includeResistance)
    {
        float top = content.Top + tableTop;
        // With resistance there are three value columns (attack, advantage, disadvantage); without
        // it there is only attack. GetElementColumnBounds divides the remaining width by this
        // count.
        int valueColumns = includeResistance ? 3 : 1;
        renderer.Fill(new RectangleF(content.Left, top, content.Width, 1F), palette.FieldBorder);
        renderer.Text(_language.ElementColumnTitle,
            GetElementColumnBounds(content, top, ElementTableHeaderHeight, 0, valueColumns),
            _tabStyle, palette.MutedText);
        renderer.Text(_language.ElementAttackColumnTitle,
            GetElementColumnBounds(content, top, ElementTableHeaderHeight, 1, valueColumns),
            _tabStyle, palette.MutedText);
        if (includeResistance)
        {
            renderer.Text(_language.ElementAdvantageColumnTitle,
                GetElementColumnBounds(content, top, ElementTableHeaderHeight, 2, valueColumns),
                _tabStyle, palette.MutedText);
            renderer.Text(_language.ElementDisadvantageColumnTitle,
                GetElementColumnBounds(content, top, ElementTableHeaderHeight, 3, valueColumns),
                _tabStyle, palette.MutedText);
        }
        renderer.Fill(new RectangleF(content.Left, top + ElementTableHeaderHeight - 1F,
            content.Width, 1F), palette.FieldBorder);

        for (int i = 0; i < Elements.Length; i++)
        {
            RectangleF row = GetElementRowBounds(content, tableTop, i);
            // The name starts 29px in and ends at the name column edge; the space to its left is
            // where DrawElementIcons puts the icon.
            renderer.Text(_language.ElementDisplayName(Elements[i]),
                new RectangleF(row.Left + 29F, row.Top, 83F, row.Height),
                _statLabelStyle, palette.Text);
            int attack = stats[ElementAttackStats[i]];
            DrawElementValue(renderer, palette,
                GetElementColumnBounds(content, row.Top, row.Height, 1, valueColumns), attack, ElementAttackColour);
            if (includeResistance)
            {
                // One resistance stat fills both columns. For a value of 15, advantage shows "+15"
                // and disadvantage shows a muted "0". For -10, advantage shows a muted "0" and
                // disadvantage shows "-10".
                int value = stats[ElementResistanceStats[i]];
                DrawElementValue(renderer, palette,
                    GetElementColumnBounds(content, row.Top, row.Height, 2, valueColumns),
                    Math.Max(0, value), ElementResistanceColour);
                DrawElementValue(renderer, palette,
                    GetElementColumnBounds(content, row.Top, row.Height, 3, valueColumns),
                    Math.Min(0, value), ElementVulnerabilityColour);
            }
        }
    }

    /// <summary>
    /// A zero value always uses muted text; any other value uses the column's colour.
    /// </summary>
    private void DrawElementValue(
        UiRasterizer renderer,
        InterfacePalette palette,
        RectangleF bounds,
        int value,
        Color4 activeColour)
        => renderer.Text(FormatSigned(value), bounds, _tabStyle,
            value == 0 ? palette.MutedText : activeColour);

    private StatRow CreateRow(Stats stats, StatType type)
        => new(_language.StatName(type), InterfaceLanguage.FormatStatValue(type, stats[type]));

    /// <summary>
    /// A range row uses the minimum stat's name as its label, and its value is shown as min-max,
    /// for example "5-12".
    /// </summary>
    private StatRow CreateRangeRow(Stats stats, StatType minimum, StatType maximum)
        => new(_language.StatName(minimum), $"{Format(stats[minimum])}-{Format(stats[maximum])}");

    private static string Format(int value) => value.ToString("N0");

    /// <summary>
    /// A positive number gets an explicit plus and group separators (1500 becomes "+1,500" in a
    /// culture that uses a comma). Negative numbers keep their own minus sign, and zero has no
    /// sign.
    /// </summary>
    private static string FormatSigned(int value)
        => value > 0 ? $"+{value:N0}" : value.ToString("N0");

    /// <summary>
    /// The row top is the content top plus the table offset plus the header height plus index × 24.
    /// For example, with the Stats offset of 168, row 2 starts 168 + 22 + 48 = 238px below the
    /// content top.
    /// </summary>
    private static RectangleF GetElementRowBounds(
        RectangleF content,
        float tableTop,
        int index)
        => new(content.Left,
            content.Top + tableTop + ElementTableHeaderHeight
                + index * ElementTableRowHeight,
            content.Width, ElementTableRowHeight);

    private readonly record struct StatRow(string Label, string Value);

    private static RectangleF GetElementColumnBounds(
        RectangleF content,
        float top,
        float height,
        int column,
        int valueColumns)
    {
        // Column 0 is the fixed 112px name column. Value columns 1 to valueColumns split the rest
        // equally: (W - 112) / 3 each with resistance, or W - 112 for the single attack column.
        if (column == 0)
            return new RectangleF(content.Left, top, ElementNameColumnWidth, height);
        float width = (content.Width - ElementNameColumnWidth) / valueColumns;
        return new RectangleF(content.Left + ElementNameColumnWidth
            + (column - 1) * width, top, width, height);
    }

    private void ArrangeControls(RectangleF bounds)
    {
        // The tabs span the window width minus an inset of 14px on each side, so the tab strip
        // lines up with the reroll button width set in the constructor.
        _tabs.Arrange(new RectangleF(bounds.Left + ContentInset, bounds.Top + TabTop,
            WindowWidth - ContentInset * 2F, _tabs.DesiredSize.Height), _language.FlowDirection);
        ArrangeHermitControls(GetPreviewBounds(bounds));
    }

    private void ArrangeHermitControls(RectangleF content)
    {
        // Text and enabled state are refreshed on every arrange, so a language change reaches the
        // button without rebuilding it.
        _hermitRerollButton.Text = _language.HermitAutoReroll;
        _hermitRerollButton.IsEnabled = !_readOnly;
        // The button fills the last 28px of the content rectangle, below the Hermit element table.
        _hermitRerollButton.Arrange(new RectangleF(content.Left, content.Bottom - 28F,
            content.Width, 28F), _language.FlowDirection);
    }

    /// <summary>
    /// Returns false in read-only mode or when the point misses the button, which lets the caller
    /// fall back to a window interaction. On a hit it marks the button pressed and hovered until
    /// the pointer is released.
    /// </summary>
    private bool PressHermitControl(PointF point)
    {
        if (_readOnly)
            return false;
        if (_hermitRerollButton.Contains(point))
        {
            _pressedHermitReroll = true;
            _hermitRerollButton.IsHovered = true;
            _hermitRerollButton.IsPressed = true;
            _foreground.Invalidate();
            return true;
        }
        return false;
    }

    private void UpdateHermitHover(PointF point)
    {
        if (SetHovered(_hermitRerollButton, _hermitRerollButton.Contains(point)))
            _foreground.Invalidate();
    }

    /// <summary>
    /// Returns true only when the hover state actually changes, so callers redraw only on a real
    /// change.
    /// </summary>
    private static bool SetHovered<TAction>(UiButton<TAction> button, bool hovered)
        where TAction : struct, Enum
    {
        if (button.IsHovered == hovered)
            return false;
        button.IsHovered = hovered;
        return true;
    }

    /// <summary>
    /// Called on tab change and on cancel, so a reroll press started on the Hermit tab can never
    /// fire after leaving it.
    /// </summary>
    private void ClearHermitInteractions()
    {
        _pressedHermitReroll = false;
        _hermitRerollButton.IsHovered = false;
        _hermitRerollButton.IsPressed = false;
    }

    /// <summary>
    /// Only the Character tab has slots. The first placement whose cell contains the point wins,
    /// and a point outside all cells gives None.
    /// </summary>
    private EquipmentSlot GetSlot(PointF point)
    {
        if ((CharacterWindowTab)_tabs.Selected != CharacterWindowTab.Character)
            return EquipmentSlot.None;
        foreach (EquipmentSlotPlacement placement in _placements)
        {
            if (GetCellBounds(Bounds, placement).Contains(point))
                return placement.Slot;
        }

        return EquipmentSlot.None;
    }

    /// <summary>
    /// The content rectangle always has the paper doll preview size. Every tab positions its stats,
    /// element table and buttons relative to it.
    /// </summary>
    private static RectangleF GetPreviewBounds(RectangleF bounds)
        => new(bounds.Left + ContentInset, bounds.Top + PreviewTop,
            EquipmentPaperDoll.PreviewSize.Width, EquipmentPaperDoll.PreviewSize.Height);

    private static RectangleF GetCellBounds(RectangleF bounds, EquipmentSlotPlacement placement)
        => EquipmentSlotLayout.GetCellBounds(GetPreviewBounds(bounds), placement);

    /// <summary>
    /// Releases the styles in the reverse order from the one CreateStyles builds them in.
    /// </summary>
    private void DisposeStyles()
    {
        _statValueStyle.Dispose();
        _statLabelStyle.Dispose();
        _tabStyle.Dispose();
        _closeStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// The tuple order is title, close, tab, stat label and stat value; the constructor and
    /// SetLanguage unpack it in that order. The label and value styles have the same size but
    /// opposite alignment.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle)
        CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 17F, TextAlignment.Center,
                language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 13F, TextAlignment.Center,
                language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 12F, TextAlignment.Leading,
                language.ReadingDirection, ParagraphAlignment.Center),
            renderer.CreateTextStyle(language.Locale, 12F, TextAlignment.Trailing,
                language.ReadingDirection, ParagraphAlignment.Center));
}
