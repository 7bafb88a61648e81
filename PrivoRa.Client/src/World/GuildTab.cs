namespace PrivoRa.Client.World;

/// <summary>
/// Keys for the guild window tabs. Each value picks one panel drawer.
/// </summary>
internal enum GuildTab { Notice, Members, Storage }
