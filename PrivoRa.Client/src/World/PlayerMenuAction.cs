namespace PrivoRa.Client.World;

/// <summary>The entries of the player context menu, in menu order.</summary>
internal enum PlayerMenuAction { Inspect, Whisper, InviteToGuild, Group, Trade, AddFriend }
