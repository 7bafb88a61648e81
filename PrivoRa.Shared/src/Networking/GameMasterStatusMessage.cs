/*
 * Packs six game-master flags into six bytes, one per flag in constructor order, and Read maps
 * them back by position.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GameMasterStatusMessage(
    bool IsAdmin,
    bool Invisible,
    bool Immortal,
    bool Targetable,
    bool RevealMapMonsters,
    bool RevealMapPlayers)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte(IsAdmin ? (byte)1 : (byte)0);
        writer.WriteByte(Invisible ? (byte)1 : (byte)0);
        writer.WriteByte(Immortal ? (byte)1 : (byte)0);
        writer.WriteByte(Targetable ? (byte)1 : (byte)0);
        writer.WriteByte(RevealMapMonsters ? (byte)1 : (byte)0);
        writer.WriteByte(RevealMapPlayers ? (byte)1 : (byte)0);
    }

    public static GameMasterStatusMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // A six-byte stack buffer holds the raw flags so that all of them are range-checked before
        // the record is built; its length must match the six bytes Write emits.
        Span<byte> values = stackalloc byte[6];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = reader.ReadByte();
        }

        reader.Complete();
        foreach (var value in values)
        {
            // Only 0 and 1 are valid; a byte such as 2 rejects the whole message rather than being
            // read as true.
            if (value > 1)
            {
                throw new InvalidDataException("The game-master status is invalid.");
            }
        }

        return new GameMasterStatusMessage(
            values[0] != 0,
            values[1] != 0,
            values[2] != 0,
            values[3] != 0,
            values[4] != 0,
            values[5] != 0);
    }
}
