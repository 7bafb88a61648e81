// Stand-in for the PrivoRa game server: the safe zones of Content. A player is sent its map's zones
// (SafeZoneGeometry) on entering a map, and SafeZoneAccess whenever it steps in or out: the
// services (storage, marketplace selling) are open only inside.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>The zone holding the cell: within Size of its point on both axes, as the client reads the geometry.</summary>
    private static SafeZoneDefinition? SafeZoneAt(long mapId, int x, int y) =>
        Content.SafeZones.Where(zone => zone.MapId == mapId && Math.Abs(x - zone.X) <= zone.Size && Math.Abs(y - zone.Y) <= zone.Size)
            .Select(zone => (SafeZoneDefinition?)zone).FirstOrDefault();

    public static bool InSafeZone(Character character) => SafeZoneAt(character.MapId, character.X, character.Y) is not null;

    /// <summary>The map's zones and whether the player stands in one.</summary>
    private void SendSafeZone(Session session)
    {
        var character = session.Character!;
        session.Send(NetworkMessageId.SafeZoneGeometry, new SafeZoneGeometryMessage(character.MapId,
            Content.SafeZones.Where(zone => zone.MapId == character.MapId).Select(zone => new SafeZoneArea(zone.X, zone.Y, zone.Size)).ToArray()).Write);
        session.InSafeZone = InSafeZone(character);
        session.Send(NetworkMessageId.SafeZoneAccess, new SafeZoneAccessMessage(session.InSafeZone).Write);
        SendAutoTownSettings(session);
    }

    /// <summary>After a move: SafeZoneAccess only when the player stepped in or out.</summary>
    private void UpdateSafeZone(Session session)
    {
        var inside = InSafeZone(session.Character!);
        if (inside == session.InSafeZone) return;
        session.InSafeZone = inside;
        session.Send(NetworkMessageId.SafeZoneAccess, new SafeZoneAccessMessage(inside).Write);
        SendAutoTownSettings(session);
    }
}
