/*
 * Holds the per-scene state of the game client: settings, pending requests, windows, caches,
 * automation bookkeeping and timing constants, all kept as fields of the partial scene class. The
 * members at the end serve auto-play's amulet handling. CanSelectAutoAmulet decides whether an
 * amulet may be chosen automatically right now, and GetAutoAmuletCandidates lists usable inventory
 * items of a given type as if they sat in the amulet slot. While _autoAmuletPreview is set,
 * TryGetAutoMagicEquipment, GetAutoPlayEquipment and GetAutoPlayStats report that candidate and
 * its stats in place of the real amulet and the user's stats. When it is null, they fall back to
 * the real inventory and stats.
 */
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// While this holds a value, the auto-play lookups below read its item as the amulet and its
    /// Stats as the user's stats. While it is null, they read the real equipment and stats.
    /// </summary>
    private AutoAmuletPreview? _autoAmuletPreview;
    private const int AutoMountTravelThreshold = 30;
    private long _equippedOwnedMountId;
    private AutomaticMountTransition? _automaticMountTransition;
    private MapTravelGoal? _autoMountManualOverride;
    private (long, long)? _autoMountDenied;
    private long _autoMountRetryAt;
    private MapDirection? _controllerDirection;
    private bool _controllerRun;
    private bool _controllerAttack;
    private bool _controllerTargetLock;
    private ControllerBinding[] _controllerDisplayBindings;
    private ControllerButtons _controllerDisplayModifiers;
    private const int MaximumRemotePlayerSoundDistance = 20;
    private const int MapTransitionInputDelayMilliseconds = 300;
    private const int DoorReentryProtectionMilliseconds = 5000;
    private const int DoorReentryRequiredSteps = 2;
    private const int ManualItemUseIntervalMilliseconds = 200;
    private const int MapTravelRetryMilliseconds = 250;
    private const int AutoRoamArrivalDistance = 8;
    private const int AutoRoamCoverageRegionSize = 8;
    private const int AutoRoamRecentDestinationRegionCount = 8;
    private const int AutoCombatMaximumRouteSteps = 32;
    private const int AutoCombatLostTargetSuppressionMilliseconds = 15000;
    private const int AutoPickupRetrySuppressionMilliseconds = 1000;
    private const int AutoPlayBladeAvalancheEvaluationMilliseconds = 100;
    private const int AutoPlayWizardSelectionEvaluationMilliseconds = 100;
    private const int AutoPlayCloakUnavailableRetryMilliseconds = 10000;
    private const int AutoWizardSelectorReuseMilliseconds = 100;
    private const int AutoPlayLionRoarSurroundThreshold = 2;
    private const int TaoistConcealmentMinimumFocusedThreats = 3;
    private const int TaoistPoisonDirectKillThresholdMilliseconds = 5000;
    private const int Mir3DemonExplosionImpactDelayMilliseconds = 800;
    private readonly CharacterInventory _inventory = new();
    private readonly InspectedPlayer _inspectedPlayer;
    private UiWindowLayout? _miniMapLayout;
    private UiWindowLayout? _mainViewLayout;
    private UiWindowLayout? _monsterTargetLayout;
    private UiWindowLayout? _beltLayout;
    private UiWindowLayout? _magicBarLayout;
    private UiWindowLayout? _inventoryLayout;
    private UiWindowLayout? _equipmentLayout;
    private UiWindowLayout? _storageLayout;
    private UiWindowLayout? _chatLayout;
    private UiWindowLayout? _bestiaryLayout;
    private UiWindowLayout? _mapWindowLayout;
    private UiWindowLayout? _magicLayout;
    private readonly List<FloatingWindow> _floatingWindowOrder;
    private readonly AudioDevice _audioDevice;
    private readonly MapTextureCache _mapTextureCache;
    private readonly Task _monsterPresentationPreparation;
    private readonly UiTextInputScope _textInput = new();
    private readonly MonsterKnowledgeCache _monsterKnowledge;
    private readonly WorldKnowledgeCache _worldKnowledge;
    private readonly bool _observation;
    private readonly MapCollisionCache _mapCollisionCache;
    private readonly AutoPlayDiagnostics _autoPlayDiagnostics;
    private readonly MapTravelDiagnostics _mapTravelDiagnostics;
    private readonly MapTravelPlanner _mapTravelPlanner;
    private readonly Dictionary<MirProfile, NpcTextureCatalog> _npcTextureCatalogs = [];
    private readonly Dictionary<(MirProfile profile, CharacterClass characterClass, CharacterGender gender), PlayerAudioSet> _playerAudioSets = [];
    private readonly Dictionary<CharacterGender, MagicAudioSet> _magicAudioSets = [];
    private readonly ICombatPositionPolicy _combatPositionPolicy = new MeleeCombatPositionPolicy();
    private readonly WizardKitingPositionPolicy _wizardKitingPositionPolicy = new();
    private InterfaceLanguage _language;
    private MapTextureCatalog _textures;
    private MirProfile? _mapProfile;
    private string _mapFileName;
    private MonsterTextureCatalog _monsterTextures;
    private NpcTextureCatalog _npcTextures;
    private MonsterAudioCatalog _monsterAudio;
    private MapFileReader _mapFile;
    private MapRenderer _renderer;
    private UiRasterizer _uiRenderer;
    private MiniMapRadar _miniMap;
    private MainViewHud _mainView;
    private MonsterTargetWindow _monsterTargetWindow;
    private MagicBarWindow _magicBar;
    private bool _showMagicBar;
    private BeltWindow _beltWindow;
    private string[] _beltShortcutLabels;
    private MainViewSideButtons _mainViewButtons;
    private MenuWindow _menuWindow;
    private UpgradingWindow _upgradingWindow;
    private GameMasterControlsWindow _gameMasterControlsWindow;
    private AutoSettingsWindow _autoSettingsWindow;
    private TicketsWindow _ticketsWindow;
    private bool _ticketsOpenRequested;
    private GuildWindow _guildWindow;
    private GuildMemberDialog _guildMemberDialog;
    private PlayerContextMenu _playerContextMenu;
    private PlayerInspectWindow _playerInspectWindow;
    private readonly GuildClientState _guildState = new();
    private readonly HashSet<long> _guildMemberObjectIds = [];
    private GroupWindow _groupWindow;
    private GroupInviteDialog _groupInviteDialog;
    private CharacterPortraitCatalog _groupPortraits;
    private readonly GroupClientState _groupState = new();
    private readonly HashSet<long> _groupMemberObjectIds = [];
    private DamageNumberOverlay _damageNumbers;
    private MonsterHealthOverlay _monsterHealth;
    private WorldNameOverlay _worldNames;
    private DeathWindow _deathWindow;
    private ItemTextureCatalog _itemTextures;
    private MapIconCatalog _mapIcons;
    private MagicIconCatalog _magicIcons;
    private InventoryWindow _inventoryWindow;
    private TradeWindow _tradeWindow;
    private EquipmentWindow _equipmentWindow;
    private StorageWindow _storageWindow;
    private ChatWindow _chatWindow;
    private NpcWindow _npcWindow;
    private NpcShopWindow _npcShopWindow;
    private NpcSellWindow _npcSellWindow;
    private NpcBuyBackWindow _npcBuyBackWindow;
    private NpcRepairWindow _npcRepairWindow;
    private DropFilterWindow _dropFilterWindow;
    private MountWindow _mountWindow;
    private CompanionWindow _companionWindow;
    private MagicWindow _magicWindow;
    private BestiaryWindow _bestiaryWindow;
    private PvpLogWindow _pvpLogWindow;
    private MarketplaceWindow _marketplaceWindow;
    private MailboxWindow _mailboxWindow;
    private MailboxSummaryMessage _mailboxSummary;
    private MapWindow _mapWindow;
    private GameMasterStatusMessage _gameMasterStatus;
    private IReadOnlyList<GameMasterMapPlayer> _gameMasterMapPlayers;
    private GameMasterTeleportRequestMessage? _pendingGameMasterTeleport;
    private ItemTooltip _itemTooltip;
    private StatusEffectTooltip _statusEffectTooltip;
    private MagicTooltip _magicTooltip;
    private IMapCellSource _map;
    private long _mapId;
    private UserObject _user;
    private readonly List<MapObject> _objects = [];
    private MapObject _hoveredObject;
    private MonsterObject _targetedMonster;
    private RemotePlayerObject _targetedPlayer;
    private MonsterObject _magicTargetedMonster;
    private RemoteMapObject _autoCombatTarget;
    private bool _autoCombatTargetPreferenceOverride;
    private MonsterObject _autoHarvestTarget;
    private long? _submittedAutoHarvestObjectId;
    private long? _acceptedAutoHarvestObjectId;
    private long? _pendingAutoHarvestManifestObjectId;
    private FloorItemObject _autoLootTarget;
    private long? _submittedAutoLootObjectId;
    private Point? _autoRoamDestination;
    private readonly Dictionary<Point, long> _autoRoamRegionObservations = [];
    private readonly Queue<Point> _autoRoamRecentDestinationRegions = new();
    private Point? _autoRoamLastObservedLocation;
    private long _autoRoamObservationSequence;
    private readonly HashSet<long> _ignoredAutoLootObjectIds = [];
    private readonly Dictionary<long, long> _autoHarvestSuppressions = [];
    private readonly Dictionary<long, long> _autoLootSuppressions = [];
    private readonly Dictionary<long, long> _autoCombatTargetSuppressions = [];
    private Dictionary<Point, int> _autoCombatRouteDistances;
    private readonly Dictionary<long, (Point Destination, int Level, int Steps)> _autoCombatEngagementRoutes = [];
    private Point _autoCombatRouteOrigin;
    private long _autoCombatRouteMapId;
    private long _autoCombatRouteNavigationRevision;
    private HashSet<Point> _portalCells;
    private long _portalCellsMapId;
    private long _portalCellsNavigationRevision;
    private Point _pointer;
    private bool _pointerInWorld;
    private bool _magicBarControlModifier;
    private MouseButtons _activeMovementButton;
    private long _movementInputAvailableAt;
    private MapTravelGoal? _mapTravelGoal;
    private ManualTravelIntent? _manualTravelIntent;
    private HuntingJourneyRoute? _huntingJourneyRoute;
    private Point? _mapTravelResolvedDestination;
    private List<Point> _mapTravelRoute;
    private int _mapTravelRouteIndex;
    private bool _mapTravelStepPending;
    private bool _mapTravelAwaitingTransition;
    private MovementPortalKey? _mapTravelPortal;
    private MovementPortalKey? _pendingDoorTransitionPortal;
    private readonly HashSet<Point> _protectedDoorCells = [];
    private bool _doorReentryProtectionEnabled;
    private int _doorReentryStepsRemaining;
    private long _doorReentryProtectionExpiresAt;
    private WorldNameDisplay _worldNameDisplay;
    private IReadOnlyList<MapTravelSegment> _mapTravelSegments;
    private long _mapTravelNavigationRevision;
    private long _mapTravelPlanRetryAt;
    private MapTravelPlanRequest? _mapTravelPlanRequest;
    private Task<MapTravelPlanResult> _mapTravelPlanTask;
    private CancellationTokenSource _mapTravelPlanCancellation;
    private long _mapTravelGoalDiagnosticId;
    private long _activeMapTravelPlanDiagnosticId;
    private bool _mapTravelPlanMovementStarted;
    private Task<Exception> _portalRouteCacheRefreshTask;
    private CancellationTokenSource _portalRouteCacheRefreshCancellation;
    private bool _autoPlayEnabled;
    private readonly AutoFollowTravelFallbackPolicy _autoFollowTravelFallback = new();
    private bool _autoFollowCatchingUp;
    private AutoFollowPortalBreadcrumb? _autoFollowPortalBreadcrumb;
    private bool _autoKitingRetreating;
    private long? _autoHuntingMapId;
    private int _autoReturnAttempts;
    private bool _returningToHuntingMap;
    private bool _autoReturnRevivePending;
    private bool _postDeathTownWorkPending;
    private AutomaticTravelRecoveryPlan? _automaticTravelRecoveryPlan;
    private TravelCombatContext? _travelCombatContext;
    private long _automaticDanceOriginMapId;
    private Point _automaticDanceOrigin;
    private long _automaticDanceReturnDueAt;
    private long _automaticMoonLightOriginMapId;
    private bool _leftDown;
    private bool _rightDown;
    private bool _autoRunEnabled;
    private bool _canUseSafeZoneServices;
    private SafeZoneGeometryMessage? _safeZoneGeometry;
    private FloatingWindow? _capturedFloatingWindow;
    private HeldItem? _heldItem;
    private PendingItemMove? _pendingItemMove;
    private PendingItemDrop? _pendingItemDrop;
    private PendingItemUse? _pendingItemUse;
    private HeldBeltShortcut? _heldBeltShortcut;
    private PendingBeltConfiguration? _pendingBeltConfiguration;
    private PendingBeltUse? _pendingBeltUse;
    private long _manualItemUseAvailableAt;
    /// <summary>
    /// Both arrays are sized by BeltShortcutRules.SlotCount, so a belt slot number is a direct
    /// index into each one and any index outside 0..SlotCount-1 throws.
    /// </summary>
    private readonly bool[] _heldBeltKeys = new bool[BeltShortcutRules.SlotCount];
    private readonly long[] _beltRetryAt = new long[BeltShortcutRules.SlotCount];
    private PendingFloorItemPickup? _pendingFloorItemPickup;
    private GameConfirmationDialog _confirmationDialog;
    private ItemDropDialog _itemDropDialog;
    private long _pendingTradeInviteSessionId;
    private int _pendingTradeOfferSlot;
    private long _pendingTradeOfferItemId;
    private GameActionRequest _pendingNpcAction;
    private bool _dropFilterOpenRequested;
    private bool _dropFilterOpenRequestPending;
    private bool _itemFilterStateRequested;
    private bool _mountOpenRequested;
    private bool _companionOpenRequested;
    private bool _companionOpenRequestSent;
    private bool _mountToggleRequested;
    private bool _magicOpenRequested;
    private bool _magicOpenRequestSent;
    private MagicStateMessage? _magicState;
    private AutoPotionSettings? _autoPotionSettings;
    private AutoPotionSettingsChangeMessage? _pendingAutoPotionSettingsChange;
    private bool _autoPotionSettingsChangeAwaitingSnapshot;
    private readonly Dictionary<ItemSubType, long> _potionAvailableAt = [];
    private long _vitalsRevision;
    private long _autoPotionInventoryRevisionRequired;
    private long _autoPotionVitalsRevisionRequired;
    private AutoReturnSettings? _autoReturnSettings;
    private AutoReturnSettingsChangeMessage? _pendingAutoReturnSettingsChange;
    private bool _autoReturnSettingsChangeAwaitingSnapshot;
    private AutoTownSettings? _autoTownSettings;
    private AutoTownSettingsChangeMessage? _pendingAutoTownSettingsChange;
    private bool _autoTownSettingsChangeAwaitingSnapshot;
    private readonly Dictionary<long, MonsterAutoTargetMode> _monsterTargetPreferences = [];
    private IReadOnlyDictionary<long, int> _quickBuyTargets;
    private IReadOnlyDictionary<long, QuickSellMode> _quickSellModes;
    private RecognizedTown? _lastRecognizedTown;
    private bool _isInRecognizedTown;
    private TownWorkPhase _townWorkPhase;
    private bool _townWorkAutomatic;
    private bool _townTeleportAttempted;
    private bool _townTeleportPending;
    private KnownNpcPlacement[] _townNpcPlacements;
    private int _townNpcIndex;
    private bool _townActionPending;
    private TownTrigger _suppressedTownStartupTriggers;
    private readonly HashSet<MagicType> _activeAttackMagics = [];
    private readonly Queue<MagicAttackToggleMessage> _attackToggleRequests = new();
    private readonly Dictionary<MagicType, long> _chargedAttackExpiries = [];
    private readonly Dictionary<MagicType, long> _activeMagicEffectExpiries = [];
    private readonly Dictionary<Point, long> _activeFireWallExpiries = [];
    private readonly Dictionary<Point, long> _ownedFireWallExpiries = [];
    private readonly Dictionary<Point, long> _activePoisonCloudExpiries = [];
    private bool _hasActiveOwnedSummon;
    private readonly Dictionary<long, OwnedPetState> _ownedPets = [];
    private readonly Dictionary<long, FriendlyPlayerHealthMessage> _friendlyPlayerHealth = [];
    private PetMode? _petMode;
    private PetModeChangeMessage? _pendingPetModeChange;
    private bool _petModeChangeAwaitingState;
    private AttackMode? _attackMode;
    private AttackModeChangeMessage? _pendingAttackModeChange;
    private bool _attackModeChangeAwaitingState;
    private SubmittedAttackPresentation? _submittedAttackPresentation;
    private PendingManualMagicCast? _pendingMagicCast;
    private SubmittedMagicCast? _submittedMagicCast;
    private long _automaticCloakUnavailableUntil;
    private readonly Queue<MagicChargeRequestMessage> _pendingMagicCharges = new();
    private readonly Dictionary<int, MagicType> _submittedMagicCharges = [];
    private int _nextMagicChargeRequestId = 1;
    private long _nextAutoWarriorBladeAvalancheEvaluationAt;
    private long _nextAutoWizardSelectionEvaluationAt;
    private readonly Dictionary<int, (WizardAutoPlaySelector Selector, long ValidUntil)> _autoWizardSelectors = [];
    private long _reincarnationOfferId;
    private long _reincarnationOfferExpiresAt;
    /// <summary>
    /// Static initializers run in textual order, so this array must stay declared before
    /// AssassinOneShotAttackMagics. That array spreads this one, and swapping the two would spread
    /// a null array during type initialization.
    /// </summary>
    private static readonly MagicType[] AssassinLotusAttackMagics =
        [MagicType.Mir3FullBloom, MagicType.Mir3WhiteLotus, MagicType.Mir3RedLotus, MagicType.Mir3SweetBrier];
    /// <summary>
    /// Built by copying the four lotus magics and then appending Mir3Karma, so it holds five
    /// entries with Mir3Karma last.
    /// </summary>
    private static readonly MagicType[] AssassinOneShotAttackMagics = [.. AssassinLotusAttackMagics, MagicType.Mir3Karma];
    private GameStoreWindow _gameStoreWindow;
    private GameStoreStateMessage? _gameStoreState;
    private PendingGemUse _pendingGemUse;
    private GemUseRequestMessage? _gemUseConfirmation;
    private GemmingPlan? _gemmingConfirmation;
    private HermitWindow _hermitWindow;
    private ItemRefinePlan _itemRefineConfirmation;
    private ItemOwnerType? _sortingOwner;
    private MiningIntent _miningIntent;
    private bool _mountOpenPending;
    private MountSpendingConfirmation _mountSpendingConfirmation;
    private MountPurchaseMessage? _pendingMountPurchase;
    private MountUpgradeMessage? _pendingMountUpgrade;
    private WeaponOilPlan? _oilConfirmation;
    private PlayerPvpStateMessage? _playerPvpState;
    private bool _contestRoomRecovery;
    private (long, MonsterStatusKind, long)? _pendingPlayerPoison;
    private readonly Dictionary<Point, long> _activeTempestExpiries = [];
    private const int RangedRetreatTriggerDistance = 2;
    private const int RangedRetreatReleaseDistance = 4;

    /// <summary>
    /// Gate for choosing an amulet automatically. It is false while any item, belt or trade
    /// operation is in flight. Otherwise it is true unless the currently equipped amulet is flagged
    /// as not removable.
    /// </summary>
    private bool CanSelectAutoAmulet
    {
        get
        {
            // The checks short-circuit in order, so _user is only read once auto-play is on and
            // the settings allow it. The property pattern also treats null auto-return settings as
            // disabled. A null trade window counts as closed, because `?.IsOpen == true` is false
            // for null.
            if (!_autoPlayEnabled
                || _autoReturnSettings is not { AutoAmuletEnabled: true }
                || _user.IsMounted
                || _heldItem.HasValue
                || _pendingItemMove.HasValue
                || _pendingItemDrop.HasValue
                || _pendingItemUse.HasValue
                || _pendingBeltUse.HasValue
                || _pendingBeltConfiguration.HasValue
                || _tradeWindow?.IsOpen == true)
                return false;

            // With an empty amulet slot there is nothing to take off, so selection is allowed
            // without any restriction check.
            if (!_inventory.TryGetEquipment(EquipmentSlot.Amulet, out EquipmentItemSnapshot equipped))
                return true;

            // Bitwise test on the equipped amulet's definition: any CannotRemove bit makes the
            // result false, so a fixed amulet is never swapped out.
            return (_inventory.GetDefinition(equipped.ItemDefinitionId).Restrictions & ItemRestrictions.CannotRemove) == 0;
        }
    }

    /// <summary>
    /// Lazy iterator: nothing is read from _inventory until the caller enumerates, so the result
    /// reflects the inventory at enumeration time, not at call time. Each yielded snapshot is an
    /// inventory item re-labelled as sitting in the amulet slot.
    /// </summary>
    private IEnumerable<EquipmentItemSnapshot> GetAutoAmuletCandidates(ItemType type)
    {
        // Smallest stacks come first, then lower slot, then lower id as the final tie-breaker. For
        // example, stacks of 5 and 12 of the same type yield the 5 first, and two stacks of 5 are
        // ordered by slot. OrderBy buffers the whole item list on the first MoveNext.
        IEnumerable<InventoryItemSnapshot> ordered = _inventory.Items
            .OrderBy(candidate => candidate.Amount)
            .ThenBy(candidate => candidate.Slot)
            .ThenBy(candidate => candidate.Id);

        foreach (InventoryItemSnapshot inventoryItem in ordered)
        {
            ItemDefinition definition = _inventory.GetDefinition(inventoryItem.ItemDefinitionId);
            // Skips other item types and empty stacks. A stack with Amount 0 or less sorts first
            // but is never yielded.
            if (definition.Type != type || inventoryItem.Amount <= 0)
                continue;
            // The item must be equippable in the amulet slot for the user's current appearance
            // profile, even if it is of the requested type.
            if (!ItemProfileRules.CanEquip(definition, _user.Appearance.Profile, EquipmentSlot.Amulet))
                continue;
            // Class and level requirements are checked against the user's current class and level.
            // A broken item, judged from its current durability, is rejected even when the
            // requirements are met.
            if (!ItemUseRules.MeetsRequirements(definition, _user.Appearance.Class, _user.Level)
                || EquipmentRules.IsBroken(definition, inventoryItem.CurrentDurability))
                continue;

            // The snapshot keeps the inventory item's id, amount, durability, colour, stats and
            // lock flag but forces the slot to Amulet. ItemProgress is defaulted because the
            // inventory snapshot supplies none here.
            yield return new EquipmentItemSnapshot(
                inventoryItem.Id,
                inventoryItem.ItemDefinitionId,
                EquipmentSlot.Amulet,
                inventoryItem.Amount,
                inventoryItem.CurrentDurability,
                inventoryItem.Colour,
                inventoryItem.AddedStats,
                inventoryItem.EnhancementStats,
                inventoryItem.IsLocked,
                default(ItemProgress));
        }
    }

    /// <summary>
    /// Equipment lookup for auto magic decisions: the amulet slot is answered from the preview when
    /// one exists, and every other case goes to the real equipment.
    /// </summary>
    private bool TryGetAutoMagicEquipment(EquipmentSlot slot, out EquipmentItemSnapshot item)
    {
        // Only the amulet slot is overridden, so a preview never hides what is equipped in other
        // slots. The result is true here even if nothing is really equipped as an amulet.
        if (slot == EquipmentSlot.Amulet && _autoAmuletPreview is { } preview)
        {
            item = preview.Item;
            return true;
        }

        // With no preview, or for any other slot, the result and out value come straight from the
        // inventory's equipment.
        return _inventory.TryGetEquipment(slot, out item);
    }

    /// <summary>
    /// Equipment view used by auto-play: the real equipment list, with the amulet entry replaced by
    /// the preview item when a preview exists.
    /// </summary>
    private IEnumerable<EquipmentItemSnapshot> GetAutoPlayEquipment()
    {
        // With no preview, the inventory's own equipment sequence is returned unchanged.
        if (_autoAmuletPreview is not { } preview)
            return _inventory.Equipment;

        // Where and Append are deferred, so the equipment list is filtered when the caller
        // enumerates. The preview's Item, however, is read now, as the Append argument. Any real
        // amulet is dropped and the preview item is added last, giving exactly one amulet entry.
        // If nothing was equipped as an amulet, the preview is still appended.
        return _inventory.Equipment
            .Where(item => item.Slot != EquipmentSlot.Amulet)
            .Append(preview.Item);
    }

    /// <summary>
    /// The preview's Stats take precedence. Only when there is no preview are the user's live stats
    /// returned.
    /// </summary>
    private Stats GetAutoPlayStats()
    {
        return _autoAmuletPreview?.Stats ?? _user.Stats;
    }
}
