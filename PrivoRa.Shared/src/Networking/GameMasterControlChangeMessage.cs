/*
 * Encodes a game-master control toggle as two bytes: the control's enum value, then a 0 or 1 flag.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GameMasterControlChangeMessage(GameMasterControl Control, bool Enabled)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Control);
        writer.WriteByte(Enabled ? (byte)1 : (byte)0);
    }

    public static GameMasterControlChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var control = reader.ReadByte();
        var enabled = reader.ReadByte();
        reader.Complete();
        // Only 0 and 1 are accepted for the flag, and the control byte must name a defined
        // GameMasterControl member.
        if (!Enum.IsDefined((GameMasterControl)control) || enabled > 1)
        {
            throw new InvalidDataException("The game-master control change is invalid.");
        }

        return new GameMasterControlChangeMessage((GameMasterControl)control, enabled != 0);
    }
}
