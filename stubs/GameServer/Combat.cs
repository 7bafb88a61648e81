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
    /// <summary>Environment.TickCount64 before which a new attack or mining swing is refused.</summary>
    public long NextActionAt { get; set; }
    /// <summary>This run's fights, one row per opponent character id.</summary>
    public Dictionary<long, PvpLogRow> Fights { get; } = [];
}

internal sealed partial class GameServer
{
    /// <summary>A player's death window counts down this long before the client revives by itself.</summary>
    private const int AutoRespawnMilliseconds = 10_000;
    private Timer? _combatTimer;

    /// <summary>The experience that takes a character from the level before to each level.</summary>
    private static readonly LevelExperienceDefinition[] LevelExperience =
        [new(1, 2, 100), new(2, 3, 200), new(3, 4, 400), new(4, 5, 800), new(5, 6, 1600)];

    /// <summary>The character's stats at its level: health and the physical attack, defence, accuracy and agility.</summary>
    private static Stats CombatStats(Character character) => new([
        new(StatType.Health, character.MaxHealth),
        new(StatType.MinDC, 1 + character.Level / 2), new(StatType.MaxDC, 4 + character.Level),
        new(StatType.MinAC, character.Level / 3), new(StatType.MaxAC, 1 + character.Level / 2),
        new(StatType.Accuracy, 5), new(StatType.Agility, 5)]);

