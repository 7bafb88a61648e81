/*
 * Routes mouse input for the game scene and releases the scene's resources. PointerDown tries
 * handlers in a fixed priority order: observation mode, modal dialogs, cancelling a held item, the
 * death window, floating windows, and then world targets (floor items, NPCs, monsters, remote
 * players) before falling back to starting movement. Each handler that consumes the click returns
 * before the later ones run. PointerMove and PointerUp follow the same dialog-first order and keep
 * _pointer, _pointerInWorld, _leftDown, _rightDown and _activeMovementButton in step. Dispose
 * detaches the layout handlers, disposes and nulls each owned window and resource, and ends with
 * ClearInput.
 */
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.AssetLibrary;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Queues at most one pickup and returns false if one is already pending, there is no user, or
    /// no item matches. Among matching items it picks the nearest by the larger of the X and Y
    /// distances, breaking ties by the lower ObjectId. Example: with the user at (5,5), an item at
    /// (6,7) scores 2 and one at (4,5) scores 1, so the item at (4,5) is chosen.
    /// </summary>
    private bool TryQueueFloorItemPickup(Func<FloorItemObject, bool> predicate)
    {
        if (_pendingFloorItemPickup is not null || _user is null
            || !(_objects.OfType<FloorItemObject>().Where(predicate)
                .OrderBy(value => Math.Max(Math.Abs(value.Location.X - _user.Location.X),
                    Math.Abs(value.Location.Y - _user.Location.Y)))
                .ThenBy(value => value.ObjectId).FirstOrDefault() is { } floorItem)) return false;
        // The request is only stored here; nothing in this method sends it.
        _pendingFloorItemPickup=new PendingFloorItemPickup(new FloorItemPickupRequestMessage(floorItem.ObjectId),false);
        return true;
    }
    public void PointerDown(MouseButtons button,Point point,int clickCount,bool shiftHeld,bool altHeld,bool controlHeld)
    {
        // Any click releases the controller target lock.
        _controllerTargetLock = false;
        // The using declaration keeps the text-input routing scope open until the method returns,
        // including every early return below.
        using var textInputPointer = _textInput.RoutePointerDown(button is MouseButtons.Left or MouseButtons.Right);
        _pointer=point;
        // Windows and world hit tests use logical coordinates, while the modal dialogs below
        // receive the raw point.
        var logical=Viewport.Scale.ToLogical(point);
        // In observation mode only floating windows take clicks, and the world never does.
        if(_observation)
        {
            // A window that already holds capture takes precedence over the window under the
            // pointer, so an ongoing interaction stays with it.
            var target=_capturedFloatingWindow??GetTopFloatingWindow(logical);
            if(target is not null)
            {
                BringToFront(target.Value);
                // Capture is taken only when the window reports that its PointerDown call was
                // handled.
                if(GetFloatingWindow(target.Value).PointerDown(button,logical,clickCount,shiftHeld))
                    _capturedFloatingWindow=target;
                MoveFloatingWindowPointer(logical);
            }
            PointerOutsideWorld();
            return;
        }
        // Clicking outside an open player menu closes it, but the click then keeps going through
        // the checks below.
        if(_playerContextMenu?.IsOpen==true&&!_playerContextMenu.Contains(logical)) _playerContextMenu.Close();
        // Open modal dialogs consume every button; only a left click is forwarded to them.
        if(_itemDropDialog?.IsOpen==true)
        {
            if(button==MouseButtons.Left) _itemDropDialog.PointerDown(point);
            PointerOutsideWorld(); return;
        }
        if(_confirmationDialog?.IsOpen==true)
        {
            if(button==MouseButtons.Left) _confirmationDialog.PointerDown(point);
            PointerOutsideWorld(); return;
        }
        // A right click while holding an item or a belt shortcut cancels the hold and does nothing
        // else.
        if(button==MouseButtons.Right&&(_heldItem is not null||_heldBeltShortcut is not null))
        {
            _heldItem=null;
            _heldBeltShortcut=null;
            SyncItemInteraction();
            PointerOutsideWorld();
            return;
        }
        if(_deathWindow?.PointerDown(button,logical,Viewport)==true)
        {
            PointerOutsideWorld();
            return;
        }
        var floatingWindow=_capturedFloatingWindow??GetTopFloatingWindow(logical);
        // While a belt shortcut is held, clicks on any window other than the belt are consumed
        // without effect.
        if(_heldBeltShortcut is not null&&floatingWindow is not null and not FloatingWindow.Belt)
        {
            PointerOutsideWorld();
            return;
        }
        if(floatingWindow is not null)
        {
            var window=floatingWindow.Value;
            // A left double-click in the belt, inventory or companion window is passed on as a
            // right click. Any held item is dropped first, so the double-click does not act on it.
            var useHeldItem=button==MouseButtons.Left&&clickCount==2&&window is
                FloatingWindow.Belt or FloatingWindow.Inventory or FloatingWindow.Companion;
            if(useHeldItem&&(_heldItem is not null||_heldBeltShortcut is not null))
            {
                _heldItem=null;
                _heldBeltShortcut=null;
                SyncItemInteraction();
            }
            BringToFront(window);
            if(GetFloatingWindow(window).PointerDown(button,logical,clickCount,shiftHeld))
                _capturedFloatingWindow=window;
            HandleItemInteraction(window,useHeldItem?MouseButtons.Right:button,controlHeld,altHeld);
            MoveFloatingWindowPointer(logical);
            PointerOutsideWorld();
            return;
        }
        if(button==MouseButtons.Left&&_heldBeltShortcut is not null&&Viewport.Bounds.Contains(logical))
        {
            RemoveHeldBeltShortcut();
            PointerOutsideWorld();
            return;
        }
        if(_heldBeltShortcut is not null)
        {
            PointerOutsideWorld();
            return;
        }
        if(_heldItem is not null)
        {
            // With an item held, only a left click inside the viewport starts a drop; every other
            // click is consumed.
            if(button==MouseButtons.Left&&Viewport.Bounds.Contains(logical)) BeginItemDrop();
            PointerOutsideWorld();return;
        }
        // Only left and right clicks that reach the world interrupt an auto-play run.
        if(button is MouseButtons.Left or MouseButtons.Right) InterruptAutoPlayRun();
        if(button==MouseButtons.Left)
        {
            if(!shiftHeld&&altHeld&&Viewport.Bounds.Contains(logical))
            {
                _targetedMonster=null;
                _targetedPlayer=null;
                _leftDown=true;
                _activeMovementButton=MouseButtons.Left;
                ClearMapTravel();
                return;
            }
            // Clicking the user's own cell picks up an item lying on that cell, if there is one,
            // instead of moving.
            if(!shiftHeld&&Viewport.Bounds.Contains(logical)
                &&_renderer.ScreenToCell(logical)==_user.Location
                &&TryQueueFloorItemPickup(floorItem=>floorItem.Location==_user.Location))
            {
                _activeMovementButton=MouseButtons.None;
                return;
            }
            if(!shiftHeld&&Viewport.Bounds.Contains(logical)
                &&_renderer.HitTest(logical) is NpcObject npc)
            {
                _pendingNpcAction=new NpcInteractGameActionRequest(new NpcInteractMessage(npc.ObjectId));
                _activeMovementButton=MouseButtons.None;
                return;
            }
            // Monsters whose definition image is 47 or 62 are opened as an NPC interaction rather
            // than attacked.
            if(!shiftHeld&&Viewport.Bounds.Contains(logical)
                &&_renderer.HitTest(logical) is MonsterObject gamemasterNpc
                &&gamemasterNpc.Definition.Image is 47 or 62)
            {
                _pendingNpcAction=new NpcInteractGameActionRequest(new NpcInteractMessage(gamemasterNpc.ObjectId));
                _activeMovementButton=MouseButtons.None;
                return;
            }
            // The eligibility test depends on auto-play: the auto-combat rule applies when it is
            // on, and the physical-attack rule when it is off.
            if(!shiftHeld&&Viewport.Bounds.Contains(logical)
                &&_renderer.HitTest(logical) is MonsterObject pointerTarget
                &&(_autoPlayEnabled ? IsEligibleAutoCombatTarget(pointerTarget)
                   : IsEligiblePhysicalAttackTarget(pointerTarget)))
            {
                _targetedPlayer=null;
                // With auto-play on, the clicked monster becomes the auto-combat target with a
                // preference override and is logged, and the manual target is cleared.
                if(_autoPlayEnabled)
                {
                    _targetedMonster=null;
                    _autoCombatTarget=pointerTarget;
                    _autoCombatTargetPreferenceOverride=true;
                    _autoPlayDiagnostics.Record("combat.target-selected",
                        $"source=click {DescribeAutoPlayTarget(_user,pointerTarget)}");
                }
                else _targetedMonster=pointerTarget;
                // Returns without setting _leftDown or the movement button, so clicking a monster
                // does not start walking.
                return;
            }
            // Living remote players are targeted even when Shift is held.
            if(Viewport.Bounds.Contains(logical)
                &&_renderer.HitTest(logical) is RemotePlayerObject { IsDead: false } pointerPlayer)
            {
                _targetedPlayer=pointerPlayer;
                _targetedMonster=null;
                _activeMovementButton=MouseButtons.None;
                return;
            }
            // The click landed on empty ground: the monster target is cleared, the player target
            // is kept only when Shift is held, and left movement begins.
            _targetedMonster=null;
            if(!shiftHeld)_targetedPlayer=null;
            _leftDown=true;
        }
        else if(button==MouseButtons.Right)
        {
            // A right click on a remote player opens the player menu, when one exists, instead of
            // starting right-button movement.
            if(Viewport.Bounds.Contains(logical) && _renderer.HitTest(logical) is
                RemotePlayerObject player && _playerContextMenu is not null)
            {
                _playerContextMenu.OpenFor(player,logical,Viewport);
                BringToFront(FloatingWindow.PlayerMenu);
                _activeMovementButton=MouseButtons.None;
                return;
            }
            _rightDown=true;
        }
        else return;
        // Reached only when left or right starts world movement, which also cancels mining and map
        // travel.
        _activeMovementButton=button;
        CancelMining(null);
        ClearMapTravel();
    }
    public void PointerMove(Point point)
    {
        // Only a real change of position drops the controller lock, so repeated events at the same
        // point keep it.
        if(point!=_pointer)_controllerTargetLock=false;
        _pointer=point;
        var logical=Viewport.Scale.ToLogical(point);
        if(_uiRenderer is not null) _textInput.PointerMove(_uiRenderer,logical);
        if(_itemDropDialog?.IsOpen==true)
        {
            _itemDropDialog.PointerMove(point);
            PointerOutsideWorld();
            return;
        }
        if(_confirmationDialog?.IsOpen==true)
        {
            _confirmationDialog.PointerMove(point);
            PointerOutsideWorld();
            return;
        }
        _deathWindow?.PointerMove(logical,Viewport);
        MoveFloatingWindowPointer(logical);
        // The pointer counts as in the world only outside observation mode, inside the viewport,
        // with no captured window and no window under it.
        _pointerInWorld=!_observation&&Viewport.Bounds.Contains(logical)
            &&_capturedFloatingWindow is null&&GetTopFloatingWindow(logical) is null;
        UpdateHover();
    }
    public void PointerOutsideWorld()
    {
        _pointerInWorld=false;
        _hoveredObject=null;
    }
    /// <summary>
    /// A dialog's action is returned only for a left release while that dialog is open; every other
    /// path returns null.
    /// </summary>
    public GameConfirmationAction? PointerUp(MouseButtons button)
    {
        if(button==MouseButtons.Left) _textInput.PointerUp();
        if(_itemDropDialog?.IsOpen==true)
            return button==MouseButtons.Left ? _itemDropDialog.PointerUp(_pointer) : null;
        if(_confirmationDialog?.IsOpen==true)
            return button==MouseButtons.Left ? _confirmationDialog.PointerUp(_pointer) : null;
        if(_deathWindow?.PointerUp(button,Viewport.Scale.ToLogical(_pointer),Viewport)==true)
            return null;
        if(_capturedFloatingWindow is { } window)
        {
            var floatingWindow=GetFloatingWindow(window);
            var result=floatingWindow.PointerUp(button);
            // Capture is released once the window stops interacting, so the next press hit-tests
            // windows again.
            if(!floatingWindow.IsInteracting) _capturedFloatingWindow=null;
            MoveFloatingWindowPointer(Viewport.Scale.ToLogical(_pointer));
            // When the window handled the release, the movement flags are left untouched.
            if(result) return null;
        }
        if(button==MouseButtons.Left)
            _leftDown=false;
        else if(button==MouseButtons.Right)
            _rightDown=false;
        // Releasing a button that is not the active movement button keeps the current one. The
        // exception is when none is active and auto-run is on; the recompute then selects Right.
        if(_activeMovementButton != button)
        {
            if(_activeMovementButton == MouseButtons.None && _autoRunEnabled)
            {
                UpdateActiveMovementButton();
            }
            return null;
        }

        UpdateActiveMovementButton();
        return null;
    }
    /// <summary>
    /// Priority is right held or auto-run, then left held, then none. Example: with both buttons
    /// held, releasing right leaves _leftDown true, so the result becomes Left.
    /// </summary>
    private void UpdateActiveMovementButton()
    {
        _activeMovementButton = _rightDown || _autoRunEnabled ? MouseButtons.Right
            : _leftDown ? MouseButtons.Left : MouseButtons.None;
    }

    /// <summary>
    /// Resets all transient input. Window interactions are cancelled before capture is cleared, and
    /// SyncItemInteraction runs only after the held item, the held shortcut and the belt key state
    /// have all been cleared.
    /// </summary>
    public void ClearInput()
    {
        SetControllerWorldInput(null,false,false);
        _controllerTargetLock=false;
        _textInput.ClearFocus();
        SetMagicBarControlModifier(false);
        foreach (var window in _floatingWindowOrder)GetFloatingWindow(window)?.CancelInteraction();
        _capturedFloatingWindow=null;
        _itemDropDialog?.Close();
        _heldItem=null;
        _heldBeltShortcut=null;
        Array.Clear(_heldBeltKeys);
        Array.Clear(_beltRetryAt);
        SyncItemInteraction();
        PointerOutsideWorld();
        _leftDown=false;
        _rightDown=false;
        _autoRunEnabled=false;
        _activeMovementButton=MouseButtons.None;
    }
    /// <summary>
    /// Background route refresh and map travel are stopped before the map state and resources are
    /// released. Each layout handler is detached before its window is disposed, so the scene stops
    /// reacting to that window's layout events.
    /// </summary>
    public void Dispose()
    {
        CancelBackgroundPortalRouteCacheRefresh();
        ClearMapTravel();
        ResetMapState();
        if(_miniMap is not null) _miniMap.LayoutChanged -= OnMiniMapLayoutChanged;
        _miniMap?.Dispose();
        _miniMap=null;
        _renderer?.Dispose();
        _renderer=null;
        _monsterTextures?.Dispose();
        _monsterTextures=null;
        _monsterAudio?.Dispose();
        _monsterAudio=null;
        // Each NPC texture catalog is disposed before the dictionary is cleared; _npcTextures is
        // only nulled here.
        foreach(var catalog in _npcTextureCatalogs.Values)catalog.Dispose();
        _npcTextureCatalogs.Clear();
        _npcTextures=null;
        _damageNumbers?.Dispose();
        _damageNumbers=null;
        _monsterHealth?.Dispose();
        _monsterHealth=null;
        _worldNames?.Dispose();
        _worldNames=null;
        _textures?.Dispose();
        _textures=null;
        _mapFile?.Dispose();
        _mapFile=null;
        // The UI renderer reference is only dropped here, not disposed.
        _uiRenderer=null;
        if(_mainView is not null)
            _mainView.LayoutChanged -= OnMainViewLayoutChanged;
        if(_monsterTargetWindow is not null)
            _monsterTargetWindow.LayoutChanged -= OnMonsterTargetLayoutChanged;
        if(_magicBar is not null) _magicBar.LayoutChanged -= OnMagicBarLayoutChanged;
        if(_beltWindow is not null) _beltWindow.BeltLayoutChanged -= OnBeltLayoutChanged;
        if(_inventoryWindow is not null)
            _inventoryWindow.LayoutChanged -= OnInventoryLayoutChanged;
        if(_equipmentWindow is not null)
            _equipmentWindow.LayoutChanged -= OnEquipmentLayoutChanged;
        if(_storageWindow is not null)
            _storageWindow.LayoutChanged -= OnStorageLayoutChanged;
        if(_chatWindow is not null) _chatWindow.LayoutChanged -= OnChatLayoutChanged;
        if(_bestiaryWindow is not null)
            _bestiaryWindow.LayoutChanged -= OnBestiaryLayoutChanged;
        if(_mapWindow is not null) _mapWindow.LayoutChanged -= OnMapWindowLayoutChanged;
        if(_magicWindow is not null)
            _magicWindow.LayoutChanged -= OnMagicLayoutChanged;
        _mainViewButtons?.Dispose();
        _mainViewButtons=null;
        _menuWindow?.Dispose();
        _menuWindow=null;
        _gameMasterControlsWindow?.Dispose();
        _gameMasterControlsWindow=null;
        _autoSettingsWindow?.Dispose();
        _autoSettingsWindow=null;
        _upgradingWindow?.Dispose();
        _upgradingWindow=null;
        _ticketsWindow?.Dispose();
        _ticketsWindow=null;
        _marketplaceWindow?.Dispose();
        _marketplaceWindow=null;
        _mailboxWindow?.Dispose();
        _mailboxWindow=null;
        _guildWindow?.Dispose();
        _guildWindow=null;
        _guildMemberDialog?.Dispose();
        _guildMemberDialog=null;
        _groupWindow?.Dispose();
        _groupWindow=null;
        _groupInviteDialog?.Dispose();
        _groupInviteDialog=null;
        _groupPortraits?.Dispose();
        _groupPortraits=null;
        _playerContextMenu?.Dispose();
        _playerContextMenu=null;
        _playerInspectWindow?.Dispose();
        _playerInspectWindow=null;
        _mainView?.Dispose();
        _mainView=null;
        _monsterTargetWindow?.Dispose();
        _monsterTargetWindow=null;
        _magicBar?.Dispose();
        _magicBar=null;
        _beltWindow?.Dispose();
        _beltWindow=null;
        _deathWindow?.Dispose();
        _deathWindow=null;
        _inventoryWindow?.Dispose();
        _inventoryWindow=null;
        _tradeWindow?.Dispose();
        _tradeWindow=null;
        _equipmentWindow?.Dispose();
        _equipmentWindow=null;
        _storageWindow?.Dispose();
        _storageWindow=null;
        _chatWindow?.Dispose();
        _chatWindow=null;
        _npcWindow?.Dispose();
        _npcWindow=null;
        _npcShopWindow?.Dispose();
        _npcShopWindow=null;
        _npcSellWindow?.Dispose();
        _npcSellWindow=null;
        _npcBuyBackWindow?.Dispose();
        _npcBuyBackWindow=null;
        _npcRepairWindow?.Dispose();
        _npcRepairWindow=null;
        _dropFilterWindow?.Dispose();
        _dropFilterWindow=null;
        _mountWindow?.Dispose();
        _mountWindow=null;
        _companionWindow?.Dispose();
        _companionWindow=null;
        _hermitWindow?.Dispose();
        _gameStoreWindow?.Dispose();
        _gameStoreWindow=null;
        _gameStoreState=null;
        _hermitWindow=null;
        _magicWindow?.Dispose();
        _magicWindow=null;
        _bestiaryWindow?.Dispose();
        _pvpLogWindow?.Dispose();
        _pvpLogWindow=null;
        _bestiaryWindow=null;
        _mapWindow?.Dispose();
        _mapWindow=null;
        _itemTooltip?.Dispose();
        _itemTooltip=null;
        _statusEffectTooltip?.Dispose();
        _statusEffectTooltip=null;
        _magicTooltip?.Dispose();
        _magicTooltip=null;
        _itemTextures?.Dispose();
        _itemTextures=null;
        _mapIcons?.Dispose();
        _mapIcons=null;
        _magicIcons?.Dispose();
        _magicIcons=null;
        _confirmationDialog?.Dispose();
        _confirmationDialog=null;
        _itemDropDialog?.Dispose();
        _itemDropDialog=null;
        // These three objects are disposed without a null check.
        _mapCollisionCache.Dispose();
        _autoPlayDiagnostics.Dispose();
        _mapTravelDiagnostics.Dispose();
        _user=null;
        _canUseSafeZoneServices=false;
        _safeZoneGeometry=null;
        _objects.Clear();
        _movementInputAvailableAt=0;
        // ClearInput runs after the windows are nulled, so its null-conditional calls on them do
        // nothing, but it still resets the held item and the pointer and movement flags.
        ClearInput();
    }
    /// <summary>
    /// Each layout handler stores the new layout in its field before re-raising the scene's
    /// matching event.
    /// </summary>
    private void OnMiniMapLayoutChanged(UiWindowLayout layout)
    {
        _miniMapLayout=layout;
        MiniMapLayoutChanged?.Invoke(layout);
    }

    private void OnMainViewLayoutChanged(UiWindowLayout layout)
    {
        _mainViewLayout=layout;
        MainViewLayoutChanged?.Invoke(layout);
    }

    private void OnMonsterTargetLayoutChanged(UiWindowLayout layout)
    {
        _monsterTargetLayout=layout;
        MonsterTargetLayoutChanged?.Invoke(layout);
    }

    private void OnBeltLayoutChanged(UiWindowLayout layout)
    {
        // Belt slots at or beyond the visible count, up to the fixed ten, have their held-key and
        // retry state reset. Example: with 6 visible slots, slots 6 through 9 are cleared.
        _beltLayout = layout; var slots = _beltWindow.VisibleSlotCount;
        for (var slot = slots; slot < 10; slot++)
        {
            _heldBeltKeys[slot] = false; _beltRetryAt[slot] = 0;
        }
        // A held shortcut from a slot that is now hidden is dropped, and the item interaction is
        // resynchronised.
        if (_heldBeltShortcut?.Slot is { } heldSlot && heldSlot >= slots)
        {
            _heldBeltShortcut = null;
            SyncItemInteraction();
        }
        BeltLayoutChanged?.Invoke(layout);
    }

    private void OnMagicBarLayoutChanged(UiWindowLayout layout)
    {
        _magicBarLayout=layout;
        MagicBarLayoutChanged?.Invoke(layout);
    }

    private void OnInventoryLayoutChanged(UiWindowLayout layout)
    {
        _inventoryLayout=layout;
        InventoryLayoutChanged?.Invoke(layout);
    }

    private void OnEquipmentLayoutChanged(UiWindowLayout layout)
    {
        _equipmentLayout=layout;
        EquipmentLayoutChanged?.Invoke(layout);
    }

    private void OnStorageLayoutChanged(UiWindowLayout layout)
    {
        _storageLayout=layout;
        StorageLayoutChanged?.Invoke(layout);
    }

    private void OnChatLayoutChanged(UiWindowLayout layout)
    {
        _chatLayout=layout;
        ChatLayoutChanged?.Invoke(layout);
    }

    private void OnBestiaryLayoutChanged(UiWindowLayout layout)
    {
        _bestiaryLayout=layout;
        BestiaryLayoutChanged?.Invoke(layout);
    }

    private void OnMapWindowLayoutChanged(UiWindowLayout layout)
    {
        _mapWindowLayout=layout;
        MapWindowLayoutChanged?.Invoke(layout);
    }
    private void OnMagicLayoutChanged(UiWindowLayout layout)
    {
        _magicLayout=layout;
        MagicLayoutChanged?.Invoke(layout);
    }
    /// <summary>
    /// Selects the monster first and then opens the window if it is closed. It brings the window to
    /// front and requests the filter state only if the window ends up open; with no bestiary window
    /// it does nothing.
    /// </summary>
    private void OpenBestiary(long monsterId)
    {
        _bestiaryWindow?.SelectMonster(monsterId);
        if(_bestiaryWindow?.IsOpen==false) _bestiaryWindow.Toggle();
        if(_bestiaryWindow?.IsOpen==true)
        {
            BringToFront(FloatingWindow.Bestiary);
            RequestBestiaryItemFilterState();
        }
    }

    private void RequestBestiaryItemFilterState()
    {
        // Sets the request flag only when the window exists and lacks filter state; a null window
        // makes the comparison false.
        if(_bestiaryWindow?.HasItemFilterState==false) _itemFilterStateRequested=true;
    }
    /// <summary>
    /// Posts text into chat locally as a System message with an empty sender, without sending
    /// anything.
    /// </summary>
    private void ShowTravelMessage(string text)=>_chatWindow?.Receive(new ChatReceivedMessage(0,ChatMessageType.System,string.Empty,text));
}
