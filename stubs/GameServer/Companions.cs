// Stand-in for the PrivoRa game server: companions. The account unlocks companion appearances and
// adopts named companions with a character's gold; a character summons one (CompanionSelect), which
// appears beside it and follows it, carries items in its bag and gear, and eats food; bonuses at
// levels 3, 5, 7 and 10 are rolled and rerolled with elixirs, all as Shared's companion rules say.
using System.Drawing;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

/// <summary>An adopted companion; AssignedCharacter is the character that has it summoned.</summary>
internal sealed class OwnedCompanion(long id, long appearanceId, string name)
{
    public long Id { get; } = id;
    public long AppearanceId { get; set; } = appearanceId;
    public string Name { get; } = name;
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public int Hunger { get; set; } = CompanionProgressionRules.MaximumHunger(1);
    /// <summary>The bonus of each milestone level (3, 5, 7, 10), empty until the level is reached.</summary>
    public Dictionary<int, Stats> Bonuses { get; } = CompanionBonusRules.Levels.ToDictionary(level => level, _ => new Stats());
    public Dictionary<int, CompanionRerollProgress> Rerolls { get; } = [];
    public Character? AssignedCharacter { get; set; }
}

/// <summary>A summoned companion in the world.</summary>
internal sealed class CompanionInWorld(long objectId, OwnedCompanion companion, int x, int y)
{
    public long ObjectId { get; } = objectId;
    public OwnedCompanion Companion { get; } = companion;
    public int X { get; set; } = x;
    public int Y { get; set; } = y;
    public MapDirection Direction { get; set; } = MapDirection.Down;
    /// <summary>When the companion's progression was last brought up to date.</summary>
    public DateTime LastTick { get; set; } = DateTime.UtcNow;
}

internal sealed partial class GameServer
{
    /// <summary>The experience a summoned, fed companion gains each progression tick.</summary>
    private const int CompanionTickExperience = 100;

    private readonly Dictionary<Account, List<OwnedCompanion>> _companions = [];
    private readonly Dictionary<Account, HashSet<long>> _unlockedCompanions = [];
    private readonly Dictionary<Session, CompanionInWorld> _summoned = [];
    private long _nextCompanionId;

    private List<OwnedCompanion> Companions(Account account) =>
        _companions.TryGetValue(account, out var companions) ? companions : _companions[account] = [];

    private HashSet<long> UnlockedCompanions(Account account) =>
        _unlockedCompanions.TryGetValue(account, out var unlocked) ? unlocked : _unlockedCompanions[account] = [];

    private OwnedCompanion? SummonedCompanion(Character character) =>
        Companions(character.Account).FirstOrDefault(companion => companion.AssignedCharacter == character);

    private void SendCompanionState(Session session)
    {
        var character = session.Character!;
        foreach (var summoned in _summoned.Values) Progress(summoned);
        var unlocked = UnlockedCompanions(character.Account);
        var entries = Content.Companions.Select(definition => new CompanionWindowEntry(definition, unlocked.Contains(definition.Id))).ToArray();
        var owned = Companions(character.Account).Select(companion => new CompanionInstanceEntry(companion.Id, companion.AppearanceId,
            companion.AssignedCharacter?.Name ?? string.Empty, companion.Name, companion.Level, companion.Experience, companion.Hunger,
            companion.Bonuses[3], companion.Bonuses[5], companion.Bonuses[7], companion.Bonuses[10])).ToArray();
        session.Send(NetworkMessageId.CompanionState, new CompanionStateMessage(character.Gold, SummonedCompanion(character)?.Id ?? 0, entries, owned).Write);
    }

    private void UnlockCompanion(Session session, CompanionUnlockMessage request)
    {
        var character = session.Character!;
        var unlocked = UnlockedCompanions(character.Account);
        var definition = Content.Companions.Where(value => value.Id == request.CompanionId).Select(value => (CompanionDefinition?)value).SingleOrDefault();
        CompanionUnlockResult result = definition is null ? CompanionUnlockResult.Unavailable
            : unlocked.Contains(definition.Value.Id) ? CompanionUnlockResult.AlreadyUnlocked
            : definition.Value.PreviousCompanionId != 0 && !unlocked.Contains(definition.Value.PreviousCompanionId) ? CompanionUnlockResult.PreviousCompanionRequired
            : character.Gold < definition.Value.Price ? CompanionUnlockResult.InsufficientGold
            : CompanionUnlockResult.Success;
        session.Log($"companion unlock {request.CompanionId}: {result}");
        if (result == CompanionUnlockResult.Success)
        {
            SpendGold(session, definition!.Value.Price);
            unlocked.Add(definition.Value.Id);
        }
        session.Send(NetworkMessageId.CompanionUnlockResult, new CompanionUnlockResultMessage(result).Write);
        SendCompanionState(session);
    }

