/*
 * Carries one NpcTownWorkAction as a single byte. Read takes exactly one byte, rejects any bytes
 * left over, and refuses a value that is not a defined NpcTownWorkAction member.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct NpcTownWorkActionResultMessage(NpcTownWorkAction Action)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Action);

    public static NpcTownWorkActionResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var rawValue = reader.ReadByte();
        reader.Complete();
        if (!Enum.IsDefined(typeof(NpcTownWorkAction), (NpcTownWorkAction)rawValue))
            throw new InvalidDataException("The NPC town-work result is invalid.");
        return new NpcTownWorkActionResultMessage((NpcTownWorkAction)rawValue);
    }
}
