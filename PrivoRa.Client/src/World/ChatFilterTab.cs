namespace PrivoRa.Client.World;

/// <summary>
/// Receive walks these values to mark unread tabs; the order matches the tab strip.
/// </summary>
internal enum ChatFilterTab { All, Chat, System }
