using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace MoonDedicated.Tests;

/// <summary>A client started through the host as README does.</summary>
public sealed class RunningClient : IDisposable
{
    public readonly string Game = HostRun.NewGameDir();
    public readonly Process Process;
    public string ModDir => Path.Combine(Game, "BepInEx", "moon-ds");
    /// <summary>
    /// Returns an empty string until the log exists, so Wait can poll it from the moment the
    /// process starts.
    /// </summary>
    public string Log => File.Exists(Path.Combine(ModDir, "client.log")) ? File.ReadAllText(Path.Combine(ModDir, "client.log")) : "";
    public string Labels => File.Exists(Path.Combine(Game, "labels.txt")) ? File.ReadAllText(Path.Combine(Game, "labels.txt")) : "";

    public RunningClient(Dictionary<string, string> env, string[]? input = null, bool diagnostics = false)
    {
        Directory.CreateDirectory(ModDir);
        // The marker file is written before launch; the facts that use native-probe.txt all start
        // the client with diagnostics on.
        if (diagnostics) File.WriteAllText(Path.Combine(ModDir, "native-tests.enabled"), "");
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), "plugin", Game]) { RedirectStandardOutput = true };
        start.Environment["MOON_STUB_LABEL_LOG"] = Path.Combine(Game, "labels.txt");
        start.Environment["MOON_STUB_SCREEN"] = "1120x740";
        if (input != null) { File.WriteAllLines(Path.Combine(Game, "input.txt"), input); start.Environment["MOON_STUB_INPUT"] = Path.Combine(Game, "input.txt"); }
        // Values from the test are applied last, so they override the defaults set above.
        foreach (var (k, v) in env) start.Environment[k] = v;
        Process = Process.Start(start)!;
        // Standard output is redirected and must keep being read, or the child could block on a
        // full pipe.
        Process.BeginOutputReadLine();
        // The constructor blocks until the client logs "player side ready" and throws if that
        // never happens.
        Wait(() => Log.Contains("player side ready"));
    }

    /// <summary>
    /// A positive age moves created_unix_ms into the past, so the request looks that many
    /// milliseconds old.
    /// </summary>
    public void Join(ulong server, string password, long age = 0) =>
        File.WriteAllText(Path.Combine(ModDir, "connect.json"), JsonSerializer.Serialize(new { address = "127.0.0.1", steam_id = server.ToString(), password, name = "Test Server", created_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - age }));

    /// <summary>Waits for the next outcome written to last-join.json and returns its message.</summary>
    public string Outcome(Action act, int seconds = 20)
    {
        var file = Path.Combine(ModDir, "last-join.json");
        // Outcome returns only once the file's text differs from this snapshot, so an outcome
        // written with identical text is missed and ends in a timeout.
        var before = File.Exists(file) ? File.ReadAllText(file) : "";
        act();
        Wait(() => File.Exists(file) && File.ReadAllText(file) != before, seconds);
        return JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("message").GetString()!;
    }

    public void Wait(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms and fails early if the process has exited, putting the client log into
        // the exception message.
        while (!done()) { if (DateTime.UtcNow > end || Process.HasExited) throw new TimeoutException("client never got there: " + Log); Thread.Sleep(50); }
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes before WaitForExit reaps the host.
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
    }
}

/// <summary>
/// The server's side of the protocol, answered by the test as an admitted server would, so a client
/// test begins where the client receives the Roster (behind the server's licence check). It speaks
/// the Steam stand-in's loopback datagrams: magic, sender SteamID, channel, payload.
/// </summary>
internal sealed class ServerPeer : IDisposable
{
    readonly UdpClient udp;
    /// <summary>
    /// Each Receive overwrites this with the sender's endpoint, and Send replies to it, so Send
    /// must follow a Receive.
    /// </summary>
    IPEndPoint client = new(IPAddress.Loopback, 0);
    public readonly ulong Id;

    public ServerPeer(int port)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        // A silent client makes Receive throw a SocketException after 20 seconds instead of
        // hanging the test.
        udp.Client.ReceiveTimeout = 20000;
        // The low bits carry the port, so each port gives its own id: port 27460 is 0x6B44, which
        // gives 0x0184000000006B44.
        Id = 0x0184000000000000UL | (uint)port;
    }

    public unsafe (Msg Type, byte[] Payload) Receive()
    {
        var datagram = udp.Receive(ref client);
        // Skips the 16-byte header that Send writes: 4 magic bytes, the 8-byte sender id, then the
        // channel.
        var frame = datagram[16..];
        fixed (byte* p = frame) { Assert.True(Protocol.TryParse(p, frame.Length, out var type, out var payload)); return (type, payload!); }
    }

    public (Msg Type, byte[] Payload) Receive(Msg wanted)
    {
        // Messages of other types, such as pings, are dropped until the wanted one arrives; if it
        // never comes, the receive timeout ends the loop.
        while (true) { var got = Receive(); if (got.Type == wanted) return got; }
    }

    public void Send(Msg type, byte[]? payload)
    {
        var frame = Protocol.Frame(type, payload);
        udp.Send([.. BitConverter.GetBytes(0x4D4F4F4Eu), .. BitConverter.GetBytes(Id), .. BitConverter.GetBytes(Protocol.Channel), .. frame], client);
    }

    public void Dispose() => udp.Dispose();
}