    /// <summary>A new companion of the starter appearance, which the adoption unlocks.</summary>
    private void AdoptCompanion(Session session, CompanionAdoptMessage request)
    {
        var character = session.Character!;
        var companions = Companions(character.Account);
        var starter = Content.Companions.Single(value => value.Profile == CompanionRules.StarterSkinProfile && value.PreviousCompanionId == 0);
        CompanionAdoptResult result = request.Name.Length > CompanionProgressionRules.MaximumNameLength ? CompanionAdoptResult.Unavailable
            : companions.Count >= CompanionRules.MaximumOwned ? CompanionAdoptResult.CollectionFull
            : character.Gold < starter.Price ? CompanionAdoptResult.InsufficientGold
            : CompanionAdoptResult.Success;
        session.Log($"companion adopt {request.Name}: {result}");
        if (result == CompanionAdoptResult.Success)
        {
            SpendGold(session, starter.Price);
            companions.Add(new(++_nextCompanionId, starter.Id, request.Name));
            UnlockedCompanions(character.Account).Add(starter.Id);
        }
        session.Send(NetworkMessageId.CompanionAdoptResult, new CompanionAdoptResultMessage(result).Write);
        SendCompanionState(session);
    }

    /// <summary>Companion id 0 dismisses the summoned companion.</summary>
    private void SelectCompanion(Session session, CompanionSelectMessage request)
    {
        var character = session.Character!;
        var companion = Companions(character.Account).FirstOrDefault(value => value.Id == request.CompanionId);
        var current = SummonedCompanion(character);
        CompanionSelectResult result = request.CompanionId != 0 && companion is null ? CompanionSelectResult.Unavailable
            : companion?.AssignedCharacter is { } holder && holder != character ? CompanionSelectResult.AlreadyInUse
            // The companion bag belongs to the summoned companion: it must be empty to change it.
            : current != companion && character.Items.Any(item => item.Owner == ItemOwnerType.CompanionBag) ? CompanionSelectResult.BagNotEmpty
            : CompanionSelectResult.Success;
        session.Log($"companion select {request.CompanionId}: {result}");
        var changed = result == CompanionSelectResult.Success && current != companion;
        if (changed)
        {
            if (current is not null) current.AssignedCharacter = null;
            if (companion is not null) companion.AssignedCharacter = character;
        }
        session.Send(NetworkMessageId.CompanionSelectResult, new CompanionSelectResultMessage(result).Write);
        SendCompanionState(session);
        // The companion left behind goes from the world; the one taken along appears.
        if (!changed) return;
        Dismiss(session);
        Summon(session);
    }

    private void ChangeCompanionAppearance(Session session, CompanionAppearanceMessage request)
    {
        var character = session.Character!;
        var companion = Companions(character.Account).FirstOrDefault(value => value.Id == request.CompanionId);
        CompanionAppearanceResult result = companion is null || Content.Companions.All(value => value.Id != request.AppearanceDefinitionId) ? CompanionAppearanceResult.Unavailable
            : !UnlockedCompanions(character.Account).Contains(request.AppearanceDefinitionId) ? CompanionAppearanceResult.Locked
            : CompanionAppearanceResult.Success;
        session.Log($"companion appearance {request.CompanionId} -> {request.AppearanceDefinitionId}: {result}");
        var changed = result == CompanionAppearanceResult.Success && companion!.AppearanceId != request.AppearanceDefinitionId;
        if (changed) companion!.AppearanceId = request.AppearanceDefinitionId;
        session.Send(NetworkMessageId.CompanionAppearanceResult, new CompanionAppearanceResultMessage(result).Write);
        SendCompanionState(session);
        // A summoned companion is shown again in its new appearance.
        if (!changed || companion!.AssignedCharacter != character) return;
        Dismiss(session);
        Summon(session);
    }

