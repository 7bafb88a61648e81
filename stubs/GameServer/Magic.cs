// Stand-in for the PrivoRa game server: magic. A MagicDefinition for each magic of each profile and
// class (MagicTypeRules.GetTypes) with plain numbers; each character knows those its level allows;
// the magic window's state and key assignments, casts (mana, cooldown, range, damage through
// Combat.cs, healing), charges, attack toggles, summoned pets (and the Wizard's mirror copy), and the
// Taoist's reincarnation of a dead player.
using System.Drawing;
using System.Reflection;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

/// <summary>A character's magic in this run: what it has learned, and when each magic may be cast again.</summary>
internal sealed class MagicBook
{
    public Dictionary<MagicType, LearnedMagic> Learned { get; } = [];
    /// <summary>Environment.TickCount64 at which each cooling magic may be cast again.</summary>
    public Dictionary<MagicType, long> ReadyAt { get; } = [];
    /// <summary>The open reincarnation offer to this character: its id and the caster's name.</summary>
    public (long OfferId, string Caster)? Offer { get; set; }
    /// <summary>The creature its summoning magic called up.</summary>
    public Monster? Pet { get; set; }
    /// <summary>The monster its last magic struck, which its pet goes for.</summary>
    public Monster? Target { get; set; }
    /// <summary>The copy its mirroring magic made, and when it goes.</summary>
    public (long ObjectId, long EndsAt)? Copy { get; set; }
}

internal sealed partial class GameServer
{
    /// <summary>Cells (in each direction) within which a magic reaches its target.</summary>
    private const int MagicRange = 10;
    /// <summary>How long a reincarnation offer stands.</summary>
    private const int ReincarnationOfferMilliseconds = 30_000;
    private long _nextReincarnationOfferId;
    private Timer? _petTimer;

    /// <summary>
    /// Every magic of every profile and class that the client can load (it has a description), in
    /// MagicTypeRules.GetTypes order: 16 magics at each required level from 1 up, 3 mana, 4-8 power
    /// and a 2 second cooldown, with 1 for each parameter its type must carry (MaximumDistance the
    /// magic range).
    /// </summary>
    private static readonly MagicDefinition[] Magics =
        (from profile in new[] { MirProfile.Mir2, MirProfile.Mir3 }
         from characterClass in new[] { CharacterClass.Warrior, CharacterClass.Wizard, CharacterClass.Taoist, CharacterClass.Assassin }
         from pair in MagicTypeRules.GetTypes(profile, characterClass).Where(type => MagicDescriptionCatalog.TryGetEnglish(type, out _))
             .Select((type, index) => (type, index))
         let level = 1 + pair.index / 16
         select new MagicDefinition((long)pair.type, pair.type, pair.type.ToString().Replace(profile.ToString(), string.Empty), CombatElement.None,
             level, 50, level + 2, 100, level + 4, 200, 3, 3, 4, 8, 4, 4, 2000, 10_000, 0, Parameters(pair.type)))
        .Where(definition => definition.HasValidBalance).ToArray();

