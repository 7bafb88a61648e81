/*
 * Builds the game scene and then folds server messages into its client-side state. The constructor
 * stores the window layouts and caches, builds the map travel planner, and starts preparing the
 * monster presentation catalogs on a background task. RefreshInstalledAssets re-resolves sprites
 * and audio that had failed to load, then invalidates the renderer so they show up. The Apply
 * overloads update the inventory, belt, safe-zone, marketplace and mailbox state, and they close
 * out pending item move, drop and use requests. Each result message marks its pending request as
 * accepted or clears it, and a later snapshot then clears the accepted ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    public GameScene(AudioDevice audioDevice, MapTextureCache mapTextureCache, Size clientSize,
        InterfaceLanguage language, UiWindowLayout? miniMapLayout, UiWindowLayout? mainViewLayout,
        UiWindowLayout? monsterTargetLayout, UiWindowLayout? beltLayout, UiWindowLayout? magicBarLayout,
        UiWindowLayout? inventoryLayout, UiWindowLayout? equipmentLayout, UiWindowLayout? storageLayout,
        UiWindowLayout? chatLayout, UiWindowLayout? bestiaryLayout, UiWindowLayout? mapWindowLayout = null,
        UiWindowLayout? magicLayout = null, bool doorReentryProtection = true,
        WorldNameDisplay worldNameDisplay = default, bool observation = false,
        WorldKnowledgeCache? worldKnowledge = null, MonsterKnowledgeCache? monsterKnowledge = null)
    {
        // Both catalogs are prepared on a thread-pool task so building the scene does not block on
        // them; the constructor keeps the task in a field and does not wait for it.
        _monsterPresentationPreparation = Task.Run(() =>
        {
            MonsterPresentationCatalog.Prepare();
            MonsterAudioPresentationCatalog.Prepare();
        });
        _language = language;
        _inspectedPlayer = new InspectedPlayer(_inventory);
        // The viewport is derived from the client size given here, before any window layout is
        // stored.
        Viewport = CalculateViewport(clientSize);
        _miniMapLayout = miniMapLayout;
        _mainViewLayout = mainViewLayout;
        _monsterTargetLayout = monsterTargetLayout;
        _beltLayout = beltLayout;
        _magicBarLayout = magicBarLayout;
        _inventoryLayout = inventoryLayout; _equipmentLayout = equipmentLayout; _storageLayout = storageLayout; _chatLayout = chatLayout; _bestiaryLayout = bestiaryLayout; _mapWindowLayout = mapWindowLayout; _magicLayout = magicLayout;
        _doorReentryProtectionEnabled = doorReentryProtection;
        _worldNameDisplay = worldNameDisplay; _observation = observation;
        _worldKnowledge = worldKnowledge;
        _monsterKnowledge = monsterKnowledge;
        _audioDevice = audioDevice;
        _mapTextureCache = mapTextureCache;
        // The collision cache reads from the client data directory.
        _mapCollisionCache = new MapCollisionCache(ClientAssetPaths.DataDirectory);
        _autoPlayDiagnostics = new AutoPlayDiagnostics();
        _mapTravelDiagnostics = new MapTravelDiagnostics();
        // The planner uses the same collision cache and travel diagnostics instances as the scene,
        // so they share loaded map data and recorded diagnostics.
        _mapTravelPlanner = new MapTravelPlanner(_mapCollisionCache, _mapTravelDiagnostics);
        // Collects the distinct map ids of all recorded histories; the set is handed, together
        // with the knowledge cache, to the navigation synchronization.
        var knownMapIds = worldKnowledge.Histories.Select(history => history.MapId).ToHashSet();
        SynchronizeWorldNavigation(worldKnowledge, knownMapIds);
        // IsInterfaceInteracting walks this list and asks each window whether it is interacting,
        // so a floating window left out of the list is never checked there.
        _floatingWindowOrder =
        [
            FloatingWindow.MiniMap, FloatingWindow.MainView, FloatingWindow.MainViewButtons,
            FloatingWindow.MonsterTarget, FloatingWindow.MagicBar, FloatingWindow.Belt,
            FloatingWindow.Menu, FloatingWindow.GameMaster,
            FloatingWindow.AutoSettings, FloatingWindow.Upgrading, FloatingWindow.Inventory, FloatingWindow.Equipment,
            FloatingWindow.Hermit, FloatingWindow.Storage, FloatingWindow.Chat, FloatingWindow.Npc, FloatingWindow.Shop,
            FloatingWindow.Sell, FloatingWindow.BuyBack, FloatingWindow.Repair, FloatingWindow.DropFilter,
            FloatingWindow.Companion, FloatingWindow.Mount, FloatingWindow.Magic, FloatingWindow.Bestiary,
            FloatingWindow.PvpLog, FloatingWindow.Marketplace, FloatingWindow.GameStore, FloatingWindow.Mailbox,
            FloatingWindow.Tickets, FloatingWindow.Guild, FloatingWindow.GuildMember, FloatingWindow.Group,
            FloatingWindow.GroupInvite, FloatingWindow.Map, FloatingWindow.Inspect, FloatingWindow.PlayerMenu,
            FloatingWindow.Trade
        ];
    }

    public event Action<UiWindowLayout>? MiniMapLayoutChanged;
    /// <summary>
    /// Builds a one-line summary of the map, the local player's object id, profile, class and tile
    /// position, and the number of tracked objects, or a fixed message when no user exists yet.
    /// </summary>
    public string DiagnosticContext
    {
        get
        {
            if (_user is null)
                return "No active world";
            return $"map={_mapId} object={_user.ObjectId} profile={_user.Appearance.Profile} " +
                   $"class={_user.Appearance.Class} x={_user.Location.X} y={_user.Location.Y} objects={_objects.Count}";
        }
    }
    public event Action<UiWindowLayout>? MainViewLayoutChanged;
    public event Action<UiWindowLayout>? MonsterTargetLayoutChanged;
    public event Action<UiWindowLayout>? BeltLayoutChanged;
    public event Action<UiWindowLayout>? MagicBarLayoutChanged;
    public event Action<UiWindowLayout>? InventoryLayoutChanged;
    public event Action<UiWindowLayout>? EquipmentLayoutChanged;
    public event Action<UiWindowLayout>? StorageLayoutChanged;
    public event Action<UiWindowLayout>? ChatLayoutChanged;
    public event Action<UiWindowLayout>? BestiaryLayoutChanged;
    public event Action<UiWindowLayout>? MapWindowLayoutChanged;
    public event Action<UiWindowLayout>? MagicLayoutChanged;
    public event Action? SettingsRequested;
    public event Action? RankingsRequested;
    /// <summary>
    /// Reads the local user's profile, which is only meaningful once a user has been set.
    /// </summary>
    public MirProfile Profile => _user!.Appearance.Profile;

    public event Action? PatchNotesRequested;

    /// <summary>
    /// Each cache retries only the assets that failed recoverably, using the installed revision it
    /// is given; objects already on screen are then given the restored assets in place instead of
    /// being recreated.
    /// </summary>
    public void RefreshInstalledAssets(long installedRevision)
    {
        _textures?.RefreshRecoverableFailures(installedRevision);
        bool playerAudioChanged = RefreshPlayerAudio(installedRevision);
        bool magicAudioChanged = RefreshMagicAudio(installedRevision);
        if (playerAudioChanged)
        {
            // Every player object gets its audio set again, looked up by its own profile, class
            // and gender, because player audio changed as a whole.
            foreach (PlayerObject player in _objects.OfType<PlayerObject>())
                player.ApplyAudio(GetPlayerAudio(player.Appearance.Profile, player.Appearance.Class, player.Appearance.Gender));
        }

        // Magic audio is chosen by the local user's gender; before a user exists, the empty set is
        // passed instead.
        MagicAudioSet magicAudio = _user is null ? MagicAudioSet.Empty : GetMagicAudio(_user.Appearance.Gender);
        _renderer?.RefreshRecoverableAssets(installedRevision, magicAudio, magicAudioChanged);

        // Comparing with true turns a missing cache (null) into false, so a missing cache counts
        // as nothing restored.
        bool monsterSpritesRestored = _monsterTextures?.RefreshRecoverableFailures(installedRevision) == true;
        bool monsterAudioRestored = _monsterAudio?.RefreshRecoverableFailures(installedRevision) == true;
        if (monsterSpritesRestored || monsterAudioRestored)
        {
            foreach (MonsterObject monster in _objects.OfType<MonsterObject>())
            {
                if (monsterSpritesRestored)
                    monster.ApplySprites(_monsterTextures!.Get(monster.Definition.Profile, monster.Definition.Image, monster.Form));
                if (monsterAudioRestored)
                    monster.ApplyAudio(_monsterAudio!.Get(monster.Definition.Profile, monster.Definition.Image));
            }
            // Companions use the same monster image atlases, so restored sprites are applied to them as well.
            if (monsterSpritesRestored)
            {
                foreach (CompanionObject companion in _objects.OfType<CompanionObject>())
                    companion.ApplySprites(_monsterTextures!.GetCompanion(companion.Profile, companion.ImageOffset));
            }
            // Objects and lighting are invalidated after sprites or audio were reapplied, so the
            // next frame is rebuilt with the restored assets.
            _renderer?.InvalidateObjects();
            _renderer?.InvalidateLighting();
        }

        if (_npcTextures is not null)
        {
            bool npcSpritesRestored = false;
            // Only NPCs that still have no sprites are retried, so NPCs that already show sprites
            // keep them.
            foreach (NpcObject npc in _objects.OfType<NpcObject>().Where(npc => npc.Sprites is null))
            {
                if (_npcTextures.TryGet(npc.Image, out NpcTextureCatalog.NpcSpriteSet sprites))
                {
                    npc.ApplySprites(sprites);
                    npcSpritesRestored = true;
                }
            }
            // The renderer is invalidated only when at least one NPC received sprites.
            if (npcSpritesRestored)
            {
                _renderer?.InvalidateObjects();
                _renderer?.InvalidateLighting();
            }
        }
    }

    public UiViewport Viewport { get; private set; }
    public InterfacePalette Palette => InterfacePalette.Ametrine;

    public bool HasTextInputFocus => _textInput.HasFocus;
    public bool AutoPlayEnabled => _autoPlayEnabled;
    /// <summary>
    /// Open confirmation, item-drop and death dialogs count even while the interface is hidden;
    /// floating windows count only while it is visible.
    /// </summary>
    public bool IsInterfaceInteracting => _confirmationDialog?.IsOpen == true || _itemDropDialog?.IsOpen == true ||
                                          _deathWindow?.IsOpen == true ||
                                          (!InterfaceHidden && _floatingWindowOrder.Any(window =>
                                              GetFloatingWindow(window)?.IsInteracting == true));

    /// <summary>
    /// The inventory takes the new definitions first, so the reconciliation and window refreshes
    /// below read the updated data.
    /// </summary>
    public void Apply(ItemDefinitionBatchMessage message)
    {
        _inventory.Apply(message);
        if (message.ItemSets.Count != 0 || message.RemovedItemSetIds.Count != 0)
            _itemTooltip?.RefreshItemSet();
        // ToArray copies the matching floor items before removal, so _objects is not changed while
        // the query is still enumerating it.
        foreach (FloorItemObject removed in _objects.OfType<FloorItemObject>()
                     .Where(value => message.RemovedDefinitionIds.Contains(value.Definition.Id)).ToArray())
            _objects.Remove(removed);
        // Floor items whose definitions were not removed are updated in place with each new
        // definition that shares their id.
        foreach (ItemDefinition definition in message.Definitions)
            foreach (FloorItemObject floorItem in _objects.OfType<FloorItemObject>()
                         .Where(value => value.Definition.Id == definition.Id))
                floorItem.ApplyDefinition(definition);
        // The drop dialog is reconciled against the updated definitions before the windows redraw.
        ReconcileItemDropDialog();
        _inventoryWindow?.Invalidate();
        _companionWindow?.Invalidate();
        _beltWindow?.Invalidate();
        _equipmentWindow?.Invalidate();
        _storageWindow?.Invalidate();
        _npcShopWindow?.Invalidate();
        _npcSellWindow?.Invalidate();
        _upgradingWindow?.Invalidate();
        _npcBuyBackWindow?.Invalidate();
        _npcRepairWindow?.Invalidate();
        _dropFilterWindow?.Invalidate();
        _bestiaryWindow?.ApplyItems();
        _mapWindow?.ApplyItems();
        _marketplaceWindow?.RefreshItems();
        _mailboxWindow?.RefreshItems();
    }

    /// <summary>
    /// The snapshot replaces the whole inventory, so a move or drop the server has already accepted
    /// is now reflected in it and its pending record can be dropped.
    /// </summary>
    public void Apply(InventorySnapshotMessage snapshot)
    {
        _inventory.Replace(snapshot);
        if (_pendingItemMove is { Accepted: true })
            _pendingItemMove = null;
        if (_pendingItemDrop?.Accepted == true)
            _pendingItemDrop = null;
        // Auto-equip, held-item reconciliation and the interaction sync all run after the
        // replacement, so they see the new inventory.
        TryQueueLightAutoEquip();
        ReconcileHeldItem();
        ReconcileItemDropDialog();
        SyncItemInteraction();
        _inventoryWindow?.Invalidate();
        _companionWindow?.Invalidate();
        _beltWindow?.Invalidate();
        _equipmentWindow?.Invalidate();
        _storageWindow?.Invalidate();
        _npcShopWindow?.Invalidate();
        _npcSellWindow?.Invalidate();
        _npcBuyBackWindow?.Invalidate();
        _npcRepairWindow?.Invalidate();
        _marketplaceWindow?.RefreshItems();
        _mailboxWindow?.RefreshItems();
        // The renderer is invalidated as well as the windows, since the world objects are drawn
        // from inventory state too.
        _renderer?.InvalidateObjects();
    }

    /// <summary>
    /// Follows the same pattern as the inventory snapshot: apply it, drop an accepted pending belt
    /// change, then reconcile the held shortcut and redraw the belt.
    /// </summary>
    public void Apply(BeltShortcutSnapshotMessage snapshot)
    {
        _inventory.Apply(snapshot);
        if (_pendingBeltConfiguration is { Accepted: true })
            _pendingBeltConfiguration = null;
        ReconcileHeldBeltShortcut();
        SyncItemInteraction();
        _beltWindow?.Invalidate();
    }

    /// <summary>
    /// One server flag sets the stored access and is pushed to the storage, guild and marketplace
    /// windows.
    /// </summary>
    public void Apply(SafeZoneAccessMessage message)
    {
        _canUseSafeZoneServices = message.CanUseServices;
        _storageWindow?.SetTransferAccess(message.CanUseServices);
        _guildWindow?.SetTransferAccess(message.CanUseServices);
        _marketplaceWindow?.SetSafeZoneAccess(message.CanUseServices);
    }

    /// <summary>
    /// The geometry is stored even when it belongs to another map; the renderer is updated only
    /// when its map id matches the current map.
    /// </summary>
    public void Apply(SafeZoneGeometryMessage message)
    {
        _safeZoneGeometry = message;
        if (message.MapId == _mapId)
            _renderer?.ApplySafeZones(message.Areas);
    }

    public void Apply(MarketplaceAccountStateMessage message) => _marketplaceWindow?.Apply(message);

    public void Apply(MarketplaceSearchResultMessage message) => _marketplaceWindow?.Apply(message);

    public void Apply(MarketplaceMutationResultMessage message) => _marketplaceWindow?.Apply(message);

    public void Apply(MarketplaceHistoryResultMessage message) => _marketplaceWindow?.Apply(message);

    public void Apply(MailboxSummaryMessage message)
    {
        _mailboxSummary = message;
        _mailboxWindow?.Apply(message);
        _menuWindow?.SetMailboxUnread(message.UnreadMail);
    }

    public void Apply(MailboxPageMessage message) => _mailboxWindow?.Apply(message);

    /// <summary>
    /// A new mail also posts a system chat line with object id 0 and an empty sender name, built
    /// from the localized text.
    /// </summary>
    public void Apply(MailChangedMessage message)
    {
        _mailboxWindow?.Apply(message);
        if (message.IsNew)
        {
            _chatWindow?.Receive(new ChatReceivedMessage(
                0, ChatMessageType.System, string.Empty,
                _language.MailboxNewMail(message.Sender, message.Subject)), null);
        }
    }

    public void Apply(MailOperationResultMessage message) => _mailboxWindow?.Apply(message);

    /// <summary>
    /// A result is accepted only while a pending move has already been sent; otherwise
    /// InvalidDataException is thrown.
    /// </summary>
    public void Apply(ItemMoveResultMessage message)
    {
        PendingItemMove pending = _pendingItemMove is { RequestSent: true } value
            ? value
            : throw new InvalidDataException("An item-move result arrived without a pending request.");
        // On success the move stays pending, marked Accepted, until the next inventory snapshot
        // clears it; on failure it is dropped and any sorting in progress is cancelled.
        _pendingItemMove = message.Result == ItemMoveResult.Success ? pending with { Accepted = true } : null;
        if (message.Result != ItemMoveResult.Success)
            _sortingOwner = null;
        SyncItemInteraction();
    }
    /// <summary>
    /// A drop result needs a sent pending drop; on success the drop is kept, marked Accepted, for
    /// the next snapshot to clear.
    /// </summary>
    public void Apply(ItemDropResultMessage message)
    {
        PendingItemDrop pending = _pendingItemDrop is { RequestSent: true } value
            ? value
            : throw new InvalidDataException("An item-drop result arrived without a pending request.");
        if (message.Result == ItemDropResult.Success)
            _pendingItemDrop = pending with { Accepted = true };
        else
        {
            _pendingItemDrop = null;
            // On failure the item goes back to the cursor only if the inventory still places it at
            // the drop's source slot; for example, a failed drop from inventory slot 5 is held
            // again only if the item is still in slot 5.
            if (_inventory.TryGetPlacement(pending.Message.ItemId, out ItemOwnerType owner, out int index) &&
                pending.Source == new ItemPlacement(owner, index))
                _heldItem = new HeldItem(pending.Message.ItemId, pending.Source);
        }
        SyncItemInteraction();
    }

    /// <summary>
    /// Exactly one of an inventory use or a belt use must be in flight; if both or neither are,
    /// InvalidDataException is thrown.
    /// </summary>
    public void Apply(ItemUseResultMessage message)
    {
        bool hasInventoryUse = _pendingItemUse?.RequestSent == true;
        bool hasBeltShortcutUse = _pendingBeltUse?.RequestSent == true;
        if (hasInventoryUse == hasBeltShortcutUse)
            throw new InvalidDataException("An item-use result arrived without a pending request.");
        if (_pendingItemUse is { FromOilWindow: true })
            _upgradingWindow!.ApplyOilUseResult(message.Result);
        long now = Stopwatch.GetTimestamp();
        // The belt slot's next retry time is set from success or cooldown results. A successful
        // System-type item with no cooldown type gets long.MaxValue, which pushes its retry time
        // beyond any timestamp.
        if (_pendingBeltUse is { } belt &&
            message.Result is ItemUseResult.Success or ItemUseResult.OnCooldown)
            _beltRetryAt[belt.Message.Slot] =
                message.Result == ItemUseResult.Success && message.CooldownType == ItemSubType.None &&
                _inventory.TryGetBeltDefinition(belt.Message.Slot, out ItemDefinition beltDefinition) &&
                beltDefinition.Type == ItemType.System
                    ? long.MaxValue
                    : now + checked((long)Math.Ceiling(
                        message.CooldownRemainingMilliseconds / 1000d * Stopwatch.Frequency));
        // OnCooldown also records the cooldown, so a potion the server reported as busy is not
        // requested again before the given time.
        if (message.Result is ItemUseResult.Success or ItemUseResult.OnCooldown &&
            ItemUseRules.UsesCooldown(message.CooldownType))
            _potionAvailableAt[message.CooldownType] =
                now + checked((long)Math.Ceiling(
                    message.CooldownRemainingMilliseconds / 1000d * Stopwatch.Frequency));
        // An automatic potion success blocks the next automatic potion until both the inventory
        // and vitals revisions have moved past the ones recorded at request time.
        if (_pendingItemUse is { Automatic: true } successfulPotion &&
            message.Result == ItemUseResult.Success)
        {
            // Automatic potion use waits for a newer inventory snapshot and a newer vitals snapshot.
            _autoPotionInventoryRevisionRequired = successfulPotion.InventoryRevision + 1;
            _autoPotionVitalsRevisionRequired = successfulPotion.VitalsRevision + 1;
        }
        // The belt window is shown the cooldown for every result, including failures.
        _beltWindow?.ObserveCooldown(
            message.CooldownType, message.CooldownRemainingMilliseconds, now);
        // A pending town teleport is cleared either way; if the use failed, automatic travel to
        // town is set as the goal instead.
        if (_townTeleportPending)
        {
            _townTeleportPending = false;
            if (message.Result != ItemUseResult.Success)
                SetAutoTownTravelGoal();
        }
        // Both pending uses are cleared at the end, so each result closes exactly one request.
        _pendingItemUse = null;
        _pendingBeltUse = null;
    }
}
