namespace PrivoRa.Client.World;

/// <summary>What automatic play is doing now, as shown by the automation side button.</summary>
internal enum AutomationMode { Idle, AutoHunting, AutoFollowing, AutoTravelling }

/// <summary>
/// Image indices in Automation.Icons.maim: the catalog reads icon n from image n, so the values run
/// from 0 without gaps.
/// </summary>
internal enum AutomationIcon { Off, Hunting, Travelling, Town }

/// <summary>The stage automatic play was in when captured, so a reconnect resumes it there.</summary>
internal enum AutoPlayRecoveryPhase { Hunting, Return, Town }
