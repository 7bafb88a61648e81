/*
 * Drives the loopback listener of ExternalLoginBrowserSession over raw TCP, as a browser would,
 * and checks which requests pass the ticket to the session's callback. Send writes one request
 * head and reads the answer until the server closes the connection. Within bounds every wait at
 * five seconds, so a hung listener fails a test instead of blocking it.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using PrivoRa.Client;
using Xunit;

namespace PrivoRa.Tests.Client.ExternalLogin;

/// <summary>The loopback address that the browser returns to with the sign-in ticket.</summary>
public sealed class BrowserCallbackTests
{
    /// <summary>
    /// 64 hex digits mixing lower and upper case, so the good request shows that the listener
    /// accepts both cases.
    /// </summary>
    private static readonly string Ticket = new string('a', 32) + new string('F', 32);

    [Fact]
    public async Task Callback_TakesAWellFormedTicketOnItsOwnPath_AndHandsItOnOnce()
    {
        var tickets = new List<string>();
        var completed = new TaskCompletionSource<string>();
        using var session = new ExternalLoginBrowserSession(ticket => { tickets.Add(ticket); completed.TrySetResult(ticket); });
        var callback = new Uri(session.CallbackUri);

        Assert.Equal("127.0.0.1", callback.Host);
        // The path is /signin/ followed by 64 uppercase hex digits, the form that the other-path
        // case below imitates with zeros.
        Assert.Matches("^/signin/[0-9A-F]{64}$", callback.AbsolutePath);
        Assert.StartsWith("HTTP/1.1 200 OK", await Send(session, $"GET {callback.AbsolutePath}?ticket={Ticket} HTTP/1.1"));
        Assert.Equal(Ticket, await Within(completed.Task));
        // The list shows that the callback ran exactly once for the single request.
        Assert.Equal([Ticket], tickets);
    }

    [Fact]
    public async Task Callback_RefusesOtherPathsHostsAndTickets_AndKeepsWaitingForTheRightOne()
    {
        var completed = new TaskCompletionSource<string>();
        using var session = new ExternalLoginBrowserSession(ticket => completed.TrySetResult(ticket));
        var path = new Uri(session.CallbackUri).AbsolutePath;
        var otherPath = "/signin/" + new string('0', 64);

        // Each request breaks one rule: a different path, a 63-digit ticket, a 64-character ticket
        // ending in the non-hex 'g', an extra query parameter, no ticket, POST instead of GET, and
        // a Host of localhost instead of the callback's own address.
        foreach (var (request, host) in new[]
        {
            ($"GET {otherPath}?ticket={Ticket} HTTP/1.1", null),
            ($"GET {path}?ticket={Ticket.Substring(1)} HTTP/1.1", null),
            ($"GET {path}?ticket={Ticket.Substring(1)}g HTTP/1.1", null),
            ($"GET {path}?ticket={Ticket}&more=1 HTTP/1.1", null),
            ($"GET {path} HTTP/1.1", null),
            ($"POST {path}?ticket={Ticket} HTTP/1.1", null),
            ($"GET {path}?ticket={Ticket} HTTP/1.1", "localhost:" + new Uri(session.CallbackUri).Port),
        })
        {
            Assert.StartsWith("HTTP/1.1 400 Bad Request", await Send(session, request, host));
        }
        // None of the refused requests reached the callback, and the listener still answers the
        // good one afterwards.
        Assert.False(completed.Task.IsCompleted);

        Assert.StartsWith("HTTP/1.1 200 OK", await Send(session, $"GET {path}?ticket={Ticket} HTTP/1.1"));
        Assert.Equal(Ticket, await Within(completed.Task));
    }

    [Fact]
    public async Task Callback_StopsListeningOnDispose()
    {
        var session = new ExternalLoginBrowserSession(_ => { });
        var port = new Uri(session.CallbackUri).Port;
        session.Dispose();

        using var client = new TcpClient();
        // After Dispose nothing listens on the port, so the connection is refused.
        await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync("127.0.0.1", port));
    }

    /// <summary>Sends one request head as a browser would and returns the whole answer.</summary>
    internal static async Task<string> Send(ExternalLoginBrowserSession session, string requestLine, string? host = null)
    {
        var callback = new Uri(session.CallbackUri);
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", callback.Port);
        using var stream = client.GetStream();
        // The Host header defaults to the callback's host and port. Connection: close makes the
        // server end the stream, which ReadToEndAsync needs before it can finish.
        var head = Encoding.ASCII.GetBytes($"{requestLine}\r\nHost: {host ?? callback.Authority}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, 0, head.Length);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await Within(reader.ReadToEndAsync());
    }

    /// <summary>
    /// Throws TimeoutException if the task is not done within five seconds. Otherwise it awaits the
    /// task, so the task's own exception surfaces.
    /// </summary>
    internal static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(5))) == task ? await task : throw new TimeoutException();
}
