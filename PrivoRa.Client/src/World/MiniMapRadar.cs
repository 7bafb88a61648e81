/*
 * Draws a minimap window that either follows the player over a cropped part of the map image or,
 * when expanded, fits the whole image and lets portal icons preview other maps. Each frame, Draw
 * builds a MiniMapProjection between map cells, texture pixels and screen space, then draws the
 * image, travel path, portal icons and, for the player's own map, object markers. As it draws, it
 * rebuilds the hover indicators and portal click targets, and the next pointer events test against
 * them. Pointer handlers map screen points back to cells to request travel or teleport, or they
 * pan the view. Map changes go through ShowMap, which swaps the texture and resets the view state.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Owns its texture, text styles, caches and overlays, and releases them in Dispose.
/// </summary>
internal sealed class MiniMapRadar : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Fill colour for online group members shown on the same map.
    /// </summary>
    private static readonly Color4 GroupMemberColour = new(0.45f, 0.85f, 0.45f, 1f);
    /// <summary>
    /// Collapsed map area: 200 wide, 216 with insets. The 34 added to the height is the header
    /// strip, the same figure passed to the base window and to GetContentBounds.
    /// </summary>
    private const float MapSize = 200f;
    private const float WindowInset = 8f;
    private const float WindowWidth = MapSize + WindowInset * 2f;
    private const float WindowHeight = MapSize + 34f + WindowInset * 2f;
    private const float MinimumWindowSize = 200f;
    private const float MaximumWindowSize = 600f;
    /// <summary>
    /// One map cell covers 3 by 2 texture pixels. When collapsed, a cell also covers 3 by 2 logical
    /// window units, because the projection scale is 1 there.
    /// </summary>
    private const float CellWidth = 3f;
    private const float CellHeight = 2f;
    /// <summary>
    /// Normal monsters and NPCs use 3; MarkerSize 5 is for the player, other players and bosses.
    /// </summary>
    private const float MonsterMarkerSize = 3f;
    private const float NpcMarkerSize = 3f;
    private const float MarkerSize = 5f;
    private const float PortalIconSize = 32f;
    private const float MarkerBorder = 1f;
    /// <summary>
    /// Size of the coordinate box, centred at the bottom of the content area and raised
    /// CoordinateBottom above its edge.
    /// </summary>
    private const float CoordinateWidth = 118f;
    private const float CoordinateHeight = 24f;
    private const float CoordinateBottom = 5f;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly UiTextureCache _chromeCache = new();
    private readonly UiTextureCache _coordinateCache = new();
    private readonly MapTravelPathOverlay _travelPathOverlay = new();
    private readonly UserObject _user;
    private readonly IReadOnlyList<MapObject> _objects;
    private readonly WorldKnowledgeCache _world;
    private readonly MapIconCatalog _mapIcons;
    private readonly Func<long, MapTravelPathSnapshot?> _travelPath;
    private readonly List<PortalTarget> _portalTargets = [];
    private readonly Action<long, Point> _requestTravel;
    private readonly Action<long, Point> _requestTeleport;
    private readonly Func<IReadOnlyList<GameMasterMapPlayer>> _gameMasterPlayers;
    private readonly GroupClientState _groupState;
    private readonly MapIndicatorOverlay _indicators;
    /// <summary>
    /// _textureHistory and _textureRevision record what was last loaded, so Draw can retry a
    /// missing texture once the installed patch revision changes.
    /// </summary>
    private GraphicsTexture? _texture;
    private AccountMapHistory? _textureHistory;
    private long _textureRevision;
    /// <summary>
    /// _mapId is the map being displayed; _currentMapId is the map the player is on. They differ
    /// only while an expanded preview reached through a portal icon is open.
    /// </summary>
    private long _mapId;
    private long _currentMapId;
    private string _mapName;
    private UiTextStyle _titleStyle;
    private UiTextStyle _coordinateStyle;
    private string _unknownName;
    private bool _isExpanded;
    /// <summary>
    /// Last layout seen while collapsed, restored when leaving expanded mode.
    /// </summary>
    private UiWindowLayout? _normalLayout;
    private bool _mapDragging;
    private PointF _mapDragOrigin;
    private PointF _mapDragViewOrigin;
    /// <summary>
    /// View centre in cells, used instead of the player position only while a drag is in progress.
    /// </summary>
    private PointF _dragViewCentre;
    /// <summary>
    /// Start of the expanded focus pulse around the player marker; 0 means no pulse.
    /// </summary>
    private long _focusStartedAt;
    /// <summary>
    /// Last pointer position, kept so hover tests in Draw can run between pointer events. It starts
    /// outside any bounds.
    /// </summary>
    private PointF _indicatorPointer = new(-1f, -1f);
    /// <summary>
    /// Set to an impossible location so the first coordinate draw always differs and re-renders its
    /// cache.
    /// </summary>
    private Point _coordinateLocation = new(int.MinValue, int.MinValue);

    /// <summary>
    /// Stores the collaborators only. The texture is loaded later by ChangeMap, which is why Load
    /// calls it right after construction.
    /// </summary>
    private MiniMapRadar(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        UserObject user,
        IReadOnlyList<MapObject> objects,
        WorldKnowledgeCache world,
        MapIconCatalog mapIcons,
        Func<long, MapTravelPathSnapshot?> travelPath,
        Action<long, Point> requestTravel,
        Action<long, Point> requestTeleport,
        Func<IReadOnlyList<GameMasterMapPlayer>> gameMasterPlayers,
        GroupClientState groupState,
        UiWindowLayout? layout,
        string mapName,
        UiTextStyle titleStyle,
        UiTextStyle coordinateStyle,
        MapIndicatorOverlay indicators,
        string unknownName)
        : base(
            WindowWidth,
            WindowHeight,
            34f,
            MinimumWindowSize,
            MinimumWindowSize,
            MaximumWindowSize,
            MaximumWindowSize,
            layout,
            UiWindowAnchor.TopRight,
            0f,
            true,
            true,
            false,
            true)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _user = user;
        _objects = objects;
        _world = world;
        _mapIcons = mapIcons;
        _mapId = 0;
        _currentMapId = 0;
        _travelPath = travelPath;
        _requestTravel = requestTravel;
        _requestTeleport = requestTeleport;
        _gameMasterPlayers = gameMasterPlayers;
        _groupState = groupState;
        _mapName = mapName;
        _titleStyle = titleStyle;
        _coordinateStyle = coordinateStyle;
        _indicators = indicators;
        _unknownName = unknownName;
        _normalLayout = layout;
        // Tracks user moves and resizes so CollapseExpanded can restore them.
        LayoutChanged += OnLayoutChanged;
    }

    /// <summary>
    /// Creates the text styles and overlay for the language, builds the radar and loads the first
    /// map. If loading throws, the half-built radar is disposed before the exception is rethrown,
    /// so its caches and styles are released.
    /// </summary>
    public static MiniMapRadar Load(
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        AccountMapHistory? history,
        UserObject user,
        IReadOnlyList<MapObject> objects,
        WorldKnowledgeCache world,
        MapIconCatalog mapIcons,
        long mapId,
        Func<long, MapTravelPathSnapshot?> travelPath,
        Action<long, Point> requestTravel,
        Action<long, Point> requestTeleport,
        Func<IReadOnlyList<GameMasterMapPlayer>> gameMasterPlayers,
        GroupClientState groupState,
        UiWindowLayout? layout,
        InterfaceLanguage language)
    {
        UiTextStyle titleStyle = UiWindowChrome.CreateTitleStyle(graphicsDevice.Ui, language);
        UiTextStyle coordinateStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            12f,
            alignment: TextAlignment.Center,
            readingDirection: language.ReadingDirection);
        MapIndicatorOverlay indicators = new(graphicsDevice.Ui, language);
        var radar = new MiniMapRadar(
            graphicsDevice,
            dataDirectory,
            user,
            objects,
            world,
            mapIcons,
            travelPath,
            requestTravel,
            requestTeleport,
            gameMasterPlayers,
            groupState,
            layout,
            history?.Name ?? "Void Map",
            titleStyle,
            coordinateStyle,
            indicators,
            language.Unknown);

        try
        {
            radar.ChangeMap(history, mapId);
            return radar;
        }
        catch
        {
            radar.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Called when the player moves to a new map. It updates the player's map and displays it,
    /// which also ends any preview.
    /// </summary>
    public void ChangeMap(AccountMapHistory? history, long mapId)
    {
        _currentMapId = mapId;
        ShowMap(history, mapId);
    }

    /// <summary>
    /// Makes the given map the displayed one. A null history shows no image and uses the "Void Map"
    /// title.
    /// </summary>
    private void ShowMap(AccountMapHistory? history, long mapId)
    {
        _textureHistory = history;
        // Recording the revision now means a failed load is retried only after a newer patch is
        // installed, not on every frame.
        _textureRevision = PatchClient.InstalledRevision;
        GraphicsTexture? texture = history.HasValue
            ? LoadTexture(_graphicsDevice, _dataDirectory, history.Value)
            : null;
        // The new texture is stored before the old one is disposed, so the field never holds a
        // disposed texture.
        GraphicsTexture? previous = _texture;
        _texture = texture;
        previous?.Dispose();
        _mapId = mapId;
        SetMapName(history?.Name ?? "Void Map");
        // Any drag is cancelled, and the view is re-centred on the player's cell.
        CancelInteraction();
        _mapDragging = false;
        // Centre on the player whenever a map is shown.
        _dragViewCentre = GetObjectCellCentre(_user);
        _coordinateLocation = new Point(int.MinValue, int.MinValue);
        _coordinateCache.Invalidate();
        if (_isExpanded)
        {
            // Expanded mode refits the window to the new image size. The pulse restarts only if
            // the player is actually on this map.
            _focusStartedAt = _mapId == _currentMapId ? MapFocusPulse.Start() : 0;
            ApplyExpandedLayout(WindowViewport);
        }
    }

    /// <summary>
    /// Order matters: portal targets and indicators are cleared and rebuilt while drawing. Pointer
    /// events between frames therefore test against what was drawn last.
    /// </summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        // Retries a missing texture after a patch install. It only applies when a history is
        // known, and the revision check keeps it to one attempt per revision.
        if (_texture is null
            && _textureHistory is { } history
            && _textureRevision != PatchClient.InstalledRevision)
        {
            _textureRevision = PatchClient.InstalledRevision;
            _texture = LoadTexture(_graphicsDevice, _dataDirectory, history);
        }
        ArrangeWindow(viewport);
        RectangleF windowBounds = Bounds;
        RectangleF content = GetContentBounds(windowBounds);
        RectangleF mapBounds = GetMapBounds(content);
        // The same travel path snapshot is used for the overlay and the destination label.
        // GetMapBounds asks for it again to reserve the label strip.
        MapTravelPathSnapshot? travelPath = _travelPath(_mapId);
        _indicators.Clear();
        _portalTargets.Clear();

        graphicsDevice.WindowSkin.Draw(viewport, Bounds);
        graphicsDevice.DrawUiCache(
            _chromeCache,
            windowBounds,
            viewport.Scale.Factor,
            renderer =>
            {
                UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
                renderer.Text(_mapName, GetTitleBounds(windowBounds), _titleStyle, palette.Text);
            });
        // CreateProjection returns null when the view does not overlap the image at all, and then
        // nothing map-related is drawn.
        if (_texture is { } minimap
            && CreateProjection(minimap, mapBounds, viewport.Scale.Factor, GetObjectCellCentre(_user)) is { } projection)
        {
            graphicsDevice.DrawTextureRegion(
                minimap,
                projection.Source,
                projection.Destination,
                viewport,
                TextureBlend.Alpha,
                1f);
            _travelPathOverlay.Draw(
                graphicsDevice,
                viewport,
                travelPath,
                _mapId,
                projection.Source,
                projection.LogicalDestination,
                CellWidth,
                CellHeight,
                0.5f,
                0.5f);
            DrawPortalIcons(graphicsDevice, viewport, projection);
            // Object positions belong to the player's map, so markers are skipped during a preview
            // of another map.
            if (_mapId == _currentMapId)
            {
                DrawCurrentMapMarkers(graphicsDevice, viewport, palette, projection, GetObjectCellCentre(_user));
            }
        }
        _travelPathOverlay.DrawDestinationLabel(
            graphicsDevice,
            viewport,
            travelPath?.FinalDestination,
            new RectangleF(content.Left, content.Top, content.Width, 40f),
            _coordinateStyle);
        if (_mapId == _currentMapId)
        {
            DrawCoordinates(graphicsDevice, viewport, palette, content);
        }

        // The title is added as an indicator too. While the title is hovered, the indicator area
        // widens from the map to the whole viewport.
        RectangleF titleBounds = GetTitleBounds(windowBounds);
        Rectangle titlePixels = GetPixelBounds(titleBounds, viewport.Scale.Factor);
        _indicators.Add(titlePixels, titlePixels, _mapName, palette.Text);
        bool titleHovered = titleBounds.Contains(_indicatorPointer);
        _indicators.SetPointer(_indicatorPointer);
        _indicators.Draw(
            graphicsDevice,
            viewport,
            palette,
            titleHovered ? viewport.Bounds : mapBounds,
            Bounds.Contains(_indicatorPointer),
            titleHovered);
    }

    internal static RectangleF GetTitleBounds(RectangleF bounds)
        => UiWindowChrome.GetArtworkTitleBounds(bounds, 16f);

    /// <summary>
    /// Draws markers in a fixed order: monsters, NPCs, game master player list, group members, and
    /// the player last so it sits on top. Each marker gets an indicator hit area of the same size
    /// and colour.
    /// </summary>
    private void DrawCurrentMapMarkers(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette,
        MiniMapProjection projection,
        PointF player)
    {
        foreach (MapObject mapObject in _objects)
        {
            switch (mapObject)
            {
                case MonsterObject monster when !monster.IsDead:
                    // Only live monsters that are unowned or owned by this user are shown.
                    // Monsters owned by other objects are skipped.
                    if (monster.OwnerObjectId == 0 || monster.OwnerObjectId == _user.ObjectId)
                    {
                        PointF monsterMarker = projection.Project(GetObjectCellCentre(monster));
                        DrawMonsterMarker(graphicsDevice, projection.Destination, viewport.Scale.Factor, monster, monsterMarker.X, monsterMarker.Y);
                        AddIndicatorHitArea(monsterMarker, projection.Destination, viewport.Scale.Factor, GetMonsterMarkerSize(monster), monster.GetDisplayName(_unknownName), Colors.White);
                    }
                    break;
                case NpcObject npc:
                    PointF npcMarker = projection.Project(GetObjectCellCentre(npc));
                    DrawSolidObjectMarker(graphicsDevice, projection.Destination, viewport.Scale.Factor, npcMarker.X, npcMarker.Y, NpcMarkerSize, NpcPresentation.IdentityColour);
                    AddIndicatorHitArea(npcMarker, projection.Destination, viewport.Scale.Factor, NpcMarkerSize, npc.Name, NpcPresentation.IdentityColour);
                    break;
            }
        }
        IReadOnlyList<GameMasterMapPlayer> gameMasterPlayers = _gameMasterPlayers();
        foreach (GameMasterMapPlayer gameMasterPlayer in gameMasterPlayers)
        {
            // These entries carry raw cell coordinates, so 0.5 is added to aim at the cell centre,
            // as GetObjectCellCentre does for map objects.
            PointF marker = projection.Project(new PointF(gameMasterPlayer.X + 0.5f, gameMasterPlayer.Y + 0.5f));
            DrawSolidObjectMarker(graphicsDevice, projection.Destination, viewport.Scale.Factor, marker.X, marker.Y, MarkerSize, Colors.Cyan);
            AddIndicatorHitArea(marker, projection.Destination, viewport.Scale.Factor, MarkerSize, gameMasterPlayer.Name, Colors.Cyan);
        }
        // Party members on the same map.
        foreach (GroupMemberRow member in _groupState.Members)
        {
            // Offline members, members on another map and the local character are left out. The
            // local character is drawn separately as the player marker.
            if (member.IsOnline
                && member.MapId == _mapId
                && member.CharacterId != _groupState.SelfCharacterId)
            {
                PointF marker = projection.Project(new PointF(member.X + 0.5f, member.Y + 0.5f));
                DrawSolidObjectMarker(graphicsDevice, projection.Destination, viewport.Scale.Factor, marker.X, marker.Y, MarkerSize, GroupMemberColour);
                AddIndicatorHitArea(marker, projection.Destination, viewport.Scale.Factor, MarkerSize, member.Name, GroupMemberColour);
            }
        }
        PointF playerMarker = projection.Project(player);
        DrawPlayerFocus(graphicsDevice, viewport, projection.Destination, playerMarker.X, playerMarker.Y);
        DrawMarker(graphicsDevice, palette, projection.Destination, viewport.Scale.Factor, playerMarker.X, playerMarker.Y);
        AddIndicatorHitArea(playerMarker, projection.Destination, viewport.Scale.Factor, MarkerSize, _user.Name, Colors.White);
    }
    /// <summary>
    /// Handles map knowledge arriving later. If the displayed map had no history, the image is
    /// loaded now; otherwise only the title is updated and the texture is left alone.
    /// </summary>
    public void ApplyMapHistory(AccountMapHistory history)
    {
        if (_mapId == history.MapId)
        {
            if (_textureHistory is null)
            {
                ShowMap(history, _mapId);
            }
            else
            {
                SetMapName(history.Name);
            }
        }
    }

    /// <summary>
    /// The chrome cache is re-rendered only when the name really changes.
    /// </summary>
    private void SetMapName(string name)
    {
        if (_mapName == name)
        {
            return;
        }
        _mapName = name;
        _chromeCache.Invalidate();
    }

    /// <summary>
    /// The layout is stored even while expanded, so it applies when the window collapses.
    /// </summary>
    public void ApplyNormalLayout(UiWindowLayout? layout)
    {
        _normalLayout = layout;
        if (!_isExpanded)
        {
            ApplyLayout(layout);
        }
    }

    public void ToggleExpanded()
    {
        if (_isExpanded)
        {
            CollapseExpanded();
        }
        else
        {
            Expand();
        }
    }

    /// <summary>
    /// Returns whether expanded mode was active and has been closed.
    /// </summary>
    public bool TryCollapseExpanded()
    {
        if (!_isExpanded)
        {
            return false;
        }

        CollapseExpanded();
        return true;
    }

    /// <summary>
    /// While expanded, the size is recomputed from the viewport before the base arrange, so the
    /// window follows viewport resizes.
    /// </summary>
    public override void Arrange(UiViewport viewport)
    {
        if (_isExpanded)
        {
            ApplyExpandedLayout(viewport);
        }
        base.Arrange(viewport);
    }

    public override Cursor GetCursor(PointF point)
        => _isExpanded ? Cursors.Default : base.GetCursor(point);

    /// <summary>
    /// In expanded mode a left click only previews the map behind a clicked portal, and only if
    /// that map is a different, non-zero map with known history. Window moves and drags are
    /// disabled there.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        if (_isExpanded)
        {
            if (TryGetPortalTarget(point) is { } target
                && target.DestinationMapId != _mapId
                && target.DestinationMapId != 0
                && _world.TryGetHistory(target.DestinationMapId, out AccountMapHistory history))
            {
                ShowMap(history, target.DestinationMapId);
            }
            return;
        }

        // Window chrome interactions take priority over map dragging.
        if (BeginWindowInteraction(point))
        {
            return;
        }
        RectangleF content = GetContentBounds(Bounds);
        // A drag starts from the player's cell, because the collapsed view is centred on the
        // player until dragging begins.
        if (_texture is not null && content.Contains(point))
        {
            _mapDragging = true;
            _mapDragOrigin = point;
            _mapDragViewOrigin = GetObjectCellCentre(_user);
            _dragViewCentre = _mapDragViewOrigin;
        }
    }

    /// <summary>
    /// Converts a right click inside the drawn map into a cell and asks for travel there. A
    /// viewport scale of 1 keeps Destination in the same logical units as the pointer. Example:
    /// Source (0,0,131.5,141) drawn at Destination (68,59,132,141). A click at (100,100) gives
    /// logicalX = 32 × 131.5 / 132 ≈ 31.9, so cell X = floor(10.6) = 10, and logicalY = 41, so cell
    /// Y = floor(20.5) = 20.
    /// </summary>
    protected override void OnRightPointerDown(PointF point)
    {
        if (_texture is not { } minimap)
        {
            return;
        }

        RectangleF mapBounds = GetMapBounds(GetContentBounds(Bounds));
        if (CreateProjection(minimap, mapBounds, 1f, GetObjectCellCentre(_user)) is not { } projection
            || point.X < projection.Destination.Left || point.X >= projection.Destination.Right
            || point.Y < projection.Destination.Top || point.Y >= projection.Destination.Bottom)
        {
            return;
        }
        float logicalX = projection.Source.Left
            + (point.X - projection.Destination.Left) * projection.Source.Width / projection.Destination.Width;
        float logicalY = projection.Source.Top
            + (point.Y - projection.Destination.Top) * projection.Source.Height / projection.Destination.Height;
        _requestTravel(_mapId, new Point(
            (int)MathF.Floor(logicalX / CellWidth),
            (int)MathF.Floor(logicalY / CellHeight)));
    }

    protected override void OnMiddlePointerDown(PointF point)
    {
        if (TryProjectCell(point, out Point destination))
        {
            _requestTeleport(_mapId, destination);
        }
    }

    /// <summary>
    /// Same point-to-cell conversion as the right-click handler. It returns false when there is no
    /// texture or the point is outside the drawn image.
    /// </summary>
    private bool TryProjectCell(PointF point, out Point destination)
    {
        destination = default;
        if (_texture is not { } minimap)
        {
            return false;
        }
        RectangleF mapBounds = GetMapBounds(GetContentBounds(Bounds));
        if (CreateProjection(minimap, mapBounds, 1f, GetObjectCellCentre(_user)) is not { } projection
            || point.X < projection.Destination.Left || point.X >= projection.Destination.Right
            || point.Y < projection.Destination.Top || point.Y >= projection.Destination.Bottom)
        {
            return false;
        }
        float logicalX = projection.Source.Left
            + (point.X - projection.Destination.Left) * projection.Source.Width / projection.Destination.Width;
        float logicalY = projection.Source.Top
            + (point.Y - projection.Destination.Top) * projection.Source.Height / projection.Destination.Height;
        destination = new Point((int)MathF.Floor(logicalX / CellWidth), (int)MathF.Floor(logicalY / CellHeight));
        return true;
    }

    /// <summary>
    /// New styles are put in place before the old ones are disposed, and both caches are
    /// invalidated, so nothing later renders with a disposed style.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        UiTextStyle titleStyle = UiWindowChrome.CreateTitleStyle(renderer, language);
        UiTextStyle coordinateStyle = renderer.CreateTextStyle(
            language.Locale,
            12f,
            alignment: TextAlignment.Center,
            readingDirection: language.ReadingDirection);
        UiTextStyle oldTitleStyle = _titleStyle;
        UiTextStyle oldCoordinateStyle = _coordinateStyle;
        _titleStyle = titleStyle;
        _coordinateStyle = coordinateStyle;
        _indicators.SetLanguage(renderer, language);
        _unknownName = language.Unknown;
        _chromeCache.Invalidate();
        _coordinateCache.Invalidate();
        oldCoordinateStyle.Dispose();
        oldTitleStyle.Dispose();
    }

    /// <summary>
    /// The pointer is always recorded for hover. Panning applies only during a drag: moving right
    /// by 30 units moves the centre 10 cells left, since a collapsed cell is 3 units wide. The
    /// result is clamped to keep the view over the image.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        _indicatorPointer = point;
        if (!_mapDragging)
        {
            return;
        }

        RectangleF content = GetContentBounds(Bounds);
        _dragViewCentre = ClampViewCentre(new PointF(
            _mapDragViewOrigin.X - (point.X - _mapDragOrigin.X) / CellWidth,
            _mapDragViewOrigin.Y - (point.Y - _mapDragOrigin.Y) / CellHeight),
            content);
    }

    protected override void OnLeftPointerUp() => _mapDragging = false;

    protected override void OnCancelInteraction() => _mapDragging = false;

    /// <summary>
    /// Unsubscribes first so a layout event raised during teardown cannot reach this object.
    /// </summary>
    public void Dispose()
    {
        LayoutChanged -= OnLayoutChanged;
        CancelInteraction();
        _coordinateCache.Dispose();
        _travelPathOverlay.Dispose();
        _indicators.Dispose();
        _chromeCache.Dispose();
        _coordinateStyle.Dispose();
        _titleStyle.Dispose();
        _texture?.Dispose();
    }

    /// <summary>
    /// Returns null instead of throwing when the library file or the named image is missing, or
    /// when the exception passes IsRecoverable. Each case is reported through
    /// PresentationAssetRecovery. Other exceptions propagate.
    /// </summary>
    internal static GraphicsTexture? LoadTexture(GraphicsDevice graphicsDevice, string dataDirectory, AccountMapHistory history)
    {
        string path = MapAssetPaths.GetMiniMapLibraryPath(dataDirectory, history.Profile);
        if (!File.Exists(path))
        {
            PresentationAssetRecovery.DemandMissing(path);
            return null;
        }
        try
        {
            using RuntimeImageLibrary library = RuntimeImageLibrary.Open(path);
            // Images are looked up by the history's FileName, so the library has to hold named
            // entries.
            if (!library.IsNamed)
            {
                throw new InvalidDataException("The game minimap library must use named entries.");
            }

            if (library.TryRead(history.FileName, out RuntimeImage? image))
            {
                return graphicsDevice.CreateTexture(image);
            }
            PresentationAssetRecovery.DemandMissing($"{history.Profile} minimap image '{history.FileName}'");
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(exception, $"{history.Profile} minimap image '{history.FileName}'");
        }

        return null;
    }

    /// <summary>
    /// Interaction is cancelled before the mode flips, so a drag cannot continue into expanded
    /// mode.
    /// </summary>
    private void Expand()
    {
        CancelInteraction();
        _isExpanded = true;
        _focusStartedAt = MapFocusPulse.Start();
        ApplyExpandedLayout(WindowViewport);
    }

    private void CollapseExpanded()
    {
        CancelInteraction();
        _isExpanded = false;
        _focusStartedAt = 0;
        // Leaving a preview reloads the player's map. If that map has no known history, it shows
        // as "Void Map".
        if (_mapId != _currentMapId)
        {
            // Leaving expanded mode cancels the preview and returns only the
            // minimap image to the map the player is actually on.
            AccountMapHistory? currentHistory = _world.TryGetHistory(_currentMapId, out AccountMapHistory history)
                ? history
                : null;
            ShowMap(currentHistory, _currentMapId);
        }
        // The maximum size goes back to normal before the saved layout is applied, so the expanded
        // limits cannot cap it.
        SetMaximumWindowSize(MaximumWindowSize, MaximumWindowSize);
        ApplyLayout(_normalLayout);
    }

    /// <summary>
    /// Fits the window to at most 70% of the viewport and never scales the image above 1. Example:
    /// 1920 by 1080 gives 1344 by 756, leaving 1328 by 706 for the image. A 2000 by 1000 texture
    /// scales by min(0.664, 0.706) = 0.664, giving a 1344 by 714 window. With no texture, each side
    /// is capped at 600.
    /// </summary>
    private void ApplyExpandedLayout(UiViewport viewport)
    {
        float maximumWidth = viewport.Bounds.Width * 0.7f;
        float maximumHeight = viewport.Bounds.Height * 0.7f;
        float mapMaximumWidth;
        float mapMaximumHeight;
        if (_texture is null)
        {
            mapMaximumWidth = MathF.Min(MaximumWindowSize, maximumWidth);
            mapMaximumHeight = MathF.Min(MaximumWindowSize, maximumHeight);
        }
        else
        {
            float availableWidth = maximumWidth - WindowInset * 2f;
            float availableHeight = maximumHeight - 34f - WindowInset * 2f;
            float scale = MathF.Min(1f, MathF.Min(availableWidth / _texture.Width, availableHeight / _texture.Height));
            mapMaximumWidth = _texture.Width * scale + WindowInset * 2f;
            mapMaximumHeight = _texture.Height * scale + 34f + WindowInset * 2f;
        }
        SetMaximumWindowSize(mapMaximumWidth, mapMaximumHeight);
        ApplyLayout(new UiWindowLayout(0.5f, 0.5f, mapMaximumWidth, mapMaximumHeight));
    }

    /// <summary>
    /// Only layouts changed while collapsed are saved, so the expanded layout never replaces the
    /// user's normal one.
    /// </summary>
    private void OnLayoutChanged(UiWindowLayout layout)
    {
        if (!_isExpanded)
        {
            _normalLayout = layout;
        }
    }

    /// <summary>
    /// The coordinate text is re-rendered only when the player's location changes. Otherwise the
    /// cached image is drawn again.
    /// </summary>
    private void DrawCoordinates(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette,
        RectangleF content)
    {
        Point location = _user.Location;
        if (_coordinateLocation != location)
        {
            _coordinateLocation = location;
            _coordinateCache.Invalidate();
        }

        RectangleF bounds = new(
            content.Left + (content.Width - CoordinateWidth) / 2f,
            content.Bottom - CoordinateBottom - CoordinateHeight,
            CoordinateWidth,
            CoordinateHeight);
        graphicsDevice.DrawUiCache(
            _coordinateCache,
            bounds,
            viewport.Scale.Factor,
            renderer =>
            {
                renderer.FillRounded(bounds, 5f, new Color4(0f, 0f, 0f, 0.72f));
                renderer.OutlineRounded(bounds, 5f, palette.FieldBorder, MarkerBorder);
                renderer.Text($"X: {location.X}, Y: {location.Y}", bounds, _coordinateStyle, palette.Text);
            });
    }

    private void AddIndicatorHitArea(PointF marker, Rectangle clip, float markerScale, float markerSize, string name, Color4 colour)
        => _indicators.Add(GetMarkerPixelBounds(marker.X, marker.Y, markerSize, markerScale), clip, name, colour);

    /// <summary>
    /// Player marker: a filled square in the text colour inside a dark border at least 1 pixel
    /// wide. Both parts are cut to the map's pixel bounds, and a part that is clipped away entirely
    /// is not drawn.
    /// </summary>
    private static void DrawMarker(
        GraphicsDevice graphicsDevice,
        InterfacePalette palette,
        Rectangle clip,
        float markerScale,
        float markerX,
        float markerY)
    {
        Rectangle fill = GetMarkerPixelBounds(markerX, markerY, MarkerSize, markerScale);
        int border = Math.Max(1, (int)MathF.Round(MarkerBorder * markerScale));
        Rectangle outline = fill;
        outline.Inflate(border, border);
        outline = Rectangle.Intersect(outline, clip);
        fill = Rectangle.Intersect(fill, clip);
        if (outline.Width > 0 && outline.Height > 0)
        {
            graphicsDevice.DrawSolid(outline, new Color4(0f, 0f, 0f, 0.9f));
        }
        if (fill.Width > 0 && fill.Height > 0)
        {
            graphicsDevice.DrawSolid(fill, palette.Text);
        }
    }

    /// <summary>
    /// The pulse runs only in expanded mode. Once MapFocusPulse.Draw returns false, _focusStartedAt
    /// is cleared and the pulse is not drawn again until it is restarted.
    /// </summary>
    private void DrawPlayerFocus(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle clip,
        float markerX,
        float markerY)
    {
        if (!_isExpanded || _focusStartedAt == 0)
        {
            return;
        }
        if (!MapFocusPulse.Draw(graphicsDevice, viewport.Scale.Factor, clip, markerX, markerY, _focusStartedAt))
        {
            _focusStartedAt = 0;
        }
    }

    private static void DrawMonsterMarker(
        GraphicsDevice graphicsDevice,
        Rectangle clip,
        float markerScale,
        MonsterObject monster,
        float markerX,
        float markerY)
    {
        float markerSize = GetMonsterMarkerSize(monster);
        bool emphasised = markerSize == MarkerSize;
        // Green for owned monsters, which here are the user's own. Otherwise yellow for guards and
        // red for the rest. Only boss-sized markers get the white outline.
        Color4 colour = monster.OwnerObjectId != 0
            ? new Color4(0f, 1f, 0f, 1f)
            : MonsterAIRules.IsGuard(monster.Definition.Profile, monster.Definition.AI)
                ? new Color4(1f, 1f, 0f, 1f)
                : new Color4(1f, 0f, 0f, 1f);
        Rectangle fill = GetMarkerPixelBounds(markerX, markerY, markerSize, markerScale);
        int border = Math.Max(1, (int)MathF.Round(MarkerBorder * markerScale));
        Rectangle outline = fill;
        outline.Inflate(border, border);
        outline = Rectangle.Intersect(outline, clip);
        fill = Rectangle.Intersect(fill, clip);
        if (emphasised && outline.Width > 0 && outline.Height > 0)
        {
            graphicsDevice.DrawSolid(outline, new Color4(1f, 1f, 1f, 1f));
        }
        if (fill.Width > 0 && fill.Height > 0)
        {
            graphicsDevice.DrawSolid(fill, colour);
        }
    }

    /// <summary>
    /// Draws icons for portals leaving the displayed map, skipping those with no icon or no source
    /// points. Click targets are collected only in expanded mode, in logical units clipped to the
    /// drawn image, so they can be compared directly with pointer positions.
    /// </summary>
    private void DrawPortalIcons(GraphicsDevice graphicsDevice, UiViewport viewport, MiniMapProjection projection)
    {
        foreach (MovementPortal portal in _world.Portals.Where(portal => portal.SourceMapId == _mapId && portal.Icon != MapIcon.None))
        {
            if (portal.SourcePoints.Length == 0)
            {
                continue;
            }
            PointF logicalCentre = PortalPresentation.GetCentre(portal);
            PointF cell = new(logicalCentre.X + 0.5f, logicalCentre.Y + 0.5f);
            PointF marker = projection.Project(cell);
            _mapIcons.Draw(
                graphicsDevice,
                viewport,
                portal.Icon,
                GetMarkerPixelBounds(marker.X, marker.Y, PortalIconSize, viewport.Scale.Factor),
                projection.Destination);
            AddIndicatorHitArea(marker, projection.Destination, viewport.Scale.Factor, PortalIconSize, GetDestinationName(portal), Colors.White);
            if (_isExpanded)
            {
                PointF logicalMarker = projection.ProjectLogical(cell);
                RectangleF logicalBounds = RectangleF.Intersect(
                    new RectangleF(logicalMarker.X - PortalIconSize / 2f, logicalMarker.Y - PortalIconSize / 2f, PortalIconSize, PortalIconSize),
                    projection.LogicalDestination);
                _portalTargets.Add(new PortalTarget(logicalBounds, portal.DestinationMapId));
            }
        }
    }

    /// <summary>
    /// Searches from the end, so when targets overlap, the icon drawn last, which sits on top,
    /// wins.
    /// </summary>
    private PortalTarget? TryGetPortalTarget(PointF point)
    {
        for (int index = _portalTargets.Count - 1; index >= 0; index--)
        {
            if (_portalTargets[index].Bounds.Contains(point))
            {
                return _portalTargets[index];
            }
        }
        return null;
    }

    private string GetDestinationName(MovementPortal portal)
        => _world.TryGetHistory(portal.DestinationMapId, out AccountMapHistory history)
            ? history.Name
            : _unknownName;

    /// <summary>
    /// Monsters flagged as bosses get the full 5-unit marker. All others get the 3-unit one.
    /// </summary>
    private static float GetMonsterMarkerSize(MonsterObject monster)
        => monster.Definition.Basic is { } basic
            && (basic.Flags & MonsterFlags.Boss) == MonsterFlags.Boss
            ? MarkerSize
            : MonsterMarkerSize;

    private static void DrawSolidObjectMarker(
        GraphicsDevice graphicsDevice,
        Rectangle clip,
        float markerScale,
        float markerX,
        float markerY,
        float markerSize,
        Color4 colour)
    {
        Rectangle marker = Rectangle.Intersect(GetMarkerPixelBounds(markerX, markerY, markerSize, markerScale), clip);
        if (marker.Width > 0 && marker.Height > 0)
        {
            graphicsDevice.DrawSolid(marker, colour);
        }
    }

    /// <summary>
    /// Centres a square of the scaled size on the marker point, never smaller than 1 pixel.
    /// Example: size 5 at scale 1.25 rounds to 6, and a marker at x 99.6 gives left round(96.6) =
    /// 97.
    /// </summary>
    private static Rectangle GetMarkerPixelBounds(float markerX, float markerY, float logicalSize, float markerScale)
    {
        int size = Math.Max(1, (int)MathF.Round(logicalSize * markerScale));
        int left = (int)MathF.Round(markerX - size / 2f);
        int top = (int)MathF.Round(markerY - size / 2f);
        return new Rectangle(left, top, size, size);
    }

    /// <summary>
    /// Floors the top-left corner and ceils the bottom-right corner, so every partly covered pixel
    /// is included. Example: (10.2, 5.5)–(20.1, 9) at scale 2 becomes (20, 11)–(41, 18).
    /// </summary>
    private static Rectangle GetPixelBounds(RectangleF bounds, float scale)
        => Rectangle.FromLTRB(
            (int)MathF.Floor(bounds.Left * scale),
            (int)MathF.Floor(bounds.Top * scale),
            (int)MathF.Ceiling(bounds.Right * scale),
            (int)MathF.Ceiling(bounds.Bottom * scale));
    /// <summary>
    /// Works in cells. Example: 200-wide content shows 33.3 cells on each side of the centre. A
    /// 300-pixel texture is 100 cells wide, so the centre X is clamped to 33.3–66.7. The texture is
    /// dereferenced without a null check; this is only reached while a drag is active.
    /// </summary>
    private PointF ClampViewCentre(PointF centre, RectangleF content)
    {
        float halfViewWidthInCells = content.Width / (2f * CellWidth);
        float halfViewHeightInCells = content.Height / (2f * CellHeight);
        float mapWidthInCells = _texture!.Width / CellWidth;
        float mapHeightInCells = _texture.Height / CellHeight;
        return new PointF(
            ClampAxis(centre.X, halfViewWidthInCells, mapWidthInCells),
            ClampAxis(centre.Y, halfViewHeightInCells, mapHeightInCells));
    }

    /// <summary>
    /// Takes the chrome content area below the 34-unit header and lowers its top by a further
    /// inset.
    /// </summary>
    private static RectangleF GetContentBounds(RectangleF windowBounds)
    {
        RectangleF content = UiWindowChrome.GetContentBounds(windowBounds, 34f, WindowInset);
        return new RectangleF(content.Left, content.Top + WindowInset, content.Width, content.Height - WindowInset);
    }

    /// <summary>
    /// Reserves a 40-unit strip at the top while a travel destination exists; Draw puts the
    /// destination label there. When expanded, it also letterboxes the image into what remains
    /// while keeping its aspect ratio.
    /// </summary>
    private RectangleF GetMapBounds(RectangleF content)
    {
        MapTravelPathSnapshot? travelPath = _travelPath(_mapId);
        if (travelPath?.FinalDestination is not null)
        {
            content = new RectangleF(
                content.Left,
                content.Top + 40f,
                content.Width,
                content.Height - 40f);
        }
        if (!_isExpanded || _texture is null)
        {
            return content;
        }

        float scale = MathF.Min(content.Width / _texture.Width, content.Height / _texture.Height);
        float width = _texture.Width * scale;
        float height = _texture.Height * scale;
        return new RectangleF(content.Left + (content.Width - width) / 2f, content.Top + (content.Height - height) / 2f, width, height);
    }

    /// <summary>
    /// Collapsed mode uses one texture pixel per logical unit, centred on the player or the drag
    /// centre. Expanded mode scales the whole texture into mapBounds. The requested source is
    /// clipped to the texture, and the destination is shifted by the same amount. Example:
    /// mapBounds 200 by 200 at the origin, player at cell (10.5, 20.5), gives source centre (31.5,
    /// 41) and requested origin (-68.5, -59). The clipped source is (0, 0, 131.5, 141), drawn at
    /// (68.5, 59).
    /// </summary>
    private MiniMapProjection? CreateProjection(
        GraphicsTexture texture,
        RectangleF mapBounds,
        float viewportScale,
        PointF player)
    {
        float scaleX;
        float scaleY;
        PointF centre;
        if (_isExpanded)
        {
            scaleX = texture.Width / mapBounds.Width;
            scaleY = texture.Height / mapBounds.Height;
            centre = new PointF(texture.Width / (2f * CellWidth), texture.Height / (2f * CellHeight));
        }
        else
        {
            scaleX = 1f;
            scaleY = 1f;
            centre = _mapDragging ? _dragViewCentre : player;
        }

        float sourceWidth = mapBounds.Width * scaleX;
        float sourceHeight = mapBounds.Height * scaleY;
        float sourceX = centre.X * CellWidth - sourceWidth / 2f;
        float sourceY = centre.Y * CellHeight - sourceHeight / 2f;
        RectangleF requestedSource = new(sourceX, sourceY, sourceWidth, sourceHeight);
        RectangleF source = RectangleF.Intersect(requestedSource, new RectangleF(0f, 0f, texture.Width, texture.Height));
        if (source.Width <= 0f || source.Height <= 0f)
        {
            return null;
        }

        RectangleF destination = new(
            mapBounds.Left + (source.Left - requestedSource.Left) / scaleX,
            mapBounds.Top + (source.Top - requestedSource.Top) / scaleY,
            source.Width / scaleX,
            source.Height / scaleY);
        return new MiniMapProjection(source, destination, GetPixelBounds(destination, viewportScale));
    }

    /// <summary>
    /// When the view is at least as large as the map on an axis, the centre is fixed to the map's
    /// middle. Otherwise the value is clamped so the view edges stay inside the map.
    /// </summary>
    private static float ClampAxis(float value, float halfView, float mapSize)
        => halfView * 2f >= mapSize ? mapSize / 2f : Math.Clamp(value, halfView, mapSize - halfView);

    /// <summary>
    /// Adds 0.5 so markers sit at the centre of the object's cell, not at its corner.
    /// </summary>
    private static PointF GetObjectCellCentre(MapObject mapObject)
        => new(mapObject.Location.X + 0.5f, mapObject.Location.Y + 0.5f);

    /// <summary>
    /// Hit area of a portal icon in logical window units, plus the map it leads to.
    /// </summary>
    private readonly record struct PortalTarget(RectangleF Bounds, long DestinationMapId);

    /// <summary>
    /// Source is in texture pixels, LogicalDestination is where it is drawn in window units, and
    /// Destination is that area rounded outward to device pixels.
    /// </summary>
    private readonly record struct MiniMapProjection(
        RectangleF Source,
        RectangleF LogicalDestination,
        Rectangle Destination)
    {
        /// <summary>
        /// Maps a cell position to device pixels for drawing: cell to texture pixel via the cell
        /// size, then source to destination by the width and height ratios.
        /// </summary>
        public PointF Project(PointF position)
            => new(
                Destination.Left + (position.X * CellWidth - Source.Left) * Destination.Width / Source.Width,
                Destination.Top + (position.Y * CellHeight - Source.Top) * Destination.Height / Source.Height);

        /// <summary>
        /// The same mapping into logical window units, used for hit areas that are compared with
        /// pointer positions.
        /// </summary>
        public PointF ProjectLogical(PointF position)
            => new(
                LogicalDestination.Left + (position.X * CellWidth - Source.Left) * LogicalDestination.Width / Source.Width,
                LogicalDestination.Top + (position.Y * CellHeight - Source.Top) * LogicalDestination.Height / Source.Height);
    }
}
