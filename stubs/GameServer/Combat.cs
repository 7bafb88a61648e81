// Stand-in for the PrivoRa game server: fighting in the world. Attacks on monsters and players (a
// physical hit from the attacker's and the target's stats), monsters striking back on a timer,
// kills with their experience (MonsterRewardFormulas) and drops (DropDefinition), levels, death and
// revive, the attack mode, the PvP name colours and log, harvesting corpses and mining.
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

/// <summary>A character's fighting state in this run: its attack and pet modes, its name colour,
/// when it may act again, and its PvP log.</summary>
internal sealed class CombatState
{
    public AttackMode AttackMode { get; set; } = AttackMode.Peace;
    public PetMode PetMode { get; set; } = PetMode.Attack;
    public PlayerCriminality Criminality { get; set; }
    /// <summary>Whether the modes were sent since StartGame.</summary>
    public bool Entered { get; set; }
    /// <summary>Environment.TickCount64 before which a new attack or mining swing is refused.</summary>
    public long NextActionAt { get; set; }
    /// <summary>Environment.TickCount64 at which a dead character's death window has counted down.</summary>
    public long RespawnAt { get; set; }
    /// <summary>This run's fights, one row per opponent character id.</summary>
    public Dictionary<long, PvpLogRow> Fights { get; } = [];
}

internal sealed partial class GameServer
{
    /// <summary>A player's death window counts down this long; then the combat tick revives a player still dead.</summary>
    private const int AutoRespawnMilliseconds = 10_000;
    /// <summary>How long the attacker sees a monster's health after a hit.</summary>
    private const int HealthRevealMilliseconds = 5_000;
    private Timer? _combatTimer;

    /// <summary>The character's own stats at its level: health, mana and the physical attack, defence, accuracy and agility.</summary>
    private static Stats LevelStats(Character character) => new([
        new(StatType.Health, character.MaxHealth), new(StatType.Mana, character.MaxMana),
        new(StatType.MinDC, 2 + character.Level / 2), new(StatType.MaxDC, 5 + character.Level),
        new(StatType.MinAC, 1 + character.Level / 3), new(StatType.MaxAC, 2 + character.Level / 2),
        new(StatType.Accuracy, 8), new(StatType.Agility, 5)]);

    /// <summary>What a character fights with: its whole stats (Items.cs).</summary>
    private static Stats FightingStats(Character character) => Stats(character).Stats;

    /// <summary>The attack and pet modes and the map's PvP state, once the client has entered the game (not again after a map change).</summary>
    private void EnterCombat(Session session)
    {
        var state = session.Character!.Combat;
        if (state.Entered) return;
        state.Entered = true;
        session.Send(NetworkMessageId.AttackModeState, new AttackModeStateMessage(state.AttackMode).Write);
        session.Send(NetworkMessageId.PetModeState, new PetModeStateMessage(state.PetMode).Write);
        session.Send(NetworkMessageId.PlayerPvpState, new PlayerPvpStateMessage(session.Character.MapId, 0, false).Write);
        if (state.Criminality != PlayerCriminality.Innocent)
            session.Send(NetworkMessageId.PlayerCriminalityChanged, new PlayerCriminalityChangedMessage(session.ObjectId, state.Criminality).Write);
        _combatTimer ??= new Timer(_ => { lock (Sync) CombatTick(Environment.TickCount64); }, null, 250, 250);
    }

    private void ChangeAttackMode(Session session, AttackModeChangeMessage request)
    {
        session.Character!.Combat.AttackMode = request.Mode;
        session.Send(NetworkMessageId.AttackModeState, new AttackModeStateMessage(request.Mode).Write);
    }

    private void ChangePetMode(Session session, PetModeChangeMessage request)
    {
        session.Character!.Combat.PetMode = request.Mode;
        session.Send(NetworkMessageId.PetModeState, new PetModeStateMessage(request.Mode).Write);
    }

