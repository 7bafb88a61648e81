using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PrivoRa.Client.Networking;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;

namespace PrivoRa.Tests.Client.Login;

/// <summary>The login tests change the process environment, so they run alone.</summary>
[CollectionDefinition(nameof(LoginProfile), DisableParallelization = true)]
public sealed class LoginCollection : ICollectionFixture<LoginProfile>;

/// <summary>
/// Points the user's data, configuration and session folders at a temporary folder while the
/// login tests run, so saved accounts, diagnostics and incident reports stay out of the profile.
/// </summary>
public sealed class LoginProfile : IDisposable
{
    private static readonly string[] Variables = ["XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_RUNTIME_DIR"];
    private readonly string?[] _saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privora-login-" + Guid.NewGuid().ToString("N"))).FullName;

    public LoginProfile()
    {
        foreach (var variable in Variables)
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(_folder, variable)).FullName);
    }

    public void Dispose()
    {
        for (var index = 0; index < Variables.Length; index++)
            Environment.SetEnvironmentVariable(Variables[index], _saved[index]);
        // A closed form's diagnostics may still be finishing their last write.
        for (var attempt = 0; Directory.Exists(_folder); attempt++)
        {
            try { Directory.Delete(_folder, true); }
            catch (IOException) when (attempt < 10) { Thread.Sleep(100); }
        }
    }
}

/// <summary>
/// The built stand-in game server (stubs/GameServer) on a free loopback port, its console read line
/// by line (the e-mailed tokens are written there) and written to (drop, quit).
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();

    public StandInServer(params string[] flags)
    {
        // The tests run from tests/PrivoRa.Tests/bin/<Configuration>/net48; the stand-in is built
        // by the same solution build into stubs/GameServer/bin/<Configuration>/net10.0.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "PrivoRa.sln"))) root = root.Parent!;
        var server = Path.Combine(root.FullName, "stubs", "GameServer", "bin", output.Parent!.Name, "net10.0", "PrivoRa.GameServer.dll");
        Port = FreePort();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{server}\" --port {Port} --signin-port {FreePort()} {string.Join(" ", flags)}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            }
        };
        _process.OutputDataReceived += (_, line) => { if (line.Data is not null) _lines.Add(line.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        WaitForLine("PrivoRa game server stand-in on");
    }

    public int Port { get; }

    /// <summary>The token the stand-in "mailed" to this address.</summary>
    public string Mail(string email) => WaitForLine($"[mail] to {email}: ").Split(' ').Last();

    public void Command(string command) => _process.StandardInput.WriteLine(command);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit(5000);
        _process.Dispose();
    }

    private string WaitForLine(string start)
    {
        while (_lines.TryTake(out var line, TimeSpan.FromSeconds(30)))
            if (line.StartsWith(start, StringComparison.Ordinal)) return line;
        throw new TimeoutException($"The stand-in wrote no line starting \"{start}\".");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>One connection of the client's own network client to the stand-in.</summary>
internal sealed class Connection : IDisposable
{
    public Connection(StandInServer server)
    {
        Client = new LoginNetworkClient("127.0.0.1", server.Port);
        Client.Connect();
        Assert.IsType<TransportConnected>(NextEvent());
    }

    public LoginNetworkClient Client { get; }

    public void Send(NetworkMessageId messageId, Action<PacketWriter> write) =>
        Assert.True(Client.Send(ProtocolFrame.Encode(messageId, write)));

    /// <summary>The next frame, which must be the given message and allowed in the client's stage.</summary>
    public byte[] Expect(NetworkMessageId messageId)
    {
        var frame = Assert.IsType<ServerFrameReceived>(NextEvent()).Frame;
        Assert.Equal(messageId, frame.MessageId);
        Assert.True(ProtocolMessageRegistry.Get(messageId).Allows(Client.Stage), $"{messageId} in stage {Client.Stage}");
        return frame.Payload;
    }

    public bool ReceivesNothingFor(int milliseconds)
    {
        Thread.Sleep(milliseconds);
        return !Client.TryDequeue(out _);
    }

    /// <summary>Hello, an account of its own (made on first use) and its roster.</summary>
    public CharacterListMessage SignIn(string account, string password = "password1")
    {
        Send(NetworkMessageId.ClientHello, new ClientHelloMessage(NetworkProtocol.Version, NetworkProtocol.CoreVersion, ContentLanguage.English).Write);
        Expect(NetworkMessageId.ServerHello);
        Client.SetStage(ConnectionStage.Login);
        Send(NetworkMessageId.CreateAccountRequest, new CreateAccountRequestMessage(account, password).Write);
        Expect(NetworkMessageId.CreateAccountResponse);
        Send(NetworkMessageId.LoginRequest, new LoginRequestMessage(account, password).Write);
        Assert.Equal(LoginResult.Success, LoginResponseMessage.Read(Expect(NetworkMessageId.LoginResponse)).Result);
        Client.SetStage(ConnectionStage.CharacterSelection);
        return CharacterListMessage.Read(Expect(NetworkMessageId.CharacterList));
    }

    public ClientNetworkEvent NextEvent()
    {
        for (var wait = 0; wait < 1000; wait++)
        {
            if (Client.TryDequeue(out var networkEvent)) return networkEvent;
            Thread.Sleep(10);
        }
        throw new TimeoutException("Nothing arrived from the stand-in.");
    }

    public void Dispose() => Client.Dispose();
}
