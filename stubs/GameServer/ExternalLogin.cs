// Stand-in for the PrivoRa game server and for the sign-in providers behind its browser login: the
// server answers ExternalLoginRequest with the address of a sign-in page that this program serves
// over HTTPS on 127.0.0.1. The page asks for the e-mail the provider would report and sends the
// browser on to the client's loopback callback with a ticket; CompleteExternalLogin then links or
// creates the account for that e-mail and answers SavedLogin and LoginResponse.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed record ExternalLoginAttempt(string Id, Session Session, SignInProvider Provider, string CallbackUri);

internal sealed partial class GameServer
{
    private readonly Dictionary<string, ExternalLoginAttempt> _attempts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (ExternalLoginAttempt Attempt, string Email)> _tickets = new(StringComparer.OrdinalIgnoreCase);

    private void BeginExternalLogin(Session session, ExternalLoginRequestMessage request)
    {
        CancelExternalLogin(session);
        var attempt = new ExternalLoginAttempt(RandomNumberGenerator.GetHexString(32, lowercase: true), session, request.Provider, request.CallbackUri);
        _attempts.Add(attempt.Id, attempt);
        session.Attempt = attempt;
        var address = $"https://127.0.0.1:{signInPort}/signin/{attempt.Id}";
        session.Log($"{request.Provider} sign-in page: {address}");
        session.Send(NetworkMessageId.ExternalLoginResponse, new ExternalLoginResponseMessage(ExternalLoginResult.OpenBrowser, request.Provider, address).Write);
    }

    private void CancelExternalLogin(Session session)
    {
        if (session.Attempt is not { } attempt) return;
        _attempts.Remove(attempt.Id);
        foreach (var ticket in _tickets.Where(pair => pair.Value.Attempt == attempt).Select(pair => pair.Key).ToArray())
            _tickets.Remove(ticket);
        session.Attempt = null;
    }

    private void CompleteExternalLogin(Session session, CompleteExternalLoginMessage message)
    {
        // Without an attempt in progress the client is not waiting for an answer.
        if (session.Attempt is not { } attempt)
        {
            session.Log("sign-in completion without an attempt; ignored");
            return;
        }
        var known = _tickets.Remove(message.Ticket, out var ticket) && ticket.Attempt == attempt;
        CancelExternalLogin(session);
        if (!known)
        {
            session.Log("sign-in ticket unknown");
            session.Send(NetworkMessageId.ExternalLoginResponse, new ExternalLoginResponseMessage(ExternalLoginResult.Failed, attempt.Provider, string.Empty).Write);
            return;
        }
        if (!_accounts.TryGetValue(ticket.Email, out var account))
        {
            if (!settings.AllowAccountCreation)
            {
                session.Send(NetworkMessageId.ExternalLoginResponse, new ExternalLoginResponseMessage(ExternalLoginResult.RegistrationDisabled, attempt.Provider, string.Empty).Write);
                return;
            }
            account = new Account(ticket.Email) { Verified = true };
            _accounts.Add(account.Email, account);
            session.Log($"{attempt.Provider} sign-in created account {account.Email}");
        }
        else
            session.Log($"{attempt.Provider} sign-in linked to account {account.Email}");
        account.Providers.Add(attempt.Provider);
        var token = RandomNumberGenerator.GetHexString(64);
        _savedLogins.Add(token, account);
        session.Send(NetworkMessageId.SavedLogin, new SavedLoginMessage(attempt.Provider, account.Email, token).Write);
        SignIn(session, account);
    }

    /// <summary>Serves the sign-in page: GET /signin/{attempt}[?email=...].</summary>
    public async Task RunSignInPageAsync(X509Certificate2 certificate, CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, signInPort);
        listener.Start();
        while (!cancellationToken.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(cancellationToken);
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        using var stream = new SslStream(client.GetStream());
                        await stream.AuthenticateAsServerAsync(certificate).WaitAsync(timeout.Token);
                        var request = await ReadRequestLineAsync(stream, timeout.Token);
                        await stream.WriteAsync(AnswerSignIn(request), timeout.Token);
                    }
                    catch (Exception exception) when (exception is IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
                    {
                    }
                }
            }, cancellationToken);
        }
    }

    private byte[] AnswerSignIn(string requestLine)
    {
        var parts = requestLine.Split(' ');
        Uri? target = null;
        if (parts is ["GET", _, _]) Uri.TryCreate(new Uri("https://127.0.0.1/"), parts[1], out target);
        var attemptId = target?.AbsolutePath.StartsWith("/signin/", StringComparison.Ordinal) == true ? target.AbsolutePath[8..] : "";
        var email = target is null ? null : HttpUtility.ParseQueryString(target.Query)["email"]?.Trim();
        lock (Sync)
        {
            if (!_attempts.TryGetValue(attemptId, out var attempt))
                return Page("404 Not Found", "<h1>Sign-in</h1><p>This sign-in attempt has ended. Start again from PrivoRa.</p>");
            var provider = attempt.Provider;
            if (!IsValidLength(email ?? "", NetworkProtocol.MinimumAccountLength, NetworkProtocol.MaximumAccountLength))
                return Page("200 OK",
                    $"<h1>Sign in with {provider}</h1><p>Stand-in sign-in page: enter the e-mail address that {provider} would report.</p>" +
                    "<form method=\"get\"><input name=\"email\" type=\"email\" required autofocus> <button>Continue</button></form>");
            var ticket = RandomNumberGenerator.GetHexString(64);
            _tickets[ticket] = (attempt, email!);
            attempt.Session.Log($"{provider} sign-in page issued a ticket for {email}");
            return Encoding.ASCII.GetBytes($"HTTP/1.1 302 Found\r\nLocation: {attempt.CallbackUri}?ticket={ticket}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }
    }

    private static byte[] Page(string status, string body)
    {
        var content = Encoding.UTF8.GetBytes($"<!doctype html><html><meta charset=\"utf-8\"><title>Sign-in</title>{body}</html>");
        return [.. Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {content.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"), .. content];
    }

    /// <summary>Reads the request head (up to 8 KiB) and returns its first line.</summary>
    private static async Task<string> ReadRequestLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        var used = 0;
        while (used < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(used), cancellationToken);
            if (read == 0) break;
            used += read;
            if (Encoding.ASCII.GetString(buffer, 0, used).Contains("\r\n\r\n", StringComparison.Ordinal)) break;
        }
        var head = Encoding.ASCII.GetString(buffer, 0, used);
        var end = head.IndexOf("\r\n", StringComparison.Ordinal);
        return end < 0 ? head : head[..end];
    }
}
