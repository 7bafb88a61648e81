// Stand-in for the PrivoRa game server: the accounts, characters, monsters and NPCs it keeps in
// memory (nothing is saved; a restart starts empty).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

/// <summary>An account is named by its e-mail address.</summary>
internal sealed class Account(string email)
{
    public string Email { get; } = email;
    /// <summary>Null for an account made through a sign-in provider and never given a password.</summary>
    public string? Password { get; set; }
    public bool Verified { get; set; }
    public HashSet<SignInProvider> Providers { get; } = [];
    public List<Character> Characters { get; } = [];
    /// <summary>The account's storage, shared by its characters (Items.cs).</summary>
    public List<ItemInstance> Storage { get; } = [];
    /// <summary>The belt's ten item definition ids (0 for an empty slot), one belt per profile.</summary>
    public Dictionary<MirProfile, long[]> Belts { get; } = [];
}

internal sealed class Character
{
    public required long Id { get; init; }
    public required Account Account { get; init; }
    public required string Name { get; init; }
    public required MirProfile Profile { get; init; }
    public required CharacterClass Class { get; init; }
    public required CharacterGender Gender { get; init; }
    public required int Hair { get; set; }
    public int HairColour { get; set; }
    public int Level { get; set; } = 1;
    public long Experience { get; set; }
    public long RequiredExperience { get; set; } = 100;
    public int Health { get; set; } = 20;
    public int MaxHealth { get; set; } = 20;
    public int Mana { get; set; } = 10;
    public int MaxMana { get; set; } = 10;
    /// <summary>A new character starts in the town (Content).</summary>
    public long MapId { get; set; } = Content.TownMapId;
    public int X { get; set; } = Content.StartX;
    public int Y { get; set; } = Content.StartY;
    public MapDirection Direction { get; set; } = MapDirection.Down;
    public bool Observable { get; set; }
    public bool AllowGroup { get; set; } = true;
    /// <summary>The bag and the worn equipment, told apart by each item's Owner (Items.cs).</summary>
    public List<ItemInstance> Items { get; } = [];
    public long Gold { get; set; }
    /// <summary>When each potion kind may be used again.</summary>
    public Dictionary<ItemSubType, DateTime> ItemCooldowns { get; } = [];
    /// <summary>Running timed item effects, each with the time it ends.</summary>
    public List<(ActiveItemEffectEntry Effect, DateTime Ends)> ItemEffects { get; } = [];
    /// <summary>The Hermit's points spent, the bonus they gave, and the reroll's progress (Hermit.cs).</summary>
    public int HermitSpent { get; set; }
    public Stats HermitStats { get; set; } = new();
    public HermitRerollProgress Hermit { get; } = new();
    /// <summary>The game-master controls (IsAdmin is not kept: it comes from the --admin option).</summary>
    public GameMasterStatusMessage GameMaster { get; set; }
    /// <summary>The connection playing this character, from StartGame until it leaves the world.</summary>
    public Session? Session { get; set; }
    public CombatState Combat { get; } = new();
    public MagicBook Magic { get; } = new();
}

/// <summary>A monster standing on a map, made from a Content respawn; found by its object id.</summary>
internal sealed class Monster
{
    public required long ObjectId { get; init; }
    public required MonsterDefinition Definition { get; init; }
    public required RespawnDefinition Respawn { get; init; }
    public required long MapId { get; set; }
    public required int X { get; set; }
    public required int Y { get; set; }
    public MapDirection Direction { get; set; } = MapDirection.Down;
    public required int Health { get; set; }
    public bool Dead => Health <= 0;
    /// <summary>The player it strikes back at (Combat.cs), and when it may strike next (Environment.TickCount64).</summary>
    public Session? Target { get; set; }
    public long NextAttackAt { get; set; }
    /// <summary>When it died, and the meat its corpse holds for a harvest with the harvest actions done so far.</summary>
    public long DiedAt { get; set; }
    public List<DropDefinition> Harvest { get; set; } = [];
    public int HarvestActions { get; set; }
    /// <summary>The player whose summoning magic called it up (Magic.cs), and that magic.</summary>
    public Session? Owner { get; set; }
    public MagicType SourceMagic { get; set; }

    public MonsterSpawnMessage Spawn() =>
        new(ObjectId, Definition.Id, X, Y, Direction, Dead, Owner?.ObjectId ?? 0, Owner?.Character?.Name ?? string.Empty, 0, CurrentHealth: Health,
            MaxHealth: Definition.Health, ViewRange: Definition.ViewRange, MoveDelayMilliseconds: Definition.MoveDelayMilliseconds);
}

/// <summary>An NPC standing at its Content placement.</summary>
internal sealed class Npc(long objectId, NpcDefinition definition, NpcPlacementDefinition placement)
{
    public long ObjectId { get; } = objectId;
    public NpcDefinition Definition { get; } = definition;
    public NpcPlacementDefinition Placement { get; } = placement;

    public NpcSpawnMessage Spawn() =>
        new(ObjectId, Placement.Id, Definition.Service, Placement.Image, Placement.X, Placement.Y, Placement.EnglishName);
}
