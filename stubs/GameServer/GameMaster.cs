// Stand-in for the PrivoRa game server: the game-master account named by the --admin start option.
// It gets GameMasterStatus with IsAdmin on entering the game, which gives it the staff side of the
// tickets window (Tickets.cs); its controls are the stand-in world's part.
namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    /// <summary>The account (e-mail address) named by --admin, or null for none.</summary>
    public string? AdminAccount { get; init; }

    private bool IsAdmin(Session session) =>
        AdminAccount is not null && string.Equals(session.Account?.Email, AdminAccount, StringComparison.OrdinalIgnoreCase);
}