    /// <summary>
    /// A swing at the facing cell, or at the target the client names, which must stand next to the
    /// character in that direction. A swing carrying a magic (a charge or a toggle) needs it learned (Magic.cs).
    /// </summary>
    private void Attack(Session session, AttackRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var now = Environment.TickCount64;
        var offset = MovementRules.GetOffset(request.Direction);
        var cell = new Point(character.X + offset.X, character.Y + offset.Y);
        var target = request.TargetObjectId != 0 ? FindCombatant(request.TargetObjectId, character.MapId) : FindCombatantAt(cell, session);
        var accepted = (request.Magic == MagicType.None || character.Magic.Learned.ContainsKey(request.Magic)) && character.Health > 0 && now >= character.Combat.NextActionAt
            && (request.TargetObjectId == 0 || target is not null && target.Value.Location == cell);
        if (accepted && character.Direction != request.Direction)
        {
            character.Direction = request.Direction;
            Broadcast(session, NetworkMessageId.ObjectMovement,
                new ObjectMovementMessage(session.ObjectId, character.X, character.Y, character.Direction, 0, false).Write);
        }
        session.Send(NetworkMessageId.AttackResult, new AttackResultMessage(request.Sequence,
            accepted ? AttackResult.Accepted : AttackResult.Corrected, character.X, character.Y, character.Direction,
            CombatElement.None, accepted ? request.Magic : MagicType.None, false).Write);
        if (!accepted) return;
        var stats = FightingStats(character);
        character.Combat.NextActionAt = now + CombatRules.GetPlayerAttackInterval(stats[StatType.AttackSpeed], 0);
        Broadcast(session, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(session.ObjectId, character.Direction,
            ObjectCombatAction.Attack, CombatElement.None, new MovementPoint(character.X, character.Y)).Write);
        if (target?.Player is { } victim)
            StrikePlayer(session, victim, stats);
        else if (target?.Monster is { } monster)
            StrikeMonster(session, monster, stats);
    }

    /// <summary>
    /// Damages a player as another player's hit: the attacker's mode must allow it (CombatRules),
    /// attacking an innocent player turns the attacker brown and killing one turns it red, and
    /// both sides' PvP logs count the damage and the kill. The magic helper calls this with its
    /// own damage (and magic) once its rules have computed them; a damage of 0 is a block.
    /// </summary>
    public void DamagePlayer(Session attacker, Session victim, int damage, MagicType magic = MagicType.None)
    {
        var attackerState = attacker.Character!.Combat;
        var victimCharacter = victim.Character!;
        if (victimCharacter.Health == 0) return;
        damage = PvpMagicRules.ScaleDamage(magic, Math.Min(damage, PvpMagicRules.GetMaximumDamage(magic)));
        if (victimCharacter.Combat.Criminality == PlayerCriminality.Innocent && attackerState.Criminality == PlayerCriminality.Innocent)
            SetCriminality(attacker, PlayerCriminality.Brown);
        var dealt = IsImmortal(victim) ? 0 : Math.Min(damage, victimCharacter.Health);
        var killed = dealt == victimCharacter.Health;
        if (killed && victimCharacter.Combat.Criminality == PlayerCriminality.Innocent)
            SetCriminality(attacker, PlayerCriminality.Red);
        LogFight(attacker, victim, magic, dealt, killed);
        LogFight(victim, attacker, magic, -dealt, killed);
        DamagePlayer(victim, damage, attacker.ObjectId, magic);
    }

