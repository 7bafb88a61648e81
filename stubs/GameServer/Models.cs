// Stand-in for the PrivoRa game server: the accounts and characters it keeps in memory (nothing
// is saved; a restart starts empty).
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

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
}

internal sealed class Character
{
    public required long Id { get; init; }
    public required Account Account { get; init; }
    public required string Name { get; init; }
    public required MirProfile Profile { get; init; }
    public required CharacterClass Class { get; init; }
    public required CharacterGender Gender { get; init; }
    public required int Hair { get; init; }
    public int Level { get; set; } = 1;
    public long Experience { get; set; }
    public long RequiredExperience { get; set; } = 100;
    public int Health { get; set; } = 20;
    public int MaxHealth { get; set; } = 20;
    public int Mana { get; set; } = 10;
    public int MaxMana { get; set; } = 10;
    /// <summary>Every character lives on map 0, the client's built-in 100 by 100 open map.</summary>
    public int X { get; set; } = 50;
    public int Y { get; set; } = 50;
    public MapDirection Direction { get; set; } = MapDirection.Down;
    public bool Observable { get; set; }
    public bool AllowGroup { get; set; } = true;
    /// <summary>The connection playing this character, from StartGame until it leaves the world.</summary>
    public Session? Session { get; set; }
    public CombatState Combat { get; } = new();
}
