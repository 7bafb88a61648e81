/*
 * Serves one TLS client on a loopback port for the ranking tests. The constructor starts the
 * listener and a background thread that accepts a single connection, completes the handshake,
 * publishes the stream through _stream, and then splits incoming bytes into frames queued in
 * _received. Send writes frames back once the stream exists, and Receive and ReceivesNothingFor
 * take from the queue. Dispose stops the listener, which ends a thread still waiting to accept.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Client.Rankings;

/// <summary>
/// The server's end of one client connection on 127.0.0.1, over TLS with a self-signed certificate
/// naming 127.0.0.1 and localhost (the client accepts such a certificate on loopback only). The
/// frames the client sends are collected in arrival order.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// The server certificate in base64, which Serve loads for the handshake.
    /// </summary>
    private const string Certificate =
        "MIIJYwIBAzCCCS0GCSqGSIb3DQEHAaCCCR4EggkaMIIJFjCCA84GCSqGSIb3DQEHBqCCA78wggO7AgEAMIIDtAYJKoZIhvcN" +
        "AQcBMBsGCiqGSIb3DQEMAQMwDQQI8z+hLxHbBjgCAQGAggOIuVYKMW0UZzXRll7UM8ZUPMQUiNfzAGGkvxfibqKMaJQPPNnP" +
        "dFQaE+4ey7OYYZecNax96F9eLhQCx6puRYKbyRErapPnN4Y/1Uwy5QTrwzALmYKyStBzz6AXjMWWQ0SZIZ3nPImjLJIAJFzo" +
        "lBrUV1Ww1wxVRgYf/o8aR/fEByN2gmpTNkNEsKDEbEMLmIUN6Ac4o7xFiOYI4SJtHeAc9wl9bJmjrQY09VX/I5/ycmqG+kzV" +
        "ON1Rtahh7oG7OywP5bGhdLy8gg7xHnlH445TUKekoAbu1UTENs8SvNq44YKlbuHlWL4IdSKWR7t+DHy1tUElko9TAMn/KlTp" +
        "K57hZbSFRAsVTD7Yx7pr7xdLZpEmaWEN4QgRhpBKl7qjDc1PyPpNdQnEA4/8KyeBw6KZF3861OzMsu1mcswMiTuSWwDngpU0" +
        "0b1IJgFLYBuCoJ/R1VZunNthLDKZMUw8+ey5zBI8T8m1c5dz/fyPMHAsJesAdW+RNddJ8TcJ+++NLd7TUd4OTcVTsWLDqd0s" +
        "VUQZGTOUXjAOZGZMY2+F652eFVPTC8UbCAR9moprMPMgRz/K2E7PsyfgbYiZmSHX+XGZZlqkaMFFQy6fIYrqMpO8ZGVbI582" +
        "5lXoMg7JpB3yzf887Wdvu+a+1JfisKRYeJ7cnF7T+C/PZu+mI1bc0Jsi4z3RpR00kDok+p67Cj8E0l95J/0965mkpXNMxvHf" +
        "srJrQEYTtoa9uv3RmGl07ujGFGGGz/N9/ZiShmYR6jOlhF0F72dMyC8iMr63BY+yN4ZEpZ1uQOr+5sPUEzFGwl4C+y71TNGT" +
        "gLKdtBfsORSgw/+ZdOxjImRlJfb/kImoIbPh1FKkoDwXvWoJMW00hGb2aHvCmx7Zc6ug+2WRyJt2VWX4rjI0cOZgXVtXe4yE" +
        "hwiXRPSkm45+1qwrqosni85wg05WaCk6k3fPGMvbNq2TyiVp0+z2Q9pavcZnHsm1iy8/mT1TGp3ULOEP6C29ei2oO7h6tj/K" +
        "BF4hMJtUvlRIecsM5Wyt3kcre8ZwGM4doui+sdeW08aJNzSKfgUodu2oPMxaVwkDbotaM8Cn5cNtYnN8YVQOwP+ueIzgBub7" +
        "5s+ccCWOYqKFvdQJj4Q2o/gxo+RAcl9Nf+4cz/06WpRgL+9qzS4kJTPLTQF6MxAiVzMMZTbhcElG6Lool3QfGwKJHpU2AdMD" +
        "Ro2C7jCCBUAGCSqGSIb3DQEHAaCCBTEEggUtMIIFKTCCBSUGCyqGSIb3DQEMCgECoIIE7TCCBOkwGwYKKoZIhvcNAQwBAzAN" +
        "BAjb0cqr6e5BOQIBAQSCBMhB3rITGA1WCvncIHLSDYWNQTM0TJvODE130U0THR1+mysd+oTvUERoWkIhteq7+yDFMdOAOkKv" +
        "dPqQRN/jSF1bffytKlEJkBXbMp+3gldpeGnIINMQtm3YzxavXZY3HrQO9+xV0vw3oG837shOzjAMw4pAd0445/XBoOLn/stD" +
        "rp0OyVLplsk4A3xAz9vnWwDjKhZSksoQfu4Gmz5VjMVMZNSraBxEg9mY5fOl2v54oYobKSc9TCdfkf3lJ/Nn7iZc2My3bZba" +
        "3uox+feI+bKxMmaTbyDDw8302x6cfU1hiRL43Ndg9og5Gu+4QAStNZp97fDZVu9U1TeyaWpB+HJm7vRrdSzpHLyHqLw0rI8w" +
        "O1so0oJnQWt7CUvwCEac7kstT5GZXZH5Hsos7DEq5XFzMYbE1ct2yUdTMqupDJHoSlOjIp6Bkar2Y/WObeKdaAtFKJD5C/Vd" +
        "ygX2dyOyoqFHZjnJQr1uy8sPblHanBLtoQ21XTraOeH0kPoYbBEPJ/o0W7ELfjqKMagYCSQCFtpWRERB2Bbq5dKxyyhlEN7C" +
        "qOGOYiwdwpNo5W4DDAhI9VivRqEJDsfknELpcSLEcTVlt7Nd4kuKvYpC/kC5cnTRtR7rilGABt2xZm126gCdQDVYx0VdgYwZ" +
        "hWnc/sOAjPxH+rmCS3tXGLMCl5GYT4TtJwhNgoiO7y0USfSXOHf+kLOko3QgOdQ9COEKjiLGajUVQOSg8I+m+OIvTulT9fCv" +
        "ty4hP3xrmqJknabkihjvKb9NpN9DCgzwfT+LYltLPkvxhAbNFsriu8EHqoPZUQgbQMull3wC5KKg4D37t1DwLlfyu5LG7chv" +
        "d3kAnZ1bv553GZLFK0OPkv5qb940WG4eYXU7x083xzm4QfvEO5lGZmJIy0OIscmsqPsd3/XJ69WANanJgTYzTgwDYzbhh9DR" +
        "s103KsxpjnEbL2/7ns2rRlK2qd9APVD5GQDg/Pn5jiqFGS6cFvsOS1SjKiQFgGaXGzYjC/GpV6LOJ/7a50GnkZNVm8WJiDmE" +
        "4mW1EZSXtSlkzhX8IWv14Ebyoj9nGPph8iqKwFx9X91YTMnr1YmpF93zNt3Hvs1cNcAl0ZjDBGs5I03mDtqBMGv5d1k9erut" +
        "6fS/8kAfyxpUjkixsOlzTC/lM3yjvHuptY/k+UmkofonTR577V7jhdRDj8yhvStnMDc/xrBDq7hkdQ/nrO7+7MWO2wNvHSVJ" +
        "EMfh7q/u0HK+nQZh2QXFGLa3XwtDPnFSCw0CR2lRpMhRRjpuxX+RQGIXqTklkAuLLe5xXmwzROkaTKn0X6/9ROrpc6s68UzR" +
        "JVP+d1P4VqMstrMG9RoOKb/HpWxBolA/zAbWEYNzK+VdlvCDJt/IyKl1bEv5/dzVDnpeJjmsLl1Hl5DWqdFLYOHG3PHWFDxt" +
        "U6Gk86lTL38Fc9sda4k4ArMd74RdM9LoUGN6yuoB7sBhx6GwyEFiDAGYx4hB7xvEuVQ8cbGXmHe+PpVZsM/qSOI/12V0rske" +
        "C/oKWnkC3Zn68B7zm7D9gTb1EROb9otIE/EY/wxNBEpPS47eJcWL3tBCALs/Am/g2ybsNoMQVocF3NsfmJxfbWqC3ngk0qB6" +
        "ohPBHRoXgsWyjGgeNZFBwnQxJTAjBgkqhkiG9w0BCRUxFgQUAJuh4YQrxMZ36eeOcyc/NcC7vY0wLTAhMAkGBSsOAwIaBQAE" +
        "FGShcZ4khf+WzTEB1ixr5/jrgS5JBAhyoqXlYupyIQ==";
    /// <summary>
    /// Port 0 lets the system choose a free port; Port reads the chosen one, which is known only
    /// after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly BlockingCollection<InboundFrame> _received = new();
    /// <summary>
    /// Completed by Serve once the handshake succeeds; Send and Dispose use it to tell whether a
    /// connected stream exists.
    /// </summary>
    private readonly TaskCompletionSource<SslStream> _stream = new();

    public LoopbackServer()
    {
        // Starting here means Port is valid, and the client can connect, as soon as the object
        // exists.
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Send(NetworkMessageId messageId, Action<PacketWriter> write)
    {
        // Blocks for up to ten seconds while the client connects and finishes the handshake,
        // before writing.
        Assert.True(_stream.Task.Wait(TimeSpan.FromSeconds(10)), "The client did not connect.");
        var frame = ProtocolFrame.Encode(messageId, write);
        _stream.Task.Result.Write(frame, 0, frame.Length);
        _stream.Task.Result.Flush();
    }

    /// <summary>The next frame the client sent, waiting for it while pump runs on this thread.</summary>
    public InboundFrame Receive(Action? pump = null)
    {
        // 500 rounds of a 20 ms take give the client about ten seconds, plus whatever time pump
        // takes.
        for (var wait = 0; wait < 500; wait++)
        {
            // pump runs before every take, so the caller's own thread keeps driving its side while
            // it waits.
            pump?.Invoke();
            if (_received.TryTake(out var frame, 20)) return frame;
        }
        throw new TimeoutException("The client sent nothing.");
    }

    /// <summary>
    /// True when no frame arrives within the wait.
    /// </summary>
    public bool ReceivesNothingFor(TimeSpan wait) => !_received.TryTake(out _, wait);

    public void Dispose()
    {
        _listener.Stop();
        // The stream is disposed only when the handshake has finished, because Result would
        // otherwise block until one does.
        if (_stream.Task.IsCompleted) _stream.Task.Result.Dispose();
    }

    /// <summary>
    /// Handles exactly one connection; a second client is never accepted.
    /// </summary>
    private void Serve()
    {
        // Any I/O, socket, disposal or authentication failure ends the thread quietly, as happens
        // when Dispose stops the listener.
        try
        {
            var stream = new SslStream(_listener.AcceptTcpClient().GetStream());
            // No client certificate is requested, only TLS 1.2 is offered and revocation is not
            // checked.
            stream.AuthenticateAsServer(new X509Certificate2(Convert.FromBase64String(Certificate), ""), false, SslProtocols.Tls12, false);
            _stream.SetResult(stream);
            var header = new byte[NetworkProtocol.FrameHeaderLength];
            // Reads frames until the client closes the stream cleanly at a frame boundary.
            while (ReadExactly(stream, header))
            {
                // The header's first four bytes give the payload length and the next two give the
                // message id, both in the machine's byte order; on a little-endian machine, a
                // header starting 05 00 00 00 announces a five-byte payload.
                var payload = new byte[BitConverter.ToInt32(header, 0)];
                ReadExactly(stream, payload);
                _received.Add(new InboundFrame((NetworkMessageId)BitConverter.ToUInt16(header, 4), payload));
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or AuthenticationException)
        {
        }
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked for; returns false as soon as the
    /// stream ends, and true once the buffer is full.
    /// </summary>
    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        for (var offset = 0; offset < buffer.Length;)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
