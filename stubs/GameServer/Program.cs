// Stand-in for the PrivoRa game server (not the real server): a console program that lets the
// client's code run end to end. It listens on 127.0.0.1 with TLS (a self-signed certificate naming
// IP 127.0.0.1 and DNS localhost, made at start), keeps accounts and characters in memory, and
// answers each request from the request and that state, with PrivoRa.Shared's frames, messages,
// registry and rules. Console commands: "drop" closes every connection without a message (as a
// lost network would), "quit" (or Ctrl+C) tells the clients the server is shutting down and exits;
// the game master's ticket commands are in Tickets.cs.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PrivoRa.GameServer;
using PrivoRa.Shared.Networking;

var settings = new AdministrativeServerSettings { ListenAddress = IPAddress.Loopback.ToString() };
var updateRequired = false;
var signInPort = 7443;
var mailPolicy = PrivoRa.Shared.MailPolicy.Default;
string? admin = null;
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--port" when index + 1 < args.Length:
            settings = settings with { Port = int.Parse(args[++index]) };
            break;
        case "--signin-port" when index + 1 < args.Length:
            signInPort = int.Parse(args[++index]);
            break;
        case "--update-required":
            updateRequired = true;
            break;
        case "--guild" when index + 2 < args.Length:
            settings = settings with { GuildCreationLevel = int.Parse(args[++index]), GuildCreationGoldCost = long.Parse(args[++index]) };
            break;
        case "--mail-postage" when index + 2 < args.Length:
            mailPolicy = mailPolicy with { BasePostage = long.Parse(args[++index]), AttachmentPostage = long.Parse(args[++index]) };
            break;
        case "--admin" when index + 1 < args.Length:
            admin = args[++index];
            break;
        case "--require-verification":
            settings = settings with { RequireEmailVerification = true };
            break;
        default:
            Console.WriteLine("Usage: PrivoRa.GameServer [--port 7000] [--signin-port 7443] [--update-required] [--require-verification] [--admin ACCOUNT] [--guild LEVEL GOLD] [--mail-postage BASE ATTACHMENT]");
            return 2;
    }
}

var certificate = CreateCertificate();
var server = new GameServer(settings, updateRequired, signInPort) { AdminAccount = admin, MailPolicy = mailPolicy };
server.Populate();
using var stop = new CancellationTokenSource();
var listener = new TcpListener(IPAddress.Parse(settings.ListenAddress), settings.Port);
listener.Start();
_ = server.RunSignInPageAsync(certificate, stop.Token);
Console.WriteLine($"PrivoRa game server stand-in on {settings.ListenAddress}:{settings.Port} (TLS, protocol {NetworkProtocol.Version}); " +
    $"sign-in page on https://127.0.0.1:{signInPort}/{(updateRequired ? "; answering UpdateRequired" : "")}" +
    $"{(settings.RequireEmailVerification ? "; e-mail verification required" : "")}{(admin is null ? "" : $"; game master: {admin}")}" +
    $"; guilds from level {settings.GuildCreationLevel} for {settings.GuildCreationGoldCost} gold" +
    $"; mail postage {mailPolicy.BasePostage} and {mailPolicy.AttachmentPostage} an attachment");
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Trim() == "drop")
            lock (server.Sync) server.DropAll();
        else if (line.Trim() == "quit")
            stop.Cancel();
        else
            lock (server.Sync) server.TicketCommand(line.Trim());
    }
});
_ = AcceptAsync();
try
{
    await Task.Delay(Timeout.Infinite, stop.Token);
}
catch (OperationCanceledException)
{
}
lock (server.Sync) server.Shutdown();
listener.Stop();
await Task.Delay(500);
return 0;

async Task AcceptAsync()
{
    var number = 0;
    while (!stop.IsCancellationRequested)
    {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        client.NoDelay = true;
        var stream = new SslStream(client.GetStream());
        var session = new Session(++number, client, stream);
        _ = Task.Run(async () =>
        {
            try
            {
                await stream.AuthenticateAsServerAsync(certificate).WaitAsync(TimeSpan.FromSeconds(15));
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[#{session.Number}] TLS failed: {exception.Message}");
                client.Dispose();
                return;
            }
            session.Log($"connected from {client.Client.RemoteEndPoint}");
            lock (server.Sync) server.Add(session);
            await session.RunAsync(server);
        });
    }
}

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    // Exported and loaded again so that every platform's TLS stack can use the private key.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}
