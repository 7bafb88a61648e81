namespace PrivoRa.Shared.Networking;

/// <summary>
/// Data sets an administrative snapshot can carry, one bit each; travels as Int64.
/// </summary>
[Flags]
public enum AdministrativeDataSet : long
{
    None = 0,
    Maps = 1L << 0,
    SafeZones = 1L << 1,
    Items = 1L << 2,
    Magic = 1L << 3,
    Mounts = 1L << 4,
    Companions = 1L << 5,
    LevelExperience = 1L << 6,
    LevelRewards = 1L << 7,
    Drops = 1L << 8,
    Monsters = 1L << 9,
    Respawns = 1L << 10,
    RespawnExclusions = 1L << 11,
    MonsterEvents = 1L << 12,
    MonsterEventMaps = 1L << 13,
    MonsterEventContributions = 1L << 14,
    MonsterEventActions = 1L << 15,
    Movements = 1L << 16,
    Npcs = 1L << 17,
    NpcPlacements = 1L << 18,
    Shops = 1L << 19,
    ShopStock = 1L << 20,
    Accounts = 1L << 21,
    Characters = 1L << 22,
    ItemInstances = 1L << 23,
    LearnedMagic = 1L << 24,
    MapStatistics = 1L << 25,
    Bestiary = 1L << 26
}

public enum AdministrativeAuthenticationResult : byte
{
    Success,
    InvalidCredentials,
    NotAuthorized,
    Busy
}

/// <summary>
/// What deleting an object does to the objects that refer to it.
/// </summary>
public enum AdministrativeCascadeEffect : byte
{
    Delete,
    ClearReference
}

public enum AdministrativeMailRecipientKind : byte
{
    Account,
    Character
}

/// <summary>
/// One item stack that an administrator attaches to a mail.
/// </summary>
public readonly record struct AdministrativeMailItem(long ItemDefinitionId, int Amount)
{
    internal void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteInt32(Amount);
    }

    internal static AdministrativeMailItem Read(ref PacketReader reader)
    {
        var item = new AdministrativeMailItem(reader.ReadInt64(), reader.ReadInt32());
        if (item.ItemDefinitionId <= 0 || item.Amount <= 0)
            throw new InvalidDataException("The administrative mail item is invalid.");
        return item;
    }
}

public readonly record struct AccountDefinition(
    long Id,
    string Email,
    long Gold,
    bool Admin,
    bool Verified,
    int FailedLoginAttempts,
    DateTime LockoutUntilUtc);

public readonly record struct CharacterDefinition(
    long Id,
    long AccountId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender,
    int Level,
    long Experience,
    long MapId,
    int X,
    int Y,
    int Mir2Hair,
    int Mir3Hair,
    int HairColour);

public readonly record struct NpcPlacementDefinition(
    long Id,
    bool Enabled,
    long NpcId,
    long MapId,
    int X,
    int Y,
    int Image,
    string EnglishName);

public readonly record struct ShopDefinition(long Id, string Name);

public readonly record struct ShopStockDefinition(
    long Id,
    long ShopId,
    long ItemId,
    bool CanQuickBuy,
    int PriceMultiplier,
    int Order);