    /// <summary>
    /// Takes damage off a player's health (none from an immortal game master): every viewer sees the
    /// DamageEvent and the struck player its PlayerVitals; at 0 health the player dies. A miss or a
    /// blocked hit (no damage) shows nothing: DamageEventMessage.Read takes no Miss or Block event.
    /// </summary>
    public void DamagePlayer(Session victim, int damage, long responsibleObjectId, MagicType magic = MagicType.None)
    {
        var character = victim.Character!;
        if (IsImmortal(victim) || character.Health == 0 || damage <= 0) return;
        ToViewers(victim, NetworkMessageId.DamageEvent,
            new DamageEventMessage(victim.ObjectId, damage, magic, true, DamageEventKind.Damage, responsibleObjectId).Write);
        character.Health = Math.Max(0, character.Health - damage);
        victim.Send(NetworkMessageId.PlayerVitals, Vitals(character).Write);
        var death = character.Health == 0;
        ToViewers(victim, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(victim.ObjectId, character.Direction,
            death ? ObjectCombatAction.Die : ObjectCombatAction.Struck, CombatElement.None, new MovementPoint(character.X, character.Y)).Write);
        if (!death) return;
        character.Combat.RespawnAt = Environment.TickCount64 + AutoRespawnMilliseconds;
        victim.Send(NetworkMessageId.PlayerDeath, new PlayerDeathMessage(AutoRespawnMilliseconds).Write);
    }

    private void StrikePlayer(Session attacker, Session victim, Stats stats)
    {
        var mode = attacker.Character!.Combat.AttackMode;
        var victimCharacter = victim.Character!;
        var character = attacker.Character!;
        var sharesGroup = _groups.GetValueOrDefault(character) is { } group && _groups.GetValueOrDefault(victimCharacter) == group;
        var sharesGuild = GuildOf(character) is { } guild && GuildOf(victimCharacter)?.Guild == guild.Guild;
        if (!CombatRules.CanAttackPlayerTarget(mode, sharesGroup, sharesGuild, victimCharacter.Combat.Criminality is PlayerCriminality.Brown or PlayerCriminality.Red))
            return;
        var defence = FightingStats(victimCharacter);
        DamagePlayer(attacker, victim, Strike(stats, defence[StatType.MinAC], defence[StatType.MaxAC], defence[StatType.Agility]));
    }

    /// <summary>A physical hit's damage: none when the accuracy loses to the agility, else the attack roll less the defence roll.</summary>
    private static int Strike(Stats attacker, int minDefence, int maxDefence, int agility)
    {
        int accuracy = attacker[StatType.Accuracy];
        if (agility > 0 ? Random.Shared.Next(agility) >= accuracy : accuracy <= 0) return 0;
        return Math.Max(0, Roll(attacker[StatType.MinDC], attacker[StatType.MaxDC]) - Roll(minDefence, maxDefence));
    }

    private static int Roll(int minimum, int maximum) => Random.Shared.Next(minimum, Math.Max(minimum, maximum) + 1);

    private void SetCriminality(Session session, PlayerCriminality criminality)
    {
        var state = session.Character!.Combat;
        if (state.Criminality >= criminality) return;
        state.Criminality = criminality;
        ToViewers(session, NetworkMessageId.PlayerCriminalityChanged, new PlayerCriminalityChangedMessage(session.ObjectId, criminality).Write);
    }

    /// <summary>Adds a hit to one side's row for the other: damage dealt when positive, taken when negative.</summary>
    private static void LogFight(Session owner, Session opponent, MagicType magic, int damage, bool killed)
    {
        var fights = owner.Character!.Combat.Fights;
        var other = opponent.Character!;
        var totals = fights.TryGetValue(other.Id, out var row) ? row.Totals : default;
        totals = damage >= 0
            ? totals with { DamageDealt = totals.DamageDealt + damage, Kills = totals.Kills + (killed ? 1 : 0) }
            : totals with { DamageTaken = totals.DamageTaken - damage, Deaths = totals.Deaths + (killed ? 1 : 0) };
        fights[other.Id] = new PvpLogRow(other.Id, other.Name, other.Profile, other.Class, other.Gender, magic, false, totals);
    }

