/*
 * Handles the client side of magic and of the game's modal dialogs: it routes companion results to
 * the companion window and merges server magic state into `_magicState` and its derived
 * collections. Keyboard and controller activations become one of three things: queued charge
 * requests, queued attack-toggle messages, or a single `_pendingMagicCast`. These methods only
 * fill those queues and fields and never send anything themselves. The rest closes windows,
 * resolves the confirmation and item-drop dialogs (the item-drop dialog always takes priority when
 * both are open), picks the cursor, and draws the scene layers in a fixed back-to-front order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Each companion result is forwarded unchanged; the null-conditional call drops results that
    /// arrive while no companion window exists.
    /// </summary>
    public void Apply(CompanionUnlockResult result)
    {
        _companionWindow?.Apply(result);
    }
    public void Apply(CompanionSelectResult result)
    {
        _companionWindow?.Apply(result);
    }
    public void Apply(CompanionAdoptResult result)
    {
        _companionWindow?.Apply(result);
    }
    public void Apply(CompanionAppearanceResult result)
    {
        _companionWindow?.Apply(result);
    }
    public void Apply(CompanionRerollStateMessage state)
    {
        _companionWindow?.Apply(state);
    }
    /// <summary>
    /// Runs `UpdateMagicState` first so persistent toggles already match the new state before the
    /// locally managed sets below are pruned against it.
    /// </summary>
    public void Apply(MagicStateMessage state)
    {
        UpdateMagicState(state);
        // Drops any active attack magic whose entry is missing or no longer attack-enabled, for
        // example a lotus magic whose `Learned` became null. `ToArray` is needed because the set
        // is modified inside the loop.
        foreach (var magic in _activeAttackMagics.Where(
                     magic => !state.Entries.Any(entry => entry.Definition.Type == magic && entry.Learned?.AttackEnabled == true)
                 ).ToArray())
        {
            _activeAttackMagics.Remove(magic);
            _chargedAttackExpiries.Remove(magic);
            _magicWindow?.SetAttackMagicEnabled(magic, false);
        }
        // Effect expiries are kept only for magic types still present in the catalogue, whether
        // learned or not.
        foreach (var magic in _activeMagicEffectExpiries.Keys.Where(
                     magic => !state.Entries.Any(entry => entry.Definition.Type == magic)
                 ).ToArray())
            _activeMagicEffectExpiries.Remove(magic);

        // A queued manual cast is discarded when its magic vanished from the catalogue, so it can
        // never fire for an unknown type.
        if (_pendingMagicCast is { } pending &&
            !state.Entries.Any(entry => entry.Definition.Type == pending.Magic))
            _pendingMagicCast = null;

        // The open request is consumed here, so each request opens the window once. Both flags are
        // reset so a later request can be sent again.
        var open = _magicOpenRequested;
        _magicOpenRequested = false;
        _magicOpenRequestSent = false;
        _magicWindow.Apply(state, open);
        _magicBar?.Apply(state);
        if (open)
            BringToFront(FloatingWindow.Magic);
        // Re-runs pointer handling at the unchanged pointer position because the window contents
        // may have changed under it.
        PointerMove(_pointer);
    }
    public void Apply(LearnedMagicChangedMessage message)
    {
        // The patch applies only when the update is for the character whose state is held. Updates
        // for another character, or arriving before any state, only reach the window.
        if (_magicState is { } current && current.CharacterId == message.Magic.CharacterId)
        {
            var entries = current.Entries.ToArray();
            var index = Array.FindIndex(entries, entry => entry.Definition.Id == message.Magic.MagicDefinitionId);
            // Every learned update must match an existing definition id; an unmatched one is
            // treated as corrupt data rather than appended.
            if (index < 0)
                throw new InvalidDataException("The learned Magic update is outside the current catalogue.");
            entries[index] = entries[index] with { Learned = message.Magic };
            // Goes through `UpdateMagicState` rather than assigning, so persistent toggles and the
            // route cache follow the change.
            UpdateMagicState(new MagicStateMessage(current.CharacterId, entries));
        }
        _magicWindow?.Apply(message);
        if (_magicState is { } state)
            _magicBar?.Apply(state);
    }
    
    void UpdateMagicState(MagicStateMessage state)
    {
        // The conflict check runs against the old state before the swap, so the warning can
        // compare before and after.
        var hadConflict = HasAutoCombatRangeConflict();
        _magicState = state;
        // Only persistent magics are synced from `AttackEnabled` here. One-shot attack magics in
        // `_activeAttackMagics` are left to local toggling.
        foreach (var entry in state.Entries.Where(entry => MagicToggleRules.IsPersistent(entry.Definition.Type)))
        {
            if (entry.Learned?.AttackEnabled == true)
                _activeAttackMagics.Add(entry.Definition.Type);
            else
                _activeAttackMagics.Remove(entry.Definition.Type);
        }
        // Engagement routes are cleared because they were computed from the previous magic set.
        _autoCombatEngagementRoutes.Clear();
        WarnAutoCombatRangeConflict(hadConflict);
    }
    public void SetMagicBarControlModifier(bool control)
    {
        _magicBarControlModifier = control;
        _magicBar?.SetControlModifier(control);
    }
    public bool ActivateMagicShortcut(int keyId, bool control, bool repeat = false)
    {
        // Returns false when no state exists or no learned entry owns the shortcut, so the key
        // stays unhandled.
        if (_magicState is not { } state) return false;
        var shortcutId = MagicShortcutRules.Create(keyId, control);
        // The cast to nullable makes "no match" come back as null instead of a default struct.
        // `SingleOrDefault` throws if two entries share one shortcut id.
        var entry = state.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(
            entry => entry!.Value.Learned?.ShortcutId == shortcutId);
        return entry is { } magic && ActivateMagicEntry(magic, repeat);
    }
    public bool ActivateControllerMagic(MagicType magic, bool repeat = false)
    {
        // Unlike keyboard shortcuts, controller activation requires the magic to be learned.
        var entry = _magicState?.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(
            entry => entry!.Value.Definition.Type == magic && entry.Value.Learned is not null);
        return entry is { } learned && ActivateMagicEntry(learned, repeat);
    }
    /// <summary>
    /// Returns true when the activation was consumed, even if nothing was queued. It returns false
    /// only for the excluded types that reach `default`.
    /// </summary>
    bool ActivateMagicEntry(MagicWindowEntry entry, bool repeat)
    {
        // Any manual magic use interrupts an auto-play run first.
        InterruptAutoPlayRun();
        if (MagicChargeRules.IsChargeMagic(entry.Definition.Type))
        {
            // Charge magics queue only on the initial press; held-key repeats are swallowed.
            if (!repeat)
                QueueMagicCharge(entry.Definition.Type);
            return true;
        }
        // Auto-repeat is swallowed except for lotus attack magics and repeatable casts.
        if (repeat && !AssassinLotusAttackMagics.Contains(entry.Definition.Type) && !IsRepeatableCastMagic(entry.Definition.Type))
            return true;
            
        if (MagicToggleRules.IsPersistent(entry.Definition.Type))
        {
            // Persistent magics are toggled by sending the learned record's id. The local set
            // changes only when the next state arrives.
            _attackToggleRequests.Enqueue(new MagicAttackToggleMessage(entry.Learned!.Value.Id));
            return true;
        }
        
        switch (entry.Definition.Type)
        {
            case MagicType.Mir3FullBloom or MagicType.Mir3WhiteLotus or MagicType.Mir3RedLotus
                or MagicType.Mir3SweetBrier or MagicType.Mir3Karma:
                var type = entry.Definition.Type;
                // `&&` binds tighter than `||`, giving (repeat && lotus) || not active. Example:
                // Full Bloom already active, pressed once without repeat, gives false, so it is
                // switched off. Held down as a lotus magic, it gives true and stays on.
                var togglesAfterRepeat = repeat && AssassinLotusAttackMagics.Contains(type) || !_activeAttackMagics.Contains(type);
                // Clears every other one-shot attack, and also this one when toggling off, so at
                // most the chosen magic remains enabled.
                foreach (var oneShotAttack in AssassinOneShotAttackMagics)
                    if ((!togglesAfterRepeat || oneShotAttack != type) &&
                        _activeAttackMagics.Remove(oneShotAttack))
                        _magicWindow?.SetAttackMagicEnabled(oneShotAttack, false);
                if (togglesAfterRepeat)
                    _activeAttackMagics.Add(type);
                _magicWindow?.SetAttackMagicEnabled(type, togglesAfterRepeat);
                return true;
            case MagicType.Mir2Slaying or MagicType.Mir2SlashingBurst:
                // Auto-use is flipped only on the initial press, so holding the key does not
                // flicker it.
                if (!repeat) _magicWindow?.QueueAutoUseToggle(entry.Definition.Type);
                return true;
            // These types are acknowledged as handled but trigger nothing from a shortcut.
            case MagicType.HeavenHealing or MagicType.Mir2Fencing or MagicType.ThunderHammer
                or MagicType.ExtremeJudgement or MagicType.MentalStrength
                or MagicType.Mir3BladeStorm or MagicType.FirestormEdge or MagicType.FatalDestiny
                or MagicType.FirestormBake or MagicType.FirestormTempest or MagicType.MeditationWay
                or MagicType.AntiWeapon or MagicType.HeavenArmor or MagicType.MirrorShield
                or MagicType.MagicShieldPractice
                or MagicType.MightyArmor or MagicType.SoaringWings or MagicType.CrimsonSlaughter
                or MagicType.CrimsonCycloneForm or MagicType.DarkWings or MagicType.AutoHunt
                or MagicType.DeathRay or MagicType.AutoRevive:
                return true;
            // Catch-all for every type not listed. Listed types fall through to `default` and
            // return false.
            case not MagicType.Mir2SpiritSword and not MagicType.Mir2PetEnhancer
                and not MagicType.Mir2FatalSword and not MagicType.Mir2MPEater
                and not MagicType.Mir2DarkBody and not MagicType.Mir2Hemorrhage and not MagicType.Mir3Swordsmanship
                and not MagicType.Mir3PotionMastery and not MagicType.Mir3Slaying and not MagicType.Mir3Assault
                and not MagicType.Mir3SpiritSword and not MagicType.Mir3EmpoweredHealing and not MagicType.Mir3GreaterPoisonDust
                and not MagicType.Mir3AugmentExplosiveTalisman and not MagicType.Mir3AugmentEvilSlayer and not MagicType.Mir3AugmentPurification
                and not MagicType.Mir3OathOfThePerished and not MagicType.Mir3WillowDance and not MagicType.Mir3VineTreeDance
                and not MagicType.Mir3Discipline and not MagicType.Mir3CalamityOfFullMoon and not MagicType.Mir3PledgeOfBlood
                and not MagicType.Mir3TouchOfTheDeparted and not MagicType.Mir3WaningMoon and not MagicType.Mir3GhostWalk
                and not MagicType.Mir3ElementalPuppet and not MagicType.Mir3Rejuvenation and not MagicType.Mir3BloodyFlower
                and not MagicType.Mir3AdventOfDemon and not MagicType.Mir3AdventOfDevil and not MagicType.Mir3SwirlingBlade
                and not MagicType.Mir3FullBloom and not MagicType.Mir3WhiteLotus and not MagicType.Mir3RedLotus
                and not MagicType.Mir3SweetBrier and not MagicType.Mir3ThunderKick
                and not MagicType.Mir3DragonBreath and not MagicType.Mir3MassTransparency and not MagicType.Mir3GreaterHolyStrike
                and not MagicType.Mir3Resolution and not MagicType.Mir3Release
                and not MagicType.Mir3TheNewBeginning and not MagicType.Mir3Stealth
                and not MagicType.Mir2Thrusting and not MagicType.Mir2HalfMoon and not MagicType.Mir2CrossHalfMoon
                and not MagicType.Mir2DoubleSlash and not MagicType.Mir3Thrusting and not MagicType.Mir3HalfMoon
                and not MagicType.Mir3DestructiveSurge and not MagicType.Mir3FlameSplash
                and not MagicType.Mir3DragonRise and not MagicType.Mir3FlamingSword and not MagicType.Mir2FlamingSword
                and not MagicType.Mir2TwinDrakeBlade and not MagicType.EarthShield and not MagicType.CruelCut
                and not MagicType.FateInduction and not MagicType.MinorFate and not MagicType.LogicalFate
                and not MagicType.TransientCobra and not MagicType.SerpentTransitions
                and not MagicType.BalancedSerpent and not MagicType.SoulCharm
                and not MagicType.IntermediateChakram and not MagicType.NiceThrust
                and not MagicType.Shackle and not MagicType.RunningShackle and not MagicType.DarkVenom
                and not MagicType.HeavenAntidote and not MagicType.AutoMantap
                and not MagicType.AutoHealing and not MagicType.IntermediateHealing:
                if (entry.Definition.Type == MagicType.Mir2Teleport ||
                    !_user.IsMagicOnCooldown(entry.Definition.Type, Stopwatch.GetTimestamp(), true))
                {
                    // An existing pending cast wins, so repeated presses never replace the first
                    // captured request until it is cleared.
                    var request = _pendingMagicCast ?? CaptureManualMagicCast(entry.Definition.Type);
                    _pendingMagicCast = request;
                }
                return true;
            default:
                return false;
        }
    }
    public bool IsCapturingMagicShortcut => _magicWindow?.IsCapturingShortcut == true;
    void QueueMagicCharge(MagicType magic)
    {
        // Ignored without a live user, so a dead character cannot queue charges.
        if (_user is null || _user.IsDead) return;
        var now = Stopwatch.GetTimestamp();
        // Stale charges are expired first so that an old submitted request cannot block a new one.
        ExpireMagicCharges(now);
        // Duplicates are refused: one request per magic, whether still pending or already
        // submitted.
        if (_user.IsMagicOnCooldown(magic, now, true) ||
            _pendingMagicCharges.Any(request => request.Magic == magic) ||
            _submittedMagicCharges.ContainsValue(magic))
            return;
        // Request ids increase by one per enqueued request.
        _pendingMagicCharges.Enqueue(new MagicChargeRequestMessage(_nextMagicChargeRequestId++, magic));
    }
    public void CaptureMagicShortcut(int keyId, bool control)
    {
        _magicWindow.CaptureShortcut(keyId, control);
    }
    public void ClearMagicShortcut()
    {
        _magicWindow.ClearShortcut();
    }
    public void CancelMagicShortcutCapture()
    {
        _magicWindow.CancelShortcutCapture();
    }
    public bool CloseWindows()
    {
        // Measured before closing anything, so the result tells the caller whether there was
        // anything to close.
        var hadWindow = _monsterTargetWindow?.IsOpen == true ||
                        _playerContextMenu?.IsOpen == true ||
                        _floatingWindowOrder.Any(window => GetFloatingWindow(window) is GameFloatingWindow
                            { IsClosable: true, IsOpen: true });
        _monsterTargetWindow?.SetTarget(null);
        _playerContextMenu?.Close();
        // NPC trade windows are closed through their server-close path regardless of whether they
        // are open.
        _npcShopWindow?.CloseFromServer();
        _npcSellWindow?.CloseFromServer();
        _npcBuyBackWindow?.CloseFromServer();
        _npcRepairWindow?.CloseFromServer();
        foreach (var window in _floatingWindowOrder)
        {
            var floatingWindow = GetFloatingWindow(window);
            // Non-closable floating windows stay open.
            if (floatingWindow?.IsClosable == true)
                floatingWindow.Close();
        }
        PointerMove(_pointer);
        return hadWindow;
    }
    public bool ConfirmationOpen =>
        _confirmationDialog?.IsOpen == true || _itemDropDialog?.IsOpen == true;
    public void OpenLogoutConfirmation()
    {
        // Pending input is cleared so a held key does not carry into the dialog.
        ClearInput();
        _confirmationDialog.Open(GameConfirmationKind.Logout, Viewport);
    }
    public void OpenQuitConfirmation()
    {
        ClearInput();
        _confirmationDialog.Open(GameConfirmationKind.Quit, Viewport);
    }
    public void CloseConfirmation()
    {
        // Every stored confirmation payload is dropped, whichever dialog was showing.
        _gemUseConfirmation = null;
        _gemmingConfirmation = null;
        _oilConfirmation = null;
        _itemRefineConfirmation = null;
        _mountSpendingConfirmation = null;
        _confirmationDialog?.Close();
        // The trade offer sentinels (-1 slot, 0 item) are reset only when the drop dialog was in
        // trade mode.
        if (_itemDropDialog?.IsTrade == true)
        {
            _pendingTradeOfferSlot = -1;
            _pendingTradeOfferItemId = 0;
        }
        _itemDropDialog?.Close();
    }
    public GameConfirmationAction? CancelConfirmation()
    {
        // The item-drop dialog takes priority when both dialogs are open.
        return _itemDropDialog?.IsOpen == true ? _itemDropDialog.Cancel() : _confirmationDialog?.Cancel();
    }
    public void FocusConfirmation(bool reverse)
    {
        if (_itemDropDialog?.IsOpen == true)
            _itemDropDialog.FocusNext(reverse);
        else
            _confirmationDialog!.FocusNext(reverse);
    }
    public GameConfirmationAction? ActivateConfirmation()
    {
        return _itemDropDialog?.IsOpen == true
            ? _itemDropDialog.ActivateButton()
            : _confirmationDialog!.ActivateButton();
    }
    public void ConfirmItemDrop()
    {
        // Requires an open drop dialog and a held item; otherwise it throws rather than dropping
        // nothing.
        if (_itemDropDialog?.IsOpen != true || _heldItem is not { } held)
            throw new InvalidOperationException("The item-drop confirmation is not active.");
        // The amount is read before `Close`, which may reset the dialog.
        var amount = _itemDropDialog.Amount;
        _itemDropDialog.Close();
        QueueItemDrop(held, amount);
    }
    public void ConfirmTradeAmount()
    {
        // Valid only in trade mode with a real pending slot (0 or more) and a positive item id.
        if (_itemDropDialog?.IsOpen != true || !_itemDropDialog.IsTrade ||
            _pendingTradeOfferSlot < 0 || _pendingTradeOfferItemId <= 0)
            throw new InvalidOperationException("The trade-amount confirmation is not active.");
        _tradeWindow?.SetItemOffer(_pendingTradeOfferSlot, _pendingTradeOfferItemId, _itemDropDialog.Amount);
        _itemDropDialog.Close();
        // Restores the sentinels and releases the held item so the next offer starts clean.
        _pendingTradeOfferSlot = -1;
        _pendingTradeOfferItemId = 0;
        _heldItem = null;
        SyncItemInteraction();
    }
    public Cursor GetCursor(Point point)
    {
        if (InterfaceHidden)
            return Cursors.Default;
        // Hit testing runs in logical coordinates, so the screen point is unscaled first.
        var logicalPoint = Viewport.Scale.ToLogical(point);
        // An open death window overrides every floating window's cursor.
        if (_deathWindow?.IsOpen == true)
            return _deathWindow.GetCursor(logicalPoint, Viewport);
        var floatingWindow = GetTopFloatingWindow(logicalPoint);
        return floatingWindow is { } window
            ? GetFloatingWindow(window)!.GetCursor(logicalPoint)
            : Cursors.Default;
    }
    public void Draw(GraphicsDevice graphicsDevice)
    {
        // Confirmations and the death window force the interface visible so they cannot be hidden.
        if (ConfirmationOpen || _deathWindow?.IsOpen == true)
        {
            ShowInterface();
        }
        if (InterfaceHidden)
        {
            // With the interface hidden, the world is drawn without target, hover or label.
            _renderer?.Draw(graphicsDevice, Viewport, null, null, null);
            return;
        }
        _renderer?.Draw(graphicsDevice, Viewport,
            _controllerTargetLock ? _magicTargetedMonster : _targetedMonster,
            _hoveredObject, GetHoverLabel());
        if (_renderer is not null)
        {
            var now = Stopwatch.GetTimestamp();
            _monsterHealth?.Draw(graphicsDevice, Viewport, _renderer,
                _objects.OfType<MonsterObject>(), now);
            if (_worldNameDisplay.Any)
                _worldNames?.Draw(graphicsDevice, Viewport, _renderer, _objects, _worldNameDisplay,
                    _language.Unknown, now);
            _damageNumbers?.Draw(graphicsDevice, Viewport, _renderer);
        }
        // Floating windows are drawn in order, so later entries appear on top.
        foreach (var window in _floatingWindowOrder)
            GetFloatingWindow(window)?.Draw(graphicsDevice, Viewport, Palette);
        // Tooltips are refreshed after windows are drawn and painted above them, at the logical
        // pointer position.
        UpdateStatusEffectTooltip();
        UpdateItemTooltip();
        UpdateMagicTooltip();
        _itemTooltip?.Draw(graphicsDevice, Viewport, Palette, Viewport.Scale.ToLogical(_pointer));
        _statusEffectTooltip?.Draw(graphicsDevice, Viewport, Palette, Viewport.Scale.ToLogical(_pointer));
        _magicTooltip?.Draw(graphicsDevice, Viewport, Palette, Viewport.Scale.ToLogical(_pointer));
        DrawHeldItem(graphicsDevice);
        // The death window and the two dialogs draw last so they cover everything, with the
        // item-drop dialog topmost.
        _deathWindow?.Draw(graphicsDevice, Viewport, Palette);
        _confirmationDialog?.Draw(graphicsDevice, Viewport, Palette);
        _itemDropDialog?.Draw(graphicsDevice, Viewport, Palette);
    }
}