public class ClientTests
{
    const ulong Self = 76561198000000201;

    [Fact]
    public void AdmittedClientJoinsTheWorldSyncsCleaningAndLeavesOnStop()
    {
        using var server = new ServerPeer(27460);
        using var client = new RunningClient(new() { ["MOON_STUB_STEAM_ID"] = Self.ToString(), ["MOON_STUB_PERSONA"] = "Ann" }, diagnostics: true);
        // A join to a server that never answers is replaced by the next request while it is pending.
        client.Join(server.Id + 1, "");
        client.Wait(() => client.Log.Contains("join request for Test Server (" + (server.Id + 1) + ")"));
        Assert.Equal("Switching to the newly selected server.", client.Outcome(() => client.Join(server.Id, "pw")));
        var request = Protocol.DecodeAuth(server.Receive(Msg.AuthRequest).Payload);
        Assert.Equal(("Ann", "pw", "1.0.7", 32), (request.Name, request.Password, request.GameVersion, request.Ticket.Length));
        Assert.Contains(request.Mods, m => m.Guid == Mods.OwnGuid);

        var roster = Protocol.Encode(new Roster { Server = server.Id, Name = "Fake Server", Players = [new(Self, "Ann")] });
        Assert.Equal("Joined Fake Server.", client.Outcome(() => server.Send(Msg.Roster, roster)));
        // After joining, the client pings, and a second roster answers that ping.
        server.Receive(Msg.Ping);
        server.Send(Msg.Roster, roster);

        // Cleaning while joined to a dedicated server: strokes are flushed, pages land unpolished.
        File.WriteAllText(Path.Combine(client.ModDir, "native-probe.txt"), "repair-check");
        client.Wait(() => client.Log.Contains("repair-check passed"));
        File.WriteAllText(Path.Combine(client.ModDir, "native-probe.txt"), "stroke");
        client.Wait(() => client.Log.Contains("stroke sent"));
        Assert.True(File.Exists(Path.Combine(client.ModDir, "native-tool-strokes.jsonl")));

        // The server stops: the client drains, says goodbye, and returns to the menu on the ack.
        server.Send(Msg.PrepareStop, null);
        server.Receive(Msg.Goodbye);
        Assert.Equal("You left the server.", client.Outcome(() => server.Send(Msg.GoodbyeAck, null)));
        Assert.Contains("Native tool strokes and reliable messages drained before leaving", client.Log);
        Assert.Contains("client-leave-drained", File.ReadAllText(Path.Combine(client.ModDir, "native-captures.jsonl")));
    }

    /// <summary>
    /// The caller owns and must dispose the returned server and client.
    /// </summary>
    static (ServerPeer, RunningClient, byte[]) Joined(int port)
    {
        var server = new ServerPeer(port);
        var client = new RunningClient(new() { ["MOON_STUB_STEAM_ID"] = Self.ToString() }, diagnostics: true);
        client.Join(server.Id, "");
        server.Receive(Msg.AuthRequest);
        var roster = Protocol.Encode(new Roster { Server = server.Id, Name = "Fake Server", Players = [new(Self, "Player")] });
        Assert.Equal("Joined Fake Server.", client.Outcome(() => server.Send(Msg.Roster, roster)));
        return (server, client, roster);
    }

    [Fact]
    public void LeavingFromTheGameWaitsForTheAckThenLeavesUnconfirmed()
    {
        var (server, client, _) = Joined(27462);
        using (server) using (client)
        {
            var message = client.Outcome(() =>
            {
                // No GoodbyeAck is ever sent, so the client leaves without confirmation and
                // reports it.
                File.WriteAllText(Path.Combine(client.ModDir, "native-probe.txt"), "leave");  // the game's own ReturnToMenu
                server.Receive(Msg.Goodbye);
            });
            Assert.Equal("Left with synchronization unconfirmed.", message);
            Assert.Contains("Leaving before synchronization was confirmed", client.Log);
        }
    }

    [Fact]
    public void SilentServerDisconnectsTheClient()
    {
        var (server, client, _) = Joined(27464);
        using (server) using (client)
            Assert.Equal("The server stopped responding.", client.Outcome(() => { }, Cfg.SessionTimeoutSeconds + 10));
    }
}
