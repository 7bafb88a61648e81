namespace PrivoRa.Client.World;

/// <summary>Why a gemming run ended; None while it is still running.</summary>
internal enum GemmingStopReason { None, TargetReached, LimitReached, NoGems, ItemUnavailable, CriticalFailure, Rejected, Cancelled }