    /// <summary>The summoned companion appears on a free cell beside its owner, for everyone on the map.</summary>
    private void Summon(Session session)
    {
        var character = session.Character!;
        if (session.Stage != ConnectionStage.Game || SummonedCompanion(character) is not { } companion || _summoned.ContainsKey(session)) return;
        var map = MapCells[character.MapId];
        var cell = MovementRules.CardinalDirections.Select(direction => MovementRules.GetOffset(direction))
            .Select(offset => new Point(character.X + offset.X, character.Y + offset.Y))
            .FirstOrDefault(point => IsInside(map, point.X, point.Y) && !map.IsBlocked(point.X, point.Y) && !IsOccupied(character.MapId, point.X, point.Y, null));
        if (cell.IsEmpty) cell = new(character.X, character.Y);
        var summoned = _summoned[session] = new(++_nextObjectId, companion, cell.X, cell.Y);
        session.Log($"companion {companion.Name} appears at ({cell.X}, {cell.Y}) beside ({character.X}, {character.Y})");
        session.Send(NetworkMessageId.CompanionSpawn, CompanionSpawn(session, summoned).Write);
        SendToMap(session.Character!.MapId, session, NetworkMessageId.CompanionSpawn, CompanionSpawn(session, summoned).Write);
    }

    /// <summary>The companion leaves the world; its owner is not told when it leaves the world too.</summary>
    private void Dismiss(Session session, bool toOwner = true)
    {
        if (!_summoned.Remove(session, out var summoned)) return;
        Progress(summoned);
        if (toOwner) session.Send(NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(summoned.ObjectId).Write);
        SendToMap(session.Character!.MapId, session, NetworkMessageId.ObjectRemove, new ObjectRemoveMessage(summoned.ObjectId).Write);
    }

    private CompanionSpawnMessage CompanionSpawn(Session owner, CompanionInWorld summoned)
    {
        var definition = Content.Companions.Single(value => value.Id == summoned.Companion.AppearanceId);
        return new(summoned.ObjectId, owner.Character!.Id, owner.Character.Name, definition.Id, summoned.Companion.Name,
            definition.Profile, definition.ImageOffset, summoned.X, summoned.Y, summoned.Direction);
    }

    /// <summary>After its owner moves, the companion walks toward it until it stands beside it again.</summary>
    private void FollowOwner(Session session)
    {
        if (!_summoned.TryGetValue(session, out var summoned)) return;
        var character = session.Character!;
        var gap = Math.Max(Math.Abs(character.X - summoned.X), Math.Abs(character.Y - summoned.Y));
        if (gap <= 1) return;
        var toward = MovementRules.GetDirection(character.X - summoned.X, character.Y - summoned.Y);
        if (!MovementRules.TryResolve(MapCells[character.MapId], (x, y) => IsOccupied(character.MapId, x, y, null), summoned.X, summoned.Y, toward,
                (byte)Math.Min(gap - 1, MovementRules.SprintDistance), out var direction, out var distance, out var destination))
            return;
        (summoned.X, summoned.Y, summoned.Direction) = (destination.X, destination.Y, direction);
        session.Log($"companion {summoned.Companion.Name} follows to ({summoned.X}, {summoned.Y}), its owner at ({character.X}, {character.Y})");
        var movement = new ObjectMovementMessage(summoned.ObjectId, summoned.X, summoned.Y, direction, distance, false);
        session.Send(NetworkMessageId.ObjectMovement, movement.Write);
        SendToMap(character.MapId, session, NetworkMessageId.ObjectMovement, movement.Write);
    }

    /// <summary>The newcomer sees the companions already summoned, and its own appears for everyone.</summary>
    private void ShowCompanions(Session session)
    {
        foreach (var (owner, summoned) in _summoned)
            if (owner != session && owner.Character!.MapId == session.Character!.MapId)
                session.Send(NetworkMessageId.CompanionSpawn, CompanionSpawn(owner, summoned).Write);
        Summon(session);
    }

    /// <summary>
    /// Every progression tick since the last look, a summoned companion with food in it eats one
    /// point of hunger and gains experience; reaching a bonus level rolls that level's bonus.
    /// </summary>
    private void Progress(CompanionInWorld summoned)
    {
        var companion = summoned.Companion;
        for (; DateTime.UtcNow - summoned.LastTick >= CompanionProgressionRules.TickInterval; summoned.LastTick += CompanionProgressionRules.TickInterval)
        {
            if (companion.Hunger == 0 || companion.Level >= CompanionProgressionRules.MaximumLevel) continue;
            companion.Hunger--;
            companion.Experience += CompanionTickExperience;
            while (companion.Level < CompanionProgressionRules.MaximumLevel
                && companion.Experience >= CompanionProgressionRules.RequiredExperience(companion.Level))
            {
                companion.Experience -= CompanionProgressionRules.RequiredExperience(companion.Level);
                companion.Level++;
                if (CompanionRerollRules.IsMilestone(companion.Level))
                    companion.Bonuses[companion.Level] = CompanionBonusRules.Roll(companion.Level, Random.Shared);
            }
            if (companion.Level == CompanionProgressionRules.MaximumLevel) companion.Experience = 0;
            companion.Hunger = Math.Min(companion.Hunger, CompanionProgressionRules.MaximumHunger(companion.Level));
        }
    }


