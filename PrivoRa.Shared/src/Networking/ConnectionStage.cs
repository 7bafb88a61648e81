/*
 * Lists the connection stages in order and mirrors them as bit flags. Each flag is 1 shifted left
 * by its stage's number (Game, stage 4, becomes 16), so any set of allowed stages fits in one int.
 */
namespace PrivoRa.Shared.Networking;

public enum ConnectionStage
{
    Handshake = 0,
    Login = 1,
    CharacterSelection = 2,
    GameLoading = 3,
    Game = 4,
    ObservationLoading = 5,
    Observing = 6
}

[Flags]
public enum ConnectionStages
{
    None = 0,
    Handshake = 1 << (int)ConnectionStage.Handshake,
    Login = 1 << (int)ConnectionStage.Login,
    CharacterSelection = 1 << (int)ConnectionStage.CharacterSelection,
    GameLoading = 1 << (int)ConnectionStage.GameLoading,
    Game = 1 << (int)ConnectionStage.Game,
    ObservationLoading = 1 << (int)ConnectionStage.ObservationLoading,
    Observing = 1 << (int)ConnectionStage.Observing,
    /// <summary>
    /// Equals 127, the seven stage bits from 1 to 64 combined. A new stage needs its own flag and
    /// must also be added here.
    /// </summary>
    All = Handshake | Login | CharacterSelection | GameLoading |
          Game | ObservationLoading | Observing
}

public enum MessageDirection
{
    ClientToServer = 0,
    ServerToClient = 1
}