    /// <summary>
    /// The parameters a magic's type must carry, read from Shared's own table of them
    /// (MagicBehaviorParameterRules keeps it private).
    /// </summary>
    private static MagicParameters Parameters(MagicType type)
    {
        var table = (IReadOnlyDictionary<MagicType, MagicParameterType[]>)typeof(MagicBehaviorParameterRules)
            .GetField("Required", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return new(table.GetValueOrDefault(type, []).Select(parameter => parameter == MagicParameterType.MaximumDistance
            ? new MagicParameter(parameter, MagicRange, MagicRange, MagicRange, MagicRange) : new MagicParameter(parameter, 1, 1, 1, 1)));
    }

    private static IEnumerable<MagicDefinition> MagicsOf(Character character) =>
        Magics.Where(definition => definition.Profile == character.Profile && definition.RequiredClass == character.Class);

    /// <summary>Learns the magic the character's level allows and does not know yet; true when it learned any.</summary>
    private static bool LearnMagic(Character character)
    {
        var learned = false;
        foreach (var definition in MagicsOf(character).Where(definition => definition.RequiredLevel1 <= character.Level && !character.Magic.Learned.ContainsKey(definition.Type)))
        {
            character.Magic.Learned[definition.Type] = new LearnedMagic(character.Id * 10_000 + definition.Id, character.Id, definition.Id, 0, 0);
            learned = true;
        }
        return learned;
    }

    private static MagicStateMessage MagicState(Character character) =>
        new(character.Id, MagicsOf(character).Select(definition => new MagicWindowEntry(definition,
            character.Magic.Learned.TryGetValue(definition.Type, out var learned) ? learned : null)).ToArray());

    /// <summary>On entering the game (not on each map load): the magic state and the cooldowns still running.</summary>
    private void SendMagic(Session session)
    {
        var character = session.Character!;
        LearnMagic(character);
        session.Send(NetworkMessageId.MagicState, MagicState(character).Write);
        _petTimer ??= new Timer(_ => { lock (Sync) PetTick(Environment.TickCount64); }, null, 500, 500);
        var now = Environment.TickCount64;
        foreach (var (magic, readyAt) in character.Magic.ReadyAt.Where(entry => entry.Value > now))
            session.Send(NetworkMessageId.MagicCooldownState, new MagicCooldownStateMessage(magic, (int)(readyAt - now)).Write);
    }

    /// <summary>After a level rise: the magic the new level allows, each told with LearnedMagicChanged.</summary>
    private void LearnNewMagic(Session session)
    {
        var character = session.Character!;
        var known = character.Magic.Learned.Keys.ToHashSet();
        if (!LearnMagic(character)) return;
        foreach (var (magic, learned) in character.Magic.Learned.Where(entry => !known.Contains(entry.Key)))
        {
            session.Log($"learned {magic}");
            session.Send(NetworkMessageId.LearnedMagicChanged, new LearnedMagicChangedMessage(learned).Write);
        }
    }

    /// <summary>
    /// A key (and auto use) for a learned magic; a key another magic held is taken from it, so no
    /// two magics share one. Answered with the whole state.
    /// </summary>
    private void ChangeMagicPreference(Session session, MagicPreferenceChangeMessage request)
    {
        var character = session.Character!;
        var book = character.Magic.Learned;
        if (book.Values.All(learned => learned.Id != request.LearnedMagicId)) return;
        foreach (var (magic, learned) in book.ToArray())
        {
            if (learned.Id == request.LearnedMagicId)
            {
                var definition = Magics.Single(value => value.Id == learned.MagicDefinitionId);
                book[magic] = learned with
                {
                    ShortcutId = request.ShortcutId, AutoUse = request.AutoUse,
                    AutoUseTriggerPercent = MagicAutoUseRules.IsValidTriggerPercent(definition.Type, request.AutoUseTriggerPercent)
                        ? request.AutoUseTriggerPercent : learned.AutoUseTriggerPercent,
                };
            }
            else if (request.ShortcutId != MagicShortcutRules.Unassigned && learned.ShortcutId == request.ShortcutId)
                book[magic] = learned with { ShortcutId = MagicShortcutRules.Unassigned };
        }
        session.Send(NetworkMessageId.MagicState, MagicState(character).Write);
    }

    /// <summary>A persistent attack magic (MagicToggleRules) switched on or off; any other stays as it is. Answered with its record.</summary>
    private void ToggleAttackMagic(Session session, MagicAttackToggleMessage request)
    {
        var book = session.Character!.Magic.Learned;
        if (book.FirstOrDefault(entry => entry.Value.Id == request.LearnedMagicId) is not { Value.Id: > 0 } found) return;
        var learned = MagicToggleRules.IsPersistent(found.Key) ? found.Value with { AttackEnabled = !found.Value.AttackEnabled } : found.Value;
        book[found.Key] = learned;
        session.Log($"toggle {found.Key}: {(learned.AttackEnabled ? "on" : "off")}");
        session.Send(NetworkMessageId.LearnedMagicChanged, new LearnedMagicChangedMessage(learned).Write);
    }

    /// <summary>Whether the character knows the magic and may use it now: its learned record, else why not.</summary>
    private (MagicDefinition Definition, LearnedMagic Learned, int ManaCost)? Usable(Character character, MagicType magic, long now,
        out MagicCastResult refusal, out int cooldown)
    {
        cooldown = 0;
        refusal = MagicCastResult.Unavailable;
        if (!character.Magic.Learned.TryGetValue(magic, out var learned) || character.Health == 0 || MagicTypeRules.IsPassive(magic))
            return null;
        var definition = Magics.Single(value => value.Id == learned.MagicDefinitionId);
        var cost = definition.GetManaCost(learned.Level);
        if (character.Magic.ReadyAt.TryGetValue(magic, out var readyAt) && readyAt > now)
        {
            (refusal, cooldown) = (MagicCastResult.OnCooldown, (int)(readyAt - now));
            return null;
        }
        if (character.Mana < cost)
        {
            refusal = MagicCastResult.InsufficientMana;
            return null;
        }
        return (definition, learned, cost);
    }

    /// <summary>Takes the mana and starts the cooldown of a magic used.</summary>
    private static void Spend(Session session, MagicDefinition definition, int cost, long now)
    {
        var character = session.Character!;
        character.Mana -= cost;
        character.Magic.ReadyAt[definition.Type] = now + definition.CooldownMilliseconds;
        session.Send(NetworkMessageId.PlayerVitals, Vitals(character).Write);
    }

    private static bool IsHealing(MagicType magic) => magic is MagicType.Mir2Healing or MagicType.Mir3Heal;

    private static bool IsReincarnation(MagicType magic) => magic is MagicType.Mir2Reincarnation or MagicType.Mir3Resurrection;

    /// <summary>
    /// A cast: the magic must be learned, off its cooldown and paid for with mana, and its target
    /// (the one named, else what stands on the chosen cell, else that cell) within reach: a dead player for a reincarnation, a living player for a
    /// healing magic, else a monster or a player the attack mode allows. Accepted, the caster's
    /// viewers see it cast and its effect on the target; an attack magic strikes with the
    /// magic's power, a healing magic heals that much, a reincarnation offers the dead player a
    /// revival.
    /// </summary>
    private void Cast(Session session, MagicCastRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var now = Environment.TickCount64;
        var usable = Usable(character, request.Magic, now, out var result, out var cooldown);
        var cell = new Point(request.TargetX, request.TargetY);
        Session? player = null;
        Monster? monster = null;
        if (usable is not null)
        {
            // The target the client names, else what stands on the chosen cell (the caster on its own,
            // and for a summoning or mirroring magic, which calls its creature up beside the caster).
            if (request.TargetObjectId == session.ObjectId || request.TargetObjectId == 0 && cell == new Point(character.X, character.Y)
                || IsSummoning(request.Magic) || request.Magic is MagicType.Mir2Mirroring or MagicType.Mir3MirrorImage)
                player = session;
            else if (request.TargetObjectId != 0)
            {
                player = Playing().FirstOrDefault(other => other.ObjectId == request.TargetObjectId && other.Character!.MapId == character.MapId);
                monster = _monsters.Values.FirstOrDefault(value => value.ObjectId == request.TargetObjectId && value.MapId == character.MapId && !value.Dead);
            }
            else if (FindCombatantAt(cell, session) is { } found)
                (player, monster) = (found.Player, found.Monster);
            var at = player is not null ? new Point(player.Character!.X, player.Character.Y) : monster is not null ? new Point(monster.X, monster.Y) : cell;
            var other = player is not null && player != session ? player.Character! : null;
            var valid = (request.TargetObjectId == 0 || player is not null || monster is not null)
                && Math.Max(Math.Abs(at.X - character.X), Math.Abs(at.Y - character.Y)) <= MagicRange
                && (IsReincarnation(request.Magic) ? other?.Health == 0
                    : IsHealing(request.Magic) ? player?.Character!.Health > 0
                    : other is null || other.Health > 0 && CombatRules.CanAttackPlayerTarget(character.Combat.AttackMode, false, false,
                        other.Combat.Criminality is PlayerCriminality.Brown or PlayerCriminality.Red));
            result = valid ? MagicCastResult.Accepted : MagicCastResult.InvalidTarget;
            cell = at;
        }
        if (result == MagicCastResult.Accepted)
            character.Direction = request.Direction;
        session.Log($"cast {request.Magic} at {request.TargetObjectId}: {result}");
        session.Send(NetworkMessageId.MagicCastResult, new MagicCastResultMessage(request.Sequence, result, request.Magic,
            character.X, character.Y, character.Direction, 0, cooldown).Write);
        if (result != MagicCastResult.Accepted) return;
        var (definition, learned, cost) = usable!.Value;
        Spend(session, definition, cost, now);
        session.Send(NetworkMessageId.MagicCooldownState, new MagicCooldownStateMessage(request.Magic, definition.CooldownMilliseconds).Write);
        var targetId = monster?.ObjectId ?? player?.ObjectId ?? 0;
        var target = new MovementPoint(cell.X, cell.Y);
        Broadcast(session, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(session.ObjectId, character.Direction,
            ObjectCombatAction.Cast, CombatElement.None, new MovementPoint(character.X, character.Y), request.Magic, targetId, target).Write);
        ToViewers(session, NetworkMessageId.MagicEffectEvent, new MagicEffectEventMessage(MagicEffectEventKind.OneShot, request.Magic,
            targetId, target.X, target.Y, 0, Presentation: MagicEffectPresentation.Impact).Write);
        var (minimum, maximum) = definition.GetPowerRange(learned.Level);
        var power = Roll(minimum, maximum);
        if (IsReincarnation(request.Magic))
            OfferReincarnation(session, player!);
        else if (IsSummoning(request.Magic))
            Summon(session, request.Magic);
        else if (request.Magic is MagicType.Mir2Mirroring or MagicType.Mir3MirrorImage)
            Mirror(session, request.Magic, definition.GetDurationMilliseconds(learned.Level));
        else if (IsHealing(request.Magic))
        {
            var healed = player!.Character!;
            healed.Health = Math.Min(healed.MaxHealth, healed.Health + power);
            player.Send(NetworkMessageId.PlayerVitals, Vitals(healed).Write);
        }
        else if (monster is not null)
        {
            character.Magic.Target = monster;
            DamageMonster(session, monster, power, request.Magic);
        }
        else if (player is not null && player != session)
            DamagePlayer(session, player, power, request.Magic);
    }

    /// <summary>A charged magic (the next swing carries it): learned, off its cooldown and paid for; granted with its cooldown.</summary>
    private void Charge(Session session, MagicChargeRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var now = Environment.TickCount64;
        var usable = Usable(session.Character!, request.Magic, now, out var refusal, out var cooldown);
        var result = usable is not null ? MagicChargeResult.Accepted
            : refusal switch { MagicCastResult.OnCooldown => MagicChargeResult.OnCooldown, MagicCastResult.InsufficientMana => MagicChargeResult.InsufficientMana, _ => MagicChargeResult.Unavailable };
        if (usable is { } used)
        {
            Spend(session, used.Definition, used.ManaCost, now);
            cooldown = used.Definition.CooldownMilliseconds;
        }
        session.Log($"charge {request.Magic}: {result}");
        session.Send(NetworkMessageId.MagicChargeResult, new MagicChargeResultMessage(request.RequestId, result, request.Magic, cooldown).Write);
    }

    /// <summary>The dead player is asked whether to come back where it lies.</summary>
    private void OfferReincarnation(Session caster, Session dead)
    {
        var offer = ++_nextReincarnationOfferId;
        dead.Character!.Magic.Offer = (offer, caster.Character!.Name);
        dead.Send(NetworkMessageId.ReincarnationOffer, new ReincarnationOfferMessage(offer, caster.Character.Name, ReincarnationOfferMilliseconds).Write);
    }

    /// <summary>Accepting the open offer revives the player where it lies (its map reloads there); refusing leaves it dead.</summary>
    private void AnswerReincarnation(Session session, ReincarnationResponseMessage response)
    {
        var character = session.Character!;
        if (character.Magic.Offer?.OfferId != response.OfferId) return;
        character.Magic.Offer = null;
        session.Log($"reincarnation {(response.Accepted ? "accepted" : "refused")}");
        if (!response.Accepted || character.Health > 0) return;
        (character.Health, character.Mana) = (character.MaxHealth, character.MaxMana);
        ChangeMap(session, character.MapId, new Point(character.X, character.Y));
    }

    private static bool IsSummoning(MagicType magic) => magic is MagicType.Mir2SummonSkeleton or MagicType.Mir2SummonShinsu or MagicType.Mir2SummonHolyDeva
        or MagicType.Mir3SummonSkeleton or MagicType.Mir3SummonJinSkeleton or MagicType.Mir3SummonShinsu or MagicType.Mir3SummonDemonicCreature;

    /// <summary>A skeleton (Content) stands up beside the caster, in place of the one it had; the caster is told its pets.</summary>
    private void Summon(Session owner, MagicType magic)
    {
        var character = owner.Character!;
        if (character.Magic.Pet is { } old)
            HideMonster(old);
        var pet = Place(new RespawnDefinition(0, false, Content.SkeletonId, character.MapId, character.X, character.Y, 1, 1, 60, character.X, character.Y));
        character.Magic.Pet = pet;
        if (pet is not null)
        {
            (pet.Owner, pet.SourceMagic) = (owner, magic);
            ShowMonster(pet);
        }
        SendPets(owner);
    }

    private static void SendPets(Session owner)
    {
        var pets = owner.Character!.Magic.Pet is { Dead: false } pet
            ? [new OwnedPetState(pet.ObjectId, pet.SourceMagic, pet.MapId, pet.X, pet.Y, pet.Health, pet.Definition.Health, pet.Definition.MinAC,
                pet.Definition.MaxAC, pet.Definition.MinAMC, pet.Definition.MaxAMC, pet.Target?.ObjectId ?? 0, pet.Definition.MinDC, pet.Definition.MaxDC,
                pet.Definition.Accuracy, 0, pet.Definition.AttackDelayMilliseconds, [])]
            : Array.Empty<OwnedPetState>();
        owner.Send(NetworkMessageId.OwnedPetState, new OwnedPetStateMessage(pets).Write);
    }

    /// <summary>A copy of the caster (TemporaryPlayerSpawn) stands beside it for the magic's duration.</summary>
    private void Mirror(Session owner, MagicType magic, int duration)
    {
        var character = owner.Character!;
        if (character.Magic.Copy is not null || FindFreeCell(character.MapId, character.X, character.Y) is not { } cell) return;
        var looks = Appearance(character);
        var objectId = ++_nextObjectId;
        character.Magic.Copy = (objectId, Environment.TickCount64 + duration);
        ToViewers(owner, NetworkMessageId.TemporaryPlayerSpawn, new TemporaryPlayerSpawnMessage(objectId, owner.ObjectId, magic, character.Name,
            character.Profile, character.Class, character.Gender, character.Hair, 0, looks.WeaponShape, looks.WeaponColour, looks.ArmourShape,
            looks.ArmourColour, 0, looks.Light, cell.X, cell.Y, character.Direction, false).Write);
        owner.Send(NetworkMessageId.OwnedSummonState, new OwnedSummonStateMessage(true).Write);
    }

    /// <summary>
    /// The summoned creatures' turn: each goes when its owner has left its map or a while after it
    /// died; otherwise (unless the pet mode is Rest) it fights the nearest monster that fights its
    /// owner or that its owner's magic struck, stepping up to it and striking it on its attack interval, else follows its owner.
    /// A copy goes when its time is up.
    /// </summary>
    private void PetTick(long now)
    {
        foreach (var owner in _sessions.Where(session => session.Character?.Magic.Copy is { } copy && copy.EndsAt <= now).ToArray())
        {
            ToViewers(owner, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(owner.Character!.Magic.Copy!.Value.ObjectId).Write);
            owner.Character.Magic.Copy = null;
            owner.Send(NetworkMessageId.OwnedSummonState, new OwnedSummonStateMessage(false).Write);
        }
        foreach (var pet in _monsters.Values.Where(monster => monster.Owner is not null).ToArray())
        {
            var owner = pet.Owner!;
            var character = owner.Character;
            if (character?.Magic.Pet != pet || character.MapId != pet.MapId || pet.Dead && now - pet.DiedAt >= 3000)
            {
                HideMonster(pet);
                if (character?.Magic.Pet == pet)
                {
                    character.Magic.Pet = null;
                    SendPets(owner);
                }
                continue;
            }
            if (pet.Dead || owner.Stage != ConnectionStage.Game) continue;
            var target = character.Combat.PetMode == PetMode.Rest ? null : _monsters.Values
                .Where(monster => monster.Owner is null && !monster.Dead && monster.MapId == pet.MapId && (monster.Target == owner || monster == character.Magic.Target))
                .OrderBy(monster => Math.Max(Math.Abs(monster.X - pet.X), Math.Abs(monster.Y - pet.Y))).FirstOrDefault();
            var goal = target is not null ? new Point(target.X, target.Y) : new Point(character.X, character.Y);
            var distance = Math.Max(Math.Abs(goal.X - pet.X), Math.Abs(goal.Y - pet.Y));
            var direction = MovementRules.GetDirection(goal.X - pet.X, goal.Y - pet.Y);
            if (target is not null && distance == 1)
            {
                if (now < pet.NextAttackAt) continue;
                (pet.Direction, pet.NextAttackAt) = (direction, now + pet.Definition.AttackDelayMilliseconds);
                foreach (var viewer in Viewers(pet))
                    viewer.Send(NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(pet.ObjectId, direction, ObjectCombatAction.Attack,
                        CombatElement.None, new MovementPoint(pet.X, pet.Y)).Write);
                owner.Log($"pet {pet.ObjectId} strikes {target.Definition.Name} {target.ObjectId}");
                DamageMonster(owner, target, Strike(pet.Definition.CreateCombinedStats(), target.Definition.MinAC, target.Definition.MaxAC, target.Definition.Agility));
                SendPets(owner);
                continue;
            }
            if (distance <= (target is null ? 2 : 1)) continue;
            // Straight on, else a step to either side of that (round the owner or another creature).
            var step = new[] { 0, 1, 7 }.Select(turn => (MapDirection)(((int)direction + turn) % 8))
                .Select(way => (Way: way, Cell: new Point(pet.X + MovementRules.GetOffset(way).X, pet.Y + MovementRules.GetOffset(way).Y)))
                .FirstOrDefault(way => IsInside(MapCells[pet.MapId], way.Cell.X, way.Cell.Y) && !MapCells[pet.MapId].IsBlocked(way.Cell.X, way.Cell.Y) && !IsOccupied(pet.MapId, way.Cell.X, way.Cell.Y, null));
            if (step.Cell.IsEmpty) continue;
            int x = step.Cell.X, y = step.Cell.Y;
            (pet.X, pet.Y, pet.Direction) = (x, y, step.Way);
            foreach (var viewer in Viewers(pet))
                viewer.Send(NetworkMessageId.ObjectMovement, new ObjectMovementMessage(pet.ObjectId, x, y, step.Way, 1, false).Write);
            ShowMonster(pet);
            SendPets(owner);
        }
    }
}
