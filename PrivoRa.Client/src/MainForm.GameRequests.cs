/*
 * Sends game requests from the form over the network client and tracks which ones are still
 * waiting for a reply. The _gameEntryPending and _gameLogoutPending flags are set only after a
 * send succeeds. While set, they hold back duplicate start requests and any further game actions.
 * Movement sends are also passed to the network diagnostics.
 */
using System.Diagnostics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

internal sealed partial class MainForm : Form
{
    private bool SendStartGame(long characterId, bool force)
    {
        // Refuses while an entry request is already waiting or the connection has left character
        // selection, so repeated start attempts send nothing.
        if (_gameEntryPending || _networkClient.Stage != ConnectionStage.CharacterSelection)
        {
            return false;
        }
        var request = new StartGameRequestMessage(characterId, force);
        // A failed send clears the remembered character and leaves the pending flag unset, so a
        // later call can try again.
        if (!_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.StartGameRequest, request.Write)))
        {
            _pendingStartCharacterId = null;
            return false;
        }
        _pendingStartCharacterId = characterId;
        _gameEntryPending = true;
        return true;
    }

    private bool BeginGameLogout()
    {
        // Repeat calls report success without sending a second logout request.
        if (_gameLogoutPending)
        {
            return true;
        }
        if (!_networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.GameLogoutRequest, default(GameLogoutMessage).Write)))
        {
            return false;
        }
        _gameLogoutPending = true;
        _gameScene?.ClearInput();
        return true;
    }

    private bool SendCharacter(NetworkMessageId messageId, long characterId)
    {
        var message = new CharacterIdMessage(characterId);
        return _networkClient.Send(ProtocolFrame.Encode(messageId, message.Write));
    }

    private bool SendMovement(MovementRequestMessage request)
    {
        // One timestamp is taken before sending, so the diagnostics record and the scene's
        // movement state share the same time. This needs a game scene to exist.
        var timestamp = Stopwatch.GetTimestamp();
        var sent = _networkClient.Send(ProtocolFrame.Encode(NetworkMessageId.MovementRequest, request.Write));
        _networkDiagnostics.RecordMovementRequest(
            request,
            _gameScene!.CaptureUserMovementDiagnosticState(timestamp),
            timestamp,
            sent);
        return sent;
    }

    private void ProcessGameAction(GameActionRequest? action)
    {
        if (action is null)
        {
            return;
        }
        // Actions are dropped silently once logout has begun.
        if (_gameLogoutPending)
        {
            return;
        }
        if (!SendGameAction(action))
        {
            // Of failed actions, only ticket log decisions and ticket submissions go back to the
            // scene for a retry; every failure is logged.
            if (action is TicketSupportLogDecisionGameActionRequest logDecision)
            {
                _gameScene!.RetryUnsentTicketSupportLogDecision(logDecision);
            }
            if (action is TicketSubmitGameActionRequest ticketSubmit)
            {
                _gameScene!.RetryUnsentTicketSubmit(ticketSubmit);
            }
            LogSendFailure("game action");
        }
    }
}