    /// <summary>
    /// Rerolls a milestone bonus with the elixirs in the bag: one roll at a time to accept or
    /// discard, or automatically until a roll of the target stat reaches the minimum.
    /// </summary>
    private void RerollCompanion(Session session, CompanionRerollRequestMessage request)
    {
        var character = session.Character!;
        foreach (var summoned in _summoned.Values) Progress(summoned);
        if (Companions(character.Account).FirstOrDefault(value => value.Id == request.CompanionId) is not { } companion)
        {
            session.Log($"companion reroll {request.CompanionId}: no such companion");
            return;
        }
        if (!companion.Rerolls.TryGetValue(request.Level, out var progress))
            companion.Rerolls[request.Level] = progress = new() { Level = request.Level };
        var current = companion.Bonuses[request.Level];
        var outcome = CompanionRerollOutcome.None;
        var elixirs = Bag(character).Where(item => item.Definition.SubType == ItemSubType.CompanionRerollElixir).ToArray();
        CompanionRerollResult result = companion.Level < request.Level ? CompanionRerollResult.Locked
            : request.Action == CompanionRerollAction.Query ? CompanionRerollResult.Success
            : request.Revision != progress.Revision ? CompanionRerollResult.Stale
            : request.Action is CompanionRerollAction.Roll or CompanionRerollAction.Start or CompanionRerollAction.Resume
                && CompanionRerollRules.HasPendingResult(progress) ? CompanionRerollResult.PendingChoice
            : request.Action is CompanionRerollAction.Accept or CompanionRerollAction.Decline
                && !CompanionRerollRules.HasPendingResult(progress) ? CompanionRerollResult.Unavailable
            : request.Action is CompanionRerollAction.Start or CompanionRerollAction.Resume
                && !CompanionBonusRules.Options.Any(option => option.Level == request.Level && option.Stat == request.Target && request.Minimum <= option.Maximum)
                ? CompanionRerollResult.InvalidTarget
            : request.Action is CompanionRerollAction.Roll or CompanionRerollAction.Start or CompanionRerollAction.Resume
                && elixirs.Length == 0 ? CompanionRerollResult.NoElixir
            : request.Action == CompanionRerollAction.Accept
                && !CompanionRerollRules.CanAccept(current, progress.NewStat, progress.NewAmount) ? CompanionRerollResult.CurrentBonusBetter
            : CompanionRerollResult.Success;
        if (result == CompanionRerollResult.Success && request.Action != CompanionRerollAction.Query)
        {
            progress.Revision++;
            switch (request.Action)
            {
                case CompanionRerollAction.Roll:
                    UseElixir(character);
                    progress.Used++;
                    progress.Automatic = false;
                    var roll = CompanionBonusRules.Reroll(request.Level, current, Random.Shared).Entries[0];
                    (progress.NewStat, progress.NewAmount, progress.Status) = (roll.Type, roll.Amount, CompanionRerollStatus.Pending);
                    break;
                case CompanionRerollAction.Accept or CompanionRerollAction.Decline:
                    if (request.Action == CompanionRerollAction.Accept)
                        companion.Bonuses[request.Level] = current = new([new(progress.NewStat, progress.NewAmount)]);
                    outcome = request.Action == CompanionRerollAction.Accept ? CompanionRerollOutcome.Accepted : CompanionRerollOutcome.Discarded;
                    (progress.NewStat, progress.NewAmount, progress.Status) = (StatType.None, 0, CompanionRerollStatus.Ready);
                    break;
                case CompanionRerollAction.Start or CompanionRerollAction.Resume:
                    (progress.Automatic, progress.Target, progress.Minimum) = (true, request.Target, request.Minimum);
                    progress.Status = CompanionRerollStatus.Stopped;
                    // The rolls run at once, each with an elixir, until one reaches the minimum of the target.
                    while (UseElixir(character))
                    {
                        progress.Used++;
                        var rolled = CompanionBonusRules.Reroll(request.Level, current, Random.Shared).Entries[0];
                        if (rolled.Type != request.Target || rolled.Amount < request.Minimum) continue;
                        companion.Bonuses[request.Level] = current = new([rolled]);
                        progress.Status = CompanionRerollStatus.Complete;
                        break;
                    }
                    break;
                case CompanionRerollAction.Stop:
                    if (progress.Automatic) progress.Status = CompanionRerollStatus.Stopped;
                    break;
            }
            SendInventory(session);
        }
        session.Log($"companion reroll {request.Action} level {request.Level}: {result}");
        session.Send(NetworkMessageId.CompanionRerollState, new CompanionRerollStateMessage(companion.Id, companion.Name, companion.Level, progress,
            false, current, Bag(character).Where(item => item.Definition.SubType == ItemSubType.CompanionRerollElixir).Sum(item => item.Amount),
            result, true, outcome).Write);
        if (outcome == CompanionRerollOutcome.Accepted || progress.Status == CompanionRerollStatus.Complete) SendCompanionState(session);
    }

