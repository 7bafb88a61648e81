/*
 * Shows the account's known maps with their NPCs and monsters in a list beside the selected map's
 * minimap, and turns clicks into travel, NPC travel, teleport or bestiary requests through
 * callbacks the caller supplies. The list is a flat row list rebuilt from the world, monster and
 * item caches whenever the search text, the selected map, the language or that knowledge changes.
 * The search box, chrome and list are drawn into a cached raster that must be invalidated on any
 * visible change; the minimap texture, travel path and markers are drawn over it every frame. The
 * selected map, its texture and its history change together through ShowMap; Draw only retries a
 * missing texture. Pointer handlers arrange the controls first, so hit tests use the current
 * layout.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using WindowsControl = System.Windows.Forms.Control;
using WindowsCursor = System.Windows.Forms.Cursor;
using WindowsCursors = System.Windows.Forms.Cursors;
using WindowsKeys = System.Windows.Forms.Keys;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// The world map (M). The list on one side holds the maps the account knows, with the NPCs and
/// monsters of the selected map beneath it; the search box narrows it to maps, NPCs (by name or by
/// an item they sell) and monsters. The other side draws the selected map's minimap image. A click
/// on the image travels there, a click on an NPC marker walks to that NPC, and Ctrl+click is the
/// game master's teleport. A monster row opens its bestiary record.
/// </summary>
internal sealed class MapWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Default, minimum and maximum window sizes, all handed to the base window.
    /// </summary>
    private const float WindowWidth = 960f;
    private const float WindowHeight = 640f;
    private const float MinimumWindowWidth = 720f;
    private const float MinimumWindowHeight = 480f;
    private const float MaximumWindowWidth = 1600f;
    private const float MaximumWindowHeight = 1000f;
    private const float TitleHeight = 34f;
    private const float ContentInset = 10f;
    /// <summary>
    /// Width of both the search box and the list beneath it; the map pane takes the rest of the
    /// content width after PaneGap.
    /// </summary>
    private const float ListPaneWidth = 280f;
    private const float PaneGap = 10f;
    private const float ControlHeight = 30f;
    private const float ControlGap = 6f;
    /// <summary>
    /// Rows have a fixed height, so a row index is the scroll offset plus the pointer's distance
    /// from the list top divided by this.
    /// </summary>
    private const float RowHeight = 26f;
    /// <summary>
    /// Band at the top of the map pane that holds the map name; the image is fitted into the space
    /// below it.
    /// </summary>
    private const float NameHeight = 26f;
    private const float RowIndent = 18f;
    // Cell (x, y) is texture pixel (x * 3, y * 2) in a minimap image.
    private const float CellWidth = 3f;
    private const float CellHeight = 2f;
    /// <summary>
    /// In layout units; DrawMarkers scales it by the viewport factor and rounds it, never going
    /// below one pixel.
    /// </summary>
    private const float MarkerSize = 5f;
    /// <summary>
    /// The pointer must lie within this distance of a marker centre on both axes, so the hit area
    /// is a square, not a circle.
    /// </summary>
    private const float NpcHitRadius = 6f;
    private const int MaximumSearchElements = 60;
    private static readonly Color4 GroupMemberColour = new(0.45f, 0.85f, 0.45f, 1f);
    /// <summary>
    /// Only the selected map's row gets this fill, and it takes precedence over the hover fill.
    /// </summary>
    private static readonly Color4 SelectedRowColour = new(1f, 1f, 1f, 0.12f);
    private static readonly Color4 HoveredRowColour = new(1f, 1f, 1f, 0.06f);

    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly WorldKnowledgeCache _world;
    private readonly MonsterKnowledgeCache _monsters;
    private readonly CharacterInventory _inventory;
    private readonly UserObject _user;
    /// <summary>
    /// Read on every use rather than stored, since the player's map changes between calls.
    /// </summary>
    private readonly Func<long> _currentMapId;
    private readonly Func<long, MapTravelPathSnapshot?> _travelPath;
    /// <summary>
    /// Gives the cell grid of a map; ClickMap uses it only to reject cells outside the grid, and a
    /// null result skips that check.
    /// </summary>
    private readonly Func<AccountMapHistory, IMapCellSource?> _collision;
    private readonly Action<long> _openBestiary;
    private readonly Action<long, Point> _requestTravel;
    private readonly Action<long, Point> _requestTeleport;
    private readonly Func<IReadOnlyList<GameMasterMapPlayer>> _gameMasterPlayers;
    private readonly GroupClientState _groupState;
    private readonly Action<long, Point> _requestNpcTravel;
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// Holds the rasterised chrome, search box and list; anything that changes them must call
    /// Invalidate, or the old picture stays on screen.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private readonly MapTravelPathOverlay _travelPathOverlay = new();
    private readonly TextEditor _searchEditor = new();
    private readonly UiTextBox _searchInput;
    /// <summary>
    /// Rows in display order; scrolling, hover and clicks all address it by index, so every rebuild
    /// clears the hover.
    /// </summary>
    private readonly List<Row> _rows = [];

    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _smallStyle;
    private RectangleF _listBounds;
    private RectangleF _mapPaneBounds;
    private long _selectedMapId;
    private GraphicsTexture? _texture;
    /// <summary>
    /// History the texture was loaded from; it also supplies the shown map name and the collision
    /// lookup.
    /// </summary>
    private AccountMapHistory? _textureHistory;
    /// <summary>
    /// Installed patch revision at the last load attempt; a missing texture is loaded again only
    /// once this differs.
    /// </summary>
    private long _textureRevision;
    /// <summary>
    /// Index of the first visible row, kept between 0 and the row count minus the visible row
    /// count.
    /// </summary>
    private int _scrollOffset;
    /// <summary>
    /// -1 means no row is hovered.
    /// </summary>
    private int _hoveredIndex = -1;

    public MapWindow(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        InterfaceLanguage language,
        WorldKnowledgeCache world,
        MonsterKnowledgeCache monsters,
        CharacterInventory inventory,
        UserObject user,
        MirProfile profile,
        Func<long> currentMapId,
        Func<long, MapTravelPathSnapshot?> travelPath,
        Func<AccountMapHistory, IMapCellSource?> collision,
        Action<long> openBestiary,
        Action<long, Point> requestTravel,
        Action<long, Point> requestTeleport,
        Func<IReadOnlyList<GameMasterMapPlayer>> gameMasterPlayers,
        GroupClientState groupState,
        Action<long, Point> requestNpcTravel,
        MapIconCatalog mapIcons,
        UiWindowLayout? layout,
        UiTextInputScope textInput)
        : base(
            WindowWidth,
            WindowHeight,
            TitleHeight,
            MinimumWindowWidth,
            MinimumWindowHeight,
            MaximumWindowWidth,
            MaximumWindowHeight,
            layout,
            UiWindowAnchor.Center,
            closable: true,
            initiallyOpen: false)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _language = language;
        _world = world;
        _monsters = monsters;
        _inventory = inventory;
        _user = user;
        _currentMapId = currentMapId;
        _travelPath = travelPath;
        _collision = collision;
        _openBestiary = openBestiary;
        _requestTravel = requestTravel;
        _requestTeleport = requestTeleport;
        _gameMasterPlayers = gameMasterPlayers;
        _groupState = groupState;
        _requestNpcTravel = requestNpcTravel;
        _renderer = graphicsDevice.Ui;
        (_titleStyle, _labelStyle, _smallStyle) = CreateStyles(_renderer, language);
        // The last callback rebuilds the rows with the scroll reset, so a new search result starts
        // at the top.
        _searchInput = new UiTextBox(ListPaneWidth, ControlHeight, _searchEditor, _labelStyle, false, textInput,
            MaximumSearchElements, _cache.Invalidate, () => RebuildRows(true));
        // Loads the player's current map and builds the rows even though the window starts closed.
        ShowMap(currentMapId());
    }

    public bool HasTextInputFocus => _searchInput.IsFocused;

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Called after every map load, so the window follows the player to the new map.
    /// </summary>
    public void CurrentMapChanged() => ShowMap(_currentMapId());

    public void ApplyWorldKnowledge()
    {
        // A renamed or re-pointed map reloads its image; a map that is no longer known falls back
        // to the player's map.
        if (!_world.TryGetHistory(_selectedMapId, out var history)) ShowMap(_currentMapId());
        else if (_textureHistory is not { } shown || shown != history) ShowMap(_selectedMapId);
        else RebuildRows(false);
    }

    /// <summary>
    /// Monster names decide both the sort order and what a search matches, so the rows are rebuilt,
    /// keeping the scroll.
    /// </summary>
    public void ApplyMonsterKnowledge() => RebuildRows(false);

    /// <summary>
    /// Item names only matter to a search, which can match an NPC by what it sells.
    /// </summary>
    public void ApplyItems()
    {
        // With an empty search no row depends on item names, so the rebuild is skipped.
        if (_searchEditor.Text.Trim().Length != 0) RebuildRows(false);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are built before the old ones are disposed; the rows are rebuilt because
        // unknown monsters are named with the language's Unknown text.
        var (title, label, small) = CreateStyles(renderer, language);
        _titleStyle.Dispose();
        _labelStyle.Dispose();
        _smallStyle.Dispose();
        _titleStyle = title;
        _labelStyle = label;
        _smallStyle = small;
        _language = language;
        _searchInput.SetTextStyle(label);
        RebuildRows(false);
    }

    public void DefocusSearch()
    {
        // Avoids invalidating the cache when the search box was not focused.
        if (!HasTextInputFocus) return;
        _searchInput.SetFocused(false);
        _cache.Invalidate();
    }

    public bool Scroll(PointF point, int delta)
    {
        // Only the sign of delta counts, so each event moves one row; a positive delta scrolls up.
        // With 30 rows and 20 visible the maximum is 10; at offset 10 a negative delta clamps back
        // to 10 and nothing is redrawn.
        if (delta == 0 || !_listBounds.Contains(point)) return false;
        var maximum = Math.Max(0, _rows.Count - VisibleRows);
        var updated = Math.Clamp(_scrollOffset - Math.Sign(delta), 0, maximum);
        if (updated != _scrollOffset)
        {
            _scrollOffset = updated;
            // The rows under a still pointer have shifted, so the hover is found again.
            _hoveredIndex = GetRowIndex(point);
            _cache.Invalidate();
        }
        // The wheel is consumed over the list even at a limit, so it never reaches the world.
        return true;
    }

    public override void Arrange(UiViewport viewport)
    {
        // The window bounds must be settled first, since the controls are laid out inside them.
        ArrangeWindow(viewport);
        ArrangeControls();
    }

    public override WindowsCursor GetCursor(PointF point)
    {
        // Arranged before the hit test so the search box bounds are current even before the first
        // draw.
        ArrangeControls();
        return _searchInput.Contains(point) ? WindowsCursors.IBeam : base.GetCursor(point);
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        // A missing image is retried only after the installed patch revision changes.
        if (_texture is null && _textureHistory is { } history && _textureRevision != PatchClient.InstalledRevision)
        {
            _textureRevision = PatchClient.InstalledRevision;
            _texture = LoadTexture(history);
        }
        // Layout follows the viewport each frame, so resizing or rescaling needs no separate
        // notice.
        Arrange(viewport);
        // While the search box has focus the cached raster is redrawn every frame, so the caret
        // and typed text show at once.
        if (HasTextInputFocus) _cache.Invalidate();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        // The cached part is drawn first; the image, path and markers below are drawn outside the
        // cache, so moving markers never invalidate it.
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContent(renderer, palette));
        if (_texture is not { } texture) return;

        var image = GetImageBounds(texture);
        // The whole texture is stretched into the fitted bounds, so one texture pixel covers
        // image.Width / texture.Width layout units.
        var source = new RectangleF(0f, 0f, texture.Width, texture.Height);
        graphicsDevice.DrawTextureRegion(texture, source, image, viewport, TextureBlend.Alpha, 1f);
        // Cell size and half-cell offsets match ProjectCell, so the path passes through the same
        // cell centres as the markers.
        _travelPathOverlay.Draw(graphicsDevice, viewport, _travelPath(_selectedMapId), _selectedMapId,
            source, image, CellWidth, CellHeight, 0.5f, 0.5f);
        DrawMarkers(graphicsDevice, viewport, texture, image);
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        ArrangeControls();
        // Hit order is search box, list row, map image, then the window itself.
        if (_searchInput.Contains(point))
        {
            _searchInput.PointerDown(_renderer, point, ExtendPointerSelection);
            return;
        }

        // Any click outside the search box drops its focus.
        DefocusSearch();
        var index = GetRowIndex(point);
        if (index >= 0)
        {
            ActivateRow(_rows[index]);
            return;
        }

        // The is-var pattern always succeeds; it only names the fitted bounds for the containment
        // test.
        if (_texture is { } texture && GetImageBounds(texture) is var image && image.Contains(point))
        {
            ClickMap(texture, image, point);
            return;
        }

        // A click on nothing else goes to the base window's drag or resize handling.
        BeginWindowInteraction(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        var hovered = GetRowIndex(point);
        // The cache is invalidated only when the hovered row really changes, not on every move.
        if (_hoveredIndex == hovered) return;
        _hoveredIndex = hovered;
        _cache.Invalidate();
    }

    protected override void OnCancelInteraction()
    {
        _hoveredIndex = -1;
        _cache.Invalidate();
    }

    protected override void OnClosed()
    {
        DefocusSearch();
        CancelInteraction();
    }

    protected override void InvalidateChrome() => _cache.Invalidate();

    public void Dispose()
    {
        // Interaction is cancelled before the search box, texture, overlay, styles and cache are
        // released.
        CancelInteraction();
        _searchInput.Dispose();
        _texture?.Dispose();
        _texture = null;
        _travelPathOverlay.Dispose();
        _smallStyle.Dispose();
        _labelStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    /// <summary>
    /// Counts whole rows only: a 500-unit list shows 19 rows (494 units) and leaves the 6-unit
    /// remainder empty.
    /// </summary>
    private int VisibleRows => Math.Max(0, (int)(_listBounds.Height / RowHeight));

    private void ShowMap(long mapId)
    {
        _selectedMapId = mapId;
        // An unknown map keeps no history, so it shows no image and its name falls back to the
        // Unknown text.
        AccountMapHistory? history = _world.TryGetHistory(mapId, out var known) ? known : null;
        _textureHistory = history;
        // Set to the current revision so Draw does not retry a load that just failed until a new
        // patch is installed.
        _textureRevision = PatchClient.InstalledRevision;
        var previous = _texture;
        // The new texture is loaded before the old one is disposed, so _texture never refers to a
        // disposed texture.
        _texture = history is { } value ? LoadTexture(value) : null;
        previous?.Dispose();
        RebuildRows(false);
    }

    private void ActivateRow(Row row)
    {
        switch (row.Kind)
        {
            case RowKind.Map:
                ShowMap(row.MapId);
                break;
            case RowKind.Npc:
                // The NPC's map is shown first, so its marker is on screen while the player walks
                // there.
                if (row.MapId != _selectedMapId) ShowMap(row.MapId);
                _requestNpcTravel(row.MapId, row.Location);
                break;
            case RowKind.Monster:
                _openBestiary(row.MonsterId);
                break;
        }
        // Feedback plays for every row kind, including a click on the map already selected.
        UiButtonFeedback.Play();
        _cache.Invalidate();
    }

    /// <summary>
    /// An NPC marker under the pointer wins over the cell beneath it; Ctrl turns the click into a
    /// game-master teleport, which the scene ignores for other players.
    /// </summary>
    private void ClickMap(GraphicsTexture texture, RectangleF image, PointF point)
    {
        // Layout units per texture pixel. A 300-pixel-wide texture drawn 600 units wide gives 2; a
        // click 90 units from the left edge is 90 / 2 / 3 = 15, so cell X 15. On a 200-pixel-high
        // texture drawn 400 high, a click 50 units down is 50 / 2 / 2 = 12.5, floored to cell Y
        // 12.
        var scaleX = image.Width / texture.Width;
        var scaleY = image.Height / texture.Height;
        var cell = new Point(
            (int)MathF.Floor((point.X - image.Left) / scaleX / CellWidth),
            (int)MathF.Floor((point.Y - image.Top) / scaleY / CellHeight));
        // Cells past the map's grid come from image pixels beyond the last full cell; they are
        // dropped only when a grid is available.
        if (_textureHistory is { } history && _collision(history) is { } cells
            && (cell.X < 0 || cell.Y < 0 || cell.X >= cells.Width || cell.Y >= cells.Height))
            return;

        // Checked before the NPC hit test, so Ctrl+click on an NPC marker teleports instead of
        // walking to it.
        if ((WindowsControl.ModifierKeys & WindowsKeys.Control) != 0)
        {
            _requestTeleport(_selectedMapId, cell);
            return;
        }

        // The first NPC in placement order whose marker is within the hit radius wins, and the
        // exact NPC cell is sent instead of the clicked one.
        foreach (var npc in _world.NpcPlacements.Where(npc => npc.MapId == _selectedMapId))
        {
            var marker = ProjectCell(texture, image, npc.X, npc.Y);
            if (Math.Abs(marker.X - point.X) <= NpcHitRadius && Math.Abs(marker.Y - point.Y) <= NpcHitRadius)
            {
                _requestNpcTravel(_selectedMapId, new Point(npc.X, npc.Y));
                return;
            }
        }
        _requestTravel(_selectedMapId, cell);
    }

    private void RebuildRows(bool resetScroll)
    {
        _rows.Clear();
        var search = _searchEditor.Text.Trim();
        // Sorted by name, then by MapId so maps sharing a name keep a stable order.
        var maps = _world.Histories
            .OrderBy(history => history.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(history => history.MapId)
            .ToArray();
        if (search.Length == 0)
        {
            // Without a search the selected map opens up to show its NPCs and monsters.
            foreach (var history in maps)
            {
                _rows.Add(new Row(RowKind.Map, history.Name, history.MapId, 0, default, 0));
                if (history.MapId == _selectedMapId) AddMapContents(history.MapId, null);
            }
        }
        else
        {
            foreach (var history in maps)
            {
                if (Matches(history.Name, search))
                    _rows.Add(new Row(RowKind.Map, history.Name, history.MapId, 0, default, 0));
                // Every map's contents are searched whether or not its name matched, so an NPC or
                // monster can be listed without its map row; the map name in the label tells them
                // apart.
                AddMapContents(history.MapId, search, history.Name);
            }
        }
        if (resetScroll) _scrollOffset = 0;
        // Clamped after every rebuild, so a shorter list never leaves the view scrolled past its
        // end.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, _rows.Count - VisibleRows));
        _hoveredIndex = -1;
        _cache.Invalidate();
    }

    /// <summary>
    /// Adds the NPCs and monsters of one map. With a search, only matches are added and each row
    /// names its map, since the rows of several maps mix.
    /// </summary>
    private void AddMapContents(long mapId, string? search, string? mapName = null)
    {
        // With a search an NPC stays when either its name or the name of an item it sells matches.
        foreach (var npc in _world.NpcPlacements.Where(npc => npc.MapId == mapId).OrderBy(npc => npc.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (search is not null && !Matches(npc.Name, search) && !SellsMatchingItem(npc, search)) continue;
            // NPC rows carry their cell for travel and are indented one level under the maps.
            _rows.Add(new Row(RowKind.Npc, Label(npc.Name, mapName), mapId, 0, new Point(npc.X, npc.Y), 1));
        }
        // Distinct on the monster id, so a monster placed several times on a map gives one row;
        // names are looked up before sorting, so undefined monsters sort under the Unknown text.
        var monsters = _world.MapMonsters
            .Where(monster => monster.MapId == mapId)
            .Select(monster => monster.MonsterId)
            .Distinct()
            .Select(monsterId => (Id: monsterId, Name: GetMonsterName(monsterId)))
            .OrderBy(monster => monster.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var monster in monsters)
        {
            if (search is not null && !Matches(monster.Name, search)) continue;
            _rows.Add(new Row(RowKind.Monster, Label(monster.Name, mapName), mapId, monster.Id, default, 1));
        }
    }

    /// <summary>
    /// Item ids with no known definition never match.
    /// </summary>
    private bool SellsMatchingItem(KnownNpcPlacement npc, string search) =>
        npc.QuickBuyItemIds.Any(itemId => _inventory.TryGetDefinition(itemId, out var item) && Matches(item.Name, search));

    private string GetMonsterName(long monsterId) =>
        _monsters.TryGetDefinition(monsterId, out var definition) && definition.Basic is { } basic
            ? basic.Name
            : _language.Unknown;

    /// <summary>
    /// For example, the NPC "Guard" on map "Harbour" reads "Guard (Harbour)" in search results.
    /// </summary>
    private static string Label(string name, string? mapName) => mapName is null ? name : $"{name} ({mapName})";

    /// <summary>
    /// A culture-aware, case-insensitive substring test; callers never pass an empty search, since
    /// an empty one lists maps without filtering.
    /// </summary>
    private static bool Matches(string text, string search) =>
        text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private int GetRowIndex(PointF point)
    {
        if (!_listBounds.Contains(point)) return -1;
        // With the list top at 100, a pointer at y 160 and an offset of 5, the row is 5 + 2 = 7.
        var index = _scrollOffset + (int)((point.Y - _listBounds.Top) / RowHeight);
        // Also rejects the empty strip below the last whole visible row and the space after the
        // last row.
        return index < _rows.Count && index < _scrollOffset + VisibleRows ? index : -1;
    }

    /// <summary>
    /// The list pane sits at the reading direction's start and the map fills the rest.
    /// </summary>
    private void ArrangeControls()
    {
        ArrangeCloseButton(_language.FlowDirection);
        var content = GetWindowContentBounds(ContentInset);
        // With content from 0 to 900 and right-to-left text, the list spans 620 to 900 and the map
        // pane starts at 0 and is 610 wide.
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        var listX = leftToRight ? content.Left : content.Right - ListPaneWidth;
        var searchBounds = new RectangleF(listX, content.Top, ListPaneWidth, ControlHeight);
        _searchInput.Arrange(searchBounds, _language.FlowDirection);
        _listBounds = new RectangleF(listX, searchBounds.Bottom + ControlGap, ListPaneWidth,
            content.Bottom - searchBounds.Bottom - ControlGap);
        _mapPaneBounds = new RectangleF(leftToRight ? listX + ListPaneWidth + PaneGap : content.Left, content.Top,
            content.Width - ListPaneWidth - PaneGap, content.Height);
    }

    /// <summary>
    /// The image keeps its aspect ratio and is centred under the map name.
    /// </summary>
    private RectangleF GetImageBounds(GraphicsTexture texture)
    {
        // Area under the name band in which the image is fitted.
        var area = new RectangleF(_mapPaneBounds.Left, _mapPaneBounds.Top + NameHeight,
            _mapPaneBounds.Width, _mapPaneBounds.Height - NameHeight);
        // The smaller ratio keeps the whole image visible: a 300 by 300 texture in a 600 by 400
        // area scales by 1.333 to 400 by 400 and is offset 100 units from the left.
        var scale = MathF.Min(area.Width / texture.Width, area.Height / texture.Height);
        var width = texture.Width * scale;
        var height = texture.Height * scale;
        return new RectangleF(area.Left + (area.Width - width) / 2f, area.Top + (area.Height - height) / 2f, width, height);
    }

    /// <summary>
    /// Maps a cell to its centre in layout units, (x + 0.5) cells of CellWidth texture pixels times
    /// the display scale; it is the reverse of the floor in ClickMap, so cell 15 in the example
    /// above lands at 93 units.
    /// </summary>
    private static PointF ProjectCell(GraphicsTexture texture, RectangleF image, float x, float y) =>
        new(image.Left + (x + 0.5f) * CellWidth * image.Width / texture.Width,
            image.Top + (y + 0.5f) * CellHeight * image.Height / texture.Height);

    private void DrawContent(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.MapTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);

        _searchInput.Draw(renderer, palette);
        // The placeholder is shown only while the box is empty and unfocused, so it never sits
        // under the caret.
        if (_searchEditor.Text.Length == 0 && !HasTextInputFocus)
            renderer.Text(_language.BestiarySearch, _searchInput.Bounds, _smallStyle, palette.MutedText);
        if (_searchInput.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);

        // Clipped so a long row text cannot spill out of the list pane.
        renderer.PushClip(_listBounds);
        var end = Math.Min(_rows.Count, _scrollOffset + VisibleRows);
        for (var index = _scrollOffset; index < end; index++)
        {
            var row = _rows[index];
            var bounds = new RectangleF(_listBounds.Left, _listBounds.Top + (index - _scrollOffset) * RowHeight, _listBounds.Width, RowHeight);
            // Only map rows can be selected; NPC and monster rows show the hover fill alone.
            if (row.Kind == RowKind.Map && row.MapId == _selectedMapId) renderer.Fill(bounds, SelectedRowColour);
            else if (index == _hoveredIndex) renderer.Fill(bounds, HoveredRowColour);
            var indent = row.Indent * RowIndent;
            var text = new RectangleF(bounds.Left + 6f + indent, bounds.Top, bounds.Width - 12f - indent, bounds.Height);
            var colour = row.Kind switch
            {
                RowKind.Npc => NpcPresentation.IdentityColour,
                RowKind.Monster => palette.MutedText,
                _ => palette.Text
            };
            renderer.Text(row.Text, text, row.Kind == RowKind.Map ? _labelStyle : _smallStyle, colour);
        }
        renderer.PopClip();

        var name = _textureHistory?.Name ?? _language.Unknown;
        // The player's coordinates are added only when the shown map is the player's own.
        if (_selectedMapId == _currentMapId())
            name += FormattableString.Invariant($" ({_user.Location.X}, {_user.Location.Y})");
        renderer.Text(name, new RectangleF(_mapPaneBounds.Left, _mapPaneBounds.Top, _mapPaneBounds.Width, NameHeight), _labelStyle, palette.Text);
        renderer.Outline(_mapPaneBounds, palette.Border);
    }

    private void DrawMarkers(GraphicsDevice graphicsDevice, UiViewport viewport, GraphicsTexture texture, RectangleF image)
    {
        // Markers are drawn in device pixels, so positions and size are multiplied by the viewport
        // scale and rounded.
        var scale = viewport.Scale.Factor;
        void Marker(float x, float y, Color4 colour)
        {
            var point = ProjectCell(texture, image, x, y);
            var size = Math.Max(1, (int)MathF.Round(MarkerSize * scale));
            var pixels = new Rectangle((int)MathF.Round(point.X * scale - size / 2f), (int)MathF.Round(point.Y * scale - size / 2f), size, size);
            graphicsDevice.DrawSolid(pixels, colour);
        }

        foreach (var npc in _world.NpcPlacements.Where(npc => npc.MapId == _selectedMapId))
            Marker(npc.X, npc.Y, NpcPresentation.IdentityColour);
        // The player's own group entry is skipped; the player is drawn by the white marker
        // instead.
        foreach (var member in _groupState.Members)
        {
            if (member.IsOnline && member.MapId == _selectedMapId && member.CharacterId != _groupState.SelfCharacterId)
                Marker(member.X, member.Y, GroupMemberColour);
        }
        // Game-master players and the player are only drawn on the player's own map; drawing the
        // player last puts that marker above the others.
        if (_selectedMapId != _currentMapId()) return;
        // The revealed players belong to the player's own map only.
        foreach (var player in _gameMasterPlayers())
            Marker(player.X, player.Y, Colors.Cyan);
        Marker(_user.Location.X, _user.Location.Y, Colors.White);
    }

    /// <summary>
    /// May return null when no image is available; Draw then retries after the next patch revision.
    /// </summary>
    private GraphicsTexture? LoadTexture(AccountMapHistory history) =>
        MiniMapRadar.LoadTexture(_graphicsDevice, _dataDirectory, history);

    /// <summary>
    /// The caller owns the three returned styles and must dispose them, as SetLanguage and Dispose
    /// do.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Label, UiTextStyle Small) CreateStyles(
        UiRasterizer renderer,
        InterfaceLanguage language) => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(
                language.Locale,
                14,
                TextAlignment.Leading,
                language.ReadingDirection,
                ParagraphAlignment.Center),
            renderer.CreateTextStyle(
                language.Locale,
                12,
                TextAlignment.Leading,
                language.ReadingDirection,
                ParagraphAlignment.Center));

    private enum RowKind
    {
        Map,
        Npc,
        Monster
    }

    /// <summary>
    /// MapId is set for every row, MonsterId only for monsters and Location only for NPCs; Indent
    /// is multiplied by RowIndent when drawn.
    /// </summary>
    private readonly record struct Row(RowKind Kind, string Text, long MapId, long MonsterId, Point Location, int Indent);
}
