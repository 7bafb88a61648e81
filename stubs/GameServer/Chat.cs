// Stand-in for the PrivoRa game server: chat. A local or map line reaches everyone on the sender's
// map and comes back to its sender, a shout or global line everyone; a whisper reaches only the
// named player; a group or guild line its members online; an announcement from anyone but a game
// master is refused.
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private void Chat(Session session, ChatSendMessage message)
    {
        var name = session.Character!.Name;
        var text = message.Text.Trim();
        if (text.Length == 0 || text.Length > NetworkProtocol.MaximumChatLength)
        {
            Notice(session, $"Chat must contain 1 to {NetworkProtocol.MaximumChatLength} visible characters.");
            return;
        }
        switch (message.Channel)
        {
            case ChatChannel.Whisper:
                var recipient = Playing().FirstOrDefault(other =>
                    string.Equals(other.Character!.Name, message.Recipient.Trim(), StringComparison.OrdinalIgnoreCase));
                if (recipient is null)
                {
                    Notice(session, $"{message.Recipient.Trim()} is not online.");
                    return;
                }
                recipient.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(session.ObjectId, ChatMessageType.WhisperIncoming, name, text).Write);
                session.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(recipient.ObjectId, ChatMessageType.WhisperOutgoing, recipient.Character!.Name, text).Write);
                break;
            case ChatChannel.Local or ChatChannel.Map or ChatChannel.Shout or ChatChannel.Global:
                var type = message.Channel switch
                {
                    ChatChannel.Local => ChatMessageType.Local,
                    ChatChannel.Global => ChatMessageType.Global,
                    _ => ChatMessageType.Map
                };
                foreach (var listener in message.Channel is ChatChannel.Local or ChatChannel.Map ? OnMap(session.Character!.MapId) : Playing())
                    listener.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(session.ObjectId, type, name, text).Write);
                break;
            case ChatChannel.Guild:
                if (GuildOf(session.Character!) is not { } membership)
                {
                    Notice(session, "You are not in a guild.");
                    return;
                }
                SendToGuild(membership.Guild, NetworkMessageId.ChatReceived, new ChatReceivedMessage(session.ObjectId, ChatMessageType.Guild, name, text).Write);
                break;
            case ChatChannel.Group:
                if (!_groups.TryGetValue(session.Character!, out var group))
                {
                    Notice(session, "You are not in a group.");
                    return;
                }
                foreach (var member in group.Members)
                    member.Session?.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(session.ObjectId, ChatMessageType.Group, name, text).Write);
                break;
            default:
                if (!IsAdmin(session))
                {
                    Notice(session, "Only game masters may make announcements.");
                    return;
                }
                foreach (var listener in Playing())
                    listener.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(session.ObjectId, ChatMessageType.Announcement, name, text).Write);
                break;
        }
    }

    private static void Notice(Session session, string text) =>
        session.Send(NetworkMessageId.ChatReceived, new ChatReceivedMessage(0, ChatMessageType.System, string.Empty, text).Write);
}
