/*
 * Carries one companion name, written as a single string and read back under validation.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct CompanionAdoptMessage(string Name)
{
    public void Write(PacketWriter writer) => writer.WriteString(Name);

    public static CompanionAdoptMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var name = reader.ReadString(32);
        reader.Complete();
        // name != name.Trim() rejects outer whitespace, so " Rex" fails and "Rex" passes; blank
        // names or any control character also throw.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Any(char.IsControl))
            throw new InvalidDataException("The companion name is invalid.");

        return new CompanionAdoptMessage(name);
    }
}