    /// <summary>Takes one reroll elixir from the bag; false when there is none.</summary>
    private bool UseElixir(Character character)
    {
        if (Bag(character).FirstOrDefault(item => item.Definition.SubType == ItemSubType.CompanionRerollElixir) is not { } elixir) return false;
        TakeFromBag(character, elixir.Id, 1);
        return true;
    }

    /// <summary>The companion bag's size: the base grown by the companion equipment's stats.</summary>
    private static int CompanionBagCapacity(Character character) =>
        CompanionEquipmentRules.GetBagCapacity(character.Items.Where(item => item.Owner == ItemOwnerType.CompanionEquipment)
            .Select(item => item.Definition.Stats));

    private static CompanionBagItemSnapshot[] CompanionItems(Character character, ItemOwnerType owner) =>
        [.. character.Items.Where(item => item.Owner == owner).Select(item => new CompanionBagItemSnapshot(item.Id, item.DefinitionId, item.Slot,
            item.Amount, item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress))];

    /// <summary>
    /// Where the companion's items may go (ItemMoveRequest to the companion bag or equipment): only
    /// with a companion summoned, into the bag's slots, or onto the gear slot the item fits at the
    /// companion's level (CompanionEquipmentRules).
    /// </summary>
    private ItemMoveResult CheckCompanionMove(Character character, ItemInstance item, ItemOwnerType owner, int slot) =>
        SummonedCompanion(character) is not { } companion || !ItemOwnerRules.IsCarried(item.Owner) && item.Owner != ItemOwnerType.CompanionBag
            || owner == ItemOwnerType.CompanionBag && slot >= CompanionBagCapacity(character)
            || owner == ItemOwnerType.CompanionEquipment && slot >= CompanionEquipmentRules.SlotCount ? ItemMoveResult.InvalidDestination
        : owner == ItemOwnerType.CompanionEquipment && !CompanionEquipmentRules.CanEquip(item.Definition, (CompanionEquipmentSlot)slot, companion.Level)
            ? ItemMoveResult.Incompatible
        : ItemMoveResult.Success;

    /// <summary>Food from the bag or the companion bag fills the summoned companion's hunger by its CompanionHunger stat.</summary>
    private void FeedCompanion(Session session, ItemInstance food)
    {
        var character = session.Character!;
        var companion = SummonedCompanion(character);
        if (_summoned.TryGetValue(session, out var summoned)) Progress(summoned);
        var result = companion is null || companion.Hunger >= CompanionProgressionRules.MaximumHunger(companion.Level) ? ItemUseResult.Unsupported
            : !CompanionEquipmentRules.CanEquip(food.Definition, CompanionEquipmentSlot.Food, companion.Level) ? ItemUseResult.RequirementNotMet
            : ItemUseResult.Success;
        session.Log($"feed companion with {food.Id}: {result}");
        if (result == ItemUseResult.Success)
        {
            companion!.Hunger = Math.Min(CompanionProgressionRules.MaximumHunger(companion.Level), companion.Hunger + food.Definition.Stats[StatType.CompanionHunger]);
            if ((food.Amount -= 1) == 0) character.Items.Remove(food);
        }
        session.Send(NetworkMessageId.ItemUseResult, new ItemUseResultMessage(result, ItemSubType.None, 0).Write);
        if (result != ItemUseResult.Success) return;
        SendInventory(session);
        SendCompanionState(session);
    }
}