    /// <summary>A page of this run's fights: every opponent, or the one the request names; Clear empties the log.</summary>
    private void SendPvpLog(Session session, PvpLogRequestMessage request)
    {
        var character = session.Character!;
        if (request.Clear) character.Combat.Fights.Clear();
        var rows = character.Combat.Fights.Values.Where(row => request.OpponentId == 0 || row.OpponentId == request.OpponentId).ToArray();
        var totals = new PvpLogTotals(rows.Sum(row => row.Totals.DamageDealt), rows.Sum(row => row.Totals.DamageTaken),
            rows.Sum(row => row.Totals.Kills), rows.Sum(row => row.Totals.Deaths));
        session.Send(NetworkMessageId.PvpLogPage, new PvpLogPageMessage(character.Id, request.OpponentId, request.Page, rows.Length, totals,
            rows.Skip(request.Page * PvpLogRequestMessage.PageSize).Take(PvpLogRequestMessage.PageSize).ToArray()).Write);
    }

    /// <summary>
    /// Respawn from the death window, or once its count is over (CombatTick): the character comes back at the start (the town) with full
    /// health through a new GameReady; the others see the body leave and, once it has loaded, the
    /// character appear again.
    /// </summary>
    private void Revive(Session session)
    {
        var character = session.Character!;
        if (session.Stage != ConnectionStage.Game || character.Health > 0) return;
        (character.Health, character.Mana) = (character.MaxHealth, character.MaxMana);
        session.Log("revive");
        ChangeMap(session, Content.TownMapId, FindFreeCell(Content.TownMapId, Content.StartX, Content.StartY)!.Value);
    }

    /// <summary>Experience from a kill; each time it reaches the requirement the level rises, and with it health and stats.</summary>
    private void GainExperience(Session session, long experience)
    {
        var character = session.Character!;
        character.Experience += experience;
        var levels = 0;
        while (character.Experience >= character.RequiredExperience && RequiredExperience(character.Level + 1) is { } required)
        {
            character.Experience -= character.RequiredExperience;
            character.Level++;
            levels++;
            character.RequiredExperience = required;
        }
        if (levels > 0)
        {
            character.MaxHealth = character.Health = 15 + 5 * character.Level;
            character.MaxMana = character.Mana = 8 + 2 * character.Level;
            session.Send(NetworkMessageId.PlayerStats, Stats(character).Write);
            session.Send(NetworkMessageId.PlayerVitals, Vitals(character).Write);
        }
        session.Send(NetworkMessageId.PlayerProgression, new PlayerProgressionMessage(experience, levels, character.Level,
            character.Experience, character.RequiredExperience).Write);
        if (levels > 0) LearnNewMagic(session);
    }

    /// <summary>The experience to go from the given level to the next, while the table has one.</summary>
    private static long? RequiredExperience(int level) =>
        Content.LevelExperience.Where(entry => entry.Level == level + 1).Select(entry => (long?)entry.RequiredExperience).FirstOrDefault();

    private static PlayerVitalsMessage Vitals(Character character) =>
        new(character.Health, character.MaxHealth, character.Mana, character.MaxMana);

    /// <summary>Sends to the session itself and to everyone else on its map.</summary>
    private void ToViewers(Session session, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        session.Send(messageId, write);
        Broadcast(session, messageId, write);
    }

    /// <summary>A game master who has turned Immortal on (GameMaster.cs) takes no damage.</summary>
    private bool IsImmortal(Session session) => IsAdmin(session) && session.Character!.GameMaster.Immortal;

    /// <summary>One thing that can be hit: a player (Player set) or a monster.</summary>
    private readonly record struct Combatant(long ObjectId, Point Location, Session? Player, Monster? Monster);

    private Combatant? FindCombatant(long objectId, long mapId) =>
        Playing().Where(other => other.ObjectId == objectId && other.Character!.MapId == mapId && other.Character.Health > 0)
            .Select(other => (Combatant?)new Combatant(other.ObjectId, new Point(other.Character!.X, other.Character.Y), other, null))
            .Concat(_monsters.Values.Where(monster => monster.ObjectId == objectId && monster.MapId == mapId && !monster.Dead)
                .Select(monster => (Combatant?)new Combatant(monster.ObjectId, new Point(monster.X, monster.Y), null, monster)))
            .FirstOrDefault();

