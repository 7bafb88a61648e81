/*
 * Applies server messages to the scene's world state and UI, and sets up the auto-return flow
 * after the player dies. Each spawn handler checks the message's tile against the map width and
 * height and rejects an object id that is already present. It then builds a world object with its
 * textures or audio, appends it to _objects, and marks the renderer's object layer (and lighting,
 * when needed) for rebuild. Change, movement and removal handlers look up the existing object by
 * id and throw InvalidDataException when it is absent. RemoveObject clears every targeting,
 * auto-play and window reference to the object it removes. The NPC handlers arrange the dialogue
 * window before placing the shop, sell and repair windows relative to its bounds.
 */
using System.Drawing;
using System.Diagnostics;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;

namespace PrivoRa.Client.Scenes;

/// <summary>Handles server-authored life, combat, world presentation, and command-result events.</summary>
internal sealed partial class GameScene
{
    /// <summary>
    /// Consumes the revive that ConfigureAutoReturnAfterDeath armed. It clears the pending flag and
    /// counts the attempt before returning, so a second call for the same death throws. Example:
    /// with MaximumAttempts 3 and two attempts used, the call succeeds and the count becomes 3. The
    /// next death then stops auto play instead of arming another revive.
    /// </summary>
    private ReviveGameActionRequest TakeAutoReturnReviveRequest()
    {
        if (_autoReturnSettings is not { } settings)
        {
            throw new InvalidOperationException("Auto Return has no authoritative settings.");
        }

        // A revive is only valid while it is still pending, the settings are still enabled and the
        // attempt budget has room left.
        if (!_autoReturnRevivePending || !settings.Enabled || _autoReturnAttempts >= settings.MaximumAttempts)
        {
            throw new InvalidOperationException("The automatic return submission is no longer valid.");
        }

        _autoReturnRevivePending = false;
        _autoReturnAttempts++;
        // The death window is told that a revive was requested and that the request has been sent,
        // so it reflects the automatic submission.
        _deathWindow.RequestRevive();
        _deathWindow.MarkRequestSent();
        return new ReviveGameActionRequest(default);
    }

    /// <summary>
    /// Picks one of three post-death outcomes. In a contest room no automatic revive is armed. With
    /// auto play, enabled auto-return and a known hunting map, a revive plus town work is armed. In
    /// every other case all return state is cleared.
    /// </summary>
    private void ConfigureAutoReturnAfterDeath()
    {
        // In a contest room the recovery and return flags follow whether auto play is on, and the
        // current map becomes the hunting map to return to.
        if (_playerPvpState is { IsContestRoom: true })
        {
            _autoReturnRevivePending = false;
            _postDeathTownWorkPending = false;
            _contestRoomRecovery = _autoPlayEnabled;
            _returningToHuntingMap = _autoPlayEnabled;
            _autoHuntingMapId = _autoPlayEnabled ? _mapId : null;
            _autoPlayDiagnostics.Record("death.contest-pending", $"map={_mapId}");
            return;
        }

        if (_autoPlayEnabled
            && _autoReturnSettings is { Enabled: true } settings
            && _autoHuntingMapId is not null)
        {
            // Once the attempt budget is used up, auto play stops with a localized message and no
            // revive is armed.
            if (_autoReturnAttempts >= settings.MaximumAttempts)
            {
                StopAutoPlay(_language.AutoReturnAttemptsExhausted(settings.MaximumAttempts));
                return;
            }

            _returningToHuntingMap = true;
            _autoReturnRevivePending = true;
            _postDeathTownWorkPending = true;
            // The attempt is logged as count plus one because the counter only increases when
            // TakeAutoReturnReviveRequest submits. For example, 0 attempts of 3 logs "1/3".
            _autoPlayDiagnostics.Record(
                "death.town-pending",
                $"huntingMap={_autoHuntingMapId} " +
                $"attempt={_autoReturnAttempts + 1}/{settings.MaximumAttempts}");
            return;
        }

        _returningToHuntingMap = false;
        _autoReturnRevivePending = false;
        _postDeathTownWorkPending = false;
        _autoHuntingMapId = null;
    }

