/*
 * Lists the players on one map as a map id, a count, then each player's id, name and coordinates.
 * Write and Read both run Validate, so a list that fails its checks is neither sent nor accepted.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GameMasterMapPlayer(long ObjectId, string Name, int X, int Y);

public readonly record struct GameMasterMapPlayersMessage(
    long MapId,
    IReadOnlyList<GameMasterMapPlayer> Players)
{
    public const int MaximumPlayers = 512;

    public void Write(PacketWriter writer)
    {
        Validate(MapId, Players);
        writer.WriteInt64(MapId);
        writer.WriteInt32(Players.Count);
        foreach (var player in Players)
        {
            writer.WriteInt64(player.ObjectId);
            writer.WriteString(player.Name);
            writer.WriteInt32(player.X);
            writer.WriteInt32(player.Y);
        }
    }

    public static GameMasterMapPlayersMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var mapId = reader.ReadInt64();
        var count = reader.ReadInt32();
        // The count is checked before the array is allocated, so a negative or oversized count
        // from the wire is rejected before any player is read.
        if (count < 0 || count > MaximumPlayers)
        {
            throw new InvalidDataException("The game-master map-player count is invalid.");
        }

        var players = new GameMasterMapPlayer[count];
        for (var index = 0; index < players.Length; index++)
        {
            players[index] = new GameMasterMapPlayer(
                reader.ReadInt64(),
                reader.ReadString(80),
                reader.ReadInt32(),
                reader.ReadInt32());
        }

        reader.Complete();
        Validate(mapId, players);
        return new GameMasterMapPlayersMessage(mapId, players);
    }

    /// <summary>
    /// Rejects a negative map id, more than 512 players, any repeated object id, and any player
    /// with a non-positive id, a blank name or a negative coordinate; map id 0 is allowed, while
    /// player id 0 is not.
    /// </summary>
    private static void Validate(long mapId, IReadOnlyList<GameMasterMapPlayer> players)
    {
        if (mapId < 0 || players.Count > MaximumPlayers ||
            players.Select(player => player.ObjectId).Distinct().Count() != players.Count ||
            players.Any(player => player.ObjectId <= 0 || string.IsNullOrWhiteSpace(player.Name) ||
                player.X < 0 || player.Y < 0))
        {
            throw new InvalidDataException("The game-master map-player state is invalid.");
        }
    }
}
