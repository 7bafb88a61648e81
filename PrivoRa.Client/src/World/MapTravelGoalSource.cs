namespace PrivoRa.Client.World;

/// <summary>
/// Who asked for a map travel goal. The planner and the scene read it to decide how the goal is
/// resolved, whether portals and approach cells count, and when the travel ends.
/// </summary>
internal enum MapTravelGoalSource
{
    // Asked for by the player.
    Manual,
    User,
    ClickMap,
    Minimap,
    Boss,
    Portal,
    // Automatic play.
    Auto,
    AutoCombat,
    AutoDestination,
    AutoHarvest,
    AutoLoot,
    AutoRoam,
    AutoTown,
    AutoReturn,
    AutoReturnToHunting,
    AutoRevive,
    Death,
    DeathReturn,
    Recovery,
    // Following another character.
    AutoFollow,
    AutoFollowMap,
    AutoFollowPortal,
    AutoFollowPortalScroll,
    Leader,
    Stealth,
    CameraFollow,
    SpectatorFollow
}
