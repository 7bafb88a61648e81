/*
 * Applies combat-action messages from the server to world objects on the client, and starts the
 * matching renderer effects and sounds. Apply checks the message, finds the acting object and
 * branches on its runtime type. Monsters update their own state and then pass through a chain of
 * separate per-monster checks, each of which may start an effect; a death also clears any
 * targeting field that points at that monster. Player objects go through
 * BeginRemotePlayerCombatPresentation. ApplyMonsterKnowledge rebinds monster definitions, textures
 * and audio, and RequestNearestFloorItemPickup queues pickups within the user's pickup radius.
 */
using PrivoRa.Client.Audio;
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
    /// The observed flag only matters for the UserObject case, where it picks ApplyObserved plus
    /// presentation over a plain Apply. Three inputs throw InvalidDataException: a location outside
    /// the map, an object id that is absent, or an object type with no case below. The method
    /// dereferences _map and _renderer with the null-forgiving operator, so it must only run once
    /// both are set.
    /// </summary>
    private void Apply(ObjectCombatActionMessage message, bool observed)
    {
        var source = message.ObjectLocation;
        // Only the upper bounds are checked. Coordinates are zero-based, so X equal to _map.Width
        // is already outside the map and is rejected.
        if (source.X >= _map!.Width || source.Y >= _map.Height)
        {
            throw new InvalidDataException("The combat object location is outside the map.");
        }

        // SingleOrDefault also throws if two objects in _objects share the id, so object ids are
        // expected to be unique.
        var actor = _objects.SingleOrDefault(value => value.ObjectId == message.ObjectId) ?? throw new InvalidDataException("The combat object is not present.");

        // Decides whether a Mir2 monster action gets the generic Mir2 attack effect. The named
        // arms are tried before the catalog lookup, so a listed image never reaches the catalog
        // check. For example, MedusaQueen with Cast returns false even if the image is also in
        // Mir2ProjectileMonsters.
        static bool IsMir2MonsterEffectAction(Mir2MonsterImage image, ObjectCombatActionMessage action)
        {
            return image switch
            {
                Mir2MonsterImage.MedusaQueen or Mir2MonsterImage.MedusaLord or Mir2MonsterImage.DungeonWall or Mir2MonsterImage.TeranBoss1 or Mir2MonsterImage.SwineTenderizer => action.Action == ObjectCombatAction.Attack,
                Mir2MonsterImage.DualBladesoulSummoner => action.Action is ObjectCombatAction.Attack or ObjectCombatAction.Cast or ObjectCombatAction.RangeAttack,
                Mir2MonsterImage.DreadSpider or Mir2MonsterImage.KeratixAssassin or Mir2MonsterImage.HellBringer or Mir2MonsterImage.TempleSoldier or Mir2MonsterImage.KillerPlantCactus or
                    Mir2MonsterImage.PincerAnt or Mir2MonsterImage.MutatedManworm or Mir2MonsterImage.BlackPincerAnt or Mir2MonsterImage.EvilSnake or Mir2MonsterImage.BlueSnake =>
                    action.Action is ObjectCombatAction.Cast or ObjectCombatAction.RangeAttack,
                _ when MagicEffectCatalog.Mir2ProjectileMonsters.Contains(image) || MagicEffectCatalog.Mir2CastingMonsters.Contains(image) => action.Action is ObjectCombatAction.Cast or ObjectCombatAction.RangeAttack,
                _ => false
            };
        }

        // One timestamp is taken for the whole message. The state update and every effect started
        // below therefore share the same start time.
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        switch (actor)
        {
            case MonsterObject monster:
                // The monster's own state is updated before any effect is chosen, whichever effect
                // branches match afterwards.
                monster.Apply(message, timestamp);
                if (monster.Definition.Profile == MirProfile.Mir2)
                {
                    // The cast to Mir2MonsterImage is only made under the Mir2 profile check,
                    // because Image values of the other profile belong to Mir3MonsterImage.
                    var image = (Mir2MonsterImage)monster.Definition.Image;
                    if (IsMir2MonsterEffectAction(image, message))
                    {
                        var target = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                        // The destination is chosen in this order: an explicit message location,
                        // then the resolved target's location, then the monster's own tile. For
                        // example, with no Location and an unknown TargetObjectId, the effect is
                        // aimed at monster.Location.
                        var destination = message.Location is { } location ? new Point(location.X, location.Y) : target?.Location ?? monster.Location;
                        _renderer!.BeginMir2MonsterAttack(image, message.Magic, monster.ObjectId, monster.Location, message.TargetObjectId, destination, message.Direction, monster.Audio, timestamp);
                    }
                }

                // The checks from here on are separate if statements rather than else-if, so one
                // message can start several effects. This one needs a Mir2 monster with image 19,
                // a RangeAttack and a target present in _objects.
                if (message.Action == ObjectCombatAction.RangeAttack && monster.Definition is { Profile: MirProfile.Mir2, Image: 19 } && _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId) is { } frostTigerTarget)
                {
                    _renderer!.BeginFrostTigerRangeAttack(frostTigerTarget.ObjectId, frostTigerTarget.Location, monster.Location, message.Direction, monster.Audio[MonsterAudioAction.RangeTravel], monster.Audio[MonsterAudioAction.RangeImpact], timestamp);
                }

                // Only RangeAttack actions by the listed Mir3 images enter this branch.
                if (message.Action == ObjectCombatAction.RangeAttack && monster.Definition is { Profile: MirProfile.Mir3, Image: 37 or 38 or 39 or 43 or 45 or 46 or 55 or 56 or 64 or 82 or 83 or 84 or 89 or 120 or 126 or 127 or 128 or 140 or 142 or 143 or 148 or 149 or 150 or 152 or 153 or 154 or 167 })
                {
                    var target = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    // Images 38, 43 and 56 start the effect even with no target, in which case a
                    // default location is passed. The other listed images need a resolved target.
                    if (monster.Definition.Image is 38 or 43 or 56 || target is not null)
                    {
                        _renderer!.BeginMir3MonsterSpecialAttack((Mir3MonsterImage)monster.Definition.Image, monster.ObjectId, monster.Location, message.TargetObjectId, target?.Location ?? default, message.Direction, timestamp);
                    }
                }

                if (message.Action == ObjectCombatAction.RangeAttack && message.Magic == MagicType.BalefulPolearm && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.ArchLichBalder } &&
                    _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId) is { } archLichTarget)
                {
                    _renderer!.BeginArchLichRangeAttack(monster.ObjectId, monster.Location, archLichTarget.ObjectId, archLichTarget.Location, timestamp);
                }

                if (message.Action == ObjectCombatAction.Cast && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.ArchLichBalder })
                {
                    _renderer!.BeginArchLichSummon(monster.ObjectId, monster.Location, message.Direction, timestamp);
                }

                if (message.Action == ObjectCombatAction.Cast && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.DejectedDemon1 })
                {
                    _renderer!.BeginMir3MonsterAppear(Mir3MonsterImage.DejectedDemon1, monster.Location, timestamp);
                }

                if (message.Action == ObjectCombatAction.Cast && monster.Definition is { Profile: MirProfile.Mir2, Image: 206 or 258 })
                {
                    _renderer!.BeginMir2MonsterAppear((Mir2MonsterImage)monster.Definition.Image, monster.Location, timestamp);
                }

                // These melee specials pass a default target location, and the renderer receives
                // only the target id.
                if (message.Action == ObjectCombatAction.Attack && monster.Definition is { Profile: MirProfile.Mir3, Image: 34 or 86 or 88 or 108 or 123 or 136 or 139 })
                {
                    _renderer!.BeginMir3MonsterSpecialAttack((Mir3MonsterImage)monster.Definition.Image, monster.ObjectId, monster.Location, message.TargetObjectId, default, message.Direction, timestamp);
                }

                // Nothing is drawn for image 101 when the target cannot be found, for both Attack
                // and RangeAttack.
                if ((message.Action == ObjectCombatAction.Attack || message.Action == ObjectCombatAction.RangeAttack) && monster.Definition is { Profile: MirProfile.Mir3, Image: 101 })
                {
                    var hellfireTarget = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    if (hellfireTarget is not null)
                    {
                        _renderer!.BeginRazorTuskAttack(monster.ObjectId, monster.Location, message.Action, hellfireTarget.ObjectId, hellfireTarget.Location, timestamp);
                    }
                }

                if ((message.Action == ObjectCombatAction.Attack || message.Action == ObjectCombatAction.RangeAttack) && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.JinchonDevil })
                {
                    _renderer!.BeginJinchonDevilAttack(monster.ObjectId, monster.Location, message.Action, message.Direction, timestamp);
                }

                if ((message.Action == ObjectCombatAction.Attack || message.Action == ObjectCombatAction.RangeAttack) && monster.Definition is { Profile: MirProfile.Mir3, Image: 156 or 157 })
                {
                    _renderer!.BeginFrostHolyPalaceDancerAttack((Mir3MonsterImage)monster.Definition.Image, monster.ObjectId, monster.Location, message.Action, message.Direction, timestamp);
                }

                // The ice-prison effect uses the resolved target's own id and location, not only
                // the message's TargetObjectId.
                if (message.Action == ObjectCombatAction.TargetEffect && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.SternanFrozenCmdr }
                    && _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId) is { } icePrisonTarget)
                {
                    _renderer!.BeginMir3MonsterSpecialAttack(Mir3MonsterImage.SternanFrozenCmdr, monster.ObjectId, monster.Location, icePrisonTarget.ObjectId, icePrisonTarget.Location, message.Direction, timestamp);
                }

                if (message.Action == ObjectCombatAction.TargetEffect && monster.Definition is { Profile: MirProfile.Mir2, Image: 254 } &&
                    _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId) is { } bloodTarget)
                {
                    _renderer!.BeginMir2MonsterTargetEffect(Mir2MonsterImage.BloodEvilAxeman, bloodTarget.ObjectId, bloodTarget.Location, timestamp);
                }

                // This needs Cast, the Mir3FrozenEarth magic and the WhiteWolfWarrior image all
                // together.
                if (message.Action == ObjectCombatAction.Cast && message.Magic == MagicType.Mir3FrozenEarth && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.WhiteWolfWarrior })
                {
                    _renderer!.BeginWerewolfFrozenEarth(monster.ObjectId, monster.Location, message.Direction, timestamp);
                }

                if ((message.Action == ObjectCombatAction.Attack || message.Action == ObjectCombatAction.RangeAttack) && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.FerociousIceTiger })
                {
                    _renderer!.BeginFerociousIceTigerAttack(monster.ObjectId, monster.Location, message.Direction, message.Action, timestamp);
                }

                // The && inside the parentheses binds tighter than ||. The branch therefore
                // matches BanyaGuard2 casting BalefulPolearm or GeneralRangeAttack, or BanyaGuard1
                // casting SwiftMovement.
                if (message.Action == ObjectCombatAction.Cast && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.BanyaGuard1 or (ushort)Mir3MonsterImage.BanyaGuard2 } guard &&
                    (guard.Image == (ushort)Mir3MonsterImage.BanyaGuard2 && message.Magic is MagicType.BalefulPolearm or MagicType.GeneralRangeAttack ||
                    guard.Image == (ushort)Mir3MonsterImage.BanyaGuard1 && message.Magic == MagicType.SwiftMovement))
                {
                    // The cast path passes true here, while the plain Attack path below passes
                    // false for the same guards.
                    _renderer!.BeginBanyaTempleGuardAttack((Mir3MonsterImage)guard.Image, true, monster.ObjectId, monster.Location, message.Direction, timestamp);
                    var guardTarget = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    // BanyaGuard2 with GeneralRangeAttack only gets the guard animation above, and
                    // only BalefulPolearm adds the fireball, which needs a target that can be
                    // found.
                    if (guard.Image == (ushort)Mir3MonsterImage.BanyaGuard2 && message.Magic == MagicType.BalefulPolearm)
                    {
                        if (guardTarget is not null)
                        {
                            _renderer!.BeginBanyaLeftGuardFireBall(monster.ObjectId, monster.Location, guardTarget.ObjectId, guardTarget.Location, timestamp);
                        }
                    }
                    else if (guard.Image == (ushort)Mir3MonsterImage.BanyaGuard1)
                    {
                        // With no resolved target, the cast goes out with target id 0 and a
                        // default location.
                        _renderer!.BeginRemoteMagicCast(message.Magic, monster.ObjectId, guardTarget?.ObjectId ?? 0, guardTarget?.Location ?? default, timestamp, true);
                    }
                }

                if (message.Action == ObjectCombatAction.Attack && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.BanyaGuard1 or (ushort)Mir3MonsterImage.BanyaGuard2 } mirageGuard)
                {
                    _renderer!.BeginBanyaTempleGuardAttack((Mir3MonsterImage)mirageGuard.Image, false, monster.ObjectId, monster.Location, message.Direction, timestamp);
                }

                if (message.Action == ObjectCombatAction.Cast && message.Magic == MagicType.SwiftMovement && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.SkeletonWarrior or (ushort)Mir3MonsterImage.BanyaGuard4 })
                {
                    var guardTarget = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    _renderer!.BeginRemoteMagicCast(message.Magic, monster.ObjectId, guardTarget?.ObjectId ?? 0, guardTarget?.Location ?? default, timestamp, true);
                }

                // This branch matches on Mir3AI rather than on profile and image, so any monster
                // definition with that AI qualifies.
                if (message.Action == ObjectCombatAction.Cast && message.Magic is MagicType.SwiftMovement or MagicType.CormorantDive && monster.Definition is { Mir3AI: Mir3MonsterAI.MalgaSniperLeader })
                {
                    var malgaTarget = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    _renderer!.BeginRemoteMagicCast(message.Magic, monster.ObjectId, malgaTarget?.ObjectId ?? 0, malgaTarget?.Location ?? default, timestamp, true);
                }

                if (message.Action == ObjectCombatAction.Cast && message.Magic == MagicType.Charge && monster.Definition is { Profile: MirProfile.Mir3, Image: (ushort)Mir3MonsterImage.PalaceCaptain or (ushort)Mir3MonsterImage.DeluxePalaceCaptain })
                {
                    var banyaCaptainTarget = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    _renderer!.BeginRemoteMagicCast(message.Magic, monster.ObjectId, banyaCaptainTarget?.ObjectId ?? 0, banyaCaptainTarget?.Location ?? default, timestamp, true);
                }

                // This branch is for a Mir2 image 4 monster doing a Thrusting RangeAttack, shown
                // as a remote magic cast.
                if (message.Action == ObjectCombatAction.RangeAttack && message.Magic == MagicType.Thrusting && monster.Definition is { Profile: MirProfile.Mir2, Image: 4 })
                {
                    var mir2Target = _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
                    _renderer!.BeginRemoteMagicCast(message.Magic, monster.ObjectId, mir2Target?.ObjectId ?? 0, mir2Target?.Location ?? default, timestamp, true);
                }

                // The death checks compare object references, so only the exact instance held in
                // each targeting field is cleared.
                if (message.Action == ObjectCombatAction.Die && ReferenceEquals(_targetedMonster, monster))
                {
                    _targetedMonster = null;
                }

                if (message.Action == ObjectCombatAction.Die && _monsterTargetWindow?.IsTarget(monster) == true)
                {
                    _monsterTargetWindow.SetTarget(null);
                }

                if (message.Action == ObjectCombatAction.Die && ReferenceEquals(_autoCombatTarget, monster))
                {
                    // A harvestable auto-combat target has its id stored before the auto-combat
                    // intent is cleared.
                    if (IsAutoHarvestMonster(monster))
                    {
                        _pendingAutoHarvestManifestObjectId = monster.ObjectId;
                    }

                    ClearAutoCombatIntent();
                }

                if (message.Action == ObjectCombatAction.Die && ReferenceEquals(_magicTargetedMonster, monster))
                {
                    _magicTargetedMonster = null;
                }

                break;
            // Only the observed case starts presentation effects for the user; an unobserved
            // message just updates state.
            case UserObject user:
                if (observed)
                {
                    user.ApplyObserved(message, timestamp);
                    BeginRemotePlayerCombatPresentation(user, message, timestamp);
                }
                else
                {
                    user.Apply(message, timestamp);
                }

                break;
            // Temporary and remote players always get both the state update and the presentation.
            case TemporaryPlayerObject temporary:
                temporary.Apply(message, timestamp);
                BeginRemotePlayerCombatPresentation(temporary, message, timestamp);
                break;
            case RemotePlayerObject remote:
                remote.Apply(message, timestamp);
                BeginRemotePlayerCombatPresentation(remote, message, timestamp);
                break;
            // Any other object type, such as one with no combat support, is rejected as invalid
            // data.
            default:
                throw new InvalidDataException("The combat object does not support the action.");
        }

        // Objects are invalidated after every action, while lighting is recomputed only for
        // Revive.
        _renderer!.InvalidateObjects();
        if (message.Action == ObjectCombatAction.Revive)
        {
            _renderer.InvalidateLighting();
        }
    }

    /// <summary>
    /// An Attack starts the attack effect and then returns at the Cast check, so at most one of the
    /// two presentations runs per message. Both presentations use FinalLocation rather than
    /// Location as the player's position.
    /// </summary>
    private void BeginRemotePlayerCombatPresentation(PlayerObject player, ObjectCombatActionMessage message, long timestamp)
    {
        if (message.Action == ObjectCombatAction.Attack)
        {
            _renderer!.BeginRemotePlayerAttack(message.Magic, player.ObjectId, player.FinalLocation, message.Direction, timestamp, IsPlayerSoundAudible(player));
        }

        if (message.Action != ObjectCombatAction.Cast)
        {
            return;
        }

        // A target id equal to the user's resolves straight to _user without searching _objects.
        var target = message.TargetObjectId == _user.ObjectId ? _user : _objects.SingleOrDefault(value => value.ObjectId == message.TargetObjectId);
        var origin = player.FinalLocation;
        // This order differs from the monster path: the target's location comes first, then the
        // message location, then the caster's own tile. For example, with a resolved target and a
        // message Location both present, the cast is aimed at the target.
        var destination = target?.Location ?? (message.Location is { } location ? new Point(location.X, location.Y) : origin);
        _renderer!.BeginRemotePlayerCast(
            message.Magic,
            player.ObjectId,
            origin,
            message.Direction,
            target?.ObjectId ?? 0,
            destination,
            timestamp,
            IsPlayerSoundAudible(player));
    }

    /// <summary>
    /// The bestiary and map windows are refreshed before the loop runs. Monsters whose MonsterId
    /// has no definition in the cache are skipped and keep their current data. Textures are looked
    /// up by profile, image and form, and audio by profile and image only.
    /// </summary>
    public void ApplyMonsterKnowledge(MonsterKnowledgeCache knowledge)
    {
        _bestiaryWindow?.ApplyMonsterKnowledge();
        _mapWindow?.ApplyMonsterKnowledge();
        var knowledgeChanged = false;
        var lightChanged = false;
        foreach (var monster in _objects.OfType<MonsterObject>())
        {
            if (!knowledge.TryGetDefinition(monster.MonsterId, out var definition))
            {
                continue;
            }

            var previousLight = monster.Light;
            var textures = _monsterTextures!.Get(definition.Profile, definition.Image, monster.Form);
            var audio = _monsterAudio!.Get(definition.Profile, definition.Image);
            // The flags are combined with |= so that a single changed monster is enough to trigger
            // the invalidation below.
            knowledgeChanged |= monster.ApplyKnowledge(definition, textures, audio);
            // The light is captured before ApplyKnowledge, so lighting is invalidated only when a
            // monster's light value really changed.
            lightChanged |= monster.Light != previousLight;
        }

        if (knowledgeChanged)
        {
            // Cached auto-combat engagement routes are dropped whenever any monster's knowledge
            // changed.
            _autoCombatEngagementRoutes.Clear();
            _renderer!.InvalidateObjects();
        }

        if (lightChanged)
        {
            _renderer!.InvalidateLighting();
        }
    }
    public void RequestNearestFloorItemPickup()
    {
        var user = _user;
        // No pickup is queued while the user is missing or dead, while text input has focus, or
        // while the confirmation or death window is open.
        if (user is null || user.IsDead || HasTextInputFocus || _confirmationDialog?.IsOpen == true || _deathWindow?.IsOpen == true)
        {
            return;
        }

        // A negative stat is clamped to 0, which limits pickups to items on the user's own tile.
        // Distance is the larger of the X and Y offsets. For example, a user at (10,10) and an
        // item at (12,9) are 2 apart, so that item passes when the radius is at least 2.
        var radius = Math.Max(0, user.Stats[StatType.PickupRadius]);
        TryQueueFloorItemPickup(floorItem => Math.Max(Math.Abs(floorItem.Location.X - user.Location.X), Math.Abs(floorItem.Location.Y - user.Location.Y)) <= radius);
    }
}
