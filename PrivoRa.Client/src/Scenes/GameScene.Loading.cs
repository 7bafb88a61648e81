/*
 * Sets up the game scene from a game-ready message, both on first entry into the world and on each
 * later map change, teleport or respawn in the same session. It checks the message against the
 * inventory snapshot and the current player, and decides whether travel and follow intent survive
 * the reload. It keeps the loaded map and textures when map id, profile and file name all match;
 * otherwise it opens a map file, or the built-in Void map for id zero. It then creates or updates
 * the player object, builds shared catalogs and windows on first use, reapplies stored settings,
 * and re-hooks layout events. Flags record what this call created, so that if any step throws, the
 * catch block disposes only those resources and rethrows.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Expects the inventory snapshot for the same character to be loaded already, and map history
    /// whenever the map id is nonzero. Map id zero selects the Void map. Throws
    /// InvalidDataException on any mismatch or on a position outside the map.
    /// </summary>
    public void Load(
        GraphicsDevice graphicsDevice,
        GameReadyMessage ready,
        AccountMapHistory? mapHistory)
    {
        // Expected pixel size of the first frame of the Void floor image; any other size rejects
        // the load.
        const int VoidFloorWidth = 96;
        const int VoidFloorHeight = 64;
        // Checked first, so a mismatched message is rejected before any scene state changes.
        if (_inventory.CharacterId != ready.CharacterId) throw new InvalidDataException("GameReady has no matching inventory snapshot.");
        var previousUser = _user;
        // The pending door portal is taken and cleared at the start, so it is used at most once
        // even if loading fails; it is handed to BeginDoorReentryProtection after the new map is
        // in place.
        var awaitedDoorTransitionPortal = _pendingDoorTransitionPortal;
        _pendingDoorTransitionPortal = null;
        // True whenever a player object already exists, whatever its health, so it separates a
        // reload from first entry.
        var wasAlive = previousUser is not null;
        // True only for a respawn: the previous player was dead and the message brings health
        // above zero.
        var wasDead = previousUser?.IsDead == true && ready.CurrentHealth > 0;
        var isDead = ready.CurrentHealth == 0;
        ReconcileContestRoomRecovery(ready.MapId);
        var appearance = new CharacterAppearance(
            ready.Profile,
            ready.Class,
            ready.Gender,
            ready.Hair,
            ready.HairColour,
            ready.WeaponShape,
            ready.WeaponColour,
            ready.ArmourShape,
            ready.ArmourColour,
            ready.ArmourImage,
            ready.Light);
        var identityAudio = GetPlayerAudio(ready.Profile, ready.Class, ready.Gender);

        var magicAudio = GetMagicAudio(ready.Gender);
        var storage = ClientAssetPaths.DataDirectory;
        // Map id zero needs no metadata and yields null; any other id without map history throws.
        AccountMapHistory? mapHistoryHasMap = ready.MapId != 0L
            ? mapHistory ?? throw new InvalidDataException("The selected map has no subscribed metadata.")
            : null;
        // For the Void map this falls back to the default profile.
        var map = mapHistoryHasMap?.Profile ?? default;
        // Cached safe-zone geometry is used only when it belongs to the incoming map id; otherwise
        // an empty list is applied, so zones from another map never carry over.
        var safeZoneGeometry = _safeZoneGeometry is { MapId: var geometryMapId } geometry && geometryMapId == ready.MapId
            ? geometry.Areas
            : [];
        if (previousUser is not null)
        {
            // A reload may change position, vitals and equipment, but never object id, character,
            // name, profile, class, gender or hair.
            if (previousUser.ObjectId != ready.ObjectId || previousUser.CharacterId != ready.CharacterId ||
                previousUser.Name != ready.CharacterName || previousUser.Appearance.Profile != appearance.Profile ||
                previousUser.Appearance.Class != appearance.Class || previousUser.Appearance.Gender != appearance.Gender ||
                previousUser.Appearance.Hair != appearance.Hair || previousUser.Appearance.HairColour != appearance.HairColour)
                throw new InvalidDataException("GameReady changed the player identity during an active game session.");
        }
        // Equipment can change between loads, so it is pushed onto the existing player; on first
        // entry there is no player and this is skipped.
        previousUser?.ApplyEquipmentAppearance(
            ready.WeaponShape,
            ready.WeaponColour,
            ready.ArmourShape,
            ready.ArmourColour,
            ready.ArmourImage,
            ready.Light);
        // && binds tighter than ||, so this reads: reload, not dead now, and one of four reasons
        // holds. For example, a respawn with only a manual travel intent gives wasDead true, so
        // the intent is dropped. Returning to the hunting map, travelling to town, or an expected
        // auto-follow whose goal comes from the leader or stealth keeps travel.
        var preserveManualTravel = wasAlive && !isDead &&
            (_manualTravelIntent is not null && !wasDead || _returningToHuntingMap || _townWorkPhase == TownWorkPhase.TravelToTown ||
             IsAutoFollowExpected() && _mapTravelGoal?.Source is MapTravelGoalSource.Leader or MapTravelGoalSource.Stealth);
        // Without a reason to keep travel, manual intent, auto-follow and any map travel goal are
        // all cleared.
        if (!preserveManualTravel)
        {
            _manualTravelIntent = null;
            ClearAutoFollowIntent();
            ClearMapTravel();
        }
        else InvalidateMapTravelRoute();
        // Reuse needs the same id, an equal profile, the same file name, and both map and textures
        // still loaded. Void to Void qualifies, since both file names are null.
        var reuseCurrentMap = _mapId == ready.MapId &&
            _mapProfile == map &&
            _mapFileName == mapHistoryHasMap?.FileName &&
            _map is not null &&
            _textures is not null;
        // The reusable objects are captured before ResetMapState runs.
        var reusableMap = reuseCurrentMap ? _map : null;
        var reusableTextures = reuseCurrentMap ? _textures : null;
        var reusableMapFile = reuseCurrentMap ? _mapFile : null;
        ResetMapState();
        // A new texture catalog is built only when the current one is not reused.
        var newTextures = reusableTextures ?? new MapTextureCatalog(_mapTextureCache, map);
        var newMapFile = reusableMapFile;
        // Tells the catch block whether newTextures and newMapFile are held by the scene fields.
        // When true they are left alone; when false they belong to this call and are disposed on
        // failure.
        var ownsReusableMap = reuseCurrentMap;
        // Each flag marks a resource created by this call, so the catch block disposes that
        // resource and no other.
        var newMonsterTextures = false;
        var newMonsterAudio = false;
        var newNpcTextures = false;
        var newRenderer = false;
        var newMiniMap = false;
        var newDamageNumbers = false;
        var newMonsterHealth = false;
        var newWorldNames = false;
        try
        {
            IMapCellSource newMap;
            // Non-null here, because the reuse condition required _map to be set.
            if (reuseCurrentMap) newMap = reusableMap!;
            else if (ready.MapId == 0L)
            {
                // The floor slot is resolved, all pending loads are completed, then it is resolved
                // again; only the second result is size-checked.
                newTextures.Resolve(VoidMap.FloorLayer);
                newTextures.CompleteAllLoads();
                var voidFloor = newTextures.Resolve(VoidMap.FloorLayer) ?? throw new InvalidDataException("The Void floor image slot is empty.");
                if (voidFloor.FirstFrame.Width != VoidFloorWidth || voidFloor.FirstFrame.Height != VoidFloorHeight)
                    throw new InvalidDataException($"The Void floor must be {VoidFloorWidth} by {VoidFloorHeight} pixels.");
                newMap = VoidMap.Create();
            }
            else
            {
                // Assigned to newMapFile as well, so the catch block can dispose the opened file
                // if a later step fails.
                newMap = newMapFile = MapFile.Open(MapAssetPaths.GetMapPath(
                    storage,
                    mapHistoryHasMap!.Value.Profile,
                    mapHistoryHasMap.Value.FileName));
            }
            // Only the upper bounds are checked: on a map 100 cells wide, X 99 is accepted and X
            // 100 throws.
            if (ready.X >= newMap.Width || ready.Y >= newMap.Height) throw new InvalidDataException("The game-ready location is outside the selected map.");
            var location = new Point(ready.X, ready.Y);
            // One timestamp is shared by user creation or relocation and the vitals update.
            var now = Stopwatch.GetTimestamp();
            UserObject user;
            if (previousUser is null)
            {
                // On first entry the player object is created, stored in _user and becomes the
                // first entry in _objects.
                user = new UserObject(
                    ready.ObjectId,
                    ready.CharacterId,
                    ready.CharacterName,
                    appearance,
                    identityAudio,
                    PlayPlayerSound,
                    location,
                    ready.Direction,
                    ready.CurrentHealth,
                    ready.MaxHealth,
                    ready.CurrentMana,
                    ready.MaxMana,
                    ready.Level,
                    ready.Experience,
                    ready.RequiredExperience,
                    now);
                _user = user;
                user.IsTopRanked = ready.IsTopRanked;
                _objects.Add(user);
            }
            else
            {
                // On a reload the same player object is kept and updated in place, so references
                // to it held elsewhere stay valid.
                user = previousUser;
                previousUser.ApplyAudio(identityAudio);
                // wasDead and isDead let the relocation tell a respawn from a move and from
                // arriving dead.
                previousUser.Relocate(location, ready.Direction, now, wasDead, isDead);
                previousUser.ApplyVitals(ready.CurrentHealth, ready.MaxHealth, ready.CurrentMana, ready.MaxMana, now);
                previousUser.ApplyProgressionSnapshot(ready.Level, ready.Experience, ready.RequiredExperience);
                previousUser.IsTopRanked = ready.IsTopRanked;
                // All objects from the previous map are dropped and only the player is put back;
                // friendly player health is cleared with them.
                _objects.Clear();
                _friendlyPlayerHealth.Clear();
                _objects.Add(previousUser);
            }
            // Monster textures and audio are built once per scene and flagged, so a failure on the
            // very load that created them disposes them again.
            if (_monsterTextures is null)
            {
                _monsterTextures = new MonsterTextureCatalog(graphicsDevice, storage);
                newMonsterTextures = true;
            }
            if (_monsterAudio is null)
            {
                _monsterAudio = new MonsterAudioCatalog(ClientAssetPaths.SoundDirectory);
                newMonsterAudio = true;
            }
            // Taken before GetNpcTextures runs, so the catch block removes and disposes a catalog
            // for this profile only if it was missing before this call.
            newNpcTextures = !_npcTextureCatalogs.ContainsKey(map);
            _npcTextures = GetNpcTextures(graphicsDevice, storage, map);
            // The windows and catalogs below are built on first use only and are not undone by the
            // catch block.
            if (_npcWindow is null) _npcWindow = new NpcWindow(graphicsDevice.Ui, _language);
            if (_itemTextures is null) _itemTextures = new ItemTextureCatalog(graphicsDevice, storage);
            if (_upgradingWindow is null) _upgradingWindow = new UpgradingWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput);
            if (_mapIcons is null) _mapIcons = new MapIconCatalog(graphicsDevice, storage);
            if (_magicIcons is null) _magicIcons = new MagicIconCatalog(graphicsDevice, storage);
            if (_npcShopWindow is null) _npcShopWindow = new NpcShopWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput);
            if (_npcSellWindow is null) _npcSellWindow = new NpcSellWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures);
            if (_npcBuyBackWindow is null) _npcBuyBackWindow = new NpcBuyBackWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures);
            if (_npcRepairWindow is null) _npcRepairWindow = new NpcRepairWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures);
            if (_dropFilterWindow is null) _dropFilterWindow = new DropFilterWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput);
            if (_mountWindow is null) _mountWindow = new MountWindow(graphicsDevice.Ui, _language, appearance.Profile);
            if (_companionWindow is null)
                _companionWindow = new CompanionWindow(
                    graphicsDevice.Ui,
                    _language,
                    _inventory,
                    _itemTextures,
                    _monsterTextures,
                    _textInput);
            if (_magicWindow is null)
                _magicWindow = new MagicWindow(
                    graphicsDevice.Ui,
                    _language,
                    _magicIcons,
                    _magicLayout);
            // With no map metadata, as on the Void map, ambient light is the full byte.MaxValue of
            // 255.
            var renderAmbientLight = mapHistoryHasMap?.AmbientLight ?? byte.MaxValue;
            // A new renderer is built on first load; a reused map only needs relocation, and any
            // other map is swapped in with its textures.
            if (_renderer is null)
            {
                _renderer = new MapRenderer(
                    newMap,
                    map,
                    newTextures,
                    graphicsDevice,
                    storage,
                    _itemTextures,
                    _monsterTextures,
                    _objects,
                    _friendlyPlayerHealth,
                    user,
                    renderAmbientLight,
                    Viewport,
                    _language,
                    magicAudio,
                    _audioDevice.PlayPlayerEffect);
                newRenderer = true;
            }
            else if (reuseCurrentMap) _renderer.RelocateWithinMap(renderAmbientLight, Viewport);
            else _renderer.ChangeMap(newMap, map, newTextures, renderAmbientLight, Viewport);
            // Applied on every load, even as an empty list, so the renderer never keeps the
            // previous map's safe zones.
            _renderer.ApplySafeZones(safeZoneGeometry);
            _renderer.LoadInitialPresentation();
            if (_miniMap is null)
            {
                // In observation mode the travel and teleport callbacks are no-op lambdas, so
                // minimap clicks do nothing.
                _miniMap = MiniMapRadar.Load(graphicsDevice, storage, mapHistoryHasMap, user, _objects, _worldKnowledge, _mapIcons, ready.MapId, GetMapTravelPath,
                    _observation ? static (_, _) => { } : RequestMiniMapTravel,
                    _observation ? static (_, _) => { } : RequestGameMasterTeleport,
                    () => _gameMasterMapPlayers,
                    _groupState, _miniMapLayout, _language);
                // Subscribed only at creation, and unsubscribed in the catch block if this load
                // fails.
                _miniMap.LayoutChanged += OnMiniMapLayoutChanged;
                newMiniMap = true;
            }
            else _miniMap.ChangeMap(mapHistoryHasMap, ready.MapId);
            if (_mainView is null) _mainView = new MainViewHud(graphicsDevice.Ui, _language, user, _magicIcons, _inventory, _itemTextures, ready.Profile, _mainViewLayout);
            if (_monsterTargetWindow is null)
                _monsterTargetWindow = new MonsterTargetWindow(
                    graphicsDevice.Ui,
                    new ElementStatIconCatalog(graphicsDevice, storage),
                    _magicIcons,
                    _language,
                    _monsterTargetLayout);
            if (_magicBar is null) _magicBar = new MagicBarWindow(graphicsDevice.Ui, _language, user, _magicIcons, _magicBarLayout);
            // State stored in the scene is reapplied to the magic bar on every load, whether or
            // not the bar is new.
            SetMagicBarVisible(_showMagicBar);
            if (_magicState is { } magicState)
                _magicBar.Apply(magicState);
            _magicBar.SetControlModifier(_magicBarControlModifier);
            _magicBar.SetControllerBindings(_controllerDisplayBindings, _controllerDisplayModifiers);
            if (_beltWindow is null) _beltWindow = new BeltWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _beltLayout);
            _beltWindow.SetShortcutLabels(GetDisplayedBeltLabels());
            if (_menuWindow is null) _menuWindow = new MenuWindow(graphicsDevice, storage, ready.Profile, _language, HandleMenuAction);
            if (_gameMasterControlsWindow is null) _gameMasterControlsWindow = new GameMasterControlsWindow(graphicsDevice.Ui, _language);
            _gameMasterControlsWindow.Apply(_gameMasterStatus);
            if (_autoSettingsWindow is null) _autoSettingsWindow = new AutoSettingsWindow(graphicsDevice.Ui, _language, _textInput);
            // Each stored automation setting is applied only if it has been received; the vitals
            // come from the player as just updated.
            if (_autoPotionSettings is { } autoPotionSettings) _autoSettingsWindow.Apply(autoPotionSettings);
            if (_autoReturnSettings is { } autoReturnSettings) _autoSettingsWindow.Apply(autoReturnSettings);
            if (_autoTownSettings is { } autoTownSettings) _autoSettingsWindow.Apply(autoTownSettings);
            _autoSettingsWindow.SetVitals(user.MaxHealth, user.MaxMana);
            if (_ticketsWindow is null) _ticketsWindow = new TicketsWindow(graphicsDevice.Ui, _language, _textInput);
            _ticketsWindow.SetAdmin(_gameMasterStatus.IsAdmin);
            if (_guildWindow is null) _guildWindow = new GuildWindow(graphicsDevice.Ui, _language, _textInput, _guildState, _inventory, _itemTextures);
            if (_guildMemberDialog is null) _guildMemberDialog = new GuildMemberDialog(graphicsDevice.Ui, _language, _textInput, _guildState);
            // Plain assignment, so reloading replaces the handler instead of adding another.
            _guildWindow.MemberSelected = characterId =>
            {
                _guildMemberDialog.Open(characterId);
                BringToFront(FloatingWindow.GuildMember);
            };
            if (_groupPortraits is null) _groupPortraits = new CharacterPortraitCatalog(graphicsDevice, storage);
            if (_groupWindow is null) _groupWindow = new GroupWindow(graphicsDevice.Ui, _language, _groupState, _groupPortraits, GetMapDisplayName, RequestMapTravel, OpenGroupInviteDialog);
            if (_groupInviteDialog is null) _groupInviteDialog = new GroupInviteDialog(graphicsDevice.Ui, _language, _textInput);
            if (_playerContextMenu is null) _playerContextMenu = new PlayerContextMenu(graphicsDevice.Ui, _language);
            if (_playerInspectWindow is null) _playerInspectWindow = new PlayerInspectWindow(graphicsDevice, storage, _language, _inspectedPlayer, _itemTextures, null);
            if (_mainViewButtons is null)
                _mainViewButtons = new MainViewSideButtons(
                graphicsDevice,
                storage,
                _language,
                _mainView,
                GetAutomationMode,
                IsTownWorkVisible,
                () => _gameMasterStatus.IsAdmin,
                ToggleMenu,
                BeginManualTownWork,
                ToggleGameMasterControls,
                ToggleAutomation);
            // These three overlays are flagged, so a failed load that created them disposes them
            // again.
            if (_damageNumbers is null) { _damageNumbers = new DamageNumberOverlay(graphicsDevice.Ui, _language); newDamageNumbers = true; }
            if (_monsterHealth is null) { _monsterHealth = new MonsterHealthOverlay(); newMonsterHealth = true; }
            if (_worldNames is null) { _worldNames = new WorldNameOverlay(graphicsDevice.Ui, _language); newWorldNames = true; }
            if (_deathWindow is null) _deathWindow = new DeathWindow(graphicsDevice.Ui, _language);
            // A living player closes any open death window; when dead it is left as it is.
            if (!isDead) _deathWindow.Close();
            if (_inventoryWindow is null) _inventoryWindow = new InventoryWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, Profile, _inventoryLayout, _observation);
            // Reassigned on every load, like the guild member handler.
            _inventoryWindow.TryQuickTransfer = TryQuickTransferInventoryItem;
            if (_tradeWindow is null) _tradeWindow = new TradeWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput, () => _user?.Name ?? string.Empty);
            if (_marketplaceWindow is null) _marketplaceWindow = new MarketplaceWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput);
            // Safe-zone service access is pushed to the marketplace, storage and guild windows on
            // every load.
            _marketplaceWindow.SetSafeZoneAccess(_canUseSafeZoneServices);
            InitializeGameStore(graphicsDevice.Ui);
            // The factory builds a paper doll for any appearance the store asks to preview.
            _gameStoreWindow?.SetPreviewFactory(appearance =>
                new EquipmentPaperDoll(graphicsDevice, storage, appearance));
            if (_mailboxWindow is null) _mailboxWindow = new MailboxWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _textInput);
            _mailboxWindow.Apply(_mailboxSummary);
            _menuWindow?.SetMailboxUnread(_mailboxSummary.UnreadMail);
            // The equipment window gets its own paper doll built from the current appearance.
            if (_equipmentWindow is null) _equipmentWindow = new EquipmentWindow(graphicsDevice.Ui, _language, user, _inventory, _itemTextures,
                new EquipmentPaperDoll(graphicsDevice, storage, appearance), new ElementStatIconCatalog(graphicsDevice, storage), _equipmentLayout, ready.Profile, ready.Gender, _observation);
            InitializeHermit(graphicsDevice.Ui, user);
            if (_storageWindow is null) _storageWindow = new StorageWindow(graphicsDevice.Ui, _language, _inventory, _itemTextures, _storageLayout);
            _storageWindow.SetTransferAccess(_canUseSafeZoneServices);
            _guildWindow?.SetTransferAccess(_canUseSafeZoneServices);
            if (_chatWindow is null) _chatWindow = new ChatWindow(graphicsDevice.Ui, _language, _chatLayout, _textInput);
            if (_pvpLogWindow is null) _pvpLogWindow = new PvpLogWindow(graphicsDevice.Ui, _language, ready.CharacterId);
            if (_bestiaryWindow is null)
                _bestiaryWindow = new BestiaryWindow(
                    graphicsDevice.Ui,
                    _language,
                    _monsterKnowledge,
                    _worldKnowledge,
                    _inventory,
                    _itemTextures,
                    ready.Profile,
                    _bestiaryLayout,
                    _textInput,
                    GetMonsterAutoTargetMode);
            if (_mapWindow is null)
                _mapWindow = new MapWindow(
                    graphicsDevice,
                    storage,
                    _language,
                    _worldKnowledge,
                    _monsterKnowledge,
                    _inventory,
                    user,
                    ready.Profile,
                    () => _mapId,
                    GetMapTravelPath,
                    _mapCollisionCache.TryGet,
                    OpenBestiary,
                    RequestMapTravel,
                    RequestGameMasterTeleport,
                    () => _gameMasterMapPlayers,
                    _groupState,
                    RequestNpcTravel,
                    _mapIcons,
                    _mapWindowLayout,
                    _textInput);
            if (_itemTooltip is null) _itemTooltip = new ItemTooltip(graphicsDevice.Ui, _language, _itemTextures, _inventory.FindItemSet);
            if (_statusEffectTooltip is null) _statusEffectTooltip = new StatusEffectTooltip(graphicsDevice.Ui, _language);
            if (_magicTooltip is null) _magicTooltip = new MagicTooltip(graphicsDevice.Ui, _language, _magicIcons);
            if (_confirmationDialog is null) _confirmationDialog = new GameConfirmationDialog(graphicsDevice.Ui, _language);
            if (_itemDropDialog is null) _itemDropDialog = new ItemDropDialog(graphicsDevice.Ui, _language);
            _uiRenderer = graphicsDevice.Ui;

            // Removing before adding keeps exactly one handler per window, even though Load runs
            // again on every map change; removing one that is not attached does nothing.
            _mainView.LayoutChanged -= OnMainViewLayoutChanged;
            _mainView.LayoutChanged += OnMainViewLayoutChanged;
            _monsterTargetWindow.LayoutChanged -= OnMonsterTargetLayoutChanged;
            _monsterTargetWindow.LayoutChanged += OnMonsterTargetLayoutChanged;
            _magicBar.LayoutChanged -= OnMagicBarLayoutChanged;
            _magicBar.LayoutChanged += OnMagicBarLayoutChanged;
            _beltWindow.BeltLayoutChanged -= OnBeltLayoutChanged;
            _beltWindow.BeltLayoutChanged += OnBeltLayoutChanged;
            _inventoryWindow.LayoutChanged -= OnInventoryLayoutChanged;
            _inventoryWindow.LayoutChanged += OnInventoryLayoutChanged;
            _equipmentWindow.LayoutChanged -= OnEquipmentLayoutChanged;
            _equipmentWindow.LayoutChanged += OnEquipmentLayoutChanged;
            _storageWindow.LayoutChanged -= OnStorageLayoutChanged;
            _storageWindow.LayoutChanged += OnStorageLayoutChanged;
            _chatWindow.LayoutChanged -= OnChatLayoutChanged;
            _chatWindow.LayoutChanged += OnChatLayoutChanged;
            _bestiaryWindow.LayoutChanged -= OnBestiaryLayoutChanged;
            _bestiaryWindow.LayoutChanged += OnBestiaryLayoutChanged;
            _mapWindow.LayoutChanged -= OnMapWindowLayoutChanged;
            _mapWindow.LayoutChanged += OnMapWindowLayoutChanged;
            _magicWindow.LayoutChanged -= OnMagicLayoutChanged;
            _magicWindow.LayoutChanged += OnMagicLayoutChanged;

            // ownsReusableMap is set after the fields take the new objects and before the old ones
            // are disposed. If a dispose throws, the catch block then leaves the newly stored
            // resources untouched.
            if (!reuseCurrentMap)
            {
                var previousTextures = _textures;
                var previousMapFile = _mapFile;
                _textures = newTextures;
                _mapFile = newMapFile;
                ownsReusableMap = true;
                previousTextures?.Dispose();
                previousMapFile?.Dispose();
            }
            // The next Load compares these fields to decide whether the map can be reused.
            _map = newMap;
            _mapProfile = map;
            _mapFileName = mapHistoryHasMap?.FileName;
            _mapId = ready.MapId;
            ResetAutomaticMountTransition();
            // A fresh timestamp is taken, since loading may have taken noticeable time.
            var restoredNow = Stopwatch.GetTimestamp();
            BeginDoorReentryProtection(awaitedDoorTransitionPortal, restoredNow);
            // The pending flag is cleared before work begins, so town work after death starts only
            // once. If the player is already in a recognized town, travel is skipped and selling
            // starts at once.
            if (_postDeathTownWorkPending)
            {
                _postDeathTownWorkPending = false;
                _autoPlayDiagnostics.Record("town.begin",
                    $"reason=death map={_mapId} user={_user?.Location.X},{_user?.Location.Y}");
                BeginAutomaticTownWork();
                if (_townWorkPhase == TownWorkPhase.TravelToTown && _isInRecognizedTown) BeginTownServicePhase(TownWorkPhase.Sell);
            }
            else if (_returningToHuntingMap)
            {
                // If the hunting map cannot be refreshed from the leader, only an auto-return goal
                // is cleared. Otherwise arriving on the hunting map ends the return, and any other
                // map sets the travel goal again.
                if (!TryRefreshAutoHuntingMapFromLeader())
                {
                    if (_mapTravelGoal?.Source == MapTravelGoalSource.AutoReturn) ClearMapTravel();
                }
                else if (_autoHuntingMapId == _mapId) CompleteAutoReturn();
                else SetAutoReturnTravelGoal();
            }
            else if (_townWorkPhase == TownWorkPhase.TravelToTown && _isInRecognizedTown) BeginTownServicePhase(TownWorkPhase.Sell);
            // Lets the map window react to the new current map.
            _mapWindow.CurrentMapChanged();
            // Only a reload delays movement input, by MapTransitionInputDelayMilliseconds from
            // now; on first entry zero leaves input available at once.
            _movementInputAvailableAt = wasAlive
                ? restoredNow + ToStopwatchTicks(MapTransitionInputDelayMilliseconds)
                : 0L;
        }
        catch
        {
            // Undoes only what this call created, roughly in reverse order of creation, then
            // rethrows the original exception.
            if (newWorldNames) { _worldNames?.Dispose(); _worldNames = null; }
            if (newMonsterHealth) { _monsterHealth?.Dispose(); _monsterHealth = null; }
            if (newDamageNumbers) { _damageNumbers?.Dispose(); _damageNumbers = null; }
            // The layout handler is removed before disposal, matching the subscription made when
            // the minimap was created.
            if (newMiniMap) { _miniMap!.LayoutChanged -= OnMiniMapLayoutChanged; _miniMap.Dispose(); _miniMap = null; }
            if (newRenderer) { _renderer?.Dispose(); _renderer = null; }
            // The catalog is removed from the per-profile dictionary and disposed only if this
            // call added it.
            if (newNpcTextures && _npcTextureCatalogs.Remove(map, out var failedNpcTextures))
            {
                failedNpcTextures.Dispose();
                _npcTextures = null;
            }
            if (newMonsterAudio) { _monsterAudio?.Dispose(); _monsterAudio = null; }
            if (newMonsterTextures) { _monsterTextures?.Dispose(); _monsterTextures = null; }
            // When the map was reused or the fields already took the new objects, these are held
            // by the scene and are not disposed.
            if (!ownsReusableMap) { newMapFile?.Dispose(); newTextures.Dispose(); }
            throw;
        }
    }
}