    private Combatant? FindCombatantAt(Point cell, Session except) =>
        Playing(except).Where(other => other.Character!.MapId == except.Character!.MapId && other.Character.X == cell.X && other.Character.Y == cell.Y && other.Character.Health > 0)
            .Select(other => (Combatant?)new Combatant(other.ObjectId, cell, other, null))
            .Concat(_monsters.Values.Where(monster => monster.MapId == except.Character!.MapId && monster.X == cell.X && monster.Y == cell.Y && !monster.Dead)
                .Select(monster => (Combatant?)new Combatant(monster.ObjectId, cell, null, monster)))
            .FirstOrDefault();

    private void StrikeMonster(Session attacker, Monster monster, Stats stats) =>
        DamageMonster(attacker, monster, Strike(stats, monster.Definition.MinAC, monster.Definition.MaxAC, monster.Definition.Agility));

    /// <summary>
    /// Takes damage off a monster as the attacker's hit: the map sees the DamageEvent, the new
    /// health (MonsterHealth, and ObjectHealthReveal for the attacker) and the monster struck; the
    /// monster turns on the attacker, and at 0 health it dies, the attacker gains its experience
    /// and its drops fall. No damage (a miss or a blocked hit) shows nothing. The magic helper calls
    /// this with the damage its rules computed.
    /// </summary>
    public void DamageMonster(Session attacker, Monster monster, int damage, MagicType magic = MagicType.None)
    {
        if (monster.Dead || damage <= 0) return;
        var definition = monster.Definition;
        ToViewers(monster, NetworkMessageId.DamageEvent, new DamageEventMessage(monster.ObjectId, damage, magic, true,
            DamageEventKind.Damage, attacker.ObjectId).Write);
        monster.Health = Math.Max(0, monster.Health - damage);
        ToViewers(monster, NetworkMessageId.MonsterHealth, new MonsterHealthMessage(monster.ObjectId, monster.Health, definition.Health).Write);
        attacker.Send(NetworkMessageId.ObjectHealthReveal, new ObjectHealthRevealMessage(monster.ObjectId, monster.Health, definition.Health, HealthRevealMilliseconds).Write);
        var location = new MovementPoint(monster.X, monster.Y);
        if (!monster.Dead)
        {
            ToViewers(monster, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(monster.ObjectId, monster.Direction,
                ObjectCombatAction.Struck, CombatElement.None, location).Write);
            if (monster.Target != attacker)
            {
                monster.Target = attacker;
                monster.NextAttackAt = Environment.TickCount64 + definition.AttackDelayMilliseconds;
                ToViewers(monster, NetworkMessageId.MonsterTargetChanged, new MonsterTargetChangedMessage(monster.ObjectId, attacker.ObjectId).Write);
            }
            return;
        }
        monster.Target = null;
        monster.DiedAt = Environment.TickCount64;
        ToViewers(monster, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(monster.ObjectId, monster.Direction,
            ObjectCombatAction.Die, CombatElement.None, location).Write);
        attacker.Log($"killed {definition.Name} {monster.ObjectId}");
        var boss = definition.Flags.HasFlag(MonsterFlags.Boss);
        var experience = MonsterRewardFormulas.GetMonsterExperience(definition.Health, MonsterRewardFormulas.GetMonsterLevel(definition.Level, boss));
        GainExperience(attacker, experience);
        CountKill(attacker, definition, experience);
        // The drops that are not meat fall to the floor with the gold; the meat waits on the corpse for a harvest.
        var drops = Content.Drops.Where(drop => drop.MonsterId == definition.Id && Random.Shared.Next(drop.Chance) == 0).ToArray();
        monster.Harvest = drops.Where(drop => IsMeat(drop.ItemId)).ToList();
        monster.HarvestActions = 0;
        PutOnFloor(monster.MapId, monster.X, monster.Y, null, boss ? MonsterRewardFormulas.GetBossGoldAmount(definition.Health) : MonsterRewardFormulas.GetNormalGoldAmount(definition.Health));
        foreach (var drop in drops.Where(drop => !IsMeat(drop.ItemId)))
            PutOnFloor(monster.MapId, monster.X, monster.Y, NewItem(Item(drop.ItemId), drop.Amount));
    }