    /// <summary>Applies a server-authored monster presentation to the authoritative map state.</summary>
    public void AddMonster(MonsterSpawnMessage spawn, SubscribedMonsterDefinition definition)
    {
        // Rejects a spawn whose monster id differs from the supplied definition, whose tile is at
        // or beyond the map width or height, or whose form is not valid for the definition's
        // profile and image.
        if (spawn.MonsterId != definition.Id ||
            spawn.X >= _map.Width || spawn.Y >= _map.Height ||
            !MonsterPresentationRules.IsValidForm(definition.Profile, definition.Image, spawn.Form))
        {
            throw new InvalidDataException("The monster spawn does not match the current world presentation.");
        }
        // Object ids must be unique within _objects; this is a linear scan over every object in
        // view.
        if (_objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The monster object identity is already present.");
        }

        // Waits for the monster presentation preparation if it has not completed yet.
        if (_monsterPresentationPreparation.Status != TaskStatus.RanToCompletion)
        {
            // Blocks the calling thread until texture and audio preparation finishes; if
            // preparation faulted, its exception is rethrown here and no monster is added.
            _monsterPresentationPreparation.GetAwaiter().GetResult();
        }
        var textures = _monsterTextures.Get(
            definition.Profile,
            definition.Image,
            spawn.Form);
        var audio = _monsterAudio.Get(definition.Profile, definition.Image);
        var monster = new MonsterObject(
            spawn,
            definition,
            textures,
            audio,
            _audioDevice.PlayMonsterEffect);
        // The monster is added before any entrance effect starts, so the renderer can find it when
        // it rebuilds objects.
        _objects.Add(monster);
        // Only a spawn in the Appearing pose for these two Mir3 images starts a dedicated entrance
        // effect, anchored at the spawn tile and the current timestamp.
        var beginMir3Entrance =
            spawn.Pose == MonsterPose.Appearing &&
            definition.Profile == MirProfile.Mir3 &&
            definition.Image is
                (ushort)Mir3MonsterImage.BoneLord or
                (ushort)Mir3MonsterImage.CaveBat;
        if (beginMir3Entrance)
        {
            _renderer.BeginMir3MonsterAppear(
                (Mir3MonsterImage)definition.Image,
                new Point(spawn.X, spawn.Y),
                Stopwatch.GetTimestamp());
        }
        // The same entrance rule applies to two Mir2 images, using the Mir2 renderer effect.
        var beginMir2Entrance =
            spawn.Pose == MonsterPose.Appearing &&
            definition.Profile == MirProfile.Mir2 &&
            definition.Image is
                (ushort)Mir2MonsterImage.SandCrawler or
                (ushort)Mir2MonsterImage.StoneMummy;
        if (beginMir2Entrance)
        {
            _renderer.BeginMir2MonsterAppear(
                (Mir2MonsterImage)definition.Image,
                new Point(spawn.X, spawn.Y),
                Stopwatch.GetTimestamp());
        }
        _renderer.InvalidateObjects();
        // Lighting is rebuilt only when the new monster emits light, which avoids rebuilding
        // lighting for unlit spawns.
        if (monster.Light > 0)
        {
            _renderer.InvalidateLighting();
        }
    }

    /// <summary>Applies a spawn of another player's Guard animal companion.</summary>
    public void AddCompanion(CompanionSpawnMessage spawn)
    {
        if (spawn.X >= _map.Width || spawn.Y >= _map.Height)
        {
            throw new InvalidDataException("The companion spawn is outside the current map.");
        }
        if (_objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The companion object identity is already present.");
        }
        // Companion textures come from the monster texture cache, keyed by the spawn's profile and
        // image offset.
        var textures = _monsterTextures.GetCompanion(spawn.Profile, spawn.ImageOffset);
        _objects.Add(new CompanionObject(spawn, textures));
        _renderer.InvalidateObjects();
    }

    /// <summary>Applies a server-authored player presentation to the authoritative map state.</summary>
    public void AddPlayer(PlayerSpawnMessage spawn)
    {
        if (spawn.X >= _map.Width || spawn.Y >= _map.Height)
        {
            throw new InvalidDataException("The player spawn is outside the current map.");
        }
        // The local user's id is rejected explicitly, alongside ids that are already in _objects.
        if (spawn.ObjectId == _user.ObjectId || _objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The player object identity is already present.");
        }

        // Audio is chosen by profile, class and gender, and the scene's PlayPlayerSound is passed
        // in as the player's sound callback.
        var audio = GetPlayerAudio(spawn.Profile, spawn.Class, spawn.Gender);
        var player = new RemotePlayerObject(spawn, audio, PlayPlayerSound);
        _objects.Add(player);
        _renderer.InvalidateObjects();
        if (player.Light > 0)
        {
            _renderer.InvalidateLighting();
        }
    }

