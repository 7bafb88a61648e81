namespace PrivoRa.Client.World;

/// <summary>Why a weapon oil run ended; None while it is still running.</summary>
internal enum WeaponOilStopReason { None, TargetReached, LimitReached, NoOils, WeaponChanged, Rejected, Cancelled }