    private static ItemDefinition Item(long itemId) => Content.Items.Single(item => item.Id == itemId);

    private static bool IsMeat(long itemId) => Item(itemId).Type == ItemType.Meat;

    /// <summary>The pickaxe in the Tool slot (where EquipmentRules put it), unless it is broken.</summary>
    private static ItemDefinition? EquippedPickaxe(Character character) =>
        Worn(character, EquipmentSlot.Tool) is { Definition.Type: ItemType.Pickaxe } tool && !EquipmentRules.IsBroken(tool.Definition, tool.Durability)
            ? tool.Definition : null;

    /// <summary>
    /// The monsters' turn: each strikes the player it has turned on while that player stands next
    /// to it and lives, on its attack interval (MonsterAttackRules decide the defence), and gives
    /// up once the player has gone or died; a corpse is removed after the respawn interval and the
    /// monster stands again at its respawn point. Timed item effects that have ended are taken off
    /// first, and a player still dead when its death window's count is over revives.
    /// </summary>
    private void CombatTick(long now)
    {
        EndItemEffects();
        foreach (var dead in Playing().Where(player => player.Character!.Health == 0 && now >= player.Character.Combat.RespawnAt).ToArray())
            Revive(dead);
        foreach (var monster in _monsters.Values)
        {
            if (monster.Dead)
            {
                if (now - monster.DiedAt >= monster.Respawn.IntervalMinutes * 60_000L)
                    Respawn(monster);
                continue;
            }
            if (monster.Target is not { } target) continue;
            var character = target.Character;
            if (character is null || target.Closing || target.Stage != ConnectionStage.Game || character.Health == 0 || character.MapId != monster.MapId
                || Math.Max(Math.Abs(character.X - monster.X), Math.Abs(character.Y - monster.Y)) != 1)
            {
                monster.Target = null;
                ToViewers(monster, NetworkMessageId.MonsterTargetChanged, new MonsterTargetChangedMessage(monster.ObjectId, 0).Write);
                continue;
            }
            if (now < monster.NextAttackAt) continue;
            monster.NextAttackAt = now + monster.Definition.AttackDelayMilliseconds;
            MonsterStrike(monster, target);
        }
    }

    private void MonsterStrike(Monster monster, Session victim)
    {
        var definition = monster.Definition;
        var character = victim.Character!;
        monster.Direction = MovementRules.GetDirection(character.X - monster.X, character.Y - monster.Y);
        ToViewers(monster, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(monster.ObjectId, monster.Direction,
            ObjectCombatAction.Attack, definition.AttackElement, new MovementPoint(monster.X, monster.Y)).Write);
        var defences = MonsterAttackRules.GetImplementedDefences(definition.Profile, definition.Image, definition.AI, definition.AttackElement);
        var stats = FightingStats(character);
        var (minimum, maximum) = defences.HasFlag(MonsterAttackDefences.AC) && (definition.AttackElement == CombatElement.None || !defences.HasFlag(MonsterAttackDefences.AMC))
            ? (stats[StatType.MinAC], stats[StatType.MaxAC])
            : defences.HasFlag(MonsterAttackDefences.AMC) ? (stats[StatType.MinAMC], stats[StatType.MaxAMC]) : (0, 0);
        DamagePlayer(victim, Strike(definition.CreateCombinedStats(), minimum, maximum, stats[StatType.Agility]), 0);
    }