    /// <summary>Applies authoritative name-color state to a visible player.</summary>
    public void Apply(PlayerCriminalityChangedMessage message)
    {
        // The local user is updated directly and never searched for among the remote players.
        if (message.ObjectId == _user.ObjectId)
        {
            _user.Criminality = message.Criminality;
            return;
        }
        // SingleOrDefault returns null for no match, which becomes InvalidDataException. It throws
        // InvalidOperationException if two remote players share the id.
        var player = _objects.OfType<RemotePlayerObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The criminality change names an absent player.");
        player.Criminality = message.Criminality;
    }

    /// <summary>Applies an authoritative PvP log page returned by the server.</summary>
    public void Apply(PvpLogPageMessage message)
    {
        // The page is dropped when no PvP log window exists.
        _pvpLogWindow?.Apply(message);
    }

    /// <summary>Applies authoritative top-ranking marker state to a visible player.</summary>
    public void Apply(PlayerRankingChangedMessage message)
    {
        // Both branches are typed as PlayerObject, so a single assignment covers the user and
        // remote players; the object layer is then redrawn for the marker.
        var player = message.ObjectId == _user.ObjectId
            ? (PlayerObject)_user
            : _objects.OfType<RemotePlayerObject>()
                .SingleOrDefault(value => value.ObjectId == message.ObjectId)
                ?? throw new InvalidDataException("The ranking-marker change names an absent player.");
        player.IsTopRanked = message.IsTopRanked;
        _renderer.InvalidateObjects();
    }

    /// <summary>Applies authoritative guild name label state to a visible player.</summary>
    public void Apply(PlayerGuildChangedMessage message)
    {
        // Like the criminality handler, this updates the user directly and otherwise requires
        // exactly one matching remote player.
        if (message.ObjectId == _user.ObjectId)
        {
            _user.GuildName = message.GuildName;
            return;
        }
        var player = _objects.OfType<RemotePlayerObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The guild change names an absent player.");
        player.GuildName = message.GuildName;
    }

    /// <summary>Applies a server-synchronized protected duplicate presentation.</summary>
    public void AddTemporaryPlayer(TemporaryPlayerSpawnMessage spawn)
    {
        if (spawn.X >= _map.Width || spawn.Y >= _map.Height)
        {
            throw new InvalidDataException("The temporary player spawn is outside the current map.");
        }
        // Unlike AddPlayer, this path checks only the shared object list, not the local user's id.
        if (_objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The temporary player object identity is already present.");
        }
        var audio = GetPlayerAudio(spawn.Profile, spawn.Class, spawn.Gender);
        var temporaryPlayer = new TemporaryPlayerObject(spawn, audio, PlayPlayerSound);
        _objects.Add(temporaryPlayer);
        _renderer.InvalidateObjects();
        if (temporaryPlayer.Light > 0)
        {
            _renderer.InvalidateLighting();
        }
    }

    /// <summary>Applies a server-authored NPC presentation.</summary>
    public void AddNpc(NpcSpawnMessage spawn)
    {
        if (spawn.X >= _map.Width || spawn.Y >= _map.Height)
        {
            throw new InvalidDataException("The NPC spawn is outside the current map.");
        }
        if (_objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The NPC object identity is already present.");
        }
        // The Boolean result is not checked, so the NPC is added with whatever TryGet leaves in
        // textures when the image is unknown.
        _npcTextures.TryGet(spawn.Image, out var textures);
        _objects.Add(new NpcObject(spawn, textures));
        _renderer.InvalidateObjects();
        // Lighting is rebuilt for every NPC spawn, without the Light check used for monsters and
        // players.
        _renderer.InvalidateLighting();
    }

    /// <summary>Applies a server-authored floor-item presentation.</summary>
    public void AddFloorItem(FloorItemSpawnMessage spawn)
    {
        if (spawn.X >= _map.Width || spawn.Y >= _map.Height)
        {
            throw new InvalidDataException("The floor-item spawn is outside the current map.");
        }
        if (_objects.Any(worldObject => worldObject.ObjectId == spawn.ObjectId))
        {
            throw new InvalidDataException("The floor-item object identity is already present.");
        }

        // The item definition is resolved through the inventory by the spawn's definition id.
        var item = _inventory.GetDefinition(spawn.ItemDefinitionId);
        _objects.Add(new FloorItemObject(spawn, item));
        _renderer.InvalidateObjects();
    }

