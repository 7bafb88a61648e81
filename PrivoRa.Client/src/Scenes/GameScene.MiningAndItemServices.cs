/*
 * Handles gem, refine, oil and mount-spending confirmations, mining, inventory sorting and player
 * combat during auto-travel for the game scene. The confirmation flows share a pattern: a window
 * hands over a plan through a Take call, the scene stores it in a confirmation field and opens the
 * shared dialog, and the matching Confirm method closes the dialog and passes the plan back to the
 * window. Gem and oil uses become pending requests that SyncItemInteraction acts on, and
 * Apply(GemUseResultMessage) matches the server reply against the pending gem use. Mining keeps a
 * MiningIntent that CreateMiningAction turns into travel or a swing on each call, while mining
 * results and remote swings are applied through the Apply overloads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// A gemming plan, when present, is handled first and returns early, so the single gem-use
    /// confirmation is only checked when no plan is stored.
    /// </summary>
    public void ConfirmGemUse()
    {
        if (_gemmingConfirmation is { } plan)
        {
            CloseConfirmation();
            // The plan was copied into a local before CloseConfirmation runs, so it stays
            // available to StartGemming.
            _upgradingWindow.StartGemming(plan);
            return;
        }

        if (_gemUseConfirmation is not { } message)
        {
            throw new InvalidOperationException("There is no gem use to confirm.");
        }

        CloseConfirmation();
        // Both flags start false. FromWindow false means Apply will not forward the result to the
        // upgrading window, and Apply rejects any reply unless RequestSent has become true.
        _pendingGemUse = new PendingGemUse(message, false, false);
        SyncItemInteraction();
    }

    /// <summary>
    /// Accepts the server reply only for a gem use already sent whose GemId and TargetId both
    /// match. Any other reply throws InvalidDataException and leaves the pending use untouched.
    /// </summary>
    public void Apply(GemUseResultMessage message)
    {
        PendingGemUse pending = _pendingGemUse;
        if (pending is not { RequestSent: true }
            || pending.Message.GemId != message.GemId
            || pending.Message.TargetId != message.TargetId)
        {
            throw new InvalidDataException("The gem result does not match the pending request.");
        }

        // The pending use is cleared before SyncItemInteraction, so the resync sees no gem use in
        // flight.
        _pendingGemUse = null;
        if (pending.FromWindow)
        {
            _upgradingWindow.ApplyGemUseResult(message.Result);
        }

        SyncItemInteraction();
        // Any result not listed falls to the default text, which reports that the gem was not
        // used.
        string text = message.Result switch
        {
            GemResult.Success => "The upgrade succeeded.",
            GemResult.Failed => "The upgrade failed. The gem was consumed; your item is safe.",
            GemResult.CriticalFailure => "Critical failure. Your item is safe, but it can never receive another gem or orb. The gem was consumed.",
            GemResult.GemmingBlocked => "This item cannot receive any more gems or orbs after a critical failure. The gem was not used.",
            GemResult.MaximumUpgrades => "This item has reached its limit of ten upgrades. The gem was not used.",
            GemResult.Incompatible => "Gems can only upgrade compatible Mir2 items. The gem was not used.",
            GemResult.SafeZoneRequired => "Stand in a safe zone to use storage items. The gem was not used.",
            _ => "The gem or target item is unavailable. The gem was not used.",
        };
        ChatMessageType type = message.Result == GemResult.Success
            ? ChatMessageType.System
            : ChatMessageType.System;
        // Only Success and Failed pass an effect colour to the chat window; every other result
        // passes null.
        Color4? gemEffectColor = message.Result switch
        {
            GemResult.Success => new Color4(0.40f, 0.76f, 1f, 1f),
            GemResult.Failed => new Color4(0.45f, 0.85f, 0.45f, 1f),
            _ => null,
        };
        // The message is shown as a local system line with sender id 0 and an empty sender name.
        _chatWindow?.Receive(new ChatReceivedMessage(0, type, string.Empty, text),
            gemEffectColor);
    }

    /// <summary>
    /// The hermit window is built once, and never in observation mode.
    /// </summary>
    private void InitializeHermit(UiRasterizer renderer, UserObject user)
    {
        if (!_observation && _hermitWindow is null)
        {
            _hermitWindow = new HermitWindow(renderer, _language, user,
                _textInput);
        }
    }

    private void ProcessHermitOpenRequest()
    {
        // The open request comes from the equipment window. It is ignored when no hermit window
        // exists, as in observation mode.
        if (_equipmentWindow?.TakeHermitRerollOpen() != true
            || _hermitWindow is null)
        {
            return;
        }

        _hermitWindow.Open();
        BringToFront(FloatingWindow.Hermit);
    }

    public void Apply(HermitRerollStateMessage state)
    {
        // The state is passed on even when it closes the window; only an open state brings the
        // window forward.
        _hermitWindow?.Apply(state);
        if (state.Open)
        {
            BringToFront(FloatingWindow.Hermit);
        }

        // Re-running pointer movement at the current position refreshes hover and cursor state
        // after the window may have changed.
        PointerMove(_pointer);
    }

    public bool InterfaceHidden { get; private set; }

    public event Action ScreenshotRequested;

    public void ShowInterface()
    {
        // Already visible: nothing to redo.
        if (!InterfaceHidden)
        {
            return;
        }

        InterfaceHidden = false;
        PointerMove(_pointer);
    }

    private void ToggleInterface()
    {
        if (InterfaceHidden)
        {
            ShowInterface();
            return;
        }

        // Hiding is refused while a confirmation or the death window is open, so those dialogs
        // cannot be hidden.
        if (ConfirmationOpen || _deathWindow?.IsOpen == true)
        {
            return;
        }

        // Input is cleared and the menu closed before hiding, so no held input or menu is left
        // active behind the hidden interface.
        ClearInput();
        _menuWindow?.Close();
        InterfaceHidden = true;
        PointerMove(_pointer);
    }

    /// <summary>
    /// Any item operation in flight or any open dialog defers the refine review. The review is not
    /// taken from the window on that call.
    /// </summary>
    private void UpdateItemRefine()
    {
        if (_pendingGemUse is not null || _pendingItemUse is not null
            || _pendingItemMove is not null || _pendingItemDrop is not null
            || _pendingBeltConfiguration is not null || _pendingBeltUse is not null
            || _confirmationDialog?.IsOpen == true
            || _itemDropDialog?.IsOpen == true)
        {
            return;
        }
        if (_upgradingWindow?.TakeItemRefineReview() is not { } plan)
        {
            return;
        }

        string text = _upgradingWindow.ItemRefineReviewText(plan);
        ClearInput();
        // Stored so ConfirmItemRefine can submit this exact plan once the player agrees.
        _itemRefineConfirmation = plan;
        _confirmationDialog.OpenItemRefine(text, Viewport);
    }

    public void ConfirmItemRefine()
    {
        ItemRefinePlan plan = _itemRefineConfirmation
            ?? throw new InvalidOperationException("There is no item refine to confirm.");
        CloseConfirmation();
        _upgradingWindow.SubmitItemRefine(plan);
    }

    /// <summary>
    /// Sorting spans many calls. Each call queues at most one move, and _sortingOwner keeps the
    /// sort going until the planner has no move left or an abort condition clears it.
    /// </summary>
    private void QueueNextSortMove()
    {
        bool sortInventory = _inventoryWindow?.TakeSortRequest() == true;
        bool sortStorage = _storageWindow?.TakeSortRequest() == true;
        if (sortInventory || sortStorage)
        {
            // If inventory and storage both request a sort on the same call, inventory wins, but
            // both requests have been taken.
            _sortingOwner = sortInventory
                ? ItemOwnerType.CharacterInventory
                : ItemOwnerType.AccountStorage;
        }

        if (_sortingOwner is not { } owner)
        {
            return;
        }
        // Death, a held item, an open trade, or closing the window being sorted cancels the whole
        // sort.
        if (_user.IsDead || _heldItem is not null
            || _tradeWindow?.IsOpen == true
            || (owner == ItemOwnerType.CharacterInventory
                ? _inventoryWindow?.IsOpen != true
                : _storageWindow?.IsOpen != true))
        {
            _sortingOwner = null;
            return;
        }
        // A pending item operation only pauses sorting; the owner is kept so a later call
        // continues.
        if (_pendingItemMove is { } || _pendingItemDrop is { }
            || _pendingItemUse is { } || _pendingGemUse is { }
            || _pendingBeltUse is { } || _pendingBeltConfiguration is { })
        {
            return;
        }

        // The snapshot is rebuilt from the current items on every call, so each planned move
        // reflects the slots as they stand now.
        ItemMoveRequestMessage? move = ItemSortPlanner.NextMove(
            owner == ItemOwnerType.CharacterInventory
                ? _inventory.Items.Select(item => new CarriedItemSnapshot(
                    item.Id, item.ItemDefinitionId, item.Slot, item.Amount))
                : _inventory.Storage.Select(item => new CarriedItemSnapshot(
                    item.Id, item.ItemDefinitionId, item.Slot, item.Amount)),
            owner,
            owner == ItemOwnerType.CharacterInventory
                ? _inventory.Capacity
                : _inventory.StorageCapacity,
            _inventory.GetDefinition);
        if (move is { } value)
        {
            QueueItemMove(value);
            return;
        }

        // No further move means the container is sorted.
        _sortingOwner = null;
    }

    private void CancelMining(string? message = null)
    {
        // Without an intent there is nothing to stop, and no message is shown.
        if (_miningIntent is null)
        {
            return;
        }

        _miningIntent = null;
        _user?.EndMining();
        _renderer?.InvalidateObjects();
        ClearAutoCombatTravel();
        if (message is not null)
        {
            ShowTravelMessage(message);
        }
    }

    /// <summary>
    /// The Tool slot must hold a known pickaxe definition. A BaseDurability of 0 skips the wear
    /// check, so such a pickaxe works at any CurrentDurability.
    /// </summary>
    private bool TryGetMiningTool(out ItemDefinition definition)
    {
        definition = default;
        return _inventory.TryGetEquipment(EquipmentSlot.Tool, out EquipmentItemSnapshot tool)
            && _inventory.TryGetDefinition(tool.ItemDefinitionId, out definition)
            && definition.Type == ItemType.Pickaxe
            && (definition.BaseDurability == 0 || tool.CurrentDurability > 0);
    }

    private bool TryStartMining(MapDirection direction)
    {
        UserObject user = _user;
        if (user.IsMounted || !TryGetMiningTool(out ItemDefinition tool))
        {
            return false;
        }

        // The target is the cell next to the user in the given direction; for example, a user at
        // 10,5 with an offset of 1,0 targets the wall at 11,5.
        var offset = MovementRules.GetOffset(direction);
        var wall = new Point(user.Location.X + offset.X, user.Location.Y + offset.Y);
        // Only an in-map, blocked cell counts as a wall to mine.
        if (wall.X < 0 || wall.Y < 0 || wall.X >= _map.Width || wall.Y >= _map.Height
            || !_map.IsBlocked(wall.X, wall.Y))
        {
            return false;
        }

        // Other automation is cleared so only the mining intent drives the next actions.
        ClearMapTravel();
        ClearAutoCombatAndHarvestIntent();
        ClearAutoLootIntent();
        ResetAutoRoamState();
        // The intent records the map, the cell to stand on and the wall, so mining can be resumed
        // or cancelled if the user moves or changes map.
        _miningIntent = new MiningIntent(_mapId, user.Location, wall);
        user.HoldMiningTool(tool.Shape);
        _renderer?.InvalidateObjects();
        _activeMovementButton = MouseButtons.None;
        return true;
    }

    /// <summary>
    /// Turns the mining intent into the next action. A user away from the stored standing cell is
    /// walked back; a user standing there swings at the wall.
    /// </summary>
    private GameActionRequest? CreateMiningAction(long timestamp)
    {
        if (_miningIntent is not { } intent)
        {
            return null;
        }

        UserObject user = _user;
        // Changing map, dying, mounting or losing the pickaxe ends mining with an explanatory
        // message.
        if (intent.MapId != _mapId || user.IsDead || user.IsMounted
            || !TryGetMiningTool(out ItemDefinition tool))
        {
            CancelMining("Mining stopped. Stand beside a mine wall with a usable pickaxe in the Tool slot.");
            return null;
        }
        if (user.Location != intent.Position)
        {
            GameActionRequest travel = CreateAutoCombatTravelAction(intent.Position, timestamp);
            // Mining is cancelled only when no travel step was produced, no map travel goal is
            // active and the user is still off position.
            if (travel is null && _mapTravelGoal is null && user.Location != intent.Position)
            {
                CancelMining("Mining stopped because the chosen wall cannot be reached.");
            }

            return travel;
        }

        ClearAutoCombatTravel();
        // The user stands on the stored cell and the wall was next to it, so this difference is at
        // most one cell on each axis.
        MapDirection direction = MovementRules.GetDirection(
            intent.Wall.X - user.Location.X,
            intent.Wall.Y - user.Location.Y);
        // A swing that cannot start yet returns null without cancelling, so the intent is tried
        // again on a later call.
        if (!user.TryMine(
                direction,
                tool.Stats[StatType.Accuracy],
                tool.Shape,
                timestamp,
                out MiningRequestMessage miningRequest))
        {
            return null;
        }

        return new MiningGameActionRequest(miningRequest);
    }

    public void Apply(MiningResultMessage result)
    {
        // Results for actions the user has already cancelled are dropped before any validation.
        if (_user.IsCancelledActionResult(result.Sequence))
        {
            return;
        }
        if (result.X >= _map.Width || result.Y >= _map.Height)
        {
            throw new InvalidDataException("The mining location is outside the map.");
        }

        _user.Apply(result, Stopwatch.GetTimestamp());
        // Only accepted swings start effects. Unavailable and BagFull end mining, while any other
        // result keeps the intent for the next swing.
        if (result.Result == MiningResult.Accepted)
        {
            _renderer?.BeginMiningEffects(_user.Appearance.Profile,
                new Point(result.X, result.Y), result.Direction,
                Stopwatch.GetTimestamp());
        }

        if (result.Result == MiningResult.Unavailable)
        {
            CancelMining("Mining stopped. This wall cannot be mined, or the pickaxe is unavailable.");
        }
        else if (result.Result == MiningResult.BagFull)
        {
            CancelMining("Mining stopped because your bag is full.");
        }
    }

    public void Apply(MiningSwingMessage message)
    {
        if (message.X >= _map.Width || message.Y >= _map.Height)
        {
            throw new InvalidDataException("The mining swing is outside the map.");
        }

        // SingleOrDefault throws if two remote players share the id; an unknown id leaves player
        // null and the swing is ignored.
        PlayerObject player = _objects.OfType<RemotePlayerObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId);
        // In observation mode the watched character is the local user object, so its own swings
        // are matched here.
        if (player is null && _observation
            && _user?.ObjectId == message.ObjectId)
        {
            player = _user;
        }

        player?.ApplyMining(message, Stopwatch.GetTimestamp());
        if (player is not null)
        {
            _renderer?.BeginMiningEffects(
                player.Appearance.Profile,
                new Point(message.X, message.Y),
                message.Direction,
                Stopwatch.GetTimestamp());
        }
    }

    private void ProcessMountSpendingConfirmation()
    {
        // No new spending request is taken while another confirmation is open.
        if (ConfirmationOpen || _mountWindow?.TakeSpendingConfirmation() is not { } request)
        {
            return;
        }

        ClearInput();
        _mountSpendingConfirmation = request;
        _confirmationDialog.OpenMountSpending(request.Text, Viewport);
    }

    public void ConfirmMountSpending()
    {
        MountSpendingConfirmation request = _mountSpendingConfirmation
            ?? throw new InvalidOperationException("The mount spending confirmation is not active.");
        // Purchase and upgrade are both copied into pending fields before the dialog closes.
        _pendingMountPurchase = request.Purchase;
        _pendingMountUpgrade = request.Upgrade;
        CloseConfirmation();
    }

    /// <summary>
    /// Uses the same gate as the refine review. Within one call an oil review takes precedence, and
    /// an oil use request is only taken once the manual item-use time has been reached.
    /// </summary>
    private void UpdateOils()
    {
        if (_pendingGemUse is not null || _pendingItemUse is not null
            || _pendingItemMove is not null || _pendingItemDrop is not null
            || _pendingBeltConfiguration is not null || _pendingBeltUse is not null
            || _confirmationDialog?.IsOpen == true
            || _itemDropDialog?.IsOpen == true)
        {
            return;
        }

        if (_upgradingWindow?.TakeOilReview() is { } plan)
        {
            string text = _upgradingWindow.OilReviewText(plan);
            ClearInput();
            _oilConfirmation = plan;
            _confirmationDialog.OpenOilUse(text, Viewport);
            return;
        }
        if (Stopwatch.GetTimestamp() >= _manualItemUseAvailableAt
            && _upgradingWindow?.TakeOilUseRequest() is { } oilRequest)
        {
            TryBeginManualItemUse(Stopwatch.GetTimestamp());
            // The last argument is true, unlike the gem path, and both sent flags start false so
            // SyncItemInteraction can pick up the request.
            _pendingItemUse = new PendingItemUse(oilRequest, false, false, 0,
                0, true);
            SyncItemInteraction();
        }
    }

    public void ConfirmOilUse()
    {
        if (_oilConfirmation is not { } plan)
        {
            throw new InvalidOperationException("There is no oil use to confirm.");
        }
        CloseConfirmation();
        _upgradingWindow.StartOils(plan);
    }

    public void Apply(PlayerPvpStateMessage message)
    {
        // PvP state for any other map is ignored.
        if (message.MapId == _mapId)
        {
            _playerPvpState = message;
            // Dying in a contest room sets up the automatic return.
            if (message.IsContestRoom && _user.IsDead)
            {
                ConfigureAutoReturnAfterDeath();
            }
        }
    }

    /// <summary>
    /// Lets auto-play fight back against a player who attacks during travel. The travel goal is
    /// taken from the current travel combat context, then the manual travel intent, then the map
    /// travel goal, and only manual, auto-roam, auto-return and death-return goals qualify.
    /// </summary>
    private void TryBeginTravelPlayerCombat(long attackerId)
    {
        if (!_autoPlayEnabled || _user.IsDead
            || (_travelCombatContext?.TravelGoal ?? _manualTravelIntent?.Goal
                ?? _mapTravelGoal) is not { Source:
                MapTravelGoalSource.Manual or MapTravelGoalSource.AutoRoam
                or MapTravelGoalSource.AutoReturn
                or MapTravelGoalSource.DeathReturn } goal)
        {
            return;
        }
        RemotePlayerObject attacker = _objects.OfType<RemotePlayerObject>()
            .FirstOrDefault(player => player.ObjectId == attackerId);
        if (attacker is null || !IsEligibleAutoCombatTarget(attacker))
        {
            return;
        }

        long diagnosticId = _travelCombatContext?.TravelDiagnosticId
            ?? _mapTravelGoalDiagnosticId;
        // Already fighting this same player attacker: the context is left as is.
        if (_travelCombatContext is { PlayerAttacker: true,
            BlockerObjectId: var blocker } && blocker == attackerId)
        {
            return;
        }

        // The entrance is kept from an existing context, otherwise the current cell, so travel can
        // resume from where combat began.
        _travelCombatContext = new TravelCombatContext(
            goal, diagnosticId, _mapId,
            _travelCombatContext?.Entrance ?? _user.Location, attackerId,
            true);
        _autoCombatTarget = attacker;
        _autoCombatTargetPreferenceOverride = true;
        // Map travel is cleared after the goal is saved in the context.
        ClearMapTravel();
    }

    /// <summary>
    /// A player is eligible only when alive, neither the user nor the player stands in a safe zone,
    /// and the attack rules allow hitting them.
    /// </summary>
    private bool IsEligibleAutoCombatTarget(RemoteMapObject target) => target switch
    {
        MonsterObject monster => IsEligibleAutoCombatTarget(monster),
        RemotePlayerObject player => !player.IsDead
            && !IsAutoCombatSafeZone(_user.Location)
            && !IsAutoCombatSafeZone(player.FinalLocation)
            && IsHostilePlayer(player),
        _ => false,
    };

    private bool IsHostilePlayer(RemotePlayerObject player)
    {
        // A missing attack mode falls back to the enum default. Brown or Red criminality marks the
        // target as illegal for the rule check.
        AttackMode mode = _attackMode.GetValueOrDefault();
        bool group = _groupMemberObjectIds.Contains(player.ObjectId);
        bool guild = _guildMemberObjectIds.Contains(player.ObjectId);
        bool illegal = player.Criminality is PlayerCriminality.Brown
            or PlayerCriminality.Red;
        return CombatRules.CanAttackPlayerTarget(mode, group, guild, illegal);
    }

    private bool IsAutoCombatSafeZone(Point cell)
    {
        // Without geometry, or with geometry for another map, no cell counts as safe.
        if (_safeZoneGeometry is not { } geometry || geometry.MapId != _mapId)
        {
            return false;
        }

        // Each area is a square around its centre: an area at 100,100 with Size 3 covers 97 to 103
        // on both axes. The long casts keep the subtraction from overflowing.
        return geometry.Areas.Any(area => Math.Abs((long)cell.X - area.X) <= area.Size
            && Math.Abs((long)cell.Y - area.Y) <= area.Size);
    }

    private bool IsEligibleAutoCombatAcquisitionTarget(RemoteMapObject target) =>
        target is MonsterObject monster
            ? IsEligibleAutoCombatAcquisitionTarget(monster)
            : IsEligibleAutoCombatTarget(target);

    private bool IsTargetingLocalCombatant(RemoteMapObject target) =>
        target is MonsterObject monster && IsTargetingLocalCombatant(monster);

    /// <summary>
    /// Monsters get their own priority; players are fixed at 2.
    /// </summary>
    private int GetAutoCombatTargetPriority(RemoteMapObject target) =>
        target is MonsterObject monster ? GetAutoCombatTargetPriority(monster) : 2;

    private static string DescribeAutoPlayTarget(UserObject user, RemoteMapObject target) =>
        target is MonsterObject monster
            ? DescribeAutoPlayTarget(user, monster)
            : $"mapTargetObject={target.ObjectId} kind=player " +
              $"target={target.FinalLocation.X},{target.FinalLocation.Y} " +
              $"targetDistance={GetCellDistance(user.Location, target.FinalLocation)} " +
              $"user={user.Location.X},{user.Location.Y}";

    /// <summary>
    /// A player can be damaged from origin only within 8 cells and outside a safe zone, and only if
    /// some learned auto-use spell is a supported damage spell, or Poisoning, Poison Dust or Curse,
    /// and reaches the target from there.
    /// </summary>
    private bool CanAutoPlayerDamageTargetFrom(RemotePlayerObject target,
        Point origin)
    {
        if (GetCellDistance(origin, target.FinalLocation) > 8
            || IsAutoCombatSafeZone(origin))
        {
            return false;
        }
        return _magicState is { } state && state.Entries.Any(entry =>
            entry.Learned?.AutoUse == true
            && (PlayerAutoPlaySelector.IsSupportedDamageMagic(entry.Definition.Type)
                || entry.Definition.Type is
                    MagicType.Mir2Poisoning or MagicType.Mir3PoisonDust
                    or MagicType.Mir2Curse)
            && PlayerAutoPlaySelector.CanReach(origin, target, entry));
    }
}
