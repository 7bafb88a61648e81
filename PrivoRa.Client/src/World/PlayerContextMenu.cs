/*
 * Two floating windows that act on another player: a context menu of commands and an inspect
 * window showing that player's appearance and equipment. The menu records its target in OpenFor. A
 * press and release on the same enabled row stores a pending choice and closes the menu, and the
 * caller collects that choice once through TakeChoice. The inspect window builds or reuses a paper
 * doll in Show, then draws each frame in layers: a cached background, the live doll, live item
 * icons, and a cached foreground. Each window owns text styles and texture caches, which
 * SetLanguage replaces and Dispose releases, and a cache is invalidated whenever its content
 * changes.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>Offers commands for a selected player.</summary>
internal sealed class PlayerContextMenu : GameFloatingWindow, IDisposable
{
    private const float MenuWidth = 158f;
    private const float RowHeight = 24f;
    private const float HeaderHeight = 22f;
    private const float Inset = 6f;
    private const float SeparatorGap = 4f;
    private const float TextInset = 10f;
    private const int EntryCount = 6;
    /// <summary>
    /// Stacks the top inset, header, gap, 1-unit separator line, gap, six rows and bottom inset: 6
    /// + 22 + 4 + 1 + 4 + 24 × 6 + 6 = 187. GetEntryBounds uses the same offsets, so the last row
    /// ends exactly one inset above the bottom.
    /// </summary>
    private const float MenuHeight = Inset + HeaderHeight + SeparatorGap * 2f + 1f + RowHeight * EntryCount + Inset;
    /// <summary>
    /// Table order sets row order and index. Rows marked not implemented are drawn in muted text
    /// and ignore hover and press. The constructor checks the length against EntryCount.
    /// </summary>
    private static readonly (PlayerMenuAction Action, bool Implemented)[] Entries =
    [
        (PlayerMenuAction.Inspect, true),
        (PlayerMenuAction.Whisper, true),
        (PlayerMenuAction.InviteToGuild, true),
        (PlayerMenuAction.Group, true),
        (PlayerMenuAction.Trade, true),
        (PlayerMenuAction.AddFriend, false)
    ];

    /// <summary>
    /// Holds the rasterized menu image. Any change to hover, press, target or language must call
    /// Invalidate, or Draw keeps showing the old image.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _headerStyle;
    private UiTextStyle _entryStyle;
    /// <summary>
    /// -1 means no row. Pointer handling only ever stores an implemented row's index here, or -1.
    /// </summary>
    private int _hoveredIndex = -1;
    private int _pressedIndex = -1;
    /// <summary>
    /// Set when a press is released on the same row; cleared by TakeChoice and by OpenFor.
    /// </summary>
    private PlayerMenuChoice? _pendingChoice;

    /// <summary>The name snapshot from the selected instance.</summary>
    public string TargetName { get; private set; } = string.Empty;

    /// <summary>The selected player's object id.</summary>
    public long TargetObjectId { get; private set; }

    /// <summary>
    /// The base receives MenuWidth and MenuHeight in every size position and no saved layout,
    /// anchored top-left.
    /// </summary>
    public PlayerContextMenu(
        UiRasterizer renderer,
        InterfaceLanguage language)
        : base(
            MenuWidth,
            MenuHeight,
            0f,
            MenuWidth,
            MenuHeight,
            MenuWidth,
            MenuHeight,
            null,
            UiWindowAnchor.TopLeft)
    {
        // MenuHeight is computed from EntryCount rather than from Entries, so a mismatch would
        // leave rows outside the window; construction fails early instead.
        if (Entries.Length != EntryCount)
            throw new InvalidOperationException("The player menu height does not match its entries.");
        _language = language;
        (_headerStyle, _entryStyle) = CreateStyles(renderer, language);
    }

    /// <summary>Opens for a visible player.</summary>
    public void OpenFor(RemotePlayerObject player, PointF point, UiViewport viewport)
    {
        // The id and name are copied at open time. The header and any later choice therefore keep
        // these values until the menu closes.
        TargetObjectId = player.ObjectId;
        TargetName = player.Name;
        // Clears hover, press and any uncollected choice left from a previous opening.
        _hoveredIndex = _pressedIndex = -1;
        _pendingChoice = null;
        PlaceWindow(viewport, point);
        OpenWindow();
        // The header shows the new target name, so the cached image must be redrawn.
        _cache.Invalidate();
    }

    /// <summary>Consumes one selected command.</summary>
    public PlayerMenuChoice? TakeChoice()
    {
        // Read-then-clear delivers each choice once; a second call returns null until another row
        // is chosen.
        PlayerMenuChoice? choice = _pendingChoice;
        _pendingChoice = null;
        return choice;
    }

    /// <summary>Arranges the fixed context menu.</summary>
    public override void Arrange(UiViewport viewport)
    {
        // Layout is only updated while the menu is visible.
        if (!IsOpen) return;
        base.Arrange(viewport);
    }

    /// <summary>Draws the retained context menu.</summary>
    public override void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette)
    {
        if (!IsOpen) return;
        // The bounds are captured in a local so the drawing callback uses the same rectangle
        // passed to the cache.
        RectangleF bounds = Bounds;
        graphicsDevice.DrawUiCache(
            _cache,
            bounds,
            viewport.Scale.Factor,
            renderer => DrawContent(renderer, bounds, palette));
    }

    /// <summary>Recreates localized text.</summary>
    public void SetLanguage(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        (UiTextStyle newHeaderStyle, UiTextStyle newEntryStyle) = CreateStyles(renderer, language);
        // The new styles are created first, so if creation throws, the old fields stay valid. The
        // fields are swapped before the old styles are disposed, so no field ever refers to a
        // disposed style.
        UiTextStyle oldHeaderStyle = _headerStyle, oldEntryStyle = _entryStyle;
        _headerStyle = newHeaderStyle;
        _entryStyle = newEntryStyle;
        _language = language;
        _cache.Invalidate();
        oldEntryStyle.Dispose();
        oldHeaderStyle.Dispose();
    }

    public void Dispose()
    {
        // Clears interaction state before the styles and cache it relies on are released.
        CancelInteraction();
        _entryStyle.Dispose();
        _headerStyle.Dispose();
        _cache.Dispose();
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        int index = GetEntryIndex(point);
        // A press outside the rows, or on a muted row, starts nothing, so the matching release is
        // ignored.
        if (index < 0 || !Entries[index].Implemented) return;
        _pressedIndex = index;
        _hoveredIndex = index;
        _cache.Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        // The press is cleared before any check, so every release ends it even when no choice
        // results.
        int pressed = _pressedIndex;
        _pressedIndex = -1;
        if (pressed < 0) return;
        _cache.Invalidate();
        // OnPointerMove keeps hover current. For example, pressing Whisper (index 1), dragging to
        // Trade (index 4) and releasing makes no choice.
        if (_hoveredIndex != pressed) return;
        // The target is captured before Close, because OnClosed resets TargetObjectId and
        // TargetName.
        _pendingChoice = new PlayerMenuChoice(Entries[pressed].Action, TargetObjectId, TargetName);
        Close();
    }

    protected override void OnPointerMove(PointF point)
    {
        int hovered = GetEntryIndex(point);
        // Muted rows are treated as empty space, so they never highlight.
        if (hovered >= 0 && !Entries[hovered].Implemented) hovered = -1;
        // Redrawing only on change avoids rasterizing the menu on every pointer move within the
        // same row.
        if (_hoveredIndex == hovered) return;
        _hoveredIndex = hovered;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _pressedIndex = -1;
        _hoveredIndex = -1;
    }

    /// <summary>
    /// _pendingChoice is left intact, so a choice made just before closing can still be collected.
    /// </summary>
    protected override void OnClosed()
    {
        _pressedIndex = -1;
        _hoveredIndex = -1;
        TargetObjectId = 0;
        TargetName = string.Empty;
    }

    private void DrawContent(
        UiRasterizer renderer,
        RectangleF bounds,
        InterfacePalette palette)
    {
        UiWindowChrome.DrawCompactSurface(renderer, bounds, palette);
        renderer.Text(
            TargetName,
            new RectangleF(
                bounds.Left + TextInset,
                bounds.Top + Inset,
                bounds.Width - TextInset * 2f,
                HeaderHeight),
            _headerStyle,
            palette.Text);
        // The separator sits at top + 6 + 22 + 4 = top + 32. Rows begin one gap and one line-width
        // later, at top + 37.
        float separatorY = bounds.Top + Inset + HeaderHeight + SeparatorGap;
        renderer.Fill(
            new RectangleF(bounds.Left + Inset, separatorY, bounds.Width - Inset * 2f, 1f),
            palette.FieldBorder);
        for (int index = 0; index < Entries.Length; index++)
        {
            (PlayerMenuAction action, bool implemented) = Entries[index];
            RectangleF row = GetEntryBounds(bounds, index);
            // The highlight uses the pressed colour while the hovered row is also the pressed one,
            // and the button colour otherwise.
            if (implemented && _hoveredIndex == index)
                renderer.FillRounded(
                    row,
                    5f,
                    _pressedIndex == index ? palette.FieldBorder : palette.Button);
            renderer.Text(
                GetLabel(action),
                new RectangleF(row.Left + TextInset, row.Top, row.Width - TextInset * 2f, row.Height),
                _entryStyle,
                implemented ? palette.Text : palette.MutedText);
        }
    }

    /// <summary>
    /// Maps each action to its localized label. The Group action uses the invite-to-group text, and
    /// an undefined value throws.
    /// </summary>
    private string GetLabel(PlayerMenuAction action) => action switch
    {
        PlayerMenuAction.Inspect => _language.PlayerMenuInspect,
        PlayerMenuAction.Whisper => _language.PlayerMenuWhisper,
        PlayerMenuAction.InviteToGuild => _language.PlayerMenuInviteToGuild,
        PlayerMenuAction.Group => _language.PlayerMenuInviteToGroup,
        PlayerMenuAction.Trade => _language.PlayerMenuTrade,
        PlayerMenuAction.AddFriend => _language.PlayerMenuAddFriend,
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// Row 0 starts at top + 37. Row 5 starts at 37 + 5 × 24 = top + 157 and ends at top + 181,
    /// leaving the 6-unit bottom inset of the 187-unit menu.
    /// </summary>
    private static RectangleF GetEntryBounds(RectangleF bounds, int index) => new(
        bounds.Left + Inset,
        bounds.Top + Inset + HeaderHeight + SeparatorGap * 2f + 1f + index * RowHeight,
        bounds.Width - Inset * 2f,
        RowHeight);

    /// <summary>
    /// Linear hit test over the rows. The header, separator and insets return -1.
    /// </summary>
    private int GetEntryIndex(PointF point)
    {
        RectangleF bounds = Bounds;
        for (int index = 0; index < Entries.Length; index++)
            if (GetEntryBounds(bounds, index).Contains(point)) return index;
        return -1;
    }

    /// <summary>
    /// Both styles use 11-point leading alignment in the language's reading direction; only the
    /// header is semi-bold.
    /// </summary>
    private static (UiTextStyle Header, UiTextStyle Entry) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language) => (renderer.CreateTextStyle(
        language.Locale,
        11f,
        Vortice.DirectWrite.TextAlignment.Leading,
        language.ReadingDirection,
        fontWeight: Vortice.DirectWrite.FontWeight.SemiBold),
        renderer.CreateTextStyle(
            language.Locale,
            11f,
            Vortice.DirectWrite.TextAlignment.Leading,
            language.ReadingDirection));
}

/// <summary>Shows one selected character's saved appearance and visible equipment.</summary>
internal sealed class PlayerInspectWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Offsets inside the window: the name row is at top + 42, the class and level row is 18 units
    /// below it, and the doll preview starts at top + 86.
    /// </summary>
    private const float ContentInset = 14f, HeaderTop = 42f, HeaderRowHeight = 18f, PreviewTop = 86f;
    private const float WindowWidth = 323f, WindowHeight = 465f;
    /// <summary>
    /// A grey tint applied to placeholder images of empty equipment slots.
    /// </summary>
    private static readonly Vortice.Mathematics.Color4 EmptySlotImageTint = new(0.29411766f, 0.29411766f, 0.29411766f, 1f);
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly InspectedPlayer _player;
    /// <summary>
    /// Holds the heading, name, class, guild and cell backgrounds. This content changes only on
    /// Show or SetLanguage.
    /// </summary>
    private readonly UiTextureCache _background = new();
    /// <summary>
    /// Holds the close button, rarity borders, durability and hover. Hover changes invalidate only
    /// this cache.
    /// </summary>
    private readonly UiTextureCache _foreground = new();
    private readonly ItemTextureCatalog _textures;
    /// <summary>
    /// Rebuilt only when Show receives an appearance that differs from _previewAppearance.
    /// </summary>
    private EquipmentPaperDoll? _paperDoll;
    private CharacterAppearance? _previewAppearance;
    private EquipmentSlotPlacement[] _placements = [];
    private MirProfile _profile;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle, _closeStyle, _nameStyle, _detailStyle, _guildStyle;
    /// <summary>
    /// EquipmentSlot.None means no slot is under the pointer.
    /// </summary>
    private EquipmentSlot _hoveredSlot;

    public PlayerInspectWindow(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        InterfaceLanguage language,
        InspectedPlayer player,
        ItemTextureCatalog textures,
        UiWindowLayout? layout)
        : base(
            WindowWidth,
            WindowHeight,
            34f,
            WindowWidth,
            WindowHeight,
            WindowWidth,
            WindowHeight,
            layout,
            UiWindowAnchor.Center,
            0f,
            false,
            true,
            true,
            false)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _language = language;
        _player = player;
        _textures = textures;
        (_titleStyle, _closeStyle, _nameStyle, _detailStyle, _guildStyle) =
            CreateStyles(graphicsDevice.Ui, language);
    }

    /// <summary>Gets the equipped item under the pointer.</summary>
    public ItemTooltipItem? HoveredItem => IsOpen
        && _hoveredSlot != EquipmentSlot.None
        && _player.TryGetEquipment(_hoveredSlot, out EquipmentItemSnapshot equipment)
        && _player.TryGetDefinition(equipment.ItemDefinitionId, out ItemDefinition definition)
            ? new ItemTooltipItem(
                equipment.Id,
                definition,
                equipment.Amount,
                equipment.CurrentDurability,
                equipment.AddedStats,
                equipment.EnhancementStats,
                null,
                equipment.Progress)
            : null;

    public void Show(
        CharacterAppearance appearance,
        MirProfile profile,
        CharacterGender gender,
        UiViewport viewport)
    {
        // Reuses the existing doll when the appearance is unchanged, because building a doll loads
        // graphics from _dataDirectory.
        if (_paperDoll is null || _previewAppearance != appearance)
        {
            EquipmentPaperDoll? previous = _paperDoll;
            // The replacement is built before the previous doll is disposed, so a failure leaves
            // the old doll in place.
            _paperDoll = new EquipmentPaperDoll(_graphicsDevice, _dataDirectory, appearance);
            previous?.Dispose();
            _previewAppearance = appearance;
        }
        _profile = profile;
        // Slot positions depend on profile and gender, so they are recomputed on every Show.
        _placements = EquipmentSlotLayout.Create(profile, gender);
        _hoveredSlot = EquipmentSlot.None;
        _background.Invalidate();
        _foreground.Invalidate();
        // Arranges the window for the viewport before it becomes visible.
        Arrange(viewport);
        OpenWindow();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        // Nothing is drawn until Show has created a paper doll.
        if (!IsOpen || _paperDoll is null) return;
        ArrangeWindow(viewport);
        RectangleF bounds = Bounds;
        graphicsDevice.WindowSkin.Draw(viewport, Bounds);
        // Layer order matters. Cell backgrounds sit under the doll and icons, and the foreground
        // cache (borders, durability, hover) is drawn last so it overlays the icons.
        graphicsDevice.DrawUiCache(_background, bounds, viewport.Scale.Factor, renderer => DrawBackground(renderer, bounds, palette));
        _paperDoll.Draw(viewport, GetPreviewBounds(bounds), _player);
        DrawIcons(graphicsDevice, viewport, bounds);
        graphicsDevice.DrawUiCache(_foreground, bounds, viewport.Scale.Factor, renderer => DrawForeground(renderer, bounds, palette));
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle newTitle, UiTextStyle newClose, UiTextStyle newName, UiTextStyle newDetail, UiTextStyle newGuild) =
            CreateStyles(renderer, language);
        // Uses the same create, swap, then dispose order as the menu, so no field ever holds a
        // disposed style.
        UiTextStyle oldTitle = _titleStyle, oldClose = _closeStyle, oldName = _nameStyle, oldDetail = _detailStyle, oldGuild = _guildStyle;
        _titleStyle = newTitle;
        _closeStyle = newClose;
        _nameStyle = newName;
        _detailStyle = newDetail;
        _guildStyle = newGuild;
        _language = language;
        _background.Invalidate();
        _foreground.Invalidate();
        oldGuild.Dispose();
        oldDetail.Dispose();
        oldName.Dispose();
        oldClose.Dispose();
        oldTitle.Dispose();
    }

    public void Dispose()
    {
        CancelInteraction();
        // The doll exists only after Show, hence the null check.
        _paperDoll?.Dispose();
        _guildStyle.Dispose();
        _detailStyle.Dispose();
        _nameStyle.Dispose();
        _closeStyle.Dispose();
        _titleStyle.Dispose();
        _foreground.Dispose();
        _background.Dispose();
    }

    protected override void OnPointerMove(PointF point)
    {
        // Hover affects only the foreground layer, so the background and icons are not
        // re-rasterized.
        EquipmentSlot hovered = GetSlot(point);
        if (_hoveredSlot == hovered) return;
        _hoveredSlot = hovered;
        _foreground.Invalidate();
    }

    protected override void OnCancelInteraction() => _hoveredSlot = EquipmentSlot.None;
    protected override void OnClosed() => _hoveredSlot = EquipmentSlot.None;

    private void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(
            _language.InspectTitle,
            UiWindowChrome.GetArtworkTitleBounds(Bounds),
            _titleStyle,
            palette.Text);
        // The three header lines use fixed 18-unit rows under HeaderTop.
        renderer.Text(_player.Name, new RectangleF(bounds.Left + ContentInset, bounds.Top + HeaderTop, bounds.Width - ContentInset * 2f, HeaderRowHeight), _nameStyle, palette.Text);
        renderer.Text(
            $"{_language.ClassName(_player.Class)} — {_language.Level} {_player.Level}",
            new RectangleF(bounds.Left + ContentInset, bounds.Top + HeaderTop + HeaderRowHeight, bounds.Width - ContentInset * 2f, HeaderRowHeight),
            _detailStyle,
            palette.MutedText);
        // The guild text uses the same rectangle as the class and level line. Its trailing
        // alignment places it at the opposite end of that row.
        renderer.Text(GetGuildText(), new RectangleF(bounds.Left + ContentInset, bounds.Top + HeaderTop + HeaderRowHeight, bounds.Width - ContentInset * 2f, HeaderRowHeight), _guildStyle, palette.MutedText);
        RectangleF previewBounds = GetPreviewBounds(bounds);
        // Empty cell frames are drawn for every placement, equipped or not.
        foreach (EquipmentSlotPlacement placement in _placements)
            ItemPresentation.DrawCellBackground(renderer, EquipmentSlotLayout.GetCellBounds(previewBounds, placement), palette);
    }

    private void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF bounds)
    {
        RectangleF previewBounds = GetPreviewBounds(bounds);
        foreach (EquipmentSlotPlacement placement in _placements)
        {
            // An equipped slot shows its item's texture. An empty slot shows the profile's
            // placeholder image at BackImageIndex, tinted grey. If no texture is found, the slot
            // shows only its background.
            bool equipped = _player.TryGetEquipment(placement.Slot, out EquipmentItemSnapshot equipment);
            if (equipped
                ? _textures.TryGet(
                    _player.GetDefinition(equipment.ItemDefinitionId),
                    out GraphicsTexture? texture)
                : _textures.TryGet(
                    _profile,
                    placement.BackImageIndex,
                    out texture))
            {
                // Fits the icon into the cell at its own pixel size, at scale 1.
                RectangleF cell = ItemPresentation.GetCellIconBounds(
                    EquipmentSlotLayout.GetCellBounds(previewBounds, placement),
                    texture.Width,
                    texture.Height,
                    1f);
                if (equipped)
                    graphicsDevice.DrawTexture(
                        texture,
                        cell,
                        viewport,
                        TextureBlend.Alpha,
                        1f,
                        default,
                        TextureEffect.None);
                else
                    graphicsDevice.DrawTintedTexture(
                        texture,
                        cell,
                        viewport,
                        TextureBlend.Alpha,
                        EmptySlotImageTint,
                        TextureEffect.None);
            }
        }
    }

    private void DrawForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        // The close button is drawn in the cached foreground, using the language's flow direction
        // to pick its side.
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        RectangleF previewBounds = GetPreviewBounds(bounds);
        foreach (EquipmentSlotPlacement placement in _placements)
        {
            RectangleF cell = EquipmentSlotLayout.GetCellBounds(previewBounds, placement);
            // Rarity borders and durability apply only to occupied slots.
            if (_player.TryGetEquipment(placement.Slot, out EquipmentItemSnapshot equipment))
            {
                ItemDefinition definition = _player.GetDefinition(equipment.ItemDefinitionId);
                ItemPresentation.DrawRarityBorder(renderer, cell, definition.Rarity);
                ItemPresentation.DrawDurability(
                    renderer,
                    cell,
                    definition,
                    equipment.CurrentDurability,
                    equipment.EnhancementStats);
            }
            // The hover frame is drawn for empty slots too.
            if (placement.Slot == _hoveredSlot)
                ItemPresentation.DrawHover(renderer, cell, palette);
        }
    }

    /// <summary>
    /// With no guild name, the localized no-guild text is shown. With a name but no title, only the
    /// name is shown. Otherwise the text is "name — title".
    /// </summary>
    private string GetGuildText() => _player.GuildName.Length == 0
        ? _language.InspectNoGuild
        : _player.GuildTitle.Length == 0
            ? _player.GuildName
            : $"{_player.GuildName} — {_player.GuildTitle}";

    /// <summary>
    /// Returns the first placement whose cell contains the point, or None outside every cell.
    /// </summary>
    private EquipmentSlot GetSlot(PointF point)
    {
        RectangleF previewBounds = GetPreviewBounds(Bounds);
        foreach (EquipmentSlotPlacement placement in _placements)
            if (EquipmentSlotLayout.GetCellBounds(previewBounds, placement).Contains(point))
                return placement.Slot;
        return EquipmentSlot.None;
    }

    /// <summary>
    /// The preview keeps the doll's fixed size, placed at the content inset and PreviewTop; all
    /// cell bounds are measured from it.
    /// </summary>
    private static RectangleF GetPreviewBounds(RectangleF bounds) => new(
        bounds.Left + ContentInset,
        bounds.Top + PreviewTop,
        EquipmentPaperDoll.PreviewSize.Width,
        EquipmentPaperDoll.PreviewSize.Height);

    /// <summary>
    /// Title style from the window chrome; close symbol at 17 points centred; name at 13 points
    /// centred; detail (leading) and guild (trailing) at 11 points.
    /// </summary>
    private static (
        UiTextStyle Title,
        UiTextStyle Close,
        UiTextStyle Name,
        UiTextStyle Detail,
        UiTextStyle Guild) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language, false),
        renderer.CreateTextStyle(
            language.Locale,
            17f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection),
        renderer.CreateTextStyle(
            language.Locale,
            13f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection),
        renderer.CreateTextStyle(
            language.Locale,
            11f,
            Vortice.DirectWrite.TextAlignment.Leading,
            language.ReadingDirection),
        renderer.CreateTextStyle(
            language.Locale,
            11f,
            Vortice.DirectWrite.TextAlignment.Trailing,
            language.ReadingDirection));
}