    /// <summary>Applies the authoritative result of an explicit floor-item pickup.</summary>
    public void Apply(FloorItemPickupResultMessage message)
    {
        // A result must name the single pending pickup. The pending pickup is cleared before the
        // auto-loot check, so a manual pickup result only clears it.
        if (_pendingFloorItemPickup?.Message.ObjectId != message.ObjectId)
        {
            throw new InvalidDataException("The floor-item pickup result is not pending.");
        }
        _pendingFloorItemPickup = null;

        // Only a result for the object that auto-loot submitted drives the follow-up handling
        // below.
        if (_submittedAutoLootObjectId != message.ObjectId)
        {
            return;
        }
        _submittedAutoLootObjectId = null;
        switch (message.Result)
        {
            // If the server says the item is unavailable but it is still visible, its id is
            // ignored so auto-loot does not keep resubmitting it.
            case FloorItemPickupResult.ItemUnavailable:
                if (_objects.OfType<FloorItemObject>()
                    .Any(item => item.ObjectId == message.ObjectId))
                {
                    _ignoredAutoLootObjectIds.Add(message.ObjectId);
                }
                break;
            // When the inventory is full and the item is still visible, the item records the
            // current inventory revision. Any other result needs nothing further.
            case FloorItemPickupResult.InventoryFull
                when _objects.OfType<FloorItemObject>()
                    .SingleOrDefault(item => item.ObjectId == message.ObjectId) is { } item:
                item.DeferPickup(_inventory.Revision);
                break;
        }
    }

    /// <summary>Applies the authoritative display name of a visible placed NPC.</summary>
    public void Apply(NpcNameChangedMessage message)
    {
        // A rename must target exactly one visible NPC; the object layer is then redrawn for the
        // new label.
        var npc = _objects.OfType<NpcObject>()
            .SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The renamed NPC object is not present.");
        npc.ApplyName(message.Name);
        _renderer.InvalidateObjects();
    }

    /// <summary>Applies an NPC dialogue page.</summary>
    public void Apply(NpcPageMessage page)
    {
        // A dialogue page is accepted only for an NPC object that is currently in view.
        if (!_objects.Any(value => value is NpcObject && value.ObjectId == page.ObjectId))
        {
            throw new InvalidDataException("The NPC dialogue object is not present.");
        }

        _npcWindow.Apply(_uiRenderer, page);
        BringToFront(FloatingWindow.Npc);
    }

    /// <summary>Starts the exact authoritative NPC guide destination.</summary>
    public void Apply(NpcGuideMessage message)
    {
        // The placement id must resolve through the account's world knowledge; travel then targets
        // that map and tile.
        if (!_worldKnowledge.TryGetNpcPlacement(
            message.PlacementId,
            out var destination))
        {
            throw new InvalidDataException(
                "The NPC guide destination is not present in the account world knowledge.");
        }
        RequestNpcTravel(destination.MapId, new Point(destination.X, destination.Y));
    }

    /// <summary>Closes the local NPC dialogue after an authoritative service result.</summary>
    public void CloseNpcDialogue()
    {
        // The null-conditional call makes this a no-op when no NPC window exists.
        _npcWindow?.CloseFromServer();
    }

    /// <summary>Applies first-party NPC shop state and opens the dedicated owned shop UI.</summary>
    public void Apply(NpcShopStateMessage state)
    {
        // The NPC window is arranged first so its Bounds are current before the shop is placed
        // below it.
        _npcWindow.Arrange(Viewport);
        _npcShopWindow.Apply(state);
        _npcShopWindow.PlaceBelow(Viewport, _npcWindow.Bounds);
        BringToFront(FloatingWindow.Shop);
    }

    /// <summary>Closes the native NPC shop after an explicit server rejection.</summary>
    public void CloseNpcShop()
    {
        _npcShopWindow?.CloseFromServer();
    }

    /// <summary>Applies the authoritative Quick Buy availability preview.</summary>
    public void Apply(NpcQuickBuyPreviewMessage preview)
    {
        _npcShopWindow.Apply(preview);
        BringToFront(FloatingWindow.Shop);
    }

    /// <summary>Applies first-party sell state and opens the native sell UI.</summary>
    public void Apply(NpcSellStateMessage state)
    {
        // The sell window may stay closed after applying the state; in that case nothing is placed
        // or brought to the front.
        _npcWindow.Arrange(Viewport);
        _npcSellWindow.Apply(state);
        if (!_npcSellWindow.IsOpen)
        {
            return;
        }
        _npcSellWindow.PlaceBelow(Viewport, _npcWindow.Bounds);
        BringToFront(FloatingWindow.Sell);
    }