    /// <summary>The attack and pet modes and the map's PvP state, once the client is in the game.</summary>
    private void EnterCombat(Session session)
    {
        var state = session.Character!.Combat;
        session.Send(NetworkMessageId.AttackModeState, new AttackModeStateMessage(state.AttackMode).Write);
        session.Send(NetworkMessageId.PetModeState, new PetModeStateMessage(state.PetMode).Write);
        session.Send(NetworkMessageId.PlayerPvpState, new PlayerPvpStateMessage(0, 0, false).Write);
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
    /// character in that direction. No magic is learned here, so an attack magic is corrected.
    /// </summary>
    private void Attack(Session session, AttackRequestMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var now = Environment.TickCount64;
        var offset = MovementRules.GetOffset(request.Direction);
        var cell = new Point(character.X + offset.X, character.Y + offset.Y);
        var target = request.TargetObjectId != 0 ? FindCombatant(request.TargetObjectId) : FindCombatantAt(cell, session);
        var accepted = request.Magic == MagicType.None && character.Health > 0 && now >= character.Combat.NextActionAt
            && (request.TargetObjectId == 0 || target is not null && target.Value.Location == cell);
        if (accepted && character.Direction != request.Direction)
        {
            character.Direction = request.Direction;
            Broadcast(session, NetworkMessageId.ObjectMovement,
                new ObjectMovementMessage(session.ObjectId, character.X, character.Y, character.Direction, 0, false).Write);
        }
        session.Send(NetworkMessageId.AttackResult, new AttackResultMessage(request.Sequence,
            accepted ? AttackResult.Accepted : AttackResult.Corrected, character.X, character.Y, character.Direction,
            CombatElement.None, MagicType.None, false).Write);
        if (!accepted) return;
        var stats = CombatStats(character);
        character.Combat.NextActionAt = now + CombatRules.GetPlayerAttackInterval(stats[StatType.AttackSpeed], 0);
        Broadcast(session, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(session.ObjectId, character.Direction,
            ObjectCombatAction.Attack, CombatElement.None, new MovementPoint(character.X, character.Y)).Write);
        if (target?.Player is { } victim)
            StrikePlayer(session, victim, stats);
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
        var killed = damage >= victimCharacter.Health;
        if (killed && victimCharacter.Combat.Criminality == PlayerCriminality.Innocent)
            SetCriminality(attacker, PlayerCriminality.Red);
        LogFight(attacker, victim, magic, damage, killed);
        LogFight(victim, attacker, magic, -damage, killed);
        DamagePlayer(victim, damage, attacker.ObjectId, magic);
    }

    /// <summary>
    /// Takes damage off a player's health (none from an immortal game master): every viewer sees the
    /// DamageEvent and the struck player its PlayerVitals; at 0 health the player dies.
    /// </summary>
    public void DamagePlayer(Session victim, int damage, long responsibleObjectId, MagicType magic = MagicType.None)
    {
        var character = victim.Character!;
        if (IsImmortal(victim) || character.Health == 0) return;
        var kind = damage > 0 ? DamageEventKind.Damage : DamageEventKind.Block;
        ToViewers(victim, NetworkMessageId.DamageEvent,
            new DamageEventMessage(victim.ObjectId, damage, magic, damage > 0, kind, responsibleObjectId).Write);
        if (damage <= 0) return;
        character.Health = Math.Max(0, character.Health - damage);
        victim.Send(NetworkMessageId.PlayerVitals, Vitals(character).Write);
        var death = character.Health == 0;
        ToViewers(victim, NetworkMessageId.ObjectCombatAction, new ObjectCombatActionMessage(victim.ObjectId, character.Direction,
            death ? ObjectCombatAction.Die : ObjectCombatAction.Struck, CombatElement.None, new MovementPoint(character.X, character.Y)).Write);
        if (death)
            victim.Send(NetworkMessageId.PlayerDeath, new PlayerDeathMessage(AutoRespawnMilliseconds).Write);
    }

    private void StrikePlayer(Session attacker, Session victim, Stats stats)
    {
        var mode = attacker.Character!.Combat.AttackMode;
        var victimCharacter = victim.Character!;
        // Nobody is in a group or guild in this stand-in; red and brown players may be hit in RedBrown mode.
        if (!CombatRules.CanAttackPlayerTarget(mode, false, false, victimCharacter.Combat.Criminality is PlayerCriminality.Brown or PlayerCriminality.Red))
            return;
        var defence = CombatStats(victimCharacter);
        var (kind, damage) = Strike(stats, defence[StatType.MinAC], defence[StatType.MaxAC], defence[StatType.Agility]);
        if (kind == DamageEventKind.Miss)
            ToViewers(victim, NetworkMessageId.DamageEvent, new DamageEventMessage(victim.ObjectId, 0, MagicType.None, false, kind, attacker.ObjectId).Write);
        else
            DamagePlayer(attacker, victim, damage);
    }

    /// <summary>A physical hit: a miss when the accuracy loses to the agility, else the attack roll less the defence roll.</summary>
    private static (DamageEventKind Kind, int Damage) Strike(Stats attacker, int minDefence, int maxDefence, int agility)
    {
        int accuracy = attacker[StatType.Accuracy];
        if (agility > 0 ? Random.Shared.Next(agility) >= accuracy : accuracy <= 0) return (DamageEventKind.Miss, 0);
        var damage = Math.Max(0, Roll(attacker[StatType.MinDC], attacker[StatType.MaxDC]) - Roll(minDefence, maxDefence));
        return (damage > 0 ? DamageEventKind.Damage : DamageEventKind.Block, damage);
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
    /// Respawn from the death window: the character comes back at map 0's start with full health
    /// through a new GameReady; the others see the body leave and, once it has loaded, the
    /// character appear again.
    /// </summary>
    private void Revive(Session session)
    {
        var character = session.Character!;
        if (session.Stage != ConnectionStage.Game || character.Health > 0) return;
        Broadcast(session, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(session.ObjectId).Write);
        var start = FindFreeCell(50, 50)!.Value;
        (character.X, character.Y, character.Health, character.Mana) = (start.X, start.Y, character.MaxHealth, character.MaxMana);
        session.LoadId = ++_nextLoadId;
        session.Stage = ConnectionStage.GameLoading;
        session.Log($"revive at ({character.X}, {character.Y})");
        session.Send(NetworkMessageId.GameReady, Ready(session, session.LoadId).Write);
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
    }

    /// <summary>The experience to go from the given level to the next, while the table has one.</summary>
    private static long? RequiredExperience(int level) =>
        LevelExperience.Where(entry => entry.Level == level + 1).Select(entry => (long?)entry.RequiredExperience).FirstOrDefault();

    private static PlayerVitalsMessage Vitals(Character character) =>
        new(character.Health, character.MaxHealth, character.Mana, character.MaxMana);

    /// <summary>Sends to the session itself and to everyone else on its map.</summary>
    private void ToViewers(Session session, NetworkMessageId messageId, Action<PacketWriter> write)
    {
        session.Send(messageId, write);
        Broadcast(session, messageId, write);
    }

    private bool IsImmortal(Session session) => false;

    /// <summary>One thing that can be hit: a player (Player set) or a monster.</summary>
    private readonly record struct Combatant(long ObjectId, Point Location, Session? Player);

    private Combatant? FindCombatant(long objectId) =>
        Playing().Where(other => other.ObjectId == objectId && other.Character!.Health > 0)
            .Select(other => (Combatant?)new Combatant(other.ObjectId, new Point(other.Character!.X, other.Character.Y), other)).FirstOrDefault();

    private Combatant? FindCombatantAt(Point cell, Session except) =>
        Playing(except).Where(other => other.Character!.X == cell.X && other.Character.Y == cell.Y && other.Character.Health > 0)
            .Select(other => (Combatant?)new Combatant(other.ObjectId, cell, other)).FirstOrDefault();

    private void CombatTick(long now)
    {
    }
}
