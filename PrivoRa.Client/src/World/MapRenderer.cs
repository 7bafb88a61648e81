/*
 * Draws a tile map, its objects and effects through four cached layers, and answers which object
 * lies under a screen point. Terrain, standing objects, additive glow and lighting are each
 * rendered into a WorldLayerCache sized to the virtual screen plus a one-pixel border, and Draw
 * rebuilds a layer only while it is marked invalid. Update, the Begin and Apply methods, map
 * changes and appearance changes mark the layers that their change affects. Draw then composites
 * the layers in a fixed order with per-frame extras: safe-zone edges, hit, death and magic
 * effects, hover outlines, vital bars and the hover label. HitTest places sprites exactly as
 * drawing does, so a click resolves against the pixels on screen. The constructor, the refresh
 * methods and Dispose create and release the character, effect and layer resources held here.
 */
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Text.Json;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MapRenderer : IDisposable
{
    /// <summary>
    /// Extra cells scanned around the camera view. Map images and objects use 4. Lighting uses 20
    /// on Mir2 maps and 30 on Mir3 maps, chosen in ApplyMapProfile, so a light whose centre lies
    /// outside the view can still be drawn into it.
    /// </summary>
    private const int VisiblePaddingCells = 4;
    private const int Mir2LightingPaddingCells = 20;
    private const int Mir3LightingPaddingCells = 30;
    /// <summary>
    /// Rows scanned below the padded view. Images drawn from a lower row can reach up into the
    /// visible area, so the row loops run to the larger of visible.Bottom and this extended bottom.
    /// </summary>
    private const int ExtendedTileRows = 25;
    /// <summary>
    /// Draw counts map animation frames in 200 ms steps on the renderer clock, so 1,050 ms elapsed
    /// gives frame 5.
    /// </summary>
    private const int AnimationMilliseconds = 200;
    /// <summary>
    /// The unknown-monster effect steps every 80 ms on the same clock, so 1,050 ms gives step 13;
    /// each new step redraws the object layer only while such a monster is present.
    /// </summary>
    private const int UnknownMonsterEffectMilliseconds = 80;
    /// <summary>
    /// One pixel on each side: every layer cache is the virtual size plus 2, and
    /// CreateLayerViewport widens the viewport by the same amount.
    /// </summary>
    private const int LayerPadding = 1;
    /// <summary>
    /// The user always carries at least this light level in DrawObjectLights, even when its own
    /// Light is 0.
    /// </summary>
    private const int UserMinimumLightLevel = 3;
    /// <summary>
    /// DrawRadialLight doubles every computed light width and height before drawing, on top of any
    /// per-profile multiplier.
    /// </summary>
    private const float WorldLightSizeMultiplier = 2f;
    /// <summary>
    /// Effect light scale is 0.1 + level × 0.008, applied to a 1024 × 768 base. Level 10 gives
    /// 0.18, so 184.32 × 138.24 before DrawRadialLight doubles it.
    /// </summary>
    private const float EffectLightBaseScale = 0.1f;
    private const float EffectLightScalePerLevel = 0.008f;
    private const float EffectLightWidth = 1024f;
    private const float EffectLightHeight = 768f;
    /// <summary>
    /// The user is redrawn at 0.65 opacity as an overlay after all rows; hidden creatures are
    /// multiplied by 0.35; world shadows use 0.5.
    /// </summary>
    private const float UserOverlayOpacity = 0.65f;
    private const float HiddenUserOpacity = 0.35f;
    private const float WorldShadowOpacity = 0.5f;
    /// <summary>
    /// One pixel of padding added around monsters with the unknown-monster effect, so the effect
    /// can paint just outside the sprite edge; the cloud pattern drifts 12.5 pixels per second.
    /// </summary>
    private const float UnknownMonsterOutlinePadding = 1f;
    private const float UnknownMonsterCloudPixelsPerSecond = 12.5f;
    private const float HoverOutlinePadding = 1f;
    /// <summary>
    /// Safe-zone edges are a 2-pixel solid line plus 12 fade bands of that same thickness, which
    /// together span the 24-pixel fade depth; the fade strength repeats every 3.2 seconds.
    /// </summary>
    private const float SafeZoneBoundaryThickness = 2f;
    private const float SafeZoneFadeDepth = 24f;
    private const float SafeZonePulseSeconds = 3.2f;
    private const int SafeZoneFadeBands = 12;
    /// <summary>
    /// Vital bars are 40 × 5 pixels; the filled part is inset 1 pixel on each side, leaving at most
    /// 38 × 3.
    /// </summary>
    private const float VitalBarWidth = 40f;
    private const float VitalBarHeight = 5f;
    private const float VitalBarInset = 1f;
    /// <summary>
    /// The hover label is 24 pixels high, at most 240 wide, with 1 pixel of horizontal padding on
    /// each side of the measured text.
    /// </summary>
    private const int HoverLabelMaximumWidth = 240;
    private const int HoverLabelHeight = 24;
    private const int HoverLabelPadding = 1;
    /// <summary>
    /// Per Update, monster textures may finish up to 20 urgent frame loads plus background work
    /// bounded by 1 ms.
    /// </summary>
    private const int MonsterUrgentFrameCompletionsPerFrame = 20;
    /// <summary>
    /// Map texture loads finished per Update are bounded to 1 ms so loading does not stall a frame.
    /// </summary>
    private static readonly TimeSpan MapLayerLoadBudget = TimeSpan.FromMilliseconds(1);
    private static readonly TimeSpan MonsterBackgroundLoadBudget = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// Colour components are 0 to 1, so byte values are divided by 255; the vital-bar backing is
    /// black at 175 of 255 alpha.
    /// </summary>
    private static readonly Color4 MapClearColour = new(0f, 0f, 0f, 1f);
    private static readonly Color4 VitalBarBackColour = new(0f, 0f, 0f, 175f / 255f);
    private static readonly Color4 HealthBarColour = new(199f / 255f, 21f / 255f, 133f / 255f, 1f);
    private static readonly Color4 ManaBarColour = new(30f / 255f, 144f / 255f, 1f, 1f);
    /// <summary>
    /// Every map and object light uses white at 0.72 alpha; effect lights bring their own colour.
    /// </summary>
    private static readonly Color4 MapLightColour = new(1f, 1f, 1f, 0.72f);
    private static readonly Color4 SafeZoneBoundaryColour = new(0.1f, 0.46f, 0.28f, 1f);
    private static readonly Color4 SafeZoneFadeColour = new(0.04f, 0.24f, 0.12f, 1f);
    /// <summary>
    /// Light size per level on Mir2 maps. Level 3 gives 65 + 3 × 65 = 260 by 50 + 3 × 50 = 200,
    /// times the Mir2 multiplier 1.3 gives 338 × 260, doubled in DrawRadialLight to 676 × 520.
    /// </summary>
    private static readonly LightSizeScale Mir2MapLightScale = new(65f, 65f, 50f, 50f);
    /// <summary>
    /// On Mir3 maps the size grows much faster per level: level 2 gives 102.4 + 2 × 614.4 = 1331.2
    /// by 76.8 + 2 × 460.8 = 998.4, with multiplier 1.
    /// </summary>
    private static readonly LightSizeScale Mir3MapLightScale = new(102.4f, 614.4f, 76.8f, 460.8f);
    /// <summary>
    /// The eight neighbouring pixel offsets; DrawHoverLabel draws the text in black at each of them
    /// before the coloured text, which leaves a one-pixel dark outline.
    /// </summary>
    private static readonly Point[] HoverLabelOutlineOffsets =
    [
        new(-1, -1), new(0, -1), new(1, -1),
        new(-1, 0),              new(1, 0),
        new(-1, 1),  new(0, 1),  new(1, 1)
    ];
    /// <summary>
    /// Linear light size: a base width and height plus a fixed amount per light level.
    /// </summary>
    private readonly record struct LightSizeScale(
        float BaseWidth,
        float WidthPerLevel,
        float BaseHeight,
        float HeightPerLevel)
    {
        /// <summary>
        /// Width and height grow independently with the level; level 0 returns just the base size.
        /// </summary>
        public SizeF GetSize(int level)
        {
            return new SizeF(BaseWidth + level * WidthPerLevel, BaseHeight + level * HeightPerLevel);
        }
    }
    /// <summary>
    /// The cell rectangles one frame works with: Visible drives objects and map images, Lighting
    /// drives map lights, Floor is Visible widened to even cells for two-cell ground tiles, and
    /// Required is the union that the presentation cache must hold.
    /// </summary>
    private readonly record struct MapPresentationBounds(
        Rectangle Visible,
        Rectangle Lighting,
        Rectangle Floor,
        Rectangle Required,
        int ExtendedBottom);
    /// <summary>
    /// One composite texture per player. The user's entry is added in the constructor and kept
    /// through resets; other players get theirs lazily from GetPlayerTexture and lose them in
    /// RemovePlayer.
    /// </summary>
    private readonly Dictionary<PlayerObject, CharacterCompositeTexture> _playerTextures = [];
    /// <summary>
    /// Composites for players holding a mining tool, keyed by owner and the tool-altered
    /// appearance, so each distinct tool look of each player has its own texture.
    /// </summary>
    private readonly Dictionary<(PlayerObject Owner, CharacterAppearance Appearance), CharacterCompositeTexture> _toolTextures = [];
    /// <summary>
    /// Start of the renderer clock; animation frames, the unknown-monster scroll and the safe-zone
    /// pulse are all measured from here.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    /// <summary>
    /// Current map and its per-profile lighting settings; ChangeMap replaces them together through
    /// ApplyMapProfile.
    /// </summary>
    private IMapCellSource _map;
    private int _lightingPaddingCells;
    private int _maximumMapLightLevel;
    private LightSizeScale _mapLightScale;
    private float _mapLightScaleMultiplier;
    private bool _offsetAnimatedMapLights;
    /// <summary>
    /// Recreated on ChangeMap, centred on the user's cell; RelocateWithinMap and Update move the
    /// existing camera instead.
    /// </summary>
    private MapCamera _camera;
    private MapTextureCatalog _mapTextures;
    /// <summary>
    /// Starts empty, so DrawSafeZoneBoundaries draws nothing until ApplySafeZones supplies areas.
    /// </summary>
    private IReadOnlyList<SafeZoneArea> _safeZones = [];
    /// <summary>
    /// Resolved render cells for the current map; Draw asks it to cover the required bounds, and a
    /// true result means its content changed, so all layers are invalidated.
    /// </summary>
    private MapPresentationCache _presentation;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly Action<RuntimeAudio> _playPlayerSound;
    private readonly MonsterTextureCatalog _monsterTextures;
    private readonly CharacterTextureCatalog _characterTextures;
    private readonly ItemTextureCatalog _itemTextures;
    /// <summary>
    /// Holds floor tiles and flat images; composited opaque, so it also clears whatever the world
    /// target held before.
    /// </summary>
    private readonly WorldLayerCache _terrainLayer = new(new Size(
        GraphicsDevice.VirtualWidth + (LayerPadding * 2),
        GraphicsDevice.VirtualHeight + (LayerPadding * 2)));
    /// <summary>
    /// Holds standing map images and creatures in row order; skipped in frames that compose objects
    /// directly.
    /// </summary>
    private readonly WorldLayerCache _objectLayer = new(new Size(
        GraphicsDevice.VirtualWidth + (LayerPadding * 2),
        GraphicsDevice.VirtualHeight + (LayerPadding * 2)));
    /// <summary>
    /// Holds blended map images; composited additively over the objects.
    /// </summary>
    private readonly WorldLayerCache _additiveLayer = new(new Size(
        GraphicsDevice.VirtualWidth + (LayerPadding * 2),
        GraphicsDevice.VirtualHeight + (LayerPadding * 2)));
    /// <summary>
    /// Holds the light map: cleared to the ambient grey, or black under Abyss, with radial lights
    /// added; composited with the LightMap blend.
    /// </summary>
    private readonly WorldLayerCache _lightingLayer = new(new Size(
        GraphicsDevice.VirtualWidth + (LayerPadding * 2),
        GraphicsDevice.VirtualHeight + (LayerPadding * 2)));
    /// <summary>
    /// Replaced by RefreshRecoverableAssets when an earlier load failed recoverably and newer
    /// assets are installed.
    /// </summary>
    private LevelUpAnimation _levelUpAnimation;
    private CombatEffectCatalog _combatEffects;
    private MagicEffectCatalog _magicEffects;
    /// <summary>
    /// -1 is never a real frame, so the first Draw always counts as a frame change.
    /// </summary>
    private long _animationFrame = -1;
    private long _unknownMonsterEffectFrame = -1;
    private readonly IReadOnlyList<MapObject> _objects;
    private readonly IReadOnlyDictionary<long, FriendlyPlayerHealthMessage> _friendlyPlayerHealth;
    private readonly UserObject _user;
    /// <summary>
    /// The user appearance last turned into a composite; ApplyAppearance compares against it so an
    /// unchanged user appearance costs nothing.
    /// </summary>
    private CharacterAppearance _userAppearance;
    private byte _ambientLight;
    private readonly UiTextureCache _hoverLabelCache = new();
    private UiTextStyle _hoverLabelStyle;
    /// <summary>
    /// Label text, colour and measured width from the last hover label; the width is only
    /// re-measured when text or colour changes.
    /// </summary>
    private string? _cachedHoverLabel;
    private Color4 _cachedHoverLabelColour;
    private int _cachedHoverLabelWidth;
    /// <summary>
    /// Whether magic-effect lights, monster sprite lights or the Abyss status were present on the
    /// previous frame, so the frame in which they disappear still rebuilds lighting.
    /// </summary>
    private bool _hadMagicEffectLights;
    private bool _hadMonsterPresentationLights;
    private bool _hadAbyss;
    /// <summary>
    /// Last seen completion counter of the monster texture catalog; a different value means new
    /// monster frames finished loading.
    /// </summary>
    private int _monsterTextureCompletionVersion;

    /// <summary>
    /// Builds the renderer for one map. Map state and the camera are set first; the texture
    /// catalogs and effect players are then created inside a try so that a failure part way
    /// releases what was already created before rethrowing.
    /// </summary>
    public MapRenderer(
        IMapCellSource map,
        MirProfile mapProfile,
        MapTextureCatalog textures,
        GraphicsDevice graphicsDevice,
        string dataDirectory,
        ItemTextureCatalog itemTextures,
        MonsterTextureCatalog monsterTextures,
        IReadOnlyList<MapObject> objects,
        IReadOnlyDictionary<long, FriendlyPlayerHealthMessage> friendlyPlayerHealth,
        UserObject user,
        byte ambientLight,
        UiViewport viewport,
        InterfaceLanguage language,
        MagicAudioSet magicAudio,
        Action<RuntimeAudio> playPlayerSound)
    {
        _map = map;
        // Fills the lighting padding, maximum level and light scale from the profile; an unknown
        // profile throws here, before any resource is created.
        ApplyMapProfile(mapProfile);
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _playPlayerSound = playPlayerSound;
        _objects = objects;
        _friendlyPlayerHealth = friendlyPlayerHealth;
        _user = user;
        _userAppearance = user.Appearance;
        _itemTextures = itemTextures;
        _mapTextures = textures;
        _monsterTextures = monsterTextures;
        _monsterTextureCompletionVersion = monsterTextures.CompletionVersion;
        _ambientLight = ambientLight;
        // The camera starts on the user's cell with no movement offset.
        _camera = new MapCamera(user.Location.X, user.Location.Y, viewport);
        _presentation = new MapPresentationCache(map, textures);
        // Created before the try block, so the catch can always dispose it.
        _hoverLabelStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            12f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center,
            Vortice.DirectWrite.FontWeight.Normal,
            "Segoe UI",
            false);
        try
        {
            _characterTextures = new CharacterTextureCatalog(graphicsDevice, dataDirectory);
            _levelUpAnimation = new LevelUpAnimation(graphicsDevice, dataDirectory, user.Appearance.Profile);
            _combatEffects = new CombatEffectCatalog(graphicsDevice, dataDirectory, user.Appearance.Profile);
            _magicEffects = new MagicEffectCatalog(graphicsDevice, dataDirectory, magicAudio, playPlayerSound);
            // Asks the catalog for each player's appearance up front and discards the result, so
            // character sprites are loaded before the first frame needs them.
            foreach (MapObject mapObject in objects)
            {
                if (mapObject is PlayerObject player)
                {
                    _characterTextures.Get(player.Appearance);
                }
            }

            // The user's composite is created eagerly; the other players get theirs on first use.
            _playerTextures.Add(user, new CharacterCompositeTexture(_characterTextures.Get(user.Appearance)));
        }
        catch
        {
            foreach (CharacterCompositeTexture texture in _playerTextures.Values)
            {
                texture.Dispose();
            }

            _magicEffects?.Dispose();
            _combatEffects?.Dispose();
            _levelUpAnimation?.Dispose();
            _characterTextures?.Dispose();
            _hoverLabelStyle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Switches to another map: new map source, profile lighting, textures, ambient light, a camera
    /// centred on the user and a fresh presentation cache; ResetTransientPresentation then drops
    /// state that belonged to the old map.
    /// </summary>
    public void ChangeMap(
        IMapCellSource map,
        MirProfile mapProfile,
        MapTextureCatalog textures,
        byte ambientLight,
        UiViewport viewport)
    {
        _map = map;
        ApplyMapProfile(mapProfile);
        _mapTextures = textures;
        _ambientLight = ambientLight;
        _camera = new MapCamera(_user.Location.X, _user.Location.Y, viewport);
        _presentation = new MapPresentationCache(map, textures);
        ResetTransientPresentation();
    }

    /// <summary>
    /// Moves within the current map: the camera snaps to the user's cell with no movement offset,
    /// takes the viewport, and transient state is reset; the map and presentation cache are kept.
    /// </summary>
    public void RelocateWithinMap(byte ambientLight, UiViewport viewport)
    {
        _ambientLight = ambientLight;
        _camera.Update(_user.Location.X, _user.Location.Y, PointF.Empty);
        _camera.Resize(viewport);
        ResetTransientPresentation();
    }

    /// <summary>
    /// Clears every effect, remote player texture, cached label and frame counter tied to the
    /// previous place, and invalidates all four layers so the next Draw rebuilds everything.
    /// </summary>
    private void ResetTransientPresentation()
    {
        _magicEffects.Clear();
        _levelUpAnimation.Reset();
        // The keys are copied with ToArray because RemovePlayer removes entries from this
        // dictionary while the loop runs.
        foreach (PlayerObject player in _playerTextures.Keys.Where(player => player != _user).ToArray())
        {
            RemovePlayer(player);
        }

        // Rebuilds the user's composite only if the appearance differs from the last one applied.
        ApplyAppearance(_user);
        _cachedHoverLabel = null;
        _cachedHoverLabelColour = default;
        _cachedHoverLabelWidth = 0;
        _animationFrame = -1;
        _unknownMonsterEffectFrame = -1;
        _hadMagicEffectLights = false;
        _hadMonsterPresentationLights = false;
        _hadAbyss = false;
        // Takes the current completion counter so loads finished before the reset do not count as
        // new.
        _monsterTextureCompletionVersion = _monsterTextures.CompletionVersion;
        _hoverLabelCache.Invalidate();
        _terrainLayer.Invalidate();
        _objectLayer.Invalidate();
        _additiveLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Per-frame bookkeeping before Draw: finishes a bounded amount of texture loading, advances
    /// effects and objects, moves the camera, and decides which layers are stale. A camera move
    /// invalidates all four layers; otherwise only the object layer and lighting layer are
    /// invalidated, and only when something in them changed.
    /// </summary>
    public void Update(ClientFrameTime frameTime, bool smoothMovement)
    {
        long timestamp = frameTime.Timestamp;
        _mapTextures.CompleteLoads(MapLayerLoadBudget);
        _monsterTextures.CompleteLoads(
            MonsterUrgentFrameCompletionsPerFrame,
            MonsterBackgroundLoadBudget);
        // Newly loaded magic-effect textures can appear on objects, glow or lighting, so those
        // three layers are redrawn.
        if (_magicEffects.CompleteLoads())
        {
            _objectLayer.Invalidate();
            _additiveLayer.Invalidate();
            _lightingLayer.Invalidate();
        }

        // Sampled before and after the effect update, so the object layer is redrawn both while
        // depth-sorted effects exist and on the frame they end.
        bool hadDepthSortedEffects = _magicEffects.HasDepthSortedWorldEffects;
        _magicEffects.Update(timestamp);
        bool hasDepthSortedEffects = _magicEffects.HasDepthSortedWorldEffects;
        bool hasMagicEffectLights = _magicEffects.HasActiveLights(timestamp);
        // True while any monster's current sprite frame carries an effect light.
        bool hasMonsterPresentationLights = _objects.OfType<MonsterObject>()
            .Any(monster =>
                monster.Sprites.TryGetEffectLight(
                monster.SpriteAction,
                monster.PresentationFrame,
                out _,
                out _));
        bool urgentMonsterTextureCompleted = false;
        bool monsterLightChanged = false;
        int completionVersion = _monsterTextures.CompletionVersion;
        // A changed counter means new monster frames were loaded, which is treated like an urgent
        // completion and redraws the object layer.
        if (_monsterTextureCompletionVersion != completionVersion)
        {
            _monsterTextureCompletionVersion = completionVersion;
            urgentMonsterTextureCompleted = true;
        }

        // Each object is updated once. A true result from Update redraws the object layer, and
        // also the lighting when the object emits light.
        foreach (MapObject worldObject in _objects)
        {
            // Attack-effect presence is read before and after the object's update, so both the
            // start and the end of a player attack effect redraw the lighting.
            bool hadAttackEffect = worldObject is PlayerObject playerWithAttack && _combatEffects.HasPlayerAttackEffect(playerWithAttack);
            if (worldObject.Update(frameTime, smoothMovement))
            {
                urgentMonsterTextureCompleted = true;
                monsterLightChanged |= worldObject.Light > 0;
            }

            // While a monster shows a hit effect the lighting is redrawn every frame for the
            // effect's light; once the combat effect reports it inactive, the monster is told the
            // effect is finished.
            if (worldObject is MonsterObject monster && monster.HitEffect.HasValue)
            {
                monsterLightChanged = true;
                if (!_combatEffects.IsActive(monster.HitEffect, timestamp))
                {
                    monster.CompleteHitEffect();
                }
            }

            bool hasAttackEffect = worldObject is PlayerObject playerA && _combatEffects.HasPlayerAttackEffect(playerA);
            monsterLightChanged |= hadAttackEffect || hasAttackEffect;
        }

        // Each pair of previous and current flags redraws lighting while lights exist and once
        // more on the frame they vanish, then the current value is stored for the next frame.
        monsterLightChanged |= _hadMagicEffectLights || hasMagicEffectLights;
        _hadMagicEffectLights = hasMagicEffectLights;
        monsterLightChanged |= _hadMonsterPresentationLights || hasMonsterPresentationLights;
        _hadMonsterPresentationLights = hasMonsterPresentationLights;
        // The level-up animation reports whether its light changed this frame.
        monsterLightChanged |= _levelUpAnimation.UpdateLight(timestamp);
        // The camera follows the user's cell plus movement offset; a true result means the view
        // moved and every cached layer is out of place.
        if (_camera.Update(_user.Location.X, _user.Location.Y, _user.MovementOffset))
        {
            _terrainLayer.Invalidate();
            _objectLayer.Invalidate();
            _additiveLayer.Invalidate();
            _lightingLayer.Invalidate();
        }
        else
        {
            if (urgentMonsterTextureCompleted ||
                hadDepthSortedEffects ||
                hasDepthSortedEffects)
            {
                _objectLayer.Invalidate();
            }

            if (monsterLightChanged)
            {
                _lightingLayer.Invalidate();
            }
        }
    }


    public Point ScreenToCell(PointF point)
    {
        return _camera.ScreenToCell(point);
    }

    /// <summary>
    /// Starts the level-up animation at the given time and redraws lighting so its light appears at
    /// once.
    /// </summary>
    public void BeginLevelUp(long timestamp)
    {
        _levelUpAnimation.Begin(timestamp);
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Returns a screen point beside an object for overlays: 24 pixels right of its screen location
    /// (the value of SafeZoneFadeDepth) and 18 pixels up. Throws if the object is not in this
    /// renderer's object list.
    /// </summary>
    public PointF GetObjectOverlayAnchor(MapObject worldObject)
    {
        if (!_objects.Contains(worldObject))
        {
            throw new InvalidOperationException("The overlay object is not part of this map presentation.");
        }

        PointF objectLocation = GetObjectScreenLocation(worldObject);
        return new PointF(
            objectLocation.X + SafeZoneFadeDepth,
            objectLocation.Y - 18f);
    }

    /// <summary>
    /// Finds the object under a screen point in two passes. First a pixel test on every object's
    /// sprite; of the hits, the highest priority wins, then the larger DrawRow, then the later list
    /// index, which is the one drawn last. If no sprite pixel is hit, it falls back to the cell
    /// under the point.
    /// </summary>
    public MapObject? HitTest(PointF point)
    {
        MapObject? result = null;
        int resultPriority = int.MinValue;
        int resultRow = int.MinValue;
        int resultDrawOrder = -1;
        for (int i = 0; i < _objects.Count; i++)
        {
            MapObject worldObject = _objects[i];
            if (!HitTest(worldObject, point))
            {
                continue;
            }

            int priority = GetHitTestPriority(worldObject);
            // Because the index rises, a later object with equal priority and row always replaces
            // an earlier one.
            if (priority < resultPriority ||
                (priority == resultPriority && worldObject.DrawRow < resultRow) ||
                (priority == resultPriority && worldObject.DrawRow == resultRow && i <= resultDrawOrder))
            {
                continue;
            }

            result = worldObject;
            resultPriority = priority;
            resultRow = worldObject.DrawRow;
            resultDrawOrder = i;
        }

        if (result is not null)
        {
            return result;
        }

        Point cell = _camera.ScreenToCell(point);
        // The fallback checks priorities 4 down to 0 and objects from the end of the list,
        // returning the first object standing on the cell. Companions have priority -1, so they
        // are only ever found by the pixel pass.
        for (int priority = 4; priority >= 0; priority--)
        {
            for (int i = _objects.Count - 1; i >= 0; i--)
            {
                MapObject worldObject = _objects[i];
                // Remote objects are matched by the cell they are moving to, not the cell they are
                // leaving.
                if (GetHitTestPriority(worldObject) == priority &&
                    (worldObject is RemoteMapObject remoteObject
                        ? remoteObject.FinalLocation
                        : worldObject.Location) == cell)
                {
                    return worldObject;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Higher values win in HitTest. The user is 0 so anything else under the cursor beats it; live
    /// monsters and players are 4. The case order matters: UserObject is tested before PlayerObject
    /// and dead monsters before MonsterObject.
    /// </summary>
    private static int GetHitTestPriority(MapObject worldObject)
    {
        return worldObject switch
        {
            UserObject => 0,
            MonsterObject { IsDead: true } => 1,
            FloorItemObject => 2,
            NpcObject => 3,
            MonsterObject => 4,
            PlayerObject => 4,
            CompanionObject => -1,
            _ => 1
        };
    }

    /// <summary>
    /// A new viewport changes what every layer covers, so all four are redrawn.
    /// </summary>
    public void Resize(UiViewport viewport)
    {
        _camera.Resize(viewport);
        _terrainLayer.Invalidate();
        _objectLayer.Invalidate();
        _additiveLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    public void InvalidateObjects()
    {
        _objectLayer.Invalidate();
    }

    /// <summary>
    /// No layer is invalidated, because safe-zone edges are drawn straight into the world every
    /// frame.
    /// </summary>
    public void ApplySafeZones(IReadOnlyList<SafeZoneArea> safeZones)
    {
        _safeZones = safeZones;
    }

    public void InvalidateLighting()
    {
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Retries assets whose earlier load failed in a way that can recover, once a newer asset
    /// revision is installed. Character composites are rebuilt wholesale if the character catalog
    /// refreshed anything; the level-up animation and combat effects are replaced when their
    /// failure revision is older than the installed one. Magic audio is applied separately and does
    /// not invalidate layers.
    /// </summary>
    public void RefreshRecoverableAssets(
        long installedRevision,
        MagicAudioSet? magicAudio,
        bool magicAudioChanged)
    {
        bool invalidated = false;
        // Every composite was built from the catalog's earlier results, so all tool and player
        // composites are disposed and rebuilt from the refreshed catalog.
        if (_characterTextures.RefreshRecoverableFailures(installedRevision))
        {
            foreach (CharacterCompositeTexture texture in _toolTextures.Values)
            {
                texture.Dispose();
            }

            _toolTextures.Clear();
            foreach (CharacterCompositeTexture texture in _playerTextures.Values)
            {
                texture.Dispose();
            }

            _playerTextures.Clear();
            // Only players currently in the object list get new composites; any other player's
            // composite is created later on demand.
            foreach (PlayerObject player in _objects.OfType<PlayerObject>())
            {
                _playerTextures.Add(player, new CharacterCompositeTexture(_characterTextures.Get(player.Appearance)));
            }

            invalidated = true;
        }

        if (_levelUpAnimation.HasRecoverableFailure &&
            _levelUpAnimation.FailureRevision < installedRevision)
        {
            // The replacement is built before the old object is disposed, so if construction
            // throws the previous animation stays in use.
            LevelUpAnimation previous = _levelUpAnimation;
            _levelUpAnimation = new LevelUpAnimation(
                _graphicsDevice,
                _dataDirectory,
                _user.Appearance.Profile);
            previous.Dispose();
            invalidated = true;
        }

        if (_combatEffects.HasRecoverableFailure &&
            _combatEffects.FailureRevision < installedRevision)
        {
            CombatEffectCatalog previous = _combatEffects;
            _combatEffects = new CombatEffectCatalog(
                _graphicsDevice,
                _dataDirectory,
                _user.Appearance.Profile);
            previous.Dispose();
            invalidated = true;
        }

        if (magicAudioChanged)
        {
            _magicEffects.ApplyAudio(magicAudio);
        }

        // Nothing was replaced, so the cached layers still show current assets.
        if (!invalidated)
        {
            return;
        }

        _objectLayer.Invalidate();
        _additiveLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// A repeated value returns early and leaves the lighting layer cached.
    /// </summary>
    public void ApplyAmbientLight(byte ambientLight)
    {
        if (_ambientLight == ambientLight)
        {
            return;
        }

        _ambientLight = ambientLight;
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Rebuilds a player's composite after an appearance change. The user is skipped when its
    /// appearance matches the last one applied; a player without a composite is left alone, because
    /// GetPlayerTexture will build one from the current appearance on first use.
    /// </summary>
    public void ApplyAppearance(PlayerObject player)
    {
        if (player == _user)
        {
            if (_userAppearance == player.Appearance)
            {
                return;
            }

            _userAppearance = player.Appearance;
        }

        if (!_playerTextures.TryGetValue(player, out CharacterCompositeTexture? old))
        {
            return;
        }

        // The new composite is stored before the old one is disposed, so the dictionary never
        // holds a disposed texture.
        CharacterCompositeTexture replacement = new(_characterTextures.Get(player.Appearance));
        _playerTextures[player] = replacement;
        old.Dispose();
        _objectLayer.Invalidate();
    }

    /// <summary>
    /// Forgets a player: drops its magic effects, tool composites and main composite, then redraws
    /// the objects and lighting it may have contributed to.
    /// </summary>
    public void RemovePlayer(PlayerObject player)
    {
        _magicEffects.RemoveObjectEffects(player.ObjectId);
        // Keys are copied first because entries are removed inside the loop.
        foreach ((PlayerObject Owner, CharacterAppearance Appearance) key in
            _toolTextures.Keys.Where(key => key.Owner == player).ToArray())
        {
            _toolTextures[key].Dispose();
            _toolTextures.Remove(key);
        }

        if (_playerTextures.Remove(player, out CharacterCompositeTexture? composite))
        {
            composite.Dispose();
        }

        _objectLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Swaps the hover label style for the new language's locale and reading direction. The
    /// replacement is created before the old style is disposed, and the cached label is cleared so
    /// the next label is re-measured with the new style.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        UiTextStyle replacement = renderer.CreateTextStyle(
            language.Locale,
            12f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center,
            Vortice.DirectWrite.FontWeight.Normal,
            "Segoe UI",
            false);
        UiTextStyle previous = _hoverLabelStyle;
        _hoverLabelStyle = replacement;
        _cachedHoverLabel = null;
        _hoverLabelCache.Invalidate();
        previous.Dispose();
    }

    /// <summary>
    /// The predicted-attack methods only forward to the magic effect player; no layer is
    /// invalidated here.
    /// </summary>
    public void BeginPredictedMagicAttack(MagicType magic, MapDirection direction, long timestamp)
    {
        _magicEffects.BeginPredictedMagicAttack(magic, direction, timestamp);
    }

    public void ConfirmPredictedMagicAttack()
    {
        _magicEffects.ConfirmPredictedMagicAttack();
    }

    public void ReplacePredictedMagicAttack(MagicType magic, MapDirection direction, long timestamp)
    {
        _magicEffects.ReplacePredictedMagicAttack(magic, direction, timestamp);
    }

    public void CancelPredictedMagicAttack()
    {
        _magicEffects.CancelPredictedMagicAttack();
    }

    public void PlayMagicPrimaryCue(MagicType magic, long dueAt)
    {
        _magicEffects.PlayPrimaryCue(magic, dueAt);
    }

    /// <summary>
    /// Starts a cast by the user, adding the user's own location and object id; lighting is redrawn
    /// so the effect's light shows on the first frame.
    /// </summary>
    public void BeginMagicCast(
        MagicType magic,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginMagicCast(
            magic,
            targetObjectId,
            targetLocation,
            direction,
            _user.Location,
            timestamp,
            _user.ObjectId);
        _lightingLayer.Invalidate();
    }


    /// <summary>
    /// Remote cast, attack and impact starters forward to the magic effect player and redraw
    /// lighting; playAudio lets the caller start the visual without its sound.
    /// </summary>
    public void BeginRemoteMagicCast(
        MagicType magic,
        long sourceObjectId,
        long targetObjectId,
        Point targetLocation,
        long timestamp,
        bool playAudio = true)
    {
        _magicEffects.BeginRemoteMagicCast(
            magic,
            sourceObjectId,
            targetObjectId,
            targetLocation,
            timestamp,
            playAudio);
        _lightingLayer.Invalidate();
    }

    public void BeginRemotePlayerCast(
        MagicType magic,
        long casterObjectId,
        Point casterLocation,
        MapDirection direction,
        long targetObjectId,
        Point targetLocation,
        long timestamp,
        bool playAudio = true)
    {
        _magicEffects.BeginRemotePlayerCast(
            magic,
            casterObjectId,
            casterLocation,
            direction,
            targetObjectId,
            targetLocation,
            timestamp,
            playAudio);
        _lightingLayer.Invalidate();
    }

    public void BeginRemotePlayerAttack(
        MagicType magic,
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        long timestamp,
        bool playAudio = true)
    {
        _magicEffects.BeginRemotePlayerAttack(
            magic,
            attackerObjectId,
            attackerLocation,
            direction,
            timestamp,
            playAudio);
        _lightingLayer.Invalidate();
    }

    public void BeginMagicImpact(MagicType magic, long targetObjectId, Point targetLocation, long timestamp)
    {
        _magicEffects.BeginMagicImpact(magic, targetObjectId, targetLocation, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginMir2MonsterTargetEffect(
        Mir2MonsterImage image,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        _magicEffects.BeginMir2MonsterTargetEffect(image, targetObjectId, targetLocation, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginFrostTigerRangeAttack(
        long targetObjectId,
        Point targetLocation,
        Point attackerLocation,
        MapDirection direction,
        RuntimeAudio? travelAudio,
        RuntimeAudio? impactAudio,
        long timestamp)
    {
        _magicEffects.BeginFrostTigerRangeAttack(
            targetObjectId,
            targetLocation,
            attackerLocation,
            direction,
            travelAudio,
            impactAudio,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginMir3MonsterSpecialAttack(
        Mir3MonsterImage image,
        long attackerObjectId,
        Point attackerLocation,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginMir3MonsterSpecialAttack(
            image,
            attackerObjectId,
            attackerLocation,
            targetObjectId,
            targetLocation,
            direction,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginMir2MonsterAttack(
        Mir2MonsterImage image,
        MagicType magic,
        long attackerObjectId,
        Point attackerLocation,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        MonsterAudioSet audio,
        long timestamp)
    {
        _magicEffects.BeginMir2MonsterAttack(
            image,
            magic,
            attackerObjectId,
            attackerLocation,
            targetObjectId,
            targetLocation,
            direction,
            audio,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginMir2RedFoxTeleport(Point oldLocation, Point newLocation, long timestamp)
    {
        _magicEffects.BeginMir2RedFoxTeleport(oldLocation, newLocation, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginRazorTuskAttack(
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        _magicEffects.BeginRazorTuskAttack(
            attackerObjectId,
            attackerLocation,
            action,
            targetObjectId,
            targetLocation,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginJinchonDevilAttack(
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginJinchonDevilAttack(attackerObjectId, attackerLocation, action, direction, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginFrostHolyPalaceDancerAttack(
        Mir3MonsterImage image,
        long attackerObjectId,
        Point attackerLocation,
        ObjectCombatAction action,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginFrostHolyPalaceDancerAttack(
            image,
            attackerObjectId,
            attackerLocation,
            action,
            direction,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginBanyaTempleGuardAttack(
        Mir3MonsterImage image,
        bool cast,
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginBanyaTempleGuardAttack(
            image,
            cast,
            attackerObjectId,
            attackerLocation,
            direction,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginBanyaLeftGuardFireBall(
        long sourceObjectId,
        Point sourceLocation,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        _magicEffects.BeginBanyaLeftGuardFireBall(
            sourceObjectId,
            sourceLocation,
            targetObjectId,
            targetLocation,
            timestamp);
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Appearance effects redraw the object layer rather than lighting.
    /// </summary>
    public void BeginMir2MonsterAppear(Mir2MonsterImage image, Point location, long timestamp)
    {
        _magicEffects.BeginMir2MonsterAppear(image, location, timestamp);
        _objectLayer.Invalidate();
    }

    public void BeginMir3MonsterAppear(Mir3MonsterImage image, Point location, long timestamp)
    {
        _magicEffects.BeginMir3MonsterAppear(image, location, timestamp);
        _objectLayer.Invalidate();
    }

    public void BeginArchLichRangeAttack(
        long sourceObjectId,
        Point sourceLocation,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        _magicEffects.BeginArchLichRangeAttack(
            sourceObjectId,
            sourceLocation,
            targetObjectId,
            targetLocation,
            timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginArchLichSummon(
        long sourceObjectId,
        Point sourceLocation,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginArchLichSummon(sourceObjectId, sourceLocation, direction, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginWerewolfFrozenEarth(
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        long timestamp)
    {
        _magicEffects.BeginWerewolfFrozenEarth(attackerObjectId, attackerLocation, direction, timestamp);
        _lightingLayer.Invalidate();
    }

    public void BeginFerociousIceTigerAttack(
        long attackerObjectId,
        Point attackerLocation,
        MapDirection direction,
        ObjectCombatAction action,
        long timestamp)
    {
        _magicEffects.BeginFerociousIceTigerAttack(
            attackerObjectId,
            attackerLocation,
            direction,
            action,
            timestamp);
        _lightingLayer.Invalidate();
    }
    /// <summary>
    /// Redraws both objects and lighting. ApplyMagicEffectEvent routes several monster spell events
    /// through here.
    /// </summary>
    public void BeginMonsterMagicEffect(
        MagicType magic,
        Point sourceLocation,
        Point effectLocation,
        long timestamp)
    {
        _magicEffects.BeginMonsterMagicEffect(magic, sourceLocation, effectLocation, timestamp);
        _objectLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Turns a server effect event into a local effect along one of three routes. One-shot BigHit
    /// or CrossHit events with a source start a mass effect from that source; one-shot monster
    /// spells with a source go through BeginMonsterMagicEffect from the source's location;
    /// everything else goes to the general Apply with the direction of the object named in the
    /// event. Events whose source object is not present are dropped.
    /// </summary>
    public void ApplyMagicEffectEvent(
        MagicEffectEventMessage message,
        long timestamp)
    {
        if (message.Kind == MagicEffectEventKind.OneShot &&
            message.SourceObjectId > 0 &&
            message.Magic is MagicType.BigHit or MagicType.CrossHit)
        {
            // SingleOrDefault expects object ids to be unique in the list; more than one object
            // with the same id makes it throw.
            MapObject? maggotSource = _objects.SingleOrDefault(value =>
                value.ObjectId == message.SourceObjectId);
            if (maggotSource is null)
            {
                return;
            }

            _magicEffects.BeginUmaKingMassEffect(
                message.Magic,
                maggotSource.ObjectId,
                maggotSource.Location,
                message.ObjectId,
                new Point(message.X, message.Y),
                timestamp);
            _objectLayer.Invalidate();
            _lightingLayer.Invalidate();
            return;
        }

        if (message.Kind == MagicEffectEventKind.OneShot &&
            message.SourceObjectId > 0 &&
            message.Magic is MagicType.JinchonFireBall or
                MagicType.ArchLichFireBall or MagicType.ArchLichElectricShock or
                MagicType.Mir3MonsterFireBall or MagicType.TongTracticsFirePillar)
        {
            MapObject? sourceObject = _objects.SingleOrDefault(value =>
                value.ObjectId == message.SourceObjectId);
            if (sourceObject is null)
            {
                return;
            }

            BeginMonsterMagicEffect(
                message.Magic,
                sourceObject.Location,
                new Point(message.X, message.Y),
                timestamp);
            return;
        }

        // Object ids of 0 or below mean no object, and an id not found in the list also gives a
        // null direction.
        MapDirection? sourceDirection = message.ObjectId <= 0
            ? null
            : _objects.SingleOrDefault(value => value.ObjectId == message.ObjectId)?.Direction;
        _magicEffects.Apply(
            message,
            timestamp,
            sourceDirection,
            _user.Location);
        _objectLayer.Invalidate();
        _lightingLayer.Invalidate();
    }

    /// <summary>
    /// Renders one frame. Bounds and frame counters are worked out first, stale layers are rebuilt
    /// into their caches, and then everything is composited into the world target between
    /// BeginWorld and EndWorld. Vital bars and the hover label are drawn afterwards, outside the
    /// world pass, over the finished scene.
    /// </summary>
    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MonsterObject? targetedMonster,
        MapObject? hoveredObject,
        string? hoverLabel)
    {
        MapPresentationBounds bounds = GetPresentationBounds();
        UiViewport layerViewport = CreateLayerViewport(viewport);
        Rectangle visible = bounds.Visible;
        Rectangle lightingBounds = bounds.Lighting;
        Rectangle floorBounds = bounds.Floor;
        int extendedBottom = bounds.ExtendedBottom;
        // If the presentation cache had to change to cover these bounds, all cached layers are
        // stale.
        if (_presentation.Ensure(bounds.Required))
        {
            _terrainLayer.Invalidate();
            _objectLayer.Invalidate();
            _additiveLayer.Invalidate();
            _lightingLayer.Invalidate();
        }

        // Both counters come from the same elapsed time: 1,050 ms gives animation frame 5 at 200
        // ms and effect step 13 at 80 ms.
        long animationFrame = (long)(Stopwatch.GetElapsedTime(_started).TotalMilliseconds / AnimationMilliseconds);
        long unknownMonsterEffectFrame = (long)(Stopwatch.GetElapsedTime(_started).TotalMilliseconds / UnknownMonsterEffectMilliseconds);
        // A new animation frame only redraws layers whose map cells actually animate.
        if (animationFrame != _animationFrame)
        {
            if (_presentation.HasAnimatedTerrain)
            {
                _terrainLayer.Invalidate();
            }

            if (_presentation.HasAnimatedObjects)
            {
                _objectLayer.Invalidate();
            }

            if (_presentation.HasAnimatedAdditives)
            {
                _additiveLayer.Invalidate();
            }

            _animationFrame = animationFrame;
        }

        if (unknownMonsterEffectFrame != _unknownMonsterEffectFrame)
        {
            if (_objects.Any(worldObject => worldObject is MonsterObject monster && IsUnknownMonsterEffect(monster.Effect)))
            {
                _objectLayer.Invalidate();
            }

            _unknownMonsterEffectFrame = unknownMonsterEffectFrame;
        }

        long timestamp = Stopwatch.GetTimestamp();
        // Abyss replaces the whole light map, so its start and its end each trigger a lighting
        // rebuild.
        bool hasAbyss = _user.GetStatuses(timestamp).Any(status => status.Kind == MonsterStatusKind.Abyss);
        if (hasAbyss != _hadAbyss)
        {
            _hadAbyss = hasAbyss;
            _lightingLayer.Invalidate();
        }
        // Objects are drawn directly each frame, instead of from the cached object layer, while
        // the user is mid-move, depth-sorted effects exist, any player shows an armour effect, or
        // any monster's current action demands direct composition. In that mode they are drawn
        // with the camera's layer offset applied at draw time.
        bool usesDirectObjectComposition = _user.MovementOffset != default ||
            _magicEffects.HasDepthSortedWorldEffects ||
            _objects.OfType<PlayerObject>().Any(player =>
                GetPlayerTexture(player).HasArmourEffect) ||
            _objects.OfType<MonsterObject>().Any(monster =>
                monster.Sprites.RequiresDirectWorldComposition(monster.SpriteAction));
        // Each rebuild call returns at once when its layer is still valid, so an unchanged frame
        // only composites the caches.
        RebuildTerrainLayer(
            graphicsDevice,
            layerViewport,
            floorBounds,
            visible,
            extendedBottom,
            animationFrame);
        if (usesDirectObjectComposition)
        {
            // The direct path skips RebuildObjectLayer, which normally prepares player textures,
            // so they are prepared here before drawing.
            EnsurePlayerTextures(graphicsDevice);
        }
        else
        {
            RebuildObjectLayer(
                graphicsDevice,
                layerViewport,
                visible,
                extendedBottom,
                animationFrame,
                timestamp);
        }

        RebuildAdditiveLayer(
            graphicsDevice,
            layerViewport,
            visible,
            extendedBottom,
            animationFrame);
        RebuildLightingLayer(
            graphicsDevice,
            layerViewport,
            lightingBounds,
            timestamp);

        // Order matters: opaque terrain, safe-zone edges, objects, additive glow, death and hit
        // effects, player attacks, magic effects, then the light map over all of it, the level-up
        // animation and the outlines on top.
        graphicsDevice.BeginWorld(viewport, MapClearColour);
        try
        {
            PointF layerOffset = _camera.LayerOffset;
            // Cached layers were drawn without the camera's sub-cell offset; it is applied here
            // when each layer is placed.
            graphicsDevice.DrawWorldLayer(_terrainLayer, viewport, layerOffset, TextureBlend.Opaque);
            DrawSafeZoneBoundaries(graphicsDevice, viewport, visible, timestamp);
            if (usesDirectObjectComposition)
            {
                DrawObjectRows(
                    graphicsDevice,
                    viewport,
                    visible,
                    extendedBottom,
                    animationFrame,
                    timestamp,
                    _camera.LayerOffset);
            }
            else
            {
                graphicsDevice.DrawWorldLayer(_objectLayer, viewport, layerOffset, TextureBlend.PremultipliedAlpha);
            }

            graphicsDevice.DrawWorldLayer(_additiveLayer, viewport, layerOffset, TextureBlend.Additive);
            DrawMonsterDeathEffects(graphicsDevice, viewport);
            DrawMonsterHitEffects(graphicsDevice, viewport, timestamp);
            foreach (PlayerObject player in _objects.OfType<PlayerObject>())
            {
                _combatEffects.DrawPlayerAttack(
                    graphicsDevice,
                    viewport,
                    GetObjectScreenLocation(player),
                    player);
            }

            _magicEffects.DrawAttack(
                graphicsDevice,
                viewport,
                GetObjectScreenLocation(_user),
                _user,
                timestamp);
            _magicEffects.Draw(
                graphicsDevice,
                viewport,
                _user,
                _objects,
                GetObjectScreenLocation,
                GetCellScreenLocation,
                timestamp);
            // Everything drawn before this is modulated by the light map; the level-up animation
            // and hover outlines after it are not.
            graphicsDevice.DrawWorldLayer(_lightingLayer, viewport, layerOffset, TextureBlend.LightMap);
            _levelUpAnimation.Draw(graphicsDevice, viewport, GetObjectScreenLocation(_user), timestamp);
            if (targetedMonster is not null)
            {
                DrawHoverOutline(graphicsDevice, viewport, targetedMonster);
            }

            // A hovered object that is also the target is outlined only once.
            if (hoveredObject is not null && hoveredObject != targetedMonster)
            {
                DrawHoverOutline(graphicsDevice, viewport, hoveredObject);
            }
        }
        finally
        {
            graphicsDevice.EndWorld();
        }
        // The user's bars are shown only while its vitals are visible at this moment.
        if (_user.VitalsVisible(Stopwatch.GetTimestamp()))
        {
            DrawUserVitals(graphicsDevice, viewport);
        }

        DrawRevealedMonsterVitals(graphicsDevice, viewport, timestamp);
        DrawFriendlyPlayerVitals(graphicsDevice, viewport);
        if (hoveredObject is not null && hoverLabel is not null)
        {
            DrawHoverLabel(graphicsDevice, viewport, hoveredObject, hoverLabel, timestamp);
        }
    }

    /// <summary>
    /// Prepares the first frame synchronously: covers the required bounds, finishes every pending
    /// map texture load, then covers the bounds again so cells whose textures have just loaded are
    /// resolved.
    /// </summary>
    public void LoadInitialPresentation()
    {
        Rectangle required = GetPresentationBounds().Required;
        _presentation.Ensure(required);
        _mapTextures.CompleteAllLoads();
        _presentation.Ensure(required);
    }

    /// <summary>
    /// Releases the composites, label resources, catalogs, effect players and the four layer
    /// caches. The item, monster and map texture catalogs passed in are not disposed here.
    /// </summary>
    public void Dispose()
    {
        foreach (CharacterCompositeTexture texture in _toolTextures.Values)
        {
            texture.Dispose();
        }

        _toolTextures.Clear();
        _hoverLabelStyle.Dispose();
        _hoverLabelCache.Dispose();
        foreach (CharacterCompositeTexture texture in _playerTextures.Values)
        {
            texture.Dispose();
        }

        _characterTextures.Dispose();
        _magicEffects.Dispose();
        _combatEffects.Dispose();
        _levelUpAnimation.Dispose();
        _lightingLayer.Dispose();
        _additiveLayer.Dispose();
        _objectLayer.Dispose();
        _terrainLayer.Dispose();
    }

    /// <summary>
    /// Copies one profile's lighting settings. Mir2 uses padding 20, maximum level 9, the Mir2
    /// scale, multiplier 1.3 and animation-following lights; Mir3 uses padding 30, maximum level
    /// 30, the Mir3 scale, multiplier 1 and fixed lights. Any other profile throws.
    /// </summary>
    private void ApplyMapProfile(MirProfile mapProfile)
    {
        (int paddingCells, int maximumLight, LightSizeScale scale, float multiplier, bool offsetAnimation) =
            mapProfile switch
            {
                MirProfile.Mir2 => (Mir2LightingPaddingCells, 9, Mir2MapLightScale, 1.3f, true),
                MirProfile.Mir3 => (Mir3LightingPaddingCells, Mir3LightingPaddingCells, Mir3MapLightScale, 1f, false),
                _ => throw new ArgumentOutOfRangeException(nameof(mapProfile))
            };
        _lightingPaddingCells = paddingCells;
        _maximumMapLightLevel = maximumLight;
        _mapLightScale = scale;
        _mapLightScaleMultiplier = multiplier;
        _offsetAnimatedMapLights = offsetAnimation;
    }

    /// <summary>
    /// Derives all cell rectangles for the current camera and map size in one place, so Draw and
    /// LoadInitialPresentation ask the presentation cache for the same area.
    /// </summary>
    private MapPresentationBounds GetPresentationBounds()
    {
        Rectangle visible = _camera.GetVisibleBounds(
            _map.Width,
            _map.Height,
            VisiblePaddingCells);
        Rectangle lighting = _camera.GetVisibleBounds(
            _map.Width,
            _map.Height,
            _lightingPaddingCells);
        // Floor tiles span two cells, so left and top are rounded down to an even cell: a visible
        // left edge of 7 becomes 6, while 8 stays 8.
        Rectangle floor = Rectangle.FromLTRB(
            visible.Left - visible.Left % 2,
            visible.Top - visible.Top % 2,
            visible.Right,
            visible.Bottom);
        // Never above the visible bottom, even when the camera reports a smaller extended bottom.
        int extendedBottom = Math.Max(
            visible.Bottom,
            _camera.GetExtendedBottom(_map.Height, ExtendedTileRows));
        // Union of floor, visible and lighting rectangles, running down to the lower of the
        // extended bottom and the lighting bottom.
        Rectangle required = Rectangle.FromLTRB(
            Math.Min(floor.Left, lighting.Left),
            Math.Min(floor.Top, lighting.Top),
            Math.Max(visible.Right, lighting.Right),
            Math.Max(extendedBottom, lighting.Bottom));
        return new MapPresentationBounds(visible, lighting, floor, required, extendedBottom);
    }

    /// <summary>
    /// Redraws the terrain cache only when invalid: floor tiles first, then floor-marked middle and
    /// front images, then flat middle tiles, all without the camera's sub-cell offset.
    /// </summary>
    private void RebuildTerrainLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle floorBounds,
        Rectangle visible,
        int extendedBottom,
        long animationFrame)
    {
        if (!_terrainLayer.IsInvalid)
        {
            return;
        }

        graphicsDevice.BeginWorldLayer(_terrainLayer, MapClearColour);
        try
        {
            DrawTerrain(graphicsDevice, viewport, floorBounds, animationFrame);
            DrawFloorAnimations(
                graphicsDevice,
                viewport,
                floorBounds,
                visible,
                extendedBottom,
                animationFrame);
            DrawFlatMiddleLayers(
                graphicsDevice,
                viewport,
                visible,
                extendedBottom,
                animationFrame);
            // Marked rebuilt only when every draw succeeded; after an exception the layer stays
            // invalid and is retried next frame, while EndWorldLayer still runs.
            _terrainLayer.MarkRebuilt();
        }
        finally
        {
            graphicsDevice.EndWorldLayer();
        }
    }

    /// <summary>
    /// Ground tiles span two cells, so the floor bounds start on even cells and each tile is drawn
    /// from its own origin cell.
    /// </summary>
    private void DrawTerrain(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle floorBounds,
        long animationFrame)
    {
        for (int y = floorBounds.Top; y < floorBounds.Bottom; y++)
        {
            for (int x = floorBounds.Left; x < floorBounds.Right; x++)
            {
                // TryGetCell fails for cells not in the presentation cache, and cells without a
                // floor image draw nothing.
                if (_presentation.TryGetCell(x, y, out MapRenderCell cell) && cell.Floor is { } floor)
                {
                    DrawCellLayer(graphicsDevice, viewport, floor, x, y, animationFrame);
                }
            }
        }
    }

    /// <summary>
    /// Middle and front layers marked to draw on the floor, blended or not, go on the terrain,
    /// under every object, placed by their image offsets. Rows run to the extended bottom because
    /// tall images reach up into view.
    /// </summary>
    private void DrawFloorAnimations(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle floorBounds,
        Rectangle visible,
        int extendedBottom,
        long animationFrame)
        => DrawMiddleAndFrontLayers(graphicsDevice, viewport,
            Rectangle.FromLTRB(floorBounds.Left, floorBounds.Top, visible.Right, extendedBottom), animationFrame,
            static layer => layer.DrawOnFloor);

    /// <summary>Each cell's middle, then front layer that include accepts, placed by its image offset.</summary>
    private void DrawMiddleAndFrontLayers(
        GraphicsDevice graphicsDevice, UiViewport viewport, Rectangle cells, long animationFrame, Func<MapRenderLayer, bool> include)
    {
        // Middle is drawn before front in each cell, so a front image covers the middle image of
        // the same cell.
        for (int y = cells.Top; y < cells.Bottom; y++)
        {
            for (int x = cells.Left; x < cells.Right; x++)
            {
                if (!_presentation.TryGetCell(x, y, out MapRenderCell cell))
                {
                    continue;
                }

                if (cell.Middle is { } middle && include(middle))
                {
                    DrawCellLayer(graphicsDevice, viewport, middle, x, y, animationFrame);
                }

                if (cell.Front is { } front && include(front))
                {
                    DrawCellLayer(graphicsDevice, viewport, front, x, y, animationFrame);
                }
            }
        }
    }

    /// <summary>
    /// Flat middle tiles never overlap an object, so they are drawn with the terrain rather than
    /// sorted into the object rows.
    /// </summary>
    private void DrawFlatMiddleLayers(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        int extendedBottom,
        long animationFrame)
    {
        // Rows run to the extended bottom, but only flat middle tiles that are neither blended nor
        // floor-marked are drawn here; DrawObjectRow takes the non-flat ones.
        for (int y = visible.Top; y < extendedBottom; y++)
        {
            for (int x = visible.Left; x < visible.Right; x++)
            {
                if (_presentation.TryGetCell(x, y, out MapRenderCell cell) &&
                    cell.Middle is { Blend: false, DrawOnFloor: false, IsFlatCellTile: true } middle)
                {
                    DrawCellLayer(graphicsDevice, viewport, middle, x, y, animationFrame);
                }
            }
        }
    }

    /// <summary>
    /// Flat cell tiles sit on their cell; every other map image stands on the row below it.
    /// </summary>
    private void DrawMapLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapRenderLayer layer,
        int x,
        int y,
        long animationFrame,
        PointF renderOffset = default)
    {
        // Flat tiles are placed at their own cell; others go through TileToScreen, which places
        // the image using its height.
        if (layer.IsFlatCellTile)
        {
            DrawCellLayer(graphicsDevice, viewport, layer, x, y, animationFrame, renderOffset: renderOffset);
        }
        else
        {
            DrawTileLayer(graphicsDevice, viewport, layer, x, y, animationFrame, renderOffset: renderOffset);
        }
    }

    /// <summary>
    /// Redraws the object cache on a transparent background when invalid. Rows are drawn with no
    /// render offset; the camera's layer offset is applied when the layer is composited.
    /// </summary>
    private void RebuildObjectLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        int extendedBottom,
        long animationFrame,
        long timestamp)
    {
        if (!_objectLayer.IsInvalid)
        {
            return;
        }

        // Player composites must hold the current action, direction and frame before any player is
        // drawn from them.
        EnsurePlayerTextures(graphicsDevice);
        graphicsDevice.BeginWorldLayer(_objectLayer, Colors.Transparent);
        try
        {
            DrawObjectRows(
                graphicsDevice,
                viewport,
                visible,
                extendedBottom,
                animationFrame,
                timestamp,
                default);
            _objectLayer.MarkRebuilt();
        }
        finally
        {
            graphicsDevice.EndWorldLayer();
        }
    }

    /// <summary>
    /// Brings each player's composite up to its current sprite action, direction, frame and combat
    /// style; mining players get their tool composite through GetPlayerTexture.
    /// </summary>
    private void EnsurePlayerTextures(GraphicsDevice graphicsDevice)
    {
        foreach (PlayerObject player in _objects.OfType<PlayerObject>())
        {
            GetPlayerTexture(player).Ensure(
                graphicsDevice,
                player.SpriteAction,
                player.Direction,
                player.SpriteFrame,
                player.Mir3CombatStyle);
        }
    }

    /// <summary>
    /// Draws rows from top to bottom so lower rows cover upper ones, then redraws the user once
    /// more on top at overlay opacity without a shadow, so the user still shows where later rows
    /// drew over them.
    /// </summary>
    private void DrawObjectRows(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        int extendedBottom,
        long animationFrame,
        long timestamp,
        PointF renderOffset)
    {
        for (int y = visible.Top; y < extendedBottom; y++)
        {
            DrawObjectRow(
                graphicsDevice,
                viewport,
                visible.Left,
                visible.Right,
                y,
                animationFrame,
                timestamp,
                renderOffset);
        }

        DrawUser(
            graphicsDevice,
            viewport,
            UserOverlayOpacity,
            false,
            renderOffset);
    }

    /// <summary>
    /// One row in painter's order: the row's standing map images, then floor items, then the
    /// creatures whose draw row this is, then spell effects drawn at this row.
    /// </summary>
    private void DrawObjectRow(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        int left,
        int right,
        int y,
        long animationFrame,
        long timestamp,
        PointF renderOffset)
    {
        for (int x = left; x < right; x++)
        {
            if (!_presentation.TryGetCell(x, y, out MapRenderCell cell))
            {
                continue;
            }

            // Only non-blended, non-floor, non-flat middle images stand in the rows; blended ones
            // go to the additive layer, floor ones and flat ones to the terrain.
            if (cell.Middle is { Blend: false, DrawOnFloor: false, IsFlatCellTile: false } middle)
            {
                DrawMapLayer(graphicsDevice, viewport, middle, x, y, animationFrame, renderOffset);
            }

            // Front images that are neither blended nor floor-marked stand in the rows whether
            // flat or not.
            if (cell.Front is { Blend: false, DrawOnFloor: false } front)
            {
                DrawMapLayer(graphicsDevice, viewport, front, x, y, animationFrame, renderOffset);
            }
        }

        // Floor items of this row go before creatures, so creatures on the same row stand over
        // them.
        foreach (FloorItemObject floorItem in _objects.OfType<FloorItemObject>())
        {
            if (floorItem.DrawRow == y)
            {
                DrawFloorItem(graphicsDevice, viewport, floorItem, renderOffset);
            }
        }

        // Floor items fall through the switch here, since they were already drawn above.
        foreach (MapObject worldObject in _objects)
        {
            if (worldObject.DrawRow != y)
            {
                continue;
            }

            switch (worldObject)
            {
                case MonsterObject monster:
                    DrawMonster(graphicsDevice, viewport, monster, timestamp, renderOffset);
                    break;
                case CompanionObject companion:
                    DrawCompanion(graphicsDevice, viewport, companion, renderOffset);
                    break;
                case NpcObject npc:
                    DrawNpc(graphicsDevice, viewport, npc, renderOffset);
                    break;
                case PlayerObject player:
                    DrawPlayer(graphicsDevice, viewport, player, timestamp, renderOffset);
                    break;
            }
        }

        // Magic effects assigned to this row are drawn after its creatures, so they sit over them
        // but under later rows.
        _magicEffects.DrawWorldRow(graphicsDevice, viewport, y, GetCellScreenLocation, timestamp);
    }

    /// <summary>
    /// Draws a ground item centred in its cell box; an item with no ground texture is skipped, as
    /// is one entirely outside the viewport.
    /// </summary>
    private void DrawFloorItem(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        FloorItemObject floorItem,
        PointF renderOffset)
    {
        if (!_itemTextures.TryGetGround(floorItem.Definition, floorItem.Amount, out GraphicsTexture? texture))
        {
            return;
        }

        PointF location = _camera.CellToScreen(floorItem.Location.X, floorItem.Location.Y);
        location.X += renderOffset.X;
        location.Y += renderOffset.Y;
        RectangleF bounds = GetFloorItemBounds(texture, location);
        if (!Intersects(bounds, viewport.Bounds))
        {
            return;
        }

        graphicsDevice.DrawWorldTexture(
            texture,
            bounds,
            viewport,
            TextureBlend.Alpha,
            sampling: TextureSampling.Point);
    }

    /// <summary>
    /// Draws a monster's shadow, body, ambient effect and action effects at its cell plus movement
    /// offset, render offset and the sprite set's draw offset. Nothing is drawn if the current
    /// frame is not available, for example while still loading.
    /// </summary>
    private void DrawMonster(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MonsterObject monster,
        long timestamp,
        PointF renderOffset)
    {
        if (!monster.Sprites.TryGetFrame(
                monster.SpriteAction,
                monster.Direction,
                monster.PresentationFrame,
                out MonsterTextureCatalog.MonsterSpriteFrame frame))
        {
            return;
        }

        GraphicsTexture body = frame.Body;
        PointF location = _camera.CellToScreen(monster.Location.X, monster.Location.Y);
        location.X += monster.MovementOffset.X + renderOffset.X;
        location.Y += monster.MovementOffset.Y + renderOffset.Y;
        location.X += monster.Sprites.DrawOffset.X;
        location.Y += monster.Sprites.DrawOffset.Y;
        // A hidden monster keeps a faint shadow at 0.4 strength and draws its body, effects and
        // tint at 0.35 opacity.
        bool hidden = monster.IsHidden(timestamp);
        DrawWorldShadow(graphicsDevice, viewport, location, frame.Shadow, hidden ? 0.4f : 1f);
        bool unknownEffect = IsUnknownMonsterEffect(monster.Effect);
        // With the unknown-monster effect the destination grows by 1 pixel on each side and the
        // same padding goes to the shader as source padding.
        float outlinePadding = unknownEffect ? UnknownMonsterOutlinePadding : 0f;
        RectangleF bounds = new(
            location.X + body.X - outlinePadding,
            location.Y + body.Y - outlinePadding,
            body.Width + outlinePadding * 2,
            body.Height + outlinePadding * 2);
        if (Intersects(bounds, viewport.Bounds))
        {
            // The effect pattern scrolls left with elapsed time: after 4 seconds the offset is -50
            // pixels.
            graphicsDevice.DrawWorldTexture(
                body,
                bounds,
                viewport,
                blend: TextureBlend.Alpha,
                opacity: hidden ? HiddenUserOpacity : 1f,
                effect: monster.Effect,
                sampling: TextureSampling.Linear,
                sourcePadding: outlinePadding,
                colour: GetStatusTint(monster, timestamp, hidden ? HiddenUserOpacity : 1f),
                effectOffset: unknownEffect
                    ? new Vector2(-(float)Stopwatch.GetElapsedTime(_started, timestamp).TotalSeconds * UnknownMonsterCloudPixelsPerSecond, 0f)
                    : default);
        }

        // The ambient effect is chosen by elapsed milliseconds alone, independent of action and
        // direction.
        if (monster.Sprites.TryGetAmbientEffectFrame(
                (long)Stopwatch.GetElapsedTime(_started, timestamp).TotalMilliseconds,
                out MonsterAmbientEffectFrame ambientFrame))
        {
            GraphicsTexture ambientTexture = ambientFrame.Texture;
            RectangleF ambientBounds = new(
                location.X + ambientTexture.X,
                location.Y + ambientTexture.Y,
                ambientTexture.Width,
                ambientTexture.Height);
            if (Intersects(ambientBounds, viewport.Bounds))
            {
                graphicsDevice.DrawWorldTexture(
                    ambientTexture,
                    ambientBounds,
                    viewport,
                    blend: ambientFrame.Blend,
                    opacity: ambientFrame.Opacity * (hidden ? HiddenUserOpacity : 1f),
                    colour: ambientFrame.Colour);
            }
        }

        // The primary and secondary action effects follow the same action, direction and frame as
        // the body.
        if (monster.Sprites.TryGetActionEffectFrame(
                monster.SpriteAction,
                monster.Direction,
                monster.PresentationFrame,
                out MonsterActionEffectFrame effectFrame))
        {
            GraphicsTexture effectTexture = effectFrame.Texture;
            RectangleF effectBounds = new(
                location.X + effectTexture.X,
                location.Y + effectTexture.Y,
                effectTexture.Width,
                effectTexture.Height);
            if (Intersects(effectBounds, viewport.Bounds))
            {
                graphicsDevice.DrawWorldTexture(
                    effectTexture,
                    effectBounds,
                    viewport,
                    blend: effectFrame.Blend,
                    opacity: effectFrame.Opacity * (hidden ? HiddenUserOpacity : 1f),
                    colour: effectFrame.Colour);
            }
        }

        if (monster.Sprites.TryGetSecondaryActionEffectFrame(
                monster.SpriteAction,
                monster.Direction,
                monster.PresentationFrame,
                out MonsterActionEffectFrame secondaryEffectFrame))
        {
            GraphicsTexture effectTexture = secondaryEffectFrame.Texture;
            RectangleF effectBounds = new(
                location.X + effectTexture.X,
                location.Y + effectTexture.Y,
                effectTexture.Width,
                effectTexture.Height);
            if (Intersects(effectBounds, viewport.Bounds))
            {
                graphicsDevice.DrawWorldTexture(
                    effectTexture,
                    effectBounds,
                    viewport,
                    blend: secondaryEffectFrame.Blend,
                    opacity: secondaryEffectFrame.Opacity * (hidden ? HiddenUserOpacity : 1f),
                    colour: secondaryEffectFrame.Colour);
            }
        }
    }

    /// <summary>
    /// Companions are drawn like monsters, but without hidden state, status tint or extra effect
    /// frames.
    /// </summary>
    private void DrawCompanion(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        CompanionObject companion,
        PointF renderOffset)
    {
        if (!companion.Sprites.TryGetFrame(
                companion.SpriteAction,
                companion.Direction,
                companion.PresentationFrame,
                out MonsterTextureCatalog.MonsterSpriteFrame frame))
        {
            return;
        }

        GraphicsTexture body = frame.Body;
        PointF location = _camera.CellToScreen(companion.Location.X, companion.Location.Y);
        location.X += companion.MovementOffset.X + renderOffset.X + companion.Sprites.DrawOffset.X;
        location.Y += companion.MovementOffset.Y + renderOffset.Y + companion.Sprites.DrawOffset.Y;
        DrawWorldShadow(graphicsDevice, viewport, location, frame.Shadow);
        RectangleF bounds = new(location.X + body.X, location.Y + body.Y, body.Width, body.Height);
        if (Intersects(bounds, viewport.Bounds))
        {
            graphicsDevice.DrawWorldTexture(
                body,
                bounds,
                viewport,
                blend: TextureBlend.Alpha,
                sampling: TextureSampling.Linear,
                effect: companion.Sprites.Effect);
        }
    }

    private static bool IsUnknownMonsterEffect(TextureEffect effect)
    {
        return effect is TextureEffect.UnknownMonster or TextureEffect.UnknownMonsterDitheredShadowFill;
    }

    /// <summary>
    /// NPCs have no movement offset; an NPC whose sprite set is still null is skipped.
    /// </summary>
    private void DrawNpc(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        NpcObject npc,
        PointF renderOffset)
    {
        NpcTextureCatalog.NpcSpriteSet? sprites = npc.Sprites;
        if (sprites is null)
        {
            return;
        }

        NpcTextureCatalog.NpcSpriteFrame frame = sprites.GetFrame(npc.Frame);
        GraphicsTexture body = frame.Body;
        PointF location = _camera.CellToScreen(npc.Location.X, npc.Location.Y);
        location.X += renderOffset.X;
        location.Y += renderOffset.Y;
        DrawWorldShadow(
            graphicsDevice,
            viewport,
            location,
            frame.Shadow);
        RectangleF bounds = new(location.X + body.X, location.Y + body.Y, body.Width, body.Height);
        if (Intersects(bounds, viewport.Bounds))
        {
            graphicsDevice.DrawWorldTexture(
                body,
                bounds,
                viewport,
                blend: TextureBlend.Alpha,
                sampling: TextureSampling.Linear,
                effect: npc.Effect);
        }
    }

    /// <summary>
    /// Draws the hit effect on every monster that still has one, at the monster's screen location.
    /// </summary>
    private void DrawMonsterHitEffects(GraphicsDevice graphicsDevice, UiViewport viewport, long timestamp)
    {
        foreach (MapObject worldObject in _objects)
        {
            if (worldObject is not MonsterObject monster || !monster.HitEffect.HasValue)
            {
                continue;
            }

            PointF location = GetObjectScreenLocation(monster);
            _combatEffects.Draw(
                graphicsDevice,
                viewport,
                location,
                monster.HitEffect,
                timestamp);
        }
    }

    /// <summary>
    /// Death effect frames are only drawn while the monster's action is Dying and the sprite set
    /// provides a frame for its direction and frame.
    /// </summary>
    private void DrawMonsterDeathEffects(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        foreach (MonsterObject monster in _objects.OfType<MonsterObject>())
        {
            if (monster.Action != MapObjectAction.Dying ||
                !monster.Sprites.TryGetDeathEffectFrame(
                    monster.Direction,
                    monster.PresentationFrame,
                    out MonsterDeathEffectFrame effectFrame))
            {
                continue;
            }

            PointF location = GetObjectScreenLocation(monster);
            location.X += monster.Sprites.DrawOffset.X;
            location.Y += monster.Sprites.DrawOffset.Y;
            RectangleF bounds = new(
                location.X + effectFrame.Texture.X,
                location.Y + effectFrame.Texture.Y,
                effectFrame.Texture.Width,
                effectFrame.Texture.Height);
            if (!Intersects(bounds, viewport.Bounds))
            {
                continue;
            }

            graphicsDevice.DrawWorldTexture(
                effectFrame.Texture,
                bounds,
                viewport,
                blend: effectFrame.Blend,
                opacity: effectFrame.Opacity,
                sampling: TextureSampling.Point,
                colour: effectFrame.Colour);
        }
    }

    /// <summary>
    /// Draws an authored shadow at the object's location plus the shadow's own offset. The bounds
    /// are used only to skip shadows outside the viewport; a projected shadow is tested as width +
    /// height/2 by height/2, so a 40 × 60 texture tests as 70 × 30. An unknown projection throws.
    /// </summary>
    private static void DrawWorldShadow(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF objectLocation,
        WorldShadowFrame? shadow,
        float opacityMultiplier = 1f)
    {
        if (shadow is not { } authoredShadow)
        {
            return;
        }

        GraphicsTexture texture = authoredShadow.Texture;
        PointF location = new(objectLocation.X + authoredShadow.X, objectLocation.Y + authoredShadow.Y);
        RectangleF bounds = authoredShadow.Projection switch
        {
            WorldShadowProjection.Authored => new RectangleF(location.X, location.Y, texture.Width, texture.Height),
            WorldShadowProjection.Flat => new RectangleF(
                location.X,
                location.Y,
                texture.Width,
                texture.Height),
            WorldShadowProjection.Projected => new RectangleF(
                location.X,
                location.Y,
                texture.Width + (texture.Height * 0.5f),
                texture.Height * 0.5f),
            _ => throw new ArgumentOutOfRangeException(nameof(shadow))
        };
        if (!Intersects(bounds, viewport.Bounds))
        {
            return;
        }

        switch (authoredShadow.Projection)
        {
            case WorldShadowProjection.Authored:
                graphicsDevice.DrawWorldTexture(
                    texture,
                    bounds,
                    viewport,
                    blend: TextureBlend.Alpha,
                    opacity: WorldShadowOpacity * opacityMultiplier);
                break;
            case WorldShadowProjection.Flat:
                graphicsDevice.DrawWorldFlatShadow(
                    texture,
                    location,
                    viewport,
                    WorldShadowOpacity * opacityMultiplier);
                break;
            case WorldShadowProjection.Projected:
                graphicsDevice.DrawWorldProjectedShadow(
                    texture,
                    location,
                    viewport,
                    WorldShadowOpacity * opacityMultiplier);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(shadow));
        }
    }

    /// <summary>
    /// Outlines whatever is under the cursor or targeted. Creatures use the outer outline at their
    /// sprite position, floor items the texture outline, and players their composite's own outline.
    /// Known types whose frame or texture is missing draw nothing, and any other type throws.
    /// </summary>
    private void DrawHoverOutline(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapObject hoveredObject)
    {
        switch (hoveredObject)
        {
            case MonsterObject monster
                when monster.Sprites.TryGetFrame(
                    monster.SpriteAction,
                    monster.Direction,
                    monster.PresentationFrame,
                    out MonsterTextureCatalog.MonsterSpriteFrame frame):
            {
                GraphicsTexture texture = frame.Body;
                PointF location = GetObjectScreenLocation(monster);
                location.X += monster.Sprites.DrawOffset.X;
                location.Y += monster.Sprites.DrawOffset.Y;
                DrawCreatureHoverOutline(graphicsDevice, viewport, texture, location);
                break;
            }
            case NpcObject { Sprites: not null } npc:
            {
                NpcTextureCatalog.NpcSpriteFrame frame = npc.Sprites.GetFrame(npc.Frame);
                DrawCreatureHoverOutline(
                    graphicsDevice,
                    viewport,
                    frame.Body,
                    GetObjectScreenLocation(npc));
                break;
            }
            case FloorItemObject floorItem
                when _itemTextures.TryGetGround(
                    floorItem.Definition,
                    floorItem.Amount,
                    out GraphicsTexture? texture):
                DrawFloorItemHoverOutline(
                    graphicsDevice,
                    viewport,
                    texture,
                    GetObjectScreenLocation(floorItem));
                break;
            case PlayerObject player:
                PointF playerLocation = GetObjectScreenLocation(player);
                GetPlayerTexture(player).DrawHoverOutline(
                    graphicsDevice,
                    viewport,
                    playerLocation);
                break;
            case CompanionObject companion
                when companion.Sprites.TryGetFrame(
                    companion.SpriteAction,
                    companion.Direction,
                    companion.PresentationFrame,
                    out MonsterTextureCatalog.MonsterSpriteFrame frame):
            {
                PointF location = GetObjectScreenLocation(companion);
                location.X += companion.Sprites.DrawOffset.X;
                location.Y += companion.Sprites.DrawOffset.Y;
                DrawCreatureHoverOutline(graphicsDevice, viewport, frame.Body, location);
                break;
            }
            case MonsterObject:
            case NpcObject:
            case FloorItemObject:
            case CompanionObject:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(hoveredObject));
        }
    }

    /// <summary>
    /// Texture-based outline: widens the destination by 1 pixel on each side and lets the
    /// HoverOutline effect sample the padding.
    /// </summary>
    private static void DrawTextureHoverOutline(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        GraphicsTexture texture,
        PointF location)
    {
        RectangleF textureBounds = new(
            location.X + texture.X - HoverOutlinePadding,
            location.Y + texture.Y - HoverOutlinePadding,
            texture.Width + HoverOutlinePadding * 2,
            texture.Height + HoverOutlinePadding * 2);
        graphicsDevice.DrawWorldTexture(
            texture,
            textureBounds,
            viewport,
            blend: TextureBlend.Alpha,
            sampling: TextureSampling.Point,
            effect: TextureEffect.HoverOutline,
            sourcePadding: 1f);
    }

    /// <summary>
    /// Creature outline: the same 1-pixel-widened bounds, drawn with the device's outer-outline
    /// routine.
    /// </summary>
    private static void DrawCreatureHoverOutline(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        GraphicsTexture texture,
        PointF location)
    {
        RectangleF textureBounds = new(
            location.X + texture.X - HoverOutlinePadding,
            location.Y + texture.Y - HoverOutlinePadding,
            texture.Width + HoverOutlinePadding * 2,
            texture.Height + HoverOutlinePadding * 2);
        graphicsDevice.DrawWorldCreatureOuterOutline(texture, textureBounds, viewport);
    }

    /// <summary>
    /// Uses the same centring as the item's own drawing, so the outline lines up with the item.
    /// </summary>
    private static void DrawFloorItemHoverOutline(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        GraphicsTexture texture,
        PointF location)
    {
        RectangleF bounds = GetFloorItemBounds(texture, location);
        RectangleF textureBounds = new(
            bounds.Left - HoverOutlinePadding,
            bounds.Top - HoverOutlinePadding,
            bounds.Width + HoverOutlinePadding * 2,
            bounds.Height + HoverOutlinePadding * 2);
        graphicsDevice.DrawWorldTexture(
            texture,
            textureBounds,
            viewport,
            blend: TextureBlend.Alpha,
            sampling: TextureSampling.Point,
            effect: TextureEffect.HoverOutline,
            sourcePadding: 1f);
    }

    /// <summary>
    /// Draws the hovered object's name above it with a black one-pixel outline, through a UI cache
    /// that is invalidated only when the label text or colour changes.
    /// </summary>
    private void DrawHoverLabel(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapObject hoveredObject,
        string label,
        long timestamp)
    {
        Color4 colour = WorldNameLabel.GetColour(hoveredObject, timestamp);

        // Colour is part of the key because the colour from WorldNameLabel can change while the
        // text stays the same.
        if (_cachedHoverLabel != label || _cachedHoverLabelColour != colour)
        {
            _cachedHoverLabel = label;
            _cachedHoverLabelColour = colour;
            using UiTextLayout measurement = graphicsDevice.Ui.CreateTextLayout(
                label,
                _hoverLabelStyle,
                new SizeF(HoverLabelMaximumWidth, HoverLabelHeight));
            // Measured width rounded up plus 2 pixels of padding, capped at 240: a text width of
            // 57.3 gives 58 + 2 = 60.
            _cachedHoverLabelWidth = Math.Min(
                HoverLabelMaximumWidth,
                (int)MathF.Ceiling(measurement.Layout.Metrics.WidthIncludingTrailingWhitespace) + HoverLabelPadding * 2);
            _hoverLabelCache.Invalidate();
        }

        PointF screenLocation = GetObjectScreenLocation(hoveredObject);
        // Centred 24 pixels right of the object location (the value of SafeZoneFadeDepth) and
        // placed 27 pixels above it.
        int x = (int)MathF.Round(screenLocation.X + SafeZoneFadeDepth - _cachedHoverLabelWidth / 2f);
        int y = (int)MathF.Round(screenLocation.Y - 27f);
        int minimumX = (int)MathF.Ceiling(viewport.Bounds.Left);
        int maximumX = (int)MathF.Floor(viewport.Bounds.Right) - _cachedHoverLabelWidth;
        int minimumY = (int)MathF.Ceiling(viewport.Bounds.Top);
        int maximumY = (int)MathF.Floor(viewport.Bounds.Bottom) - HoverLabelHeight;
        // Clamped so the whole label stays within the viewport.
        x = Math.Clamp(x, minimumX, maximumX);
        y = Math.Clamp(y, minimumY, maximumY);
        RectangleF cacheBounds = new(
            x,
            y,
            _cachedHoverLabelWidth,
            HoverLabelHeight);
        graphicsDevice.DrawUiCache(
            _hoverLabelCache,
            cacheBounds,
            viewport.Scale.Factor,
            renderer =>
            {
                // The text box leaves the 1-pixel padding on each side for the outline copies.
                Rectangle labelBounds = new(
                    x + HoverLabelPadding,
                    y,
                    _cachedHoverLabelWidth - HoverLabelPadding * 2,
                    HoverLabelHeight);
                foreach (Point offset in HoverLabelOutlineOffsets)
                {
                    Rectangle outlineBounds = new(
                        labelBounds.X + offset.X,
                        labelBounds.Y + offset.Y,
                        labelBounds.Width,
                        labelBounds.Height);
                    renderer.Text(label, outlineBounds, _hoverLabelStyle, Colors.Black);
                }

                renderer.Text(label, labelBounds, _hoverLabelStyle, colour);
            });
    }

    /// <summary>
    /// Health bar 60 pixels above and 4 right of the user, with the mana bar directly below it.
    /// </summary>
    private void DrawUserVitals(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        PointF location = GetObjectScreenLocation(_user);
        float userBarLeft = location.X + 4f;
        float userTop = location.Y - 60f;
        DrawVitalBar(graphicsDevice, viewport,
            new RectangleF(userBarLeft, userTop, VitalBarWidth, VitalBarHeight),
            _user.Health,
            _user.MaxHealth,
            HealthBarColour);
        DrawVitalBar(graphicsDevice, viewport,
            new RectangleF(userBarLeft, userTop + VitalBarHeight, VitalBarWidth, VitalBarHeight),
            _user.Mana,
            _user.MaxMana,
            ManaBarColour);
    }

    /// <summary>
    /// Draws the dark backing, then a fill proportional to value over maximum. A maximum of 0 or a
    /// non-positive value draws the backing only; values above the maximum fill the bar. For 30 of
    /// 120 the fill is 38 × 0.25 = 9.5 pixels wide and 3 high.
    /// </summary>
    private static void DrawVitalBar(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        RectangleF bounds,
        int value,
        int maximum,
        Color4 colour)
    {
        DrawClippedSolid(graphicsDevice, viewport, bounds, VitalBarBackColour);
        float ratio = maximum == 0 ? 0 : Math.Clamp(value / (float)maximum, 0f, 1f);
        if (ratio == 0)
        {
            return;
        }

        DrawClippedSolid(
            graphicsDevice,
            viewport,
            new RectangleF(
                bounds.Left + VitalBarInset,
                bounds.Top + VitalBarInset,
                (bounds.Width - VitalBarInset * 2) * ratio,
                bounds.Height - VitalBarInset * 2),
            colour);
    }

    /// <summary>
    /// Clips to the viewport first and draws nothing when the clipped rectangle is empty.
    /// </summary>
    private static void DrawClippedSolid(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        RectangleF bounds,
        Color4 colour)
    {
        RectangleF visible = RectangleF.Intersect(bounds, viewport.Bounds);
        if (visible.Width <= 0f || visible.Height <= 0f)
        {
            return;
        }

        graphicsDevice.DrawSolid(
            visible,
            viewport.Scale.Factor,
            colour);
    }

    /// <summary>
    /// Pixel hit test by object type; any type without a case throws.
    /// </summary>
    private bool HitTest(MapObject worldObject, PointF point)
    {
        return worldObject switch
        {
            PlayerObject player => HitTestPlayer(player, point),
            MonsterObject monster => HitTestMonster(monster, point),
            NpcObject npc => HitTestNpc(npc, point),
            FloorItemObject floorItem => HitTestFloorItem(floorItem, point),
            CompanionObject companion => HitTestCompanion(companion, point),
            _ => throw new ArgumentOutOfRangeException(nameof(worldObject))
        };
    }

    /// <summary>
    /// Uses the same centred bounds as the drawing, then checks the pixel at the point's offset
    /// within the texture.
    /// </summary>
    private bool HitTestFloorItem(FloorItemObject floorItem, PointF point)
    {
        if (!_itemTextures.TryGetGround(floorItem.Definition, floorItem.Amount, out GraphicsTexture? texture))
        {
            return false;
        }

        RectangleF bounds = GetFloorItemBounds(texture, GetObjectScreenLocation(floorItem));
        int localX = (int)MathF.Floor(point.X - bounds.Left);
        int localY = (int)MathF.Floor(point.Y - bounds.Top);
        return texture.ContainsCreaturePixel(localX, localY);
    }

    /// <summary>
    /// Tests the current body frame at the drawn position, shadow pixels excluded; a missing frame
    /// never hits.
    /// </summary>
    private bool HitTestMonster(MonsterObject monster, PointF point)
    {
        if (!monster.Sprites.TryGetFrame(
                monster.SpriteAction,
                monster.Direction,
                monster.PresentationFrame,
                out MonsterTextureCatalog.MonsterSpriteFrame frame))
        {
            return false;
        }

        PointF location = GetObjectScreenLocation(monster);
        location.X += monster.Sprites.DrawOffset.X;
        location.Y += monster.Sprites.DrawOffset.Y;
        return HitTestTexture(frame.Body, location, point, excludeShadow: true);
    }

    private bool HitTestCompanion(CompanionObject companion, PointF point)
    {
        if (!companion.Sprites.TryGetFrame(
                companion.SpriteAction,
                companion.Direction,
                companion.PresentationFrame,
                out MonsterTextureCatalog.MonsterSpriteFrame frame))
        {
            return false;
        }

        PointF location = GetObjectScreenLocation(companion);
        location.X += companion.Sprites.DrawOffset.X;
        location.Y += companion.Sprites.DrawOffset.Y;
        return HitTestTexture(frame.Body, location, point, excludeShadow: true);
    }

    private bool HitTestNpc(NpcObject npc, PointF point)
    {
        NpcTextureCatalog.NpcSpriteSet? sprites = npc.Sprites;
        return sprites is not null &&
            HitTestTexture(
                sprites.GetFrame(npc.Frame).Body,
                GetObjectScreenLocation(npc),
                point,
                excludeShadow: true);
    }

    /// <summary>
    /// The player composite tests its own layered sprites for the current action, direction, frame
    /// and combat style.
    /// </summary>
    private bool HitTestPlayer(PlayerObject player, PointF point)
    {
        PointF location = GetObjectScreenLocation(player);
        return GetPlayerTexture(player).HitTest(
            player.SpriteAction,
            player.Direction,
            player.SpriteFrame,
            player.Mir3CombatStyle,
            location,
            point);
    }

    /// <summary>
    /// Converts the point to texture pixel coordinates by removing the object location and the
    /// texture's own offset, rounding down. Point (105.7, 60.2) at location (100, 50) with offset
    /// (-10, -30) tests pixel (15, 40).
    /// </summary>
    private static bool HitTestTexture(
        GraphicsTexture texture,
        PointF location,
        PointF point,
        bool excludeShadow)
    {
        int localX = (int)MathF.Floor(point.X - location.X - texture.X);
        int localY = (int)MathF.Floor(point.Y - location.Y - texture.Y);
        return excludeShadow
            ? texture.ContainsCreaturePixel(localX, localY)
            : texture.ContainsVisiblePixel(localX, localY);
    }

    /// <summary>
    /// Screen position as composited: cell position plus the object's movement offset plus the
    /// camera's layer offset. Cached layers add the layer offset only when composited, so they use
    /// CellToScreen without it.
    /// </summary>
    private PointF GetObjectScreenLocation(MapObject worldObject)
    {
        PointF location = _camera.CellToScreen(worldObject.Location.X, worldObject.Location.Y);
        PointF layerOffset = _camera.LayerOffset;
        location.X += worldObject.MovementOffset.X + layerOffset.X;
        location.Y += worldObject.MovementOffset.Y + layerOffset.Y;
        return location;
    }

    /// <summary>
    /// Health bars only for remote players that have an entry in the friendly health map.
    /// </summary>
    private void DrawFriendlyPlayerVitals(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        foreach (RemotePlayerObject player in _objects.OfType<RemotePlayerObject>())
        {
            if (!_friendlyPlayerHealth.TryGetValue(player.ObjectId, out FriendlyPlayerHealthMessage health))
            {
                continue;
            }

            PointF location = GetObjectScreenLocation(player);
            float barLeft = location.X + 4f;
            DrawVitalBar(graphicsDevice, viewport,
                new RectangleF(barLeft, location.Y - 60f, VitalBarWidth, VitalBarHeight),
                health.Health,
                health.MaxHealth,
                HealthBarColour);
        }
    }

    /// <summary>
    /// Monster bars sit 52 pixels above the monster, lower than the player bars, and appear only
    /// while the monster's health is revealed.
    /// </summary>
    private void DrawRevealedMonsterVitals(GraphicsDevice graphicsDevice, UiViewport viewport, long timestamp)
    {
        foreach (MonsterObject monster in _objects.OfType<MonsterObject>())
        {
            if (!monster.IsHealthRevealed(timestamp))
            {
                continue;
            }

            PointF location = GetObjectScreenLocation(monster);
            float barLeft = location.X + 4f;
            DrawVitalBar(graphicsDevice,
                viewport,
                new RectangleF(barLeft, location.Y - 52f, VitalBarWidth, VitalBarHeight),
                monster.RevealedHealth,
                monster.RevealedMaxHealth,
                HealthBarColour);
        }
    }

    /// <summary>
    /// Same as GetObjectScreenLocation for a bare cell, with no movement offset.
    /// </summary>
    private PointF GetCellScreenLocation(Point cell)
    {
        PointF location = _camera.CellToScreen(cell.X, cell.Y);
        PointF layerOffset = _camera.LayerOffset;
        location.X += layerOffset.X;
        location.Y += layerOffset.Y;
        return location;
    }

    /// <summary>
    /// Centres the texture in a 48 × 32 box starting at the location: a 20 × 14 texture is placed
    /// 14 right and 9 down.
    /// </summary>
    private static RectangleF GetFloorItemBounds(GraphicsTexture texture, PointF location)
    {
        return new RectangleF(
            location.X + (48 - texture.Width) / 2f,
            location.Y + (32 - texture.Height) / 2f,
            texture.Width,
            texture.Height);
    }

    /// <summary>
    /// Draws another player's shadow and composite with its status tint. The user is sent to
    /// DrawUser at full opacity with a shadow.
    /// </summary>
    private void DrawPlayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PlayerObject player,
        long timestamp,
        PointF renderOffset)
    {
        if (player == _user)
        {
            DrawUser(graphicsDevice, viewport, 1f, drawShadow: true, renderOffset);
            return;
        }

        CharacterCompositeTexture composite = GetPlayerTexture(player);
        PointF location = _camera.CellToScreen(player.Location.X, player.Location.Y);
        location.X += player.MovementOffset.X + renderOffset.X;
        location.Y += player.MovementOffset.Y + renderOffset.Y;
        composite.DrawShadow(
            graphicsDevice,
            viewport,
            location,
            WorldShadowOpacity);
        composite.Draw(
            graphicsDevice,
            viewport,
            location,
            1f,
            _animationFrame,
            true,
            GetStatusTint(player, timestamp, 1f));
    }

    /// <summary>
    /// Places the user at its cell plus movement offset and render offset. Hiding multiplies the
    /// opacity by 0.35, so the overlay pass draws at 0.65 × 0.35 = 0.2275, and the shadow drops to
    /// 0.2.
    /// </summary>
    private void DrawUser(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        float opacity,
        bool drawShadow,
        PointF renderOffset = default)
    {
        PointF location = _camera.CellToScreen(_user.Location.X, _user.Location.Y);
        location.X += _user.MovementOffset.X + renderOffset.X;
        location.Y += _user.MovementOffset.Y + renderOffset.Y;
        CharacterCompositeTexture composite = GetPlayerTexture(_user);
        if (_user.IsHidden)
        {
            opacity *= HiddenUserOpacity;
        }

        if (drawShadow)
        {
            composite.DrawShadow(
                graphicsDevice,
                viewport,
                location,
                _user.IsHidden
                    ? 0.2f
                    : WorldShadowOpacity);
        }

        composite.Draw(
            graphicsDevice, viewport, location, opacity, _animationFrame, drawShadow,
            GetStatusTint(_user, Stopwatch.GetTimestamp(), opacity));
    }

    /// <summary>
    /// Gathers which of the six tinted statuses a monster has at this time; the player overload
    /// below does the same for players.
    /// </summary>
    private static Color4? GetStatusTint(MonsterObject monster, long timestamp, float opacity)
    {
        return GetStatusTint(
            monster.TryGetStatus(MonsterStatusKind.Frozen, timestamp, out _),
            monster.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _),
            monster.TryGetStatus(MonsterStatusKind.Slow, timestamp, out _),
            monster.TryGetStatus(MonsterStatusKind.YellowPoison, timestamp, out _),
            monster.TryGetStatus(MonsterStatusKind.GreenPoison, timestamp, out _),
            monster.TryGetStatus(MonsterStatusKind.RedPoison, timestamp, out _),
            opacity);
    }

    private static Color4? GetStatusTint(PlayerObject player, long timestamp, float opacity)
    {
        return GetStatusTint(
            player.TryGetStatus(MonsterStatusKind.Frozen, timestamp, out _),
            player.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _),
            player.TryGetStatus(MonsterStatusKind.Slow, timestamp, out _),
            player.TryGetStatus(MonsterStatusKind.YellowPoison, timestamp, out _),
            player.TryGetStatus(MonsterStatusKind.GreenPoison, timestamp, out _),
            player.TryGetStatus(MonsterStatusKind.RedPoison, timestamp, out _),
            opacity);
    }

    /// <summary>
    /// Picks a single tint by priority: frozen, then paralysed, slowed, yellow poison, then green
    /// and red poison. Green and red together give their own mixed colour, and no status gives
    /// null. The alpha is always the passed opacity, so the tint follows hidden or overlay fading.
    /// </summary>
    internal static Color4? GetStatusTint(
        bool frozen,
        bool paralysed,
        bool slowed,
        bool yellow,
        bool green,
        bool red,
        float opacity)
    {
        if (frozen)
        {
            return new Color4(0.58f, 0.78f, 1.00f, opacity);
        }

        if (paralysed)
        {
            return new Color4(0.66f, 0.66f, 0.66f, opacity);
        }

        if (slowed)
        {
            return new Color4(0.80f, 0.58f, 1.00f, opacity);
        }

        if (yellow)
        {
            return new Color4(1.00f, 0.90f, 0.25f, opacity);
        }

        if (!green && !red)
        {
            return null;
        }

        return green && red
            ? new Color4(1.00f, 0.84f, 0.38f, opacity)
            : green
                ? new Color4(0.58f, 1.00f, 0.58f, opacity)
                : new Color4(1.00f, 0.58f, 0.58f, opacity);
    }

    /// <summary>
    /// Safe-zone edges are drawn on all four sides of every exposed run. The fade pulses over
    /// SafeZonePulseSeconds on the renderer's clock, between a tenth and full strength.
    /// </summary>
    private void DrawSafeZoneBoundaries(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        long timestamp)
    {
        // With no safe zones this returns before any edge scan.
        if (_safeZones.Count == 0)
        {
            return;
        }

        double seconds = Stopwatch.GetElapsedTime(_started, timestamp).TotalSeconds;
        // Opacity follows a cosine between 0.1 and 1.0: at 0 seconds it is 0.1, at 1.6 seconds,
        // half the period, it is 1.0, and at 3.2 seconds it is back to 0.1.
        float phase = (float)(seconds % SafeZonePulseSeconds / SafeZonePulseSeconds);
        float fadeOpacity = 0.1f + 0.9f * (0.5f - 0.5f * MathF.Cos(phase * 2f * MathF.PI));
        DrawHorizontalSafeZoneEdges(graphicsDevice, viewport, visible, true, SafeZoneBoundaryColour, fadeOpacity);
        DrawHorizontalSafeZoneEdges(graphicsDevice, viewport, visible, false, SafeZoneBoundaryColour, fadeOpacity);
        DrawVerticalSafeZoneEdges(graphicsDevice, viewport, visible, true, SafeZoneBoundaryColour, fadeOpacity);
        DrawVerticalSafeZoneEdges(graphicsDevice, viewport, visible, false, SafeZoneBoundaryColour, fadeOpacity);
    }

    /// <summary>
    /// Ratio 0 is the band at the edge, at the full fade opacity; ratio 1 is the innermost band,
    /// fully transparent.
    /// </summary>
    private static Color4 CreateSafeZoneFadeColour(float ratio, float fadeOpacity)
        => new(
            SafeZoneFadeColour.R,
            SafeZoneFadeColour.G,
            SafeZoneFadeColour.B,
            SafeZoneFadeColour.A * fadeOpacity * (1f - ratio));

    /// <summary>
    /// Scans each visible row for runs of consecutive safe cells whose neighbour above (top) or
    /// below (bottom) is not safe, and draws a fade and a solid line along each run.
    /// </summary>
    private void DrawHorizontalSafeZoneEdges(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        bool top,
        Color4 boundaryColour,
        float fadeOpacity)
    {
        PointF layerOffset = _camera.LayerOffset;
        int direction = top ? -1 : 1;
        for (int cellY = visible.Top; cellY < visible.Bottom; cellY++)
        {
            int runStart = -1;
            // The scan goes one column past the right edge, where exposed is forced false, so a
            // run touching the right edge is still closed and drawn.
            for (int cellX = visible.Left; cellX <= visible.Right; cellX++)
            {
                bool exposed = cellX < visible.Right &&
                    IsSafeZoneCell(cellX, cellY) &&
                    !IsSafeZoneCell(cellX, cellY + direction);
                // A run begins at its first exposed cell; later exposed cells simply extend it.
                if (exposed && runStart < 0)
                {
                    runStart = cellX;
                    continue;
                }

                // Reaching a non-exposed cell with an open run closes it; the run covers runStart
                // up to but not including this cell.
                if (exposed || runStart < 0)
                {
                    continue;
                }

                PointF start = _camera.CellToScreen(runStart, cellY);
                start.X += layerOffset.X;
                start.Y += layerOffset.Y;
                // Run width in pixels: a three-cell run is 3 × CellWidth.
                float width = (cellX - runStart) * GraphicsDevice.CellWidth;
                float edgeY = top ? start.Y : start.Y + GraphicsDevice.CellHeight;
                // Each end counts as a corner when the cell beyond it is outside the zone; the run
                // can also end because the neighbour above or below turned safe, which is not a
                // corner.
                bool extendLeft = !IsSafeZoneCell(runStart - 1, cellY);
                bool extendRight = !IsSafeZoneCell(cellX, cellY);
                // At corners the horizontal fade is shortened by 24 pixels, the depth of the
                // vertical fade drawn there, so the two fades do not overlap; a three-cell run
                // with corners at both ends fades over 3 × CellWidth - 48.
                float left = start.X + (extendLeft ? SafeZoneFadeDepth : 0f);
                float fadeWidth = width - (extendLeft ? SafeZoneFadeDepth : 0f) - (extendRight ? SafeZoneFadeDepth : 0f);
                // A run too short to leave any width after the corner cuts gets no fade.
                if (fadeWidth > 0)
                {
                    DrawHorizontalSafeZoneFade(
                        graphicsDevice,
                        viewport,
                        left,
                        edgeY,
                        fadeWidth,
                        top,
                        fadeOpacity);
                }

                // The solid line is cut at corners by its own 2-pixel thickness, leaving the
                // corner square to the vertical line.
                float solidLeft = start.X + (extendLeft ? SafeZoneBoundaryThickness : 0f);
                float solidWidth = width - (extendLeft ? SafeZoneBoundaryThickness : 0f) - (extendRight ? SafeZoneBoundaryThickness : 0f);
                graphicsDevice.DrawWorldSolid(
                    new RectangleF(
                        solidLeft,
                        top ? edgeY : edgeY - SafeZoneBoundaryThickness,
                        solidWidth,
                        SafeZoneBoundaryThickness),
                    viewport,
                    boundaryColour);
                runStart = -1;
            }
        }
    }

    /// <summary>
    /// Column-wise counterpart of the horizontal scan for left and right edges; here the fade and
    /// line always span the full run, with no corner cuts.
    /// </summary>
    private void DrawVerticalSafeZoneEdges(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        bool left,
        Color4 boundaryColour,
        float fadeOpacity)
    {
        PointF layerOffset = _camera.LayerOffset;
        int direction = left ? -1 : 1;
        for (int cellX = visible.Left; cellX < visible.Right; cellX++)
        {
            int runStart = -1;
            // As with rows, the extra step past the bottom edge closes a run that reaches the
            // bottom.
            for (int cellY = visible.Top; cellY <= visible.Bottom; cellY++)
            {
                bool exposed = cellY < visible.Bottom &&
                    IsSafeZoneCell(cellX, cellY) &&
                    !IsSafeZoneCell(cellX + direction, cellY);
                if (exposed && runStart < 0)
                {
                    runStart = cellY;
                    continue;
                }

                if (exposed || runStart < 0)
                {
                    continue;
                }

                PointF start = _camera.CellToScreen(cellX, runStart);
                start.X += layerOffset.X;
                start.Y += layerOffset.Y;
                float height = (cellY - runStart) * GraphicsDevice.CellHeight;
                float edgeX = left ? start.X : start.X + GraphicsDevice.CellWidth;
                DrawVerticalSafeZoneFade(
                    graphicsDevice,
                    viewport,
                    edgeX,
                    start.Y,
                    height,
                    left,
                    fadeOpacity);
                graphicsDevice.DrawWorldSolid(
                    new RectangleF(
                        left ? edgeX : edgeX - SafeZoneBoundaryThickness,
                        start.Y,
                        SafeZoneBoundaryThickness,
                        height),
                    viewport,
                    boundaryColour);
                runStart = -1;
            }
        }
    }

    /// <summary>
    /// Draws 12 bands of 2 pixels moving inward from the edge: downward from a top edge, upward
    /// from a bottom edge.
    /// </summary>
    private static void DrawHorizontalSafeZoneFade(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        float left,
        float edgeY,
        float width,
        bool top,
        float fadeOpacity)
    {
        const float bandHeight = SafeZoneBoundaryThickness;
        for (int band = 0; band < SafeZoneFadeBands; band++)
        {
            // Band index 0 to 11 maps to ratio 0 to 1, so band 0 has the full fade opacity and
            // band 11 none.
            Color4 colour = CreateSafeZoneFadeColour((float)band / (SafeZoneFadeBands - 1), fadeOpacity);
            graphicsDevice.DrawWorldSolid(
                new RectangleF(
                    left,
                    top ? edgeY + band * bandHeight : edgeY - (band + 1) * bandHeight,
                    width,
                    bandHeight),
                viewport,
                colour);
        }
    }

    /// <summary>
    /// Same bands laid out horizontally: rightward from a left edge, leftward from a right edge.
    /// </summary>
    private static void DrawVerticalSafeZoneFade(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        float edgeX,
        float top,
        float height,
        bool left,
        float fadeOpacity)
    {
        const float bandWidth = SafeZoneBoundaryThickness;
        for (int band = 0; band < SafeZoneFadeBands; band++)
        {
            Color4 colour = CreateSafeZoneFadeColour((float)band / (SafeZoneFadeBands - 1), fadeOpacity);
            graphicsDevice.DrawWorldSolid(
                new RectangleF(
                    left ? edgeX + band * bandWidth : edgeX - (band + 1) * bandWidth,
                    top,
                    bandWidth,
                    height),
                viewport,
                colour);
        }
    }

    /// <summary>
    /// A cell is safe when it lies on the map and within Size cells of an area's centre on both
    /// axes, so an area at (10, 10) with Size 2 covers cells 8 to 12 each way. The subtraction is
    /// done in long so extreme values cannot overflow.
    /// </summary>
    private bool IsSafeZoneCell(int x, int y)
    {
        return x >= 0 && y >= 0 && x < _map.Width && y < _map.Height &&
            _safeZones.Any(area =>
                Math.Abs((long)x - (long)area.X) <= area.Size &&
                Math.Abs((long)y - (long)area.Y) <= area.Size);
    }

    /// <summary>
    /// Mining effects draw in the object and additive layers, so those two are redrawn.
    /// </summary>
    public void BeginMiningEffects(MirProfile profile, Point location, MapDirection direction, long timestamp)
    {
        _magicEffects.BeginMining(profile, location, direction, timestamp);
        _objectLayer.Invalidate();
        _additiveLayer.Invalidate();
    }

    /// <summary>
    /// Returns the composite a player should be drawn with. While holding a mining tool the
    /// player's appearance is copied with the tool as its weapon and weapon colour 0, and a
    /// composite for that pair is created once and reused; otherwise the player's own composite is
    /// returned, created on first request.
    /// </summary>
    private CharacterCompositeTexture GetPlayerTexture(PlayerObject player)
    {
        if (player.MiningToolShape is int toolShape)
        {
            CharacterAppearance toolAppearance = player.Appearance with
            {
                WeaponShape = toolShape,
                WeaponColour = 0
            };
            // A new tool shape gives a new key, so earlier tool composites for the same player
            // stay until RemovePlayer or a refresh drops them.
            if (!_toolTextures.TryGetValue((player, toolAppearance), out CharacterCompositeTexture? tool))
            {
                _toolTextures.Add(
                    (player, toolAppearance),
                    tool = new CharacterCompositeTexture(_characterTextures.GetMining(toolAppearance)));
            }

            return tool;
        }

        if (_playerTextures.TryGetValue(player, out CharacterCompositeTexture? composite))
        {
            return composite;
        }

        composite = new CharacterCompositeTexture(_characterTextures.Get(player.Appearance));
        _playerTextures.Add(player, composite);
        return composite;
    }

    /// <summary>
    /// Redraws the light map when invalid. It starts from the ambient byte as grey on every
    /// channel, or from black under Abyss, and radial lights are then added on top.
    /// </summary>
    private void RebuildLightingLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle lightingBounds,
        long timestamp)
    {
        if (!_lightingLayer.IsInvalid)
        {
            return;
        }

        graphicsDevice.BeginWorldLayer(
            _lightingLayer,
            _hadAbyss
                ? Colors.Black
                // The ambient value is a single byte written to all RGB channels.
                : new Color4(_ambientLight / 255f, _ambientLight / 255f, _ambientLight / 255f, 1f));
        try
        {
            // Under Abyss only a fixed light around the user remains: 184 × 138, doubled to 368 ×
            // 276, centred 24 pixels right of the user; map, object and effect lights are skipped.
            if (_hadAbyss)
            {
                PointF center = _camera.CellToScreen(_user.Location.X, _user.Location.Y);
                center.X += _user.MovementOffset.X;
                center.Y += _user.MovementOffset.Y;
                DrawRadialLight(
                    graphicsDevice,
                    viewport,
                    center.X + SafeZoneFadeDepth,
                    center.Y,
                    184f,
                    138f,
                    MapLightColour);
            }
            else
            {
                DrawMapLights(graphicsDevice, viewport, lightingBounds);
                DrawObjectLights(graphicsDevice, viewport);
                DrawEffectLights(graphicsDevice, viewport, timestamp);
            }

            _lightingLayer.MarkRebuilt();
        }
        finally
        {
            graphicsDevice.EndWorldLayer();
        }
    }

    /// <summary>
    /// Each lit cell gets a radial light sized by its level, capped at the profile's maximum. On
    /// Mir 2 maps a light on an animated image follows that image's offset.
    /// </summary>
    private void DrawMapLights(GraphicsDevice graphicsDevice, UiViewport viewport, Rectangle lightingBounds)
    {
        // Scans the lighting bounds, which are wider than the visible area, so lights just off
        // screen still spill in.
        for (int y = lightingBounds.Top; y < lightingBounds.Bottom; y++)
        {
            for (int x = lightingBounds.Left; x < lightingBounds.Right; x++)
            {
                if (!_presentation.TryGetCell(x, y, out MapRenderCell cell) || cell.Light == 0)
                {
                    continue;
                }

                // The cell level is capped at the profile maximum; a result of 0 draws nothing.
                int level = LightingRules.ClampMapLevel(cell.Light, _maximumMapLightLevel);
                if (level == 0)
                {
                    continue;
                }

                PointF center = _camera.CellToScreen(x, y);
                // Only on Mir2 maps, a light follows its animated image: the front image's offset
                // is used when present, else the middle image's.
                if (_offsetAnimatedMapLights &&
                    (cell.Front?.AnimationOffset ?? cell.Middle?.AnimationOffset) is { } offset)
                {
                    center.X += offset.X;
                    center.Y += offset.Y;
                }

                // Size from the profile's scale and multiplier, centred 24 pixels right of the
                // cell position.
                SizeF size = _mapLightScale.GetSize(level);
                DrawRadialLight(
                    graphicsDevice,
                    viewport,
                    center.X + SafeZoneFadeDepth,
                    center.Y,
                    size.Width * _mapLightScaleMultiplier,
                    size.Height * _mapLightScaleMultiplier,
                    MapLightColour);
            }
        }
    }

    /// <summary>
    /// Redraws the additive cache on a transparent background when invalid; only blended, non-floor
    /// map images go in it.
    /// </summary>
    private void RebuildAdditiveLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        int extendedBottom,
        long animationFrame)
    {
        if (!_additiveLayer.IsInvalid)
        {
            return;
        }

        graphicsDevice.BeginWorldLayer(_additiveLayer, Colors.Transparent);
        try
        {
            DrawAdditiveMapLayers(graphicsDevice, viewport, visible, extendedBottom, animationFrame);
            _additiveLayer.MarkRebuilt();
        }
        finally
        {
            graphicsDevice.EndWorldLayer();
        }
    }

    /// <summary>
    /// Blended middle and front images glow over the scene, so they go to the additive layer and
    /// are placed by their own image offsets.
    /// </summary>
    private void DrawAdditiveMapLayers(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        Rectangle visible,
        int extendedBottom,
        long animationFrame)
        => DrawMiddleAndFrontLayers(graphicsDevice, viewport,
            Rectangle.FromLTRB(visible.Left, visible.Top, visible.Right, extendedBottom), animationFrame,
            static layer => layer is { Blend: true, DrawOnFloor: false });

    /// <summary>
    /// Each object with a light level gets a radial light; the user has at least level 3.
    /// </summary>
    private void DrawObjectLights(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        foreach (MapObject worldObject in _objects)
        {
            int level = LightingRules.ClampLevel(worldObject.Light);
            if (worldObject == _user)
            {
                level = Math.Max(UserMinimumLightLevel, level);
            }

            if (level == 0)
            {
                continue;
            }

            PointF center = _camera.CellToScreen(worldObject.Location.X, worldObject.Location.Y);
            center.X += worldObject.MovementOffset.X;
            center.Y += worldObject.MovementOffset.Y;
            // Width is 96 + 32 × level and height three quarters of that: the user's minimum level
            // 3 gives 192 × 144, doubled to 384 × 288.
            float width = 96f + level * 32f;
            DrawRadialLight(graphicsDevice, viewport, center.X + SafeZoneFadeDepth, center.Y, width, width * 0.75f, MapLightColour);
        }
    }

    /// <summary>
    /// Adds coloured lights from short-lived effects: the level-up on the user, monster hit
    /// effects, monster sprite frames, player attacks and active magic effects. Each goes through
    /// DrawEffectLight.
    /// </summary>
    private void DrawEffectLights(GraphicsDevice graphicsDevice, UiViewport viewport, long timestamp)
    {
        if (_levelUpAnimation.TryGetLight(timestamp, out float levelUpLevel))
        {
            DrawEffectLight(
                graphicsDevice,
                viewport,
                _user,
                levelUpLevel,
                _levelUpAnimation.LightColour);
        }

        foreach (MapObject worldObject in _objects)
        {
            if (worldObject is MonsterObject monster &&
                _combatEffects.TryGetLight(
                    monster.HitEffect,
                    timestamp,
                    out float level,
                    out Color4 colour))
            {
                DrawEffectLight(graphicsDevice, viewport, monster, level, colour);
            }
        }

        foreach (MonsterObject monster in _objects.OfType<MonsterObject>())
        {
            if (monster.Sprites.TryGetEffectLight(
                    monster.SpriteAction,
                    monster.PresentationFrame,
                    out float level,
                    out Color4 colour))
            {
                DrawEffectLight(graphicsDevice, viewport, monster, level, colour);
            }
        }

        foreach (PlayerObject player in _objects.OfType<PlayerObject>())
        {
            if (_combatEffects.TryGetPlayerAttackLight(player, out float level, out Color4 colour))
            {
                DrawEffectLight(graphicsDevice, viewport, player, level, colour);
            }
        }
        // Magic effects report each active light with its own screen location through the
        // callback.
        _magicEffects.VisitActiveLights(
            _user,
            _objects,
            GetObjectScreenLocation,
            GetCellScreenLocation,
            timestamp,
            (location, level, colour) =>
                DrawEffectLight(graphicsDevice, viewport, location, level, colour));
    }

    private void DrawEffectLight(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapObject worldObject,
        float level,
        Color4 colour)
    {
        PointF location = GetObjectScreenLocation(worldObject);
        DrawEffectLight(graphicsDevice, viewport, location, level, colour);
    }

    /// <summary>
    /// Centres the light 24 pixels right and half a cell down from the location, scaled by level:
    /// level 10 draws 184.32 × 138.24 before doubling.
    /// </summary>
    private void DrawEffectLight(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF location,
        float level,
        Color4 colour)
    {
        float scale = EffectLightBaseScale + level * EffectLightScalePerLevel;
        DrawRadialLight(
            graphicsDevice,
            viewport,
            location.X + SafeZoneFadeDepth,
            location.Y + GraphicsDevice.CellHeight / 2f,
            EffectLightWidth * scale,
            EffectLightHeight * scale,
            colour);
    }

    /// <summary>
    /// Centres a rectangle of twice the given size on the point and lets the device draw the radial
    /// falloff into it.
    /// </summary>
    private static void DrawRadialLight(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        float centerX,
        float centerY,
        float width,
        float height,
        Color4 colour)
    {
        float drawWidth = width * WorldLightSizeMultiplier;
        float drawHeight = height * WorldLightSizeMultiplier;
        graphicsDevice.DrawWorldLight(
            new RectangleF(
                centerX - drawWidth / 2f,
                centerY - drawHeight / 2f,
                drawWidth,
                drawHeight),
            viewport,
            colour);
    }

    /// <summary>
    /// Draws one map image anchored at its cell. Blended images also move by their image offset
    /// unless told to ignore it; non-blended ones are placed at the cell as is. A layer with no
    /// frame for the animation frame draws nothing.
    /// </summary>
    private void DrawCellLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapRenderLayer layer,
        int x,
        int y,
        long animationFrame,
        bool fillDitheredShadow = false,
        TextureBlend? blend = null,
        PointF renderOffset = default)
    {
        if (!layer.TryGetFrame(animationFrame, out GraphicsTexture? texture))
        {
            return;
        }

        PointF location = _camera.CellToScreen(x, y);
        location.X += renderOffset.X;
        location.Y += renderOffset.Y;
        if (layer.Blend && !layer.IgnoreImageOffset)
        {
            location.X += texture.X;
            location.Y += texture.Y;
        }

        DrawTexture(
            graphicsDevice,
            viewport,
            layer,
            texture,
            location,
            fillDitheredShadow,
            TextureSampling.Point,
            blend);
    }

    /// <summary>
    /// Like DrawCellLayer, but placed by TileToScreen from the image height, so tall images stand
    /// on their row and reach upward.
    /// </summary>
    private void DrawTileLayer(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapRenderLayer layer,
        int x,
        int y,
        long animationFrame,
        TextureBlend? blend = null,
        PointF renderOffset = default)
    {
        if (!layer.TryGetFrame(animationFrame, out GraphicsTexture? texture))
        {
            return;
        }

        PointF location = _camera.TileToScreen(x, y, texture.Height);
        location.X += renderOffset.X;
        location.Y += renderOffset.Y;
        if (layer.Blend && !layer.IgnoreImageOffset)
        {
            location.X += texture.X;
            location.Y += texture.Y;
        }

        // Non-blended images that are neither exactly one cell nor exactly two by two cells get
        // the dithered-shadow fill effect; cell-sized tiles and blended glow do not.
        bool fillDitheredShadow = !layer.Blend &&
            !((texture.Width == GraphicsDevice.CellWidth && texture.Height == GraphicsDevice.CellHeight) ||
                (texture.Width == GraphicsDevice.CellWidth * 2 && texture.Height == GraphicsDevice.CellHeight * 2));
        DrawTexture(
            graphicsDevice,
            viewport,
            layer,
            texture,
            location,
            fillDitheredShadow,
            TextureSampling.Point,
            blend);
    }

    /// <summary>
    /// Culls against the viewport and draws. Without an explicit blend, blended layers draw
    /// additively and all others with alpha.
    /// </summary>
    private static void DrawTexture(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapRenderLayer layer,
        GraphicsTexture texture,
        PointF location,
        bool fillDitheredShadow,
        TextureSampling sampling,
        TextureBlend? blend = null)
    {
        RectangleF bounds = new(location.X, location.Y, texture.Width, texture.Height);
        if (!Intersects(bounds, viewport.Bounds))
        {
            return;
        }

        graphicsDevice.DrawWorldTexture(
            texture,
            bounds,
            viewport,
            blend ?? (layer.Blend ? TextureBlend.Additive : TextureBlend.Alpha),
            effect: fillDitheredShadow ? TextureEffect.DitheredShadowFill : TextureEffect.None,
            sampling: sampling);
    }

    /// <summary>
    /// Strict comparisons, so a rectangle that only touches the viewport edge counts as outside.
    /// </summary>
    private static bool Intersects(RectangleF bounds, RectangleF viewport)
    {
        return bounds.Right > viewport.Left &&
            bounds.Bottom > viewport.Top &&
            bounds.Left < viewport.Right &&
            bounds.Top < viewport.Bottom;
    }

    private static UiViewport CreateLayerViewport(UiViewport viewport)
    {
        // Bilinear world layers may include a one-pixel transparent border on every side.
        return new UiViewport(
            viewport.Scale,
            new RectangleF(
                viewport.Bounds.Left - LayerPadding,
                viewport.Bounds.Top - LayerPadding,
                viewport.Bounds.Width + LayerPadding * 2,
                viewport.Bounds.Height + LayerPadding * 2));
    }
}