    /// <summary>Applies an authoritative Buy Back page beside the sell window.</summary>
    public void Apply(NpcBuyBackStateMessage state)
    {
        _npcBuyBackWindow.Apply(state);
        if (!_npcBuyBackWindow.IsOpen)
        {
            return;
        }
        // Buy Back is positioned from the sell window's bounds, so it follows wherever the sell
        // window was placed.
        _npcBuyBackWindow.PlaceBeside(Viewport, _npcSellWindow.Bounds);
        BringToFront(FloatingWindow.BuyBack);
    }

    /// <summary>Closes a sell window after an explicit authoritative rejection.</summary>
    public void CloseNpcSell()
    {
        _npcSellWindow?.CloseFromServer();
        _npcBuyBackWindow?.CloseFromServer();
    }

    /// <summary>Applies authoritative Repair state and opens the native Repair UI.</summary>
    public void Apply(NpcRepairStateMessage state)
    {
        _npcWindow.Arrange(Viewport);
        _npcRepairWindow.Apply(state);
        _npcRepairWindow.PlaceBelow(Viewport, _npcWindow.Bounds);
        BringToFront(FloatingWindow.Repair);
    }

    /// <summary>Advances deliberate Auto Town work only from an authoritative action result.</summary>
    public void Apply(NpcTownWorkActionResultMessage message)
    {
        // A result that arrives with no town-work phase and no pending action is stale and is
        // ignored.
        if (_townWorkPhase == TownWorkPhase.None && !_townActionPending)
        {
            return;
        }
        // Otherwise the result must match the action that the current phase expects.
        if (!_townActionPending || message.Action != GetTownWorkAction(_townWorkPhase))
        {
            throw new InvalidDataException("The town-work result has no matching pending action.");
        }
        // A matching result advances to the next town NPC and clears the travel toward the one
        // just served.
        _townActionPending = false;
        _townNpcIndex++;
        ClearAutoTownTravel();
    }

    /// <summary>Closes Repair only after an explicit authoritative failure or NPC end.</summary>
    public void CloseNpcRepair()
    {
        _npcRepairWindow?.CloseFromServer();
    }

    /// <summary>Removes an authoritative object from view and closes local interactions with it.</summary>
    public void RemoveObject(ObjectRemoveMessage message)
    {
        // The local user can never be removed through this path, even though it is in _objects.
        int index = _objects.FindIndex(worldObject => worldObject.ObjectId == message.ObjectId);
        if (index < 0 || ReferenceEquals(_objects[index], _user))
        {
            throw new InvalidDataException("The removed world object is not present.");
        }

        var removed = _objects[index];
        // Damage numbers attached to the object are dropped before the object leaves the list.
        _damageNumbers.Remove(removed);
        _objects.RemoveAt(index);
        _autoCombatEngagementRoutes.Remove(removed.ObjectId);
        // Players also have per-player renderer state, which is released here.
        if (removed is PlayerObject removedPlayer)
        {
            _renderer.RemovePlayer(removedPlayer);
        }
        if (ReferenceEquals(_hoveredObject, removed))
        {
            _hoveredObject = null;
        }
        if (ReferenceEquals(_targetedMonster, removed))
        {
            _targetedMonster = null;
        }
        if (ReferenceEquals(_targetedPlayer, removed))
        {
            _targetedPlayer = null;
        }
        if (removed is MonsterObject removedMonster &&
            _monsterTargetWindow?.IsTarget(removedMonster) == true)
        {
            _monsterTargetWindow.SetTarget(null);
        }
        // Only suppress the removed combat target while it is still alive;
        // the combat intent is cleared either way.
        if (ReferenceEquals(_autoCombatTarget, removed))
        {
            if ((removed is MonsterObject { IsDead: false }) ||
                (removed is RemotePlayerObject { IsDead: false }))
            {
                // The suppression is keyed by object id and stamped with the current timestamp.
                SuppressAutoCombatTarget(removed.ObjectId, Stopwatch.GetTimestamp());
            }
            ClearAutoCombatIntent();
        }
        if (ReferenceEquals(_autoHarvestTarget, removed))
        {
            ClearAutoHarvestIntent();
        }
        // The submitted, accepted and manifest-pending harvest ids are cleared separately because
        // each can name the object without it being the current harvest target.
        if (_submittedAutoHarvestObjectId == removed.ObjectId)
        {
            _submittedAutoHarvestObjectId = null;
        }
        if (_acceptedAutoHarvestObjectId == removed.ObjectId)
        {
            _acceptedAutoHarvestObjectId = null;
        }
        if (_pendingAutoHarvestManifestObjectId == removed.ObjectId)
        {
            _pendingAutoHarvestManifestObjectId = null;
        }
        _autoHarvestSuppressions.Remove(removed.ObjectId);
        if (ReferenceEquals(_autoLootTarget, removed))
        {
            ClearAutoLootIntent();
        }
        if (_submittedAutoLootObjectId == removed.ObjectId)
        {
            _submittedAutoLootObjectId = null;
        }
        // Suppression and ignore entries for the id are dropped, so no entry is left for an object
        // that is no longer in view.
        _autoLootSuppressions.Remove(removed.ObjectId);
        _ignoredAutoLootObjectIds.Remove(removed.ObjectId);
        if (ReferenceEquals(_magicTargetedMonster, removed))
        {
            _magicTargetedMonster = null;
        }
        // The NPC window closes only when it is showing the removed NPC.
        if (removed is NpcObject && _npcWindow?.ObjectId == removed.ObjectId)
        {
            _npcWindow.CloseFromServer();
        }
        _renderer.InvalidateObjects();
        // Lighting is rebuilt only if the removed object emitted light.
        if (removed.Light > 0)
        {
            _renderer.InvalidateLighting();
        }
    }