    /// <summary>The corpse goes and the monster stands again, whole, where its respawn puts it, for those who see it there.</summary>
    private void Respawn(Monster monster)
    {
        foreach (var viewer in Viewers(monster).ToArray())
        {
            viewer.SeenMonsters.Remove(monster.ObjectId);
            viewer.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(monster.ObjectId).Write);
        }
        (monster.X, monster.Y, monster.Health, monster.Harvest) = (monster.Respawn.X, monster.Respawn.Y, monster.Definition.Health, []);
        ShowMonster(monster);
    }

    /// <summary>Sends to the players who see the monster (Maps.cs).</summary>
    private void ToViewers(Monster monster, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        foreach (var viewer in Viewers(monster))
            viewer.Send(messageId, write);
    }

    /// <summary>
    /// One harvest action at the corpse in front: HarvestRules.RequiredActions of them move the
    /// corpse's meat into the bag; each is answered with HarvestResult and the corpse's manifest.
    /// </summary>
    private void Harvest(Session session, HarvestRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var offset = MovementRules.GetOffset(request.Direction);
        var corpse = _monsters.Values.FirstOrDefault(monster => monster.Dead && monster.Harvest.Count > 0 && monster.MapId == character.MapId
            && monster.X == character.X + offset.X && monster.Y == character.Y + offset.Y);
        var accepted = corpse is not null && character.Health > 0;
        if (accepted) character.Direction = request.Direction;
        session.Send(NetworkMessageId.HarvestResult, new HarvestResultMessage(request.Sequence,
            accepted ? HarvestResult.Accepted : HarvestResult.Corrected, character.X, character.Y, character.Direction).Write);
        if (!accepted) return;
        if (++corpse!.HarvestActions >= HarvestRules.RequiredActions && corpse.Harvest.RemoveAll(drop => TryAddToBag(character, Item(drop.ItemId), drop.Amount)) > 0)
            SendInventory(session);
        var remaining = Math.Max(0, HarvestRules.RequiredActions - corpse.HarvestActions);
        session.Send(NetworkMessageId.HarvestManifest, new HarvestManifestMessage(corpse.ObjectId, remaining,
            corpse.Harvest.Select(drop => new HarvestManifestItem(drop.ItemId, drop.Amount, 0, 0, new Stats())).ToArray()).Write);
    }

    /// <summary>
    /// One pickaxe swing at the wall in front (MiningRules: the tool, the swing time, and the map's
    /// mining table for the ore); the others see MiningSwing and the ore goes into the bag.
    /// </summary>
    private void Mine(Session session, MiningRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var now = Environment.TickCount64;
        var offset = MovementRules.GetOffset(request.Direction);
        int wallX = character.X + offset.X, wallY = character.Y + offset.Y;
        var table = Content.Maps.FirstOrDefault(map => map.Id == character.MapId).Mining;
        var tool = EquippedPickaxe(character);
        MiningResult result = tool is null || table is not { Drops.Count: > 0 } || character.Health == 0
                || !MapCells[character.MapId].IsBlocked(wallX, wallY) ? MiningResult.Unavailable
            : now < character.Combat.NextActionAt ? MiningResult.Busy
            : MiningResult.Accepted;
        List<MiningDrop> ore = [];
        if (result == MiningResult.Accepted)
        {
            MiningRules.ValidateTool(tool!.Value);
            character.Direction = request.Direction;
            character.Combat.NextActionAt = now + MiningRules.SwingMilliseconds(tool.Value.Stats[StatType.MiningSpeed]);
            // Each swing wears the pickaxe down (the NPC's repair service mends it).
            var pickaxe = Worn(character, EquipmentSlot.Tool)!;
            pickaxe.Durability = Math.Max(0, pickaxe.Durability - MiningRules.DurabilityCost);
            ore = table!.Drops.Where(drop => Random.Shared.Next(drop.Chance) == 0).ToList();
            if (ore.Any(drop => !TryAddToBag(character, Item(drop.ItemId), 1))) result = MiningResult.BagFull;
        }
        session.Send(NetworkMessageId.MiningResult, new MiningResultMessage(request.Sequence, result, character.X, character.Y, character.Direction).Write);
        if (result is MiningResult.Accepted or MiningResult.BagFull) SendInventory(session);
        if (result != MiningResult.Unavailable && result != MiningResult.Busy)
            Broadcast(session, NetworkMessageId.MiningSwing, new MiningSwingMessage(session.ObjectId, wallX, wallY, character.Direction, tool!.Value.Shape).Write);
    }
}
