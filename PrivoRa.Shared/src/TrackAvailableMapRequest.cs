/*
 * Packet whose only added field is a map id.
 */
namespace PrivoRa.Shared
{
    public sealed class TrackAvailableMapRequest : PacketBase
    {
        public long MapId { get; set; }
    }
}
