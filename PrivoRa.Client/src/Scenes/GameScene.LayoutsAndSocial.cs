/*
 * Routes the scene's layout, language and resize settings to its UI parts, applies server messages
 * for tickets, game-master state, guild, group and trade, and turns player menu and dialog input
 * into outgoing requests. Most incoming messages follow one path: update a shared state object
 * (`_guildState`, `_groupState`, `_inventory`), rebuild the derived sets of member object ids,
 * then refresh the affected windows. Group handlers record the leader before each change so
 * `ReconcileGroupLeaderChange` can reset auto-follow and hunting state. Text input is routed by a
 * fixed priority chain, with chat as the fallback.
 */
using Vortice.Mathematics;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Binds the scene's inventory to one character. A `CharacterId` of 0 means unbound. The same
    /// id returns early, leaving existing contents alone. A different id throws, so binding 5 and
    /// then asking for 7 fails, while asking for 5 again does nothing.
    /// </summary>
    public void PrepareObservation(long characterId)
    {
        if (characterId <= 0) throw new ArgumentOutOfRangeException(nameof(characterId));
        if (_inventory.CharacterId != 0 && _inventory.CharacterId != characterId)
            throw new InvalidOperationException("The observer scene already belongs to another character.");
        if (_inventory.CharacterId == characterId) return;
        // Seeds the inventory with an empty snapshot: zero gold, zero capacities and no items in
        // any container, carrying only the character id.
        _inventory.Replace(new(
            characterId,
            Gold: 0L,
            Capacity: 0,
            StorageCapacity: 0,
            CompanionBagCapacity: 0,
            Array.Empty<InventoryItemSnapshot>(),
            Array.Empty<EquipmentItemSnapshot>(),
            Array.Empty<StorageItemSnapshot>(),
            Array.Empty<CompanionBagItemSnapshot>()));
    }

    public void Resize(Size clientSize)
    {
        // The viewport is computed first because every `Arrange` and the renderer resize below
        // read the new value.
        Viewport = CalculateViewport(clientSize);
        // Floating windows are arranged in `_floatingWindowOrder`, and ids whose window does not
        // exist yet are skipped by the null-conditional call.
        foreach (var window in _floatingWindowOrder) GetFloatingWindow(window)?.Arrange(Viewport);
        _confirmationDialog?.Arrange(Viewport);
        _itemDropDialog?.Arrange(Viewport);
        _renderer?.Resize(Viewport);
        // Hover is re-evaluated last so it matches the positions the windows have just been given.
        UpdateHover();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The language is stored before the fan-out because later handlers read `_language` for
        // notices, for example the guild and trade messages.
        _language = language;
        // Each part is updated only if it exists; parts that are still null are skipped rather
        // than failing.
        _miniMap?.SetLanguage(renderer, language);
        _mainView?.SetLanguage(renderer, language);
        _monsterTargetWindow?.SetLanguage(renderer, language);
        _mainViewButtons?.SetLanguage(renderer, language);
        _magicBar?.SetLanguage(renderer, language);
        _beltWindow?.SetLanguage(renderer, language);
        _menuWindow?.SetLanguage(renderer, language);
        _gameMasterControlsWindow?.SetLanguage(renderer, language);
        _autoSettingsWindow?.SetLanguage(renderer, language);
        _upgradingWindow?.SetLanguage(renderer, language);
        _renderer?.SetLanguage(renderer, language);
        _damageNumbers?.SetLanguage(renderer, language);
        _worldNames?.SetLanguage(renderer, language);
        _deathWindow?.SetLanguage(renderer, language);
        _inventoryWindow?.SetLanguage(renderer, language);
        _tradeWindow?.SetLanguage(renderer, language);
        _marketplaceWindow?.SetLanguage(renderer, language);
        _mailboxWindow?.SetLanguage(renderer, language);
        _equipmentWindow?.SetLanguage(renderer, language);
        _hermitWindow?.SetLanguage(renderer, language);
        _gameStoreWindow?.SetLanguage(renderer, language);
        _storageWindow?.SetLanguage(renderer, language);
        _chatWindow?.SetLanguage(renderer, language);
        _npcWindow?.SetLanguage(renderer, language);
        _npcShopWindow?.SetLanguage(renderer, language);
        _npcSellWindow?.SetLanguage(renderer, language);
        _npcBuyBackWindow?.SetLanguage(renderer, language);
        _npcRepairWindow?.SetLanguage(renderer, language);
        _dropFilterWindow?.SetLanguage(renderer, language);
        _mountWindow?.SetLanguage(renderer, language);
        _companionWindow?.SetLanguage(renderer, language);
        _magicWindow?.SetLanguage(renderer, language);
        _bestiaryWindow?.SetLanguage(renderer, language);
        _pvpLogWindow?.SetLanguage(renderer, language);
        _ticketsWindow?.SetLanguage(renderer, language);
        _guildWindow?.SetLanguage(renderer, language);
        _guildMemberDialog?.SetLanguage(renderer, language);
        _groupWindow?.SetLanguage(renderer, language);
        _groupInviteDialog?.SetLanguage(renderer, language);
        _playerContextMenu?.SetLanguage(renderer, language);
        _playerInspectWindow?.SetLanguage(renderer, language);
        _mapWindow?.SetLanguage(renderer, language);
        _itemTooltip?.SetLanguage(renderer, language);
        _statusEffectTooltip?.SetLanguage(renderer, language);
        _magicTooltip?.SetLanguage(renderer, language);
        _confirmationDialog?.SetLanguage(renderer, language);
        _itemDropDialog?.SetLanguage(renderer, language);
    }

    public void SetMiniMapLayout(UiWindowLayout? layout)
    {
        // The field keeps the layout even while `_miniMap` is null; the same store-then-apply
        // pattern is used by every layout setter below.
        _miniMapLayout = layout;
        _miniMap?.ApplyNormalLayout(layout);
    }

    public void ToggleMiniMapExpanded()
    {
        // The minimap is arranged against the current viewport before toggling, so the expanded or
        // normal state starts from up-to-date geometry.
        _miniMap?.Arrange(Viewport);
        _miniMap?.ToggleExpanded();
        // Replaying the last pointer position refreshes hover, because the UI under the cursor has
        // changed size.
        PointerMove(_pointer);
    }

    public bool TryCollapseMiniMapExpanded()
    {
        // This is true only when the minimap exists and actually collapsed; a null minimap
        // compares as not `true`, which gives false.
        var collapsed = _miniMap?.TryCollapseExpanded() == true;
        if (collapsed) PointerMove(_pointer);
        return collapsed;
    }

    public void SetMainViewLayout(UiWindowLayout? layout)
    {
        _mainViewLayout = layout;
        _mainView?.ApplyLayout(layout);
    }

    public void SetMonsterTargetLayout(UiWindowLayout? layout)
    {
        _monsterTargetLayout = layout;
        _monsterTargetWindow?.ApplySavedLayout(layout);
    }

    public void SetBeltLayout(UiWindowLayout? layout)
    {
        _beltLayout = layout;
        _beltWindow?.ApplyLayout(layout);
    }

    public void SetMagicBarLayout(UiWindowLayout? layout)
    {
        _magicBarLayout = layout;
        _magicBar?.ApplyLayout(layout);
    }

    public void SetInventoryLayout(UiWindowLayout? layout)
    {
        _inventoryLayout = layout;
        _inventoryWindow?.ApplyLayout(layout);
    }

    public void SetEquipmentLayout(UiWindowLayout? layout)
    {
        _equipmentLayout = layout;
        _equipmentWindow?.ApplyLayout(layout);
    }

    public void SetStorageLayout(UiWindowLayout? layout)
    {
        _storageLayout = layout;
        _storageWindow?.ApplyLayout(layout);
    }

    public void SetChatLayout(UiWindowLayout? layout)
    {
        _chatLayout = layout;
        _chatWindow?.ApplyLayout(layout);
    }

    public void SetBestiaryLayout(UiWindowLayout? layout)
    {
        _bestiaryLayout = layout;
        _bestiaryWindow?.ApplyLayout(layout);
    }

    public void SetMapWindowLayout(UiWindowLayout? layout)
    {
        _mapWindowLayout = layout;
        _mapWindow?.ApplyLayout(layout);
    }

    public void SetMagicLayout(UiWindowLayout? layout)
    {
        _magicLayout = layout;
        _magicWindow?.ApplyLayout(layout);
    }

    public void SetDoorReentryProtection(bool enabled)
    {
        _doorReentryProtectionEnabled = enabled;
        // Disabling also clears any protection already in force, while enabling only sets the
        // flag.
        if (!enabled) ClearDoorReentryProtection();
    }

    public void SetWorldNameDisplay(WorldNameDisplay display)
    {
        _worldNameDisplay = display;
        // Cached world names are cleared so they are rebuilt under the new display mode.
        _worldNames?.Clear();
    }

    public void Apply(ChatReceivedMessage message)
    {
        _chatWindow?.Receive(message);
    }

    public void Apply(GameMasterStatusMessage message)
    {
        // The status is stored so that `Apply(GameMasterMapPlayersMessage)` can filter later
        // player lists against it.
        _gameMasterStatus = message;
        _gameMasterControlsWindow?.Apply(message);
        _ticketsWindow?.SetAdmin(message.IsAdmin);
        // Any revealed player list is dropped unless the character is both an admin and has the
        // reveal flag on.
        if (!message.IsAdmin || !message.RevealMapPlayers)
            _gameMasterMapPlayers = Array.Empty<GameMasterMapPlayer>();
        PointerMove(_pointer);
    }

    public void Apply(TicketListMessage message)
    {
        _ticketsWindow?.Apply(message);
        // A new ticket list raises the window only when it is already open; a closed window is
        // never popped open by this.
        if (_ticketsWindow?.IsOpen == true) BringToFront(FloatingWindow.Tickets);
    }

    public void Apply(TicketDetailMessage message) => _ticketsWindow?.Apply(message);

    public void Apply(TicketSubmitResultMessage message) => _ticketsWindow?.Apply(message);
    public void Apply(TicketLogArchiveResultMessage message) => _ticketsWindow?.Apply(message);

    public void PumpTicketLogs(Func<byte[], bool> send) => _ticketsWindow?.PumpLogs(send);

    /// <summary>
    /// Only the inner `Message` of the queued request is handed back to the tickets window for
    /// another attempt.
    /// </summary>
    public void RetryUnsentTicketSubmit(TicketSubmitGameActionRequest request) => _ticketsWindow?.RetrySubmit(request.Message);

    public void Apply(TicketUpdatedMessage message) => _ticketsWindow?.Apply(message);

    public void Apply(TicketRemovedMessage message) => _ticketsWindow?.Apply(message);

    public void Apply(TicketSupportLogDecisionResultMessage message) => _ticketsWindow?.Apply(message);

    public void Apply(TicketSupportLogContentMessage message) => _ticketsWindow?.Apply(message);

    public void RetryUnsentTicketSupportLogDecision(TicketSupportLogDecisionGameActionRequest request)
        => _ticketsWindow?.RetrySupportLogDecision(request.Message);

    public void Apply(GuildStateMessage message)
    {
        // The local character id is set before applying, so the guild state can tell the local
        // member apart from other members.
        _guildState.SelfCharacterId = _user.CharacterId;
        _guildState.Apply(message);
        // Rebuilding presence refreshes the member-id set, the chat guild flag and both guild
        // windows in one place.
        RefreshGuildPresence();
    }

    public void Apply(GuildStateClearedMessage message)
    {
        _guildState.Clear();
        RefreshGuildPresence();
        // Each clear reason maps to its own localized notice; a reason outside the three handled
        // values throws.
        _guildWindow?.ShowStatus(message.Reason switch
        {
            GuildClearReason.Left => _language.GuildLeftNotice,
            GuildClearReason.Kicked => _language.GuildKickedNotice,
            GuildClearReason.Disbanded => _language.GuildDisbandedNotice,
            _ => throw new ArgumentOutOfRangeException()
        });
    }

    public void Apply(GuildCreateResultMessage message)
    {
        // A successful creation shows no status text; each failure maps to a localized message and
        // an unknown result throws.
        if (message.Result == GuildCreateResult.Success) return;
        _guildWindow?.ShowStatus(message.Result switch
        {
            GuildCreateResult.InvalidName => _language.GuildCreateInvalidName,
            GuildCreateResult.NameTaken => _language.GuildCreateNameTaken,
            GuildCreateResult.AlreadyInGuild => _language.GuildCreateAlreadyInGuild,
            GuildCreateResult.LevelTooLow => _language.GuildCreateLevelTooLow,
            GuildCreateResult.NotEnoughGold => _language.GuildCreateNotEnoughGold,
            _ => throw new ArgumentOutOfRangeException()
        });
    }

    /// <summary>
    /// Consumes the context menu's pending choice. Inspect and Trade address the player by object
    /// id, while Guild and Group invites address them by name, which is assumed non-null for those
    /// actions. Whisper is handled locally by opening a whisper in chat and produces no request.
    /// Any other action throws.
    /// </summary>
    private GameActionRequest? TakePlayerMenuRequest()
    {
        var choice = _playerContextMenu?.TakeChoice();
        if (choice == null) return null;
        switch (choice.Value.Action)
        {
            case PlayerMenuAction.Inspect:
                return new PlayerInspectGameActionRequest(new(choice.Value.ObjectId));
            case PlayerMenuAction.InviteToGuild:
                return new GuildInviteGameActionRequest(new(choice.Value.Name!));
            case PlayerMenuAction.Group:
                return new GroupInviteGameActionRequest(new(choice.Value.Name!));
            case PlayerMenuAction.Trade:
                return new TradeRequestGameActionRequest(new(choice.Value.ObjectId));
            case PlayerMenuAction.Whisper:
                _chatWindow?.BeginWhisper(choice.Value.Name!);
                return null;
            default:
                throw new InvalidOperationException($"The unavailable player menu action {choice.Value.Action} was activated.");
        }
    }

    public void Apply(PlayerInspectResultMessage message)
    {
        // `SingleOrDefault` throws if two remote players share the object id, and gives null if
        // the player has left the scene.
        var player = _objects.OfType<RemotePlayerObject>().SingleOrDefault(
            value => value.ObjectId == message.ObjectId);
        // The result is dropped when the player is no longer present or when no inspect window
        // exists.
        if (player == null || _playerInspectWindow == null) return;
        // The inspected data is replaced before the window is shown, so the window opens on the
        // new result.
        _inspectedPlayer.Replace(message);
        _playerInspectWindow.Show(player.Appearance, player.Appearance.Profile, player.Appearance.Gender, Viewport);
        BringToFront(FloatingWindow.Inspect);
    }

    public void Apply(GuildInviteReceivedMessage message)
    {
        _confirmationDialog?.OpenGuildInvite(message.GuildName, message.InviterName, Viewport);
    }

    public GuildInviteAnswerMessage TakeGuildInviteAnswer(bool accepted)
    {
        // Closes the invite dialog and wraps the choice in the reply message; the caller sends it.
        _confirmationDialog.Close();
        return new(accepted);
    }

    public void Apply(GuildSettingsStateMessage message)
    {
        // The creation requirements and member limit are copied into guild state, then the window
        // is refreshed to show them.
        _guildState.CreationLevel = message.CreationLevel;
        _guildState.CreationGoldCost = message.CreationGoldCost;
        _guildState.MemberLimit = message.MemberLimit;
        _guildWindow?.Refresh();
    }

    public void Apply(GuildStorageStateMessage message)
    {
        // Guild storage items go into the shared inventory model; the guild window receives only
        // the item count.
        _inventory.Apply(message);
        _guildWindow?.ApplyStorage(message.Items.Count);
    }

    public void Apply(GuildNoticeChangedMessage message)
    {
        _guildState.Notice = message.Notice;
        _guildState.NoticeAuthorName = message.EditorName;
        _guildWindow?.Refresh();
    }

    public void Apply(GuildMemberUpdatedMessage message)
    {
        _guildState.Apply(message.Member);
        RefreshGuildPresence();
    }

    public void Apply(GuildMemberRemovedMessage message)
    {
        _guildState.Remove(message.CharacterId);
        RefreshGuildPresence();
    }

    /// <summary>
    /// Rebuilds the set from scratch on each call. Members with object id 0 and the local character
    /// are left out. For example, members with (character 1, object 0), (2, 40) and (self, 41) give
    /// the set {40}.
    /// </summary>
    private void RefreshGuildPresence()
    {
        _guildMemberObjectIds.Clear();
        foreach (var member in _guildState.Members)
            if (member.PlayerObjectId != 0 && member.CharacterId != _guildState.SelfCharacterId)
                _guildMemberObjectIds.Add(member.PlayerObjectId);
        // The chat guild flag is updated from the same state, so chat reflects membership after
        // join, leave or kick.
        _chatWindow?.SetInGuild(_guildState.InGuild);
        _guildWindow?.Refresh();
        _guildMemberDialog?.Refresh();
    }

    public void Apply(GroupAllowStateMessage message)
    {
        _groupState.AllowInvites = message.Allow;
        _groupWindow?.Refresh();
    }

    public void Apply(GroupStateMessage message)
    {
        // The leader is captured before the change so `ReconcileGroupLeaderChange` can compare
        // against it; no leader counts as 0.
        var previousLeaderCharacterId = _groupState.Leader?.CharacterId ?? 0L;
        // The self id is set before applying, as with guild state, so the local member can be
        // excluded from presence.
        _groupState.SelfCharacterId = _user.CharacterId;
        _groupState.Apply(message);
        ReconcileGroupLeaderChange(previousLeaderCharacterId);
        RefreshGroupPresence();
    }

    public void Apply(GroupStateClearedMessage message)
    {
        // The same leader snapshot is taken here; clearing the group turns any leader into 0,
        // which counts as a change.
        var previousLeaderCharacterId = _groupState.Leader?.CharacterId ?? 0L;
        _groupState.Clear();
        ReconcileGroupLeaderChange(previousLeaderCharacterId);
        RefreshGroupPresence();
    }

    public void Apply(GroupMemberUpdatedMessage message)
    {
        // A single member update can promote or demote a leader, so it is reconciled the same way.
        var previousLeaderCharacterId = _groupState.Leader?.CharacterId ?? 0L;
        _groupState.Apply(message.Member);
        ReconcileGroupLeaderChange(previousLeaderCharacterId);
        RefreshGroupPresence();
    }

    public void Apply(GroupMemberRemovedMessage message)
    {
        // Removing the leader's entry changes the leader id, which triggers the reset in
        // reconcile.
        var previousLeaderCharacterId = _groupState.Leader?.CharacterId ?? 0L;
        _groupState.Remove(message.CharacterId);
        ReconcileGroupLeaderChange(previousLeaderCharacterId);
        RefreshGroupPresence();
    }

    public void Apply(GroupMemberLocationMessage message)
    {
        // Leadership is tested against the state before this location is applied, so it uses the
        // leader as known until now.
        var isLeaderLocation = _groupState.Leader is { } previousLeader
            && previousLeader.CharacterId == message.CharacterId;
        if (isLeaderLocation && message.PortalTransitionExpected
            && _autoPlayEnabled && IsAutoFollowExpected())
        {
            // The leader asserted a gate in its source map. Preserve that breadcrumb before
            // this member's own authored location can supersede it.
            _autoFollowTravelFallback.Clear();
            // The breadcrumb stores the leader's id, map and source position, so the follower can
            // head to that gate.
            _autoFollowPortalBreadcrumb = new(
                message.CharacterId,
                message.MapId,
                new Point(message.X, message.Y),
                false);
            // Entering catch-up mode drops combat, harvest, roam and follow-travel plans so they
            // do not compete with the breadcrumb.
            _autoFollowCatchingUp = true;
            ClearAutoCombatAndHarvestIntent();
            ResetAutoRoamState();
            ClearAutoFollowTravel();
            _autoPlayDiagnostics.Record(
                "follow.portal-breadcrumb",
                $"leader={message.CharacterId} map={message.MapId} " +
                $"source={message.X},{message.Y}");
        }
        _groupState.Apply(message);
        // Clamp the hunt map to the leader's asserted map so we never chase a
        // different map than they are currently in.
        if (isLeaderLocation && IsAutoFollowExpected()
            && message.MapId != 0 && !_autoFollowTravelFallback.IsHuntingLocally)
        {
            // The hunt map is clamped only for a nonzero map and only while the fallback is not
            // hunting locally.
            _autoHuntingMapId = message.MapId;
            // An auto-follow route aimed at the old map is invalidated so it is replanned toward
            // the leader's map.
            if (_mapTravelGoal?.Source == MapTravelGoalSource.AutoFollow) InvalidateMapTravelRoute();
        }
        _groupWindow?.Refresh();
    }

    public void Apply(GroupInviteReceivedMessage message)
    {
        _confirmationDialog?.OpenGroupInvite(message.InviterName, Viewport);
    }

    public GroupInviteAnswerMessage TakeGroupInviteAnswer(bool accepted)
    {
        _confirmationDialog.Close();
        return new(accepted);
    }

    public void Apply(TradeAllowStateMessage message) => _tradeWindow?.Apply(message);

    public void Apply(TradeInviteReceivedMessage message)
    {
        // The session id is remembered so the answer and a later `TradeClosedMessage` can be
        // matched to this invite.
        _pendingTradeInviteSessionId = message.SessionId;
        _confirmationDialog?.OpenTradeInvite(message.InviterName, Viewport);
    }

    public TradeInviteAnswerMessage TakeTradeInviteAnswer(bool accepted)
    {
        // Answering with no pending invite throws; a pending id is always positive here.
        if (_pendingTradeInviteSessionId <= 0)
            throw new InvalidOperationException("No trade invitation is awaiting an answer.");
        var sessionId = _pendingTradeInviteSessionId;
        // The pending id is reset before returning, so a second answer for the same invite throws.
        _pendingTradeInviteSessionId = 0;
        _confirmationDialog.Close();
        if (accepted)
        {
            // On accepting, the inventory is opened and the trade window starts idle in front,
            // ready for offers.
            EnsureInventoryOpen();
            _tradeWindow?.OpenIdle();
            BringToFront(FloatingWindow.Trade);
        }
        return new(sessionId, accepted);
    }

    public void Apply(TradeStateMessage message)
    {
        // Every trade state update forces the inventory open and raises the trade window.
        _tradeWindow?.Apply(message);
        EnsureInventoryOpen();
        BringToFront(FloatingWindow.Trade);
    }

    public void Apply(TradeClosedMessage message)
    {
        // If the closed session is the invite still awaiting an answer, that invite is dropped and
        // its dialog dismissed.
        if (_pendingTradeInviteSessionId == message.SessionId)
        {
            _pendingTradeInviteSessionId = 0;
            _confirmationDialog?.Close();
        }
        _tradeWindow?.Apply(message);
        // The pending offer is reset to its empty markers, slot -1 and item 0, so no stale offer
        // survives the session.
        _pendingTradeOfferSlot = -1;
        _pendingTradeOfferItemId = 0;
        // Only an item drop dialog opened for trading is closed; other drop dialogs stay open.
        if (_itemDropDialog?.IsTrade == true) _itemDropDialog.Close();
        ShowTravelMessage(_language.TradeClosedReason(message.Reason));
    }

    private string GetMapDisplayName(long mapId)
        => _worldKnowledge.TryGetHistory(mapId, out var history) ? history.Name : _language.Unknown;

    private void OpenGroupInviteDialog()
    {
        _groupInviteDialog?.Open();
        BringToFront(FloatingWindow.GroupInvite);
    }

    /// <summary>
    /// Works like the guild version, but a member must also be online to appear in the set.
    /// </summary>
    private void RefreshGroupPresence()
    {
        _groupMemberObjectIds.Clear();
        foreach (var member in _groupState.Members)
            if (member.IsOnline && member.PlayerObjectId != 0 && member.CharacterId != _groupState.SelfCharacterId)
                _groupMemberObjectIds.Add(member.PlayerObjectId);
        _chatWindow?.SetInGroup(_groupState.InGroup);
        _groupWindow?.Refresh();
    }

    /// <summary>Clears the inherited follow intent when the group leader actually changes
    /// and re-evaluates the hunting map for the local character.</summary>
    private void ReconcileGroupLeaderChange(long previousLeaderCharacterId)
    {
        // Nothing happens unless the leader id changed. For example, leader 10 staying 10 returns
        // here, while 10 becoming 0 or 12 continues.
        if ((_groupState.Leader?.CharacterId ?? 0L) == previousLeaderCharacterId) return;
        ClearAutoFollowIntent();
        // The deeper reset happens only when the settings follow the group leader; otherwise only
        // follow intent is cleared.
        if (_autoReturnSettings?.FollowGroupLeader == true)
        {
            // A chief handoff while paused or offline must not keep old return, mining,
            // or combat memory. The next leader gets a clean replan like a fresh activation.
            ClearAutoCombatAndHarvestIntent();
            ResetAutoRoamState();
        }
        // With autoplay on, a nonzero map and a living user, the hunt map is the manual travel
        // goal's map or else the current map. A null user or any failed test gives null.
        _autoHuntingMapId = _autoPlayEnabled && _mapId != 0 && _user?.IsDead == false
            ? _manualTravelIntent?.Goal.MapId ?? _mapId
            : null;
        // When following is expected and the leader is online on a known map, the leader's map
        // overrides that choice.
        if (IsAutoFollowExpected()
            && _groupState.Leader is { IsOnline: true, MapId: not 0 } retainedLeader)
            _autoHuntingMapId = retainedLeader.MapId;
    }

    public void Apply(GameMasterMapPlayersMessage message)
    {
        // Lists for another map, or lists received while the character is not an admin with reveal
        // on, are ignored.
        if (message.MapId != _mapId || !_gameMasterStatus.IsAdmin
            || !_gameMasterStatus.RevealMapPlayers) return;
        _gameMasterMapPlayers = message.Players;
    }

    public void OpenChatInput(char? shortcut = null)
    {
        // The interface is shown before input opens, so the chat box is visible when typing
        // starts.
        ShowInterface();
        _chatWindow?.OpenInput(shortcut);
        if (_chatWindow != null) BringToFront(FloatingWindow.Chat);
    }

    /// <summary>
    /// Cancels input in the first window that holds text focus, checked in a fixed order, and falls
    /// back to chat. Most windows just lose focus, while trade and auto settings run their own
    /// cancel and the group invite dialog is cancelled as a whole. Only one window is affected per
    /// call.
    /// </summary>
    public void CancelTextInput()
    {
        if (_gameStoreWindow?.HasTextInputFocus == true)
        {
            _gameStoreWindow.DefocusText();
            return;
        }
        if (_hermitWindow?.HasTextInputFocus == true)
        {
            _hermitWindow.DefocusText();
            return;
        }
        if (_companionWindow?.HasTextInputFocus == true)
        {
            _companionWindow.DefocusText();
            return;
        }
        if (_npcShopWindow?.HasTextInputFocus == true)
        {
            _npcShopWindow.DefocusText();
            return;
        }
        if (_mailboxWindow?.HasTextInputFocus == true)
        {
            _mailboxWindow.DefocusText();
            return;
        }
        if (_marketplaceWindow?.HasTextInputFocus == true)
        {
            _marketplaceWindow.DefocusText();
            return;
        }
        if (_tradeWindow?.HasTextInputFocus == true)
        {
            _tradeWindow.CancelTextInput();
            return;
        }
        if (_autoSettingsWindow?.HasTextInputFocus == true)
        {
            _autoSettingsWindow.CancelTextInput();
            return;
        }
        if (_ticketsWindow?.HasTextInputFocus == true)
        {
            _ticketsWindow.DefocusText();
            return;
        }
        if (_guildWindow?.HasTextInputFocus == true)
        {
            _guildWindow.DefocusText();
            return;
        }
        if (_groupInviteDialog?.HasTextInputFocus == true)
        {
            _groupInviteDialog.Cancel();
            return;
        }
        if (_dropFilterWindow?.HasTextInputFocus == true)
        {
            _dropFilterWindow.DefocusText();
            return;
        }
        if (_mapWindow?.HasTextInputFocus == true)
        {
            _mapWindow.DefocusSearch();
            return;
        }
        if (_bestiaryWindow?.HasTextInputFocus == true)
        {
            _bestiaryWindow.DefocusSearch();
            return;
        }
        _chatWindow?.CancelInput();
    }

    /// <summary>
    /// Completes input in the first focused window, using nearly the same order as
    /// `CancelTextInput`, and returns null for every window but chat. Some windows commit their
    /// text; game store, hermit, companion, bestiary and map only lose focus.
    /// </summary>
    public ChatSendMessage? CompleteTextInput()
    {
        if (_gameStoreWindow?.HasTextInputFocus == true)
        {
            _gameStoreWindow.DefocusText();
            return null;
        }
        if (_hermitWindow?.HasTextInputFocus == true)
        {
            _hermitWindow.DefocusText();
            return null;
        }
        if (_companionWindow?.HasTextInputFocus == true)
        {
            _companionWindow.DefocusText();
            return null;
        }
        if (_npcShopWindow?.HasTextInputFocus == true)
        {
            _npcShopWindow.CompleteTextInput();
            return null;
        }
        if (_mailboxWindow?.HasTextInputFocus == true)
        {
            _mailboxWindow.CompleteTextInput();
            return null;
        }
        if (_marketplaceWindow?.HasTextInputFocus == true)
        {
            _marketplaceWindow.CompleteTextInput();
            return null;
        }
        if (_tradeWindow?.HasTextInputFocus == true)
        {
            _tradeWindow.CompleteTextInput();
            return null;
        }
        if (_autoSettingsWindow?.HasTextInputFocus == true)
        {
            _autoSettingsWindow.CompleteTextInput();
            return null;
        }
        if (_guildWindow?.HasTextInputFocus == true)
        {
            _guildWindow.CompleteTextInput();
            return null;
        }
        if (_groupInviteDialog?.HasTextInputFocus == true)
        {
            _groupInviteDialog.CompleteTextInput();
            return null;
        }
        if (_ticketsWindow?.HasTextInputFocus == true)
        {
            _ticketsWindow.CompleteTextInput();
            return null;
        }
        if (_dropFilterWindow?.HasTextInputFocus == true)
        {
            _dropFilterWindow.CompleteTextInput();
            return null;
        }
        if (_bestiaryWindow?.HasTextInputFocus == true)
        {
            _bestiaryWindow.DefocusSearch();
            return null;
        }
        if (_mapWindow?.HasTextInputFocus == true)
        {
            _mapWindow.DefocusSearch();
            return null;
        }
        // A default message is needed for the `out` argument. A missing chat window, or a failed
        // submit, returns null instead.
        var message = default(ChatSendMessage);
        if (_chatWindow?.TrySubmit(out message) != true) return null;
        return message;
    }
}
