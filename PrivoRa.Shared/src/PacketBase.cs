namespace PrivoRa.Shared;

/// <summary>
/// Base of the class-shaped client packets.
/// </summary>
public abstract class PacketBase
{
}