    /// <summary>Applies an authoritative movement packet to the current world snapshot.</summary>
    public void Apply(ObjectMovementMessage movement)
    {
        Apply(movement, observed: false);
    }

    /// <summary>Applies another actor's movement as a bounded receiver-side observation.</summary>
    public void ApplyObserved(ObjectMovementMessage movement)
    {
        Apply(movement, observed: true);
    }

    /// <summary>
    /// Shared movement path that dispatches by object type; observed tells whether the packet is a
    /// receiver-side observation of another actor.
    /// </summary>
    private void Apply(ObjectMovementMessage movement, bool observed)
    {
        if (movement.X >= _map.Width || movement.Y >= _map.Height)
        {
            throw new InvalidDataException("The authoritative object movement is outside the current map.");
        }
        // SingleOrDefault requires that at most one object holds the id; an absent object becomes
        // InvalidDataException.
        var target = _objects.SingleOrDefault(value => value.ObjectId == movement.ObjectId)
            ?? throw new InvalidDataException("The moving world object is not present.");
        // One timestamp is taken per packet and shared by the object update and any effect it
        // starts.
        long receivedTimestamp = Stopwatch.GetTimestamp();
        switch (target)
        {
            // The local user takes movement only as an observation; an unobserved packet for it
            // goes on to the later cases.
            case UserObject when observed:
                _user.ApplyObservedMovement(movement, receivedTimestamp);
                break;
            case CompanionObject companion:
                companion.Apply(movement, receivedTimestamp);
                break;
            case MonsterObject monster:
                // The old tile is captured before Apply moves the monster, so the teleport effect
                // can run from the old tile to the new one.
                var previousLocation = monster.Location;
                monster.Apply(movement, receivedTimestamp);
                // A Distance of 255 on a Mir2 RedFox starts the renderer's teleport effect instead
                // of relying on the plain move alone.
                if (movement.Distance == 255
                    && monster.Definition is { Profile: MirProfile.Mir2, Image: (ushort)Mir2MonsterImage.RedFox })
                {
                    _renderer.BeginMir2RedFoxTeleport(
                        previousLocation,
                        monster.Location,
                        receivedTimestamp);
                }
                break;
            // The switch takes the first matching case, so this case must stay before
            // RemotePlayerObject if a temporary player is also a remote player.
            case TemporaryPlayerObject temporaryPlayer:
                temporaryPlayer.Apply(movement, receivedTimestamp);
                break;
            case RemotePlayerObject player:
                player.Apply(movement, receivedTimestamp);
                break;
            // Objects of any other type, such as NPCs and floor items, reject movement.
            default:
                throw new InvalidDataException("The moving world object does not support remote movement.");
        }
        _renderer.InvalidateObjects();
    }

    /// <summary>Applies an authoritative action that has no decoded movement/new-position.</summary>
    public void Apply(ObjectCombatActionMessage message)
    {
        // Routes to the private overload with observed set to false; ApplyObserved below passes
        // true.
        Apply(message, observed: false);
    }

    /// <summary>Applies another actor's visible combat action as a bounded observation.</summary>
    public void ApplyObserved(ObjectCombatActionMessage message)
    {
        Apply(message, observed: true);
    }

}
