/*
 * Runs a one-shot loopback HTTP listener at a random port and a random path, waits for a browser
 * GET that carries a 64-hex-digit ticket, answers with a short page and passes the ticket to the
 * injected callback. The constructor starts the listener and launches ReceiveAsync without
 * awaiting it. ReceiveAsync accepts connections one at a time until a valid request arrives or the
 * five-minute cancellation fires, and stops the listener when it leaves. Dispose cancels the
 * session and stops the listener, and it runs once.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PrivoRa.Client;

/// <summary>
/// Owns one loopback listener and its unguessable callback. Token delivery arrives through
/// an injected callback so the client can own login state without coupling it to this class.
/// </summary>
internal sealed class ExternalLoginBrowserSession : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port, which is read back from LocalEndpoint
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Bounds the whole session to five minutes. Every per-request timeout is linked to it, so
    /// cancelling it ends the accept loop too.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new(TimeSpan.FromMinutes(5));
    private readonly Action<string> _completed;
    private readonly string _path;
    private readonly string _authority;
    /// <summary>
    /// Stored as an int so Interlocked.Exchange can flip it from 0 to 1.
    /// </summary>
    private int _disposed;

    public string CallbackUri { get; }

    public ExternalLoginBrowserSession(Action<string> completed)
    {
        _completed = completed;
        // 32 random bytes become 64 hex characters, giving a path of "/signin/" plus 64
        // characters.
        _path = "/signin/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        try
        {
            // If Start throws, no instance reaches the caller and Dispose can't run, so the
            // cancellation source is disposed here before rethrowing.
            _listener.Start(4);
        }
        catch
        {
            _cancel.Dispose();
            throw;
        }
        // Also the exact value the request's Host header must match.
        _authority = $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        CallbackUri = $"http://{_authority}{_path}";
        // Discarded task; the exceptions ReceiveAsync expects are caught inside it.
        _ = ReceiveAsync();
    }

    private async Task ReceiveAsync()
    {
        try
        {
            while (!_cancel.IsCancellationRequested)
            {
                // WaitAsync lets the session token end a pending accept. The resulting
                // OperationCanceledException reaches the outer catch and ends the loop.
                using var client = await _listener.AcceptTcpClientAsync().WaitAsync(_cancel.Token);
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
                // Each connection gets at most three seconds, so a browser that connects and
                // stalls holds up the loop only that long.
                requestTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                try
                {
                    using var stream = client.GetStream();
                    var header = new byte[8192];
                    var used = 0;
                    var request = "";
                    // Reads until the blank line ending the headers, end of stream, or 8192 bytes,
                    // decoding the whole buffer again after each read.
                    while (used < header.Length)
                    {
                        var read = await stream.ReadAsync(header.AsMemory(used), requestTimeout.Token);
                        if (read == 0)
                        {
                            break;
                        }
                        used += read;
                        request = Encoding.ASCII.GetString(header, 0, used);
                        if (request.Contains("\r\n\r\n", StringComparison.Ordinal))
                        {
                            break;
                        }
                    }
                    var lines = request.Split("\r\n");
                    var requestLine = lines[0].Split(' ');
                    var host = lines.Skip(1).FirstOrDefault(line =>
                        line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase));
                    // The ticket is everything after "?ticket=" in the request target, provided
                    // the method is GET and the path matches exactly.
                    var targetPrefix = $"{_path}?ticket=";
                    var ticket = requestLine.Length == 3 && requestLine[0] == "GET" &&
                        requestLine[1].StartsWith(targetPrefix, StringComparison.Ordinal)
                        ? requestLine[1][targetPrefix.Length..]
                        : "";
                    var valid = request.Contains("\r\n\r\n", StringComparison.Ordinal) &&
                        host?[5..].Trim() == _authority &&
                        ticket.Length == 64 && ticket.All(Uri.IsHexDigit);
                    var body = valid
                        ? "<!doctype html><html><meta charset=\"utf-8\"><title>PrivoRa</title>" +
                            "<h1>Returning to PrivoRa</h1><p>You can close this tab and continue in the game.</p></html>"
                        : "This sign-in return is invalid. Start again from PrivoRa.";
                    var content = Encoding.UTF8.GetBytes(body);
                    // Content-Length counts the UTF-8 bytes of the body, not its characters.
                    var response = Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(valid ? "200 OK" : "400 Bad Request")}\r\n" +
                        $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {content.Length}\r\n" +
                        "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n" +
                        "Content-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\n" +
                        "Connection: close\r\n\r\n");
                    await stream.WriteAsync(response, requestTimeout.Token);
                    await stream.WriteAsync(content, requestTimeout.Token);
                    if (!valid)
                    {
                        // Browsers may preconnect or abandon this loopback callback. Keep waiting for
                        // the exact random path; only a valid ticket terminates the session.
                        continue;
                    }
                    // The callback runs at most once, and return then leaves the loop so the
                    // finally stops the listener.
                    _completed(ticket);
                    return;
                }
                catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
                {
                    // A browser can connect and disappear; only the bounded session can end it.
                    continue;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            _listener.Stop();
        }
    }

    public void Dispose()
    {
        // Only the first call gets past the exchange; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _cancel.Cancel();
        _listener.Stop();
        _cancel.Dispose();
    }
}
