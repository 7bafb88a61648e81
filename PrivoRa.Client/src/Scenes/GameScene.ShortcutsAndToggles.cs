/*
 * Routes text editing, keyboard shortcuts and menu actions into the game scene's floating windows,
 * belt slots and automation state. ActivateShortcut maps shortcut actions either to
 * HandleMenuAction or straight to a toggle, and HandleMenuAction dispatches to the per-window
 * Toggle methods. Most toggles flip a window, bring it to the front only if it ended up open, and
 * then re-send the current pointer through PointerMove. Several windows are not shown directly
 * when opened: a flag is set instead, and the Apply handlers for incoming state messages later
 * read and clear their pending flags and show the window. Pet mode and attack mode changes are
 * staged as one pending message at a time, and auto-play state can be captured and later restored
 * as an AutoPlayRecovery.
 */
using System.Diagnostics; using System.Drawing; using System.Globalization; using System.IO.Compression; using System.Numerics; using PrivoRa.AssetLibrary; using PrivoRa.Client.Audio; using PrivoRa.Client.Graphics; using PrivoRa.Client.Networking; using PrivoRa.Client.UserInterface; using PrivoRa.Client.World; using PrivoRa.Client.World.Objects; using PrivoRa.Shared; using PrivoRa.Shared.Networking; using PrivoRa.Shared.World;
namespace PrivoRa.Client.Scenes; internal sealed partial class GameScene:IDisposable { public void FocusNextTextInput(){if(_ticketsWindow?.HasTextInputFocus==true)_ticketsWindow.FocusNextText();else if(_guildWindow?.HasTextInputFocus==true)_guildWindow.FocusNextText();}
 /// <summary>
 /// All editing goes to _textInput. TakeClipboardText returns null when there is no tickets window.
 /// GetTextCandidatePosition scales the position given by _textInput with
 /// Viewport.Scale.ToPhysical, and returns null when _textInput reports no position.
 /// </summary>
 public void InputText(string text)=>_textInput.Input(text); public void HandleText(UiRasterizer renderer,TextCommand command,bool extendSelection)=>_textInput.Handle(renderer,command,extendSelection); public string CopyText()=>_textInput.Copy(); public string CutText()=>_textInput.Cut(); public string? TakeClipboardText()=>_ticketsWindow?.TakeClipboardText(); public void PasteText(string text)=>_textInput.Paste(text); public bool BeginTextComposition()=>_textInput.BeginComposition(); public void UpdateTextComposition(string text,int cursor)=>_textInput.UpdateComposition(text,cursor); public void CommitTextComposition(string text)=>_textInput.CommitComposition(text); public void CancelTextComposition()=>_textInput.CancelComposition(); public Point? GetTextCandidatePosition(UiRasterizer renderer){var position=_textInput.GetCandidatePosition(renderer);return position is { } physicalPosition?Viewport.Scale.ToPhysical(physicalPosition):null;}
 /// <summary>
 /// The window is brought to the front only when this toggle leaves it open, not when it closes it.
 /// </summary>
 public void ToggleInventory(){_inventoryWindow?.Toggle();if(_inventoryWindow?.IsOpen==true)BringToFront(FloatingWindow.Inventory);PointerMove(_pointer);}
 /// <summary>
 /// Builds ten compact labels, one per slot, by offsetting from BeltSlot1. Slot 3, for example,
 /// reads the binding of BeltSlot1 + 3. This relies on the ten belt actions being consecutive enum
 /// values, the same range ActivateShortcut rejects.
 /// </summary>
 public void SetShortcutBindings(IReadOnlyList<ClientShortcutBinding> bindings) { _beltShortcutLabels=Enumerable.Range(0,10).Select(slot=>ClientShortcutCatalog.FormatCompact(ClientShortcutCatalog.GetBinding(bindings,(ClientShortcutAction)((int)ClientShortcutAction.BeltSlot1+slot)))).ToArray();_beltWindow?.SetShortcutLabels(GetDisplayedBeltLabels()); }
 /// <summary>
 /// Interface and System shortcuts first bring back a hidden interface, except AutoRun and
 /// MountToggle, which act without showing it, and HideInterface, which toggles it. Belt slots are rejected because they need separate
 /// press and release through PressBeltShortcut and ReleaseBeltShortcut. An action with no case
 /// here throws, so every new shortcut needs a case.
 /// </summary>
 public void ActivateShortcut(ClientShortcutAction action) { if (action is not (ClientShortcutAction.AutoRun or ClientShortcutAction.MountToggle or ClientShortcutAction.HideInterface) && ClientShortcutCatalog.GetGroup(action) is ClientShortcutGroup.Menus or ClientShortcutGroup.System) ShowInterface(); if (action >= ClientShortcutAction.BeltSlot1 && action <= ClientShortcutAction.BeltSlot10) throw new InvalidOperationException("Belt shortcuts require press and release input."); switch(action) { case ClientShortcutAction.Inventory:HandleMenuAction(GameMenuAction.Inventory);break;case ClientShortcutAction.Character:HandleMenuAction(GameMenuAction.Character);break;case ClientShortcutAction.Magic:HandleMenuAction(GameMenuAction.Magic);break;case ClientShortcutAction.Belt:ToggleBelt();break;case ClientShortcutAction.Storage:HandleMenuAction(GameMenuAction.Storage);break;case ClientShortcutAction.Mount:HandleMenuAction(GameMenuAction.Mount);break;case ClientShortcutAction.DropFilter:HandleMenuAction(GameMenuAction.DropFilter);break;case ClientShortcutAction.Map:HandleMenuAction(GameMenuAction.Map);break;case ClientShortcutAction.Bestiary:HandleMenuAction(GameMenuAction.Bestiary);break;case ClientShortcutAction.Marketplace:HandleMenuAction(GameMenuAction.Marketplace);break;case ClientShortcutAction.Trade:HandleMenuAction(GameMenuAction.Trade);break;case ClientShortcutAction.Group:HandleMenuAction(GameMenuAction.Group);break;case ClientShortcutAction.Guild:HandleMenuAction(GameMenuAction.Guild);break;case ClientShortcutAction.AutoSettings:HandleMenuAction(GameMenuAction.AutoSettings);break;case ClientShortcutAction.Tickets:HandleMenuAction(GameMenuAction.Tickets);break;case ClientShortcutAction.PatchNotes:HandleMenuAction(GameMenuAction.PatchNotes);break;case ClientShortcutAction.Settings:HandleMenuAction(GameMenuAction.Settings);break;case ClientShortcutAction.CharacterSelect:HandleMenuAction(GameMenuAction.CharacterSelect);break;case ClientShortcutAction.ExitGame:HandleMenuAction(GameMenuAction.ExitGame);break;case ClientShortcutAction.Menu:ToggleMenu();break;case ClientShortcutAction.AutoHunting:ToggleAutomation();break;case ClientShortcutAction.AutoRun:ToggleAutoRun();break;case ClientShortcutAction.AttackMode:ToggleAttackMode();break;case ClientShortcutAction.PetMode:TogglePetMode();break;case ClientShortcutAction.MountToggle:_mountToggleRequested=true;break;case ClientShortcutAction.Companion:HandleMenuAction(GameMenuAction.Companion);break;case ClientShortcutAction.Rankings:HandleMenuAction(GameMenuAction.Rankings);break;case ClientShortcutAction.GameStore:HandleMenuAction(GameMenuAction.GameStore);break;case ClientShortcutAction.Mailbox:HandleMenuAction(GameMenuAction.Mail);break;case ClientShortcutAction.RadarExpand:ToggleMiniMapExpanded();break;case ClientShortcutAction.HideInterface:ToggleInterface();break;case ClientShortcutAction.Screenshot:ScreenshotRequested?.Invoke();break;case ClientShortcutAction.PickUp:RequestNearestFloorItemPickup();break;default:throw new ArgumentOutOfRangeException(nameof(action));} }
 /// <summary>
 /// Uses the same BeltSlot1 + slot offset as SetShortcutBindings, but reads the catalog defaults
 /// instead of user bindings.
 /// </summary>
 private static string[] GetDefaultBeltShortcutLabels() => Enumerable.Range(0, 10).Select(slot => ClientShortcutCatalog.FormatCompact(ClientShortcutCatalog.GetDefault((ClientShortcutAction)((int)ClientShortcutAction.BeltSlot1 + slot)))).ToArray();
 /// <summary>
 /// Unlike ToggleInventory, this never closes the window and does not call PointerMove. When there
 /// is no inventory window, both checks are false and nothing happens.
 /// </summary>
 private void EnsureInventoryOpen(){if(_inventoryWindow?.IsOpen==false)_inventoryWindow.Toggle();if(_inventoryWindow?.IsOpen==true)BringToFront(FloatingWindow.Inventory);}
 private void ToggleTrade(){_tradeWindow?.Toggle();if(_tradeWindow?.IsOpen==true)BringToFront(FloatingWindow.Trade);PointerMove(_pointer);}
 /// <summary>
 /// The menu window is closed whether the marketplace opens or closes. ToggleAndRefresh is used
 /// instead of Toggle.
 /// </summary>
 private void ToggleMarketplace(){_marketplaceWindow?.ToggleAndRefresh();_menuWindow?.Close();if(_marketplaceWindow?.IsOpen==true)BringToFront(FloatingWindow.Marketplace);PointerMove(_pointer);}
 /// <summary>
 /// This works the same way as ToggleMarketplace, but for the mailbox.
 /// </summary>
 private void ToggleMailbox(){_mailboxWindow?.ToggleAndRefresh();_menuWindow?.Close();if(_mailboxWindow?.IsOpen==true)BringToFront(FloatingWindow.Mailbox);PointerMove(_pointer);}
 public void ToggleBelt(){_beltWindow?.Toggle();if(_beltWindow?.IsOpen==true)BringToFront(FloatingWindow.Belt);PointerMove(_pointer);}
 /// <summary>
 /// Steps run in this order. An invalid slot throws, and slots at or past the belt window's visible
 /// count are ignored. If an item is held, it is assigned to the slot only when it is carried and
 /// belt-assignable, and no use is queued. A held belt shortcut is moved to the slot instead. Only
 /// otherwise is the key marked held, its retry time reset to 0 and a use tried at the current
 /// timestamp.
 /// </summary>
 public void PressBeltShortcut(int slot){if(!BeltShortcutRules.IsValidSlot(slot))throw new ArgumentOutOfRangeException(nameof(slot));if(slot>=_beltWindow.VisibleSlotCount)return;if(_heldItem is { } held){if(!ItemOwnerRules.IsCarried(held.Source.OwnerType))return;var definition=GetItemDefinition(held.ItemId);if(!ItemUseRules.CanAssignToBelt(definition))return;AssignInventoryItemToBelt(slot,definition.Id);return;}if(_heldBeltShortcut is not null){MoveHeldBeltShortcut(slot);return;}_heldBeltKeys[slot]=true;_beltRetryAt[slot]=0;TryQueueBeltUse(slot,Stopwatch.GetTimestamp());}
 /// <summary>
 /// This rejects invalid slots the same way as PressBeltShortcut, then clears the held flag and
 /// retry time so the slot stops repeating.
 /// </summary>
 public void ReleaseBeltShortcut(int slot) { if (!BeltShortcutRules.IsValidSlot(slot)) throw new ArgumentOutOfRangeException(nameof(slot)); _heldBeltKeys[slot]=false; _beltRetryAt[slot]=0; }
 public void ToggleEquipment(){_equipmentWindow?.Toggle();if(_equipmentWindow?.IsOpen==true)BringToFront(FloatingWindow.Equipment);PointerMove(_pointer);}
 public void ToggleStorage(){_storageWindow?.Toggle();if(_storageWindow?.IsOpen==true)BringToFront(FloatingWindow.Storage);PointerMove(_pointer);}
 /// <summary>
 /// Opening also asks for the item filter state. Apply(ItemFilterStateMessage) later passes that
 /// state to the bestiary window.
 /// </summary>
 public void ToggleBestiary(){_bestiaryWindow?.Toggle();if(_bestiaryWindow?.IsOpen==true){BringToFront(FloatingWindow.Bestiary);RequestBestiaryItemFilterState();}PointerMove(_pointer);}
 public void ToggleMapWindow(){_mapWindow?.Toggle();if(_mapWindow?.IsOpen==true)BringToFront(FloatingWindow.Map);PointerMove(_pointer);}
 /// <summary>
 /// Opening only records a request, and the window is not shown here. Closing acts at once.
 /// </summary>
 public void ToggleDropFilter(){if(_dropFilterWindow?.IsOpen==true)_dropFilterWindow.Close();else _dropFilterOpenRequested=true;PointerMove(_pointer);}
 /// <summary>
 /// Opening only records a request here. Apply(MountStateMessage) shows the window when its own
 /// pending flag is set.
 /// </summary>
 public void ToggleMounts(){if(_mountWindow?.IsOpen==true)_mountWindow.Close();else _mountOpenRequested=true;PointerMove(_pointer);}
 /// <summary>
 /// Opening only records _companionOpenRequested. Apply(CompanionStateMessage) consumes it and
 /// shows the window.
 /// </summary>
 public void ToggleCompanions(){if(_companionWindow?.IsOpen==true)_companionWindow.Close();else _companionOpenRequested=true;PointerMove(_pointer);}
 /// <summary>
 /// If magic state is already cached, the window is filled and shown at once. Otherwise an open
 /// request is recorded.
 /// </summary>
 public void ToggleMagic(){if(_magicWindow?.IsOpen==true)_magicWindow.Close();else if(_magicState is { } state){_magicWindow.Apply(state,true);BringToFront(FloatingWindow.Magic);}else _magicOpenRequested=true;PointerMove(_pointer);}
 public void ToggleAutoSettings(){_autoSettingsWindow?.Toggle();if(_autoSettingsWindow?.IsOpen==true)BringToFront(FloatingWindow.AutoSettings);PointerMove(_pointer);}
 /// <summary>
 /// The menu is closed first. When the window opens, it also asks for a refresh before coming to
 /// the front.
 /// </summary>
 private void ToggleUpgrading(){_menuWindow?.Close();_upgradingWindow?.Toggle();if(_upgradingWindow?.IsOpen==true){_upgradingWindow.RequestRefresh();BringToFront(FloatingWindow.Upgrading);}PointerMove(_pointer);}
 public void ToggleTickets(){if(_ticketsWindow?.IsOpen==true)_ticketsWindow.Close();else _ticketsOpenRequested=true;PointerMove(_pointer);}
 /// <summary>
 /// Guild opens directly, without a request flag. With no guild window, only PointerMove runs.
 /// </summary>
 public void ToggleGuild(){if(_guildWindow?.IsOpen==true)_guildWindow.Close();else if(_guildWindow is { }){_guildWindow.Open();BringToFront(FloatingWindow.Guild);}PointerMove(_pointer);}
 public void ToggleGroup(){if(_groupWindow?.IsOpen==true)_groupWindow.Close();else if(_groupWindow is { }){_groupWindow.Open();BringToFront(FloatingWindow.Group);}PointerMove(_pointer);}
 private void ToggleMenu(){_menuWindow?.Toggle();if(_menuWindow?.IsOpen==true)BringToFront(FloatingWindow.Menu);PointerMove(_pointer);}
 /// <summary>
 /// This only opens the menu. When there is no menu window, IsOpen == false is false, so nothing
 /// happens.
 /// </summary>
 public void OpenMenu(){if(_menuWindow?.IsOpen==false)ToggleMenu();}
 /// <summary>
 /// Idle turns auto-play on, and hunting or following turns it off. Travelling caused by a return
 /// to the hunting map or by town work turns auto-play off entirely. Other travelling, such as a
 /// manual route or travel combat, is cancelled instead. If auto-play was already on, a new run
 /// begins; if not, the travel simply stops.
 /// </summary>
 public void ToggleAutomation() { switch(GetAutomationMode()){case AutomationMode.Idle: _autoPlayEnabled=true;BeginAutoPlayRun();break;case AutomationMode.AutoHunting:case AutomationMode.AutoFollowing:_autoPlayEnabled=false;EndAutoPlayRun();break;case AutomationMode.AutoTravelling: if(_returningToHuntingMap||_townWorkPhase is not TownWorkPhase.None){_autoPlayEnabled=false;EndAutoPlayRun();break;}CancelTravelCombat("route-cancelled");_manualTravelIntent=null;ClearAutoCombatIntent();ClearMapTravel();if(_autoPlayEnabled)BeginAutoPlayRun();break;default:throw new InvalidOperationException("The automation mode is unavailable.");}}
 /// <summary>
 /// Only switching auto-run on interrupts the auto-play run and clears map travel. Switching it off
 /// leaves both alone. The movement button is updated in either case.
 /// </summary>
 private void ToggleAutoRun(){_autoRunEnabled=!_autoRunEnabled;if(_autoRunEnabled){InterruptAutoPlayRun();ClearMapTravel();}UpdateActiveMovementButton();}
 public long? CharacterId=>_user?.CharacterId;
 /// <summary>
 /// The phase is chosen by precedence: town work or pending post-death town work gives Town, then
 /// returning gives Return, else Hunting. For example, returning while town work is active records
 /// Town.
 /// </summary>
 public AutoPlayRecovery CaptureAutoPlayRecovery()=>new(_autoPlayEnabled,_autoHuntingMapId,_autoReturnAttempts,_townWorkPhase is not TownWorkPhase.None||_postDeathTownWorkPending?AutoPlayRecoveryPhase.Town:_returningToHuntingMap?AutoPlayRecoveryPhase.Return:AutoPlayRecoveryPhase.Hunting);
 /// <summary>
 /// Disabled recovery does nothing. Dead characters in a contest room configure auto-return and
 /// stop there. Otherwise auto-play is switched off when auto-return is disabled, the hunting map
 /// is unknown or the attempts are used up; for example, 3 attempts with a maximum of 3 disables
 /// it. If none of those apply, revive, post-death town work and return are queued. For a living
 /// character, the Town phase restarts town work, and Return is set only when the hunting map is
 /// known and differs from the current map.
 /// </summary>
 public void RestoreAutoPlayRecovery(AutoPlayRecovery recovery) { if (!recovery.Enabled) return;ResumeAutoPlay();_autoHuntingMapId=recovery.HuntingMapId;_autoReturnAttempts=recovery.RevivalAttempts;if(_user.IsDead){if(_playerPvpState is { IsContestRoom:true }){ConfigureAutoReturnAfterDeath();return;}if(_autoReturnSettings is not({Enabled:true} autoReturn)||_autoHuntingMapId is null||_autoReturnAttempts>=autoReturn.MaximumAttempts){_autoPlayEnabled=false;return;}_autoReturnRevivePending=true;_postDeathTownWorkPending=true;_returningToHuntingMap=true;return;}if(recovery.Phase is AutoPlayRecoveryPhase.Town){BeginAutomaticTownWork();if(_autoPlayEnabled&&_isInRecognizedTown)BeginTownServicePhase(TownWorkPhase.Sell);}else if(recovery.Phase is AutoPlayRecoveryPhase.Return)_returningToHuntingMap=_autoHuntingMapId is { }by&&_mapId!=by;}
 /// <summary>
 /// The early return keeps a second run from being started while auto-play is already enabled.
 /// </summary>
 public void ResumeAutoPlay() { if (_autoPlayEnabled) return;_autoPlayEnabled=true;BeginAutoPlayRun(); }
 /// <summary>
 /// The change is ignored while the mode is unknown, or while a previous change is pending or
 /// awaiting state. Only one request is in flight at a time. The cycle is Attack, then Assist,
 /// then Rest, then back to Attack.
 /// </summary>
 public void TogglePetMode(){if(_petMode is not { } current||_pendingPetModeChange!=null||_petModeChangeAwaitingState)return;_pendingPetModeChange=new(current switch{PetMode.Attack=>PetMode.Assist,PetMode.Assist=>PetMode.Rest,PetMode.Rest=>PetMode.Attack,_=>throw new ArgumentOutOfRangeException(nameof(current))});}
 /// <summary>
 /// Non-admins get an early return, so PointerMove is not called for them.
 /// </summary>
 private void ToggleGameMasterControls() { if (!_gameMasterStatus.IsAdmin) return; _gameMasterControlsWindow?.Toggle(); if (_gameMasterControlsWindow?.IsOpen == true) BringToFront(FloatingWindow.GameMaster); PointerMove(_pointer); }
 /// <summary>
 /// It follows the same single-request rule as pet mode. The cycle is All, Peace, RedBrown,
 /// Group, Guild, then back to All.
 /// </summary>
 public void ToggleAttackMode(){if(_attackMode is not { } current||_pendingAttackModeChange!=null||_attackModeChangeAwaitingState)return;AttackMode next=current switch{AttackMode.All=>AttackMode.Peace,AttackMode.Peace=>AttackMode.RedBrown,AttackMode.RedBrown=>AttackMode.Group,AttackMode.Group=>AttackMode.Guild,AttackMode.Guild=>AttackMode.All,_=>throw new ArgumentOutOfRangeException(nameof(current))};_pendingAttackModeChange=new AttackModeChangeMessage(next);}
 /// <summary>
 /// Any of the four conditions (returning, town work, travel combat or a manual travel intent)
 /// yields AutoTravelling, even with auto-play off. Otherwise disabled means Idle. Enabled means
 /// AutoFollowing only when following is expected and the fallback is not hunting locally;
 /// otherwise it means AutoHunting.
 /// </summary>
 private AutomationMode GetAutomationMode() { if (!_returningToHuntingMap && _townWorkPhase is TownWorkPhase.None && _travelCombatContext is null && _manualTravelIntent is null) return _autoPlayEnabled ? IsAutoFollowExpected() && !_autoFollowTravelFallback.IsHuntingLocally ? AutomationMode.AutoFollowing : AutomationMode.AutoHunting : AutomationMode.Idle; return AutomationMode.AutoTravelling; }
 /// <summary>
 /// Every action except HideInterface first shows the interface. PvpRecord brings its window to the
 /// front even when no window exists. Actions with no case throw unless
 /// MenuWindow.PreviewAllButtons is set, in which case they are ignored.
 /// </summary>
 private void HandleMenuAction(GameMenuAction action) { if (action != GameMenuAction.HideInterface) ShowInterface(); switch(action){case GameMenuAction.HideInterface:ToggleInterface();break;case GameMenuAction.Inventory:ToggleInventory();break;case GameMenuAction.Character:ToggleEquipment();break;case GameMenuAction.Storage:ToggleStorage();break;case GameMenuAction.DropFilter:ToggleDropFilter();break;case GameMenuAction.Companion:ToggleCompanions();break;case GameMenuAction.Mount:ToggleMounts();break;case GameMenuAction.Magic:ToggleMagic();break;case GameMenuAction.Map:ToggleMapWindow();break;case GameMenuAction.PvpRecord:_pvpLogWindow?.Open();BringToFront(FloatingWindow.PvpLog);break;case GameMenuAction.Bestiary:ToggleBestiary();break;case GameMenuAction.Marketplace:ToggleMarketplace();break;case GameMenuAction.GameStore:ToggleGameStore();break;case GameMenuAction.Mail:ToggleMailbox();break;case GameMenuAction.AutoSettings:ToggleAutoSettings();break;case GameMenuAction.Upgrade:ToggleUpgrading();break;case GameMenuAction.Guild:ToggleGuild();break;case GameMenuAction.Group:ToggleGroup();break;case GameMenuAction.Trade:ToggleTrade();break;case GameMenuAction.Tickets:ToggleTickets();break;case GameMenuAction.Rankings:RankingsRequested?.Invoke();break;case GameMenuAction.Settings:SettingsRequested?.Invoke();break;case GameMenuAction.PatchNotes:PatchNotesRequested?.Invoke();break;case GameMenuAction.CharacterSelect:OpenLogoutConfirmation();break;case GameMenuAction.ExitGame:OpenQuitConfirmation();break;default:if(!MenuWindow.PreviewAllButtons)throw new InvalidOperationException($"The unavailable menu action {action} was activated.");break;} }
 /// <summary>
 /// The whole target map is replaced. A duplicate ItemDefinitionId in the snapshot makes
 /// ToDictionary throw.
 /// </summary>
 public void Apply(QuickBuyTargetsSnapshotMessage snapshot) => _quickBuyTargets = snapshot.Targets.ToDictionary(target => target.ItemDefinitionId, target => target.TargetAmount);
 /// <summary>
 /// Quick-sell modes are replaced wholesale, and duplicate item ids throw. The pending-open flag is
 /// read and cleared before the window is updated. The window is asked to show when an open was
 /// pending or it is already open, but it is brought to the front only for a requested open.
 /// </summary>
 public void Apply(ItemFilterStateMessage state) { foreach (var item in state.Items) _inventory.GetDefinition(item.ItemId); _quickSellModes = state.Items.ToDictionary(item => item.ItemId, item => item.QuickSellMode); var switches = _dropFilterWindow; var opened = _dropFilterOpenRequestPending; _dropFilterOpenRequestPending = false; switches.Apply(state, opened || switches.IsOpen); _bestiaryWindow?.Apply(state); if (opened) BringToFront(FloatingWindow.DropFilter); PointerMove(_pointer); }
 /// <summary>
 /// Automatic mount equipment is updated before the window. A pending open is cleared, then the
 /// window is shown and brought to the front.
 /// </summary>
 public void Apply(MountStateMessage state) { ApplyAutoMountEquipment(state.EquippedOwnedMountId); _mountWindow.Apply(state); if (_mountOpenPending) { _mountOpenPending = false; _mountWindow.Show(); BringToFront(FloatingWindow.Mount); } PointerMove(_pointer); }
 public void Apply(MountPurchaseResult result) => _mountWindow?.Apply(result);
 public void Apply(MountUpgradeResult result) => _mountWindow?.Apply(result);
 public void Apply(MountEquipResult result) => _mountWindow?.Apply(result);
 /// <summary>
 /// Results for an action the user has cancelled are dropped before anything changes. One timestamp
 /// is shared by the user update and the automatic mount handling so that both see the same time.
 /// </summary>
 public void Apply(MountToggleResultMessage result) { if (_user.IsCancelledActionResult(result.Sequence)) return; var time=Stopwatch.GetTimestamp(); _user.Apply(result,time); ApplyAutomaticMountResult(result,time); _mountWindow?.Apply(result.Result); _mountWindow?.ApplyMounted(result.Mounted); }
 /// <summary>
 /// The local player is matched by object id first, then exactly one remote player. A missing
 /// player throws InvalidDataException. A negative mount shape counts as unmounted. The renderer is
 /// updated only when the shape actually changed, but the local player's mounted flag is refreshed
 /// either way.
 /// </summary>
 public void Apply(PlayerMountChangedMessage message) { PlayerObject player=message.ObjectId==_user.ObjectId?_user:_objects.OfType<RemotePlayerObject>().SingleOrDefault(value=>value.ObjectId==message.ObjectId)?? throw new InvalidDataException("The mount change names an absent player."); bool changed=player.Appearance.MountShape!=message.MountShape;if(changed)player.ApplyMountAppearance(message.MountShape);if(ReferenceEquals(player,_user)){ObserveAutomaticMountAppearance(Stopwatch.GetTimestamp());_mountWindow?.ApplyMounted(message.MountShape>=0);}if(changed)_renderer.ApplyAppearance(player); }
 /// <summary>
 /// Both request flags are cleared, so a later ToggleCompanions can start a new request. The window
 /// shows itself only when an open had been requested.
 /// </summary>
 public void Apply(CompanionStateMessage state) { var opened=_companionOpenRequested; _companionOpenRequested=false; _companionOpenRequestSent=false; _companionWindow.Apply(state,opened); if(opened)BringToFront(FloatingWindow.Companion); PointerMove(_pointer); }
}
