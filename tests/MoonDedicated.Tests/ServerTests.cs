/*
 * These tests drive the server end to end by starting the host with a game directory and
 * environment settings, then reading runtime/state.json and BepInEx/moon-ds/server.log to see what
 * it did. RunningServer starts one server per test class and offers polling helpers; TestPeer
 * speaks the auth protocol from this process through the native Steam library. ServerTests shares
 * one fixture server across all of its tests, so a test that changes server files must put them
 * back. ServerLifecycleTests starts its own servers on other ports so they do not clash with the
 * fixture's 27400/27401.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;

namespace MoonDedicated.Tests;

/// <summary>A dedicated server started through the host as README does, kept for a class's tests.</summary>
public sealed class RunningServer : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh game directory, so world saves, runtime files and logs never mix
    /// between servers.
    /// </summary>
    public readonly string Game = HostRun.NewGameDir();
    public readonly int GamePort, QueryPort;
    public readonly Process Process;
    public string Runtime => Path.Combine(Game, "runtime");
    public string ModDir => Path.Combine(Game, "BepInEx", "moon-ds");
    /// <summary>
    /// Read fresh from disk on every access, so each use sees everything logged so far.
    /// </summary>
    public string Log => File.ReadAllText(Path.Combine(ModDir, "server.log"));

    /// <summary>
    /// Default fixture ports: game port 27400 and query port 27401.
    /// </summary>
    public RunningServer() : this(27400, new()) { }

    /// <summary>
    /// Starts the host in plugin mode on Game and blocks until state.json reports phase "running",
    /// or throws after 30 seconds. Entries in extra replace the defaults below because they are
    /// applied after them.
    /// </summary>
    internal RunningServer(int port, Dictionary<string, string> extra)
    {
        (GamePort, QueryPort) = (port, port + 1);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), "plugin", Game]) { RedirectStandardOutput = true };
        var env = new Dictionary<string, string>
        {
            ["MOON_DEDICATED"] = "1", ["MOON_SERVER_NAME"] = "Test Server", ["MOON_SERVER_PASSWORD"] = "pw", ["MOON_MAX_PLAYERS"] = "4",
            ["MOON_REQUIRED_MODS"] = "need.mod@1.0", ["MOON_MOD_POLICY"] = "required", ["MOON_SLOT"] = "2",
            ["MOON_GAME_PORT"] = GamePort.ToString(), ["MOON_QUERY_PORT"] = QueryPort.ToString(),
            ["MOON_DS_RUNTIME"] = Runtime, ["MOON_DS_SAVE_ROOT"] = Path.Combine(Game, "world"),
            ["MOON_ALLOWED_STEAM_IDS"] = $"{TestPeer.Allowed},{TestPeer.Other}",
        };
        foreach (var (k, v) in extra) env[k] = v;
        // ProcessStartInfo.Environment starts as a copy of this process's environment, so only
        // these keys are added or overwritten.
        foreach (var (k, v) in env) start.Environment[k] = v;
        Process = Process.Start(start)!;
        // Reading the redirected output keeps the pipe drained, so the server does not block once
        // the pipe buffer fills.
        Process.OutputDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();
        WaitFor(s => s.GetProperty("phase").GetString() == "running", 30);
    }

    /// <summary>
    /// Parses state.json on each call, so values such as steam_id always reflect the latest write.
    /// </summary>
    public JsonElement State() => JsonDocument.Parse(File.ReadAllText(Path.Combine(Runtime, "state.json"))).RootElement;

    /// <summary>
    /// Polls state.json every 100 ms until done accepts it, and returns that state. It throws early
    /// if the server has exited. The timeout message carries the last state and the full log.
    /// </summary>
    public JsonElement WaitFor(Func<JsonElement, bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end && !Process.HasExited)
        {
            // The file may be missing or half-written while the server rewrites it;
            // FileNotFoundException is an IOException, so both cases just retry on the next poll.
            try { var state = State(); if (done(state)) return state; } catch (IOException) { } catch (JsonException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException("server state never matched: " + (File.Exists(Path.Combine(Runtime, "state.json")) ? File.ReadAllText(Path.Combine(Runtime, "state.json")) : "(none)") + Log);
    }

    /// <summary>
    /// Writes text under a .tmp name, then renames it to name.cmd, so anything looking for .cmd
    /// files only ever finds complete ones.
    /// </summary>
    public void Command(string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(Runtime, "commands"));
        File.WriteAllText(Path.Combine(Runtime, "commands", name + ".tmp"), text);
        File.Move(Path.Combine(Runtime, "commands", name + ".tmp"), Path.Combine(Runtime, "commands", name + ".cmd"));
    }

    /// <summary>
    /// Polls the whole log every 100 ms and returns it once text appears, so callers can assert
    /// further on that same log.
    /// </summary>
    public string WaitForLog(string text, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { var log = Log; if (log.Contains(text)) return log; Thread.Sleep(100); }
        throw new TimeoutException("log never showed " + text + ": " + Log);
    }

    public void Dispose()
    {
        // Kill(true) takes the whole process tree, including the server the host started.
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
    }
}

/// <summary>A player's side of the protocol, spoken through the Steam stand-in from this process.</summary>
internal static unsafe class TestPeer
{
    public const ulong Allowed = 76561198000000101, Other = 76561198000000102, Stranger = 76561198000000103;
    /// <summary>
    /// Native code in this process reads the C environment, which
    /// Environment.SetEnvironmentVariable does not update on Linux.
    /// </summary>
    [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Runs once, before the first use of TestPeer: Steam.Load must succeed, and then the user and
    /// client networking-messages interfaces are fetched from the library's flat exports.
    /// </summary>
    static TestPeer()
    {
        var steam = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libsteam_api64.so"));
        Assert.True(Steam.Load());
        Steam.User = ((delegate* unmanaged[Cdecl]<nint>)NativeLibrary.GetExport(steam, "SteamAPI_SteamUser_v023"))();
        Steam.ClientMessages = ((delegate* unmanaged[Cdecl]<nint>)NativeLibrary.GetExport(steam, "SteamAPI_SteamNetworkingMessages_SteamAPI_v002"))();
    }

    /// <summary>Makes this process's Steam user the given account.</summary>
    public static void Be(ulong id) => setenv("MOON_STUB_STEAM_ID", id.ToString(), 1);

    /// <summary>
    /// Asks the Steam user for an auth ticket of at most 64 bytes and returns only the size bytes
    /// that were written.
    /// </summary>
    public static byte[] Ticket()
    {
        var buffer = new byte[64];
        uint size = 0;
        fixed (byte* p = buffer) Steam.GetAuthTicket(Steam.User, p, buffer.Length, &size, null);
        return buffer[..(int)size];
    }

    /// <summary>
    /// With its defaults this request matches the fixture's password, required mod and the game
    /// version the server reports, so it passes every check that the server makes itself.
    /// </summary>
    public static AuthRequest Request(string password = "pw", string version = "1.0.7") =>
        new() { Ticket = Ticket(), Password = password, Name = "Tester", GameVersion = version, Mods = [new ModInfo { Guid = "need.mod", Version = "1.0" }] };

    public static void Send(ulong server, Msg type, byte[]? payload) => Assert.True(Steam.Send(Steam.ClientMessages, server, Protocol.Frame(type, payload), Protocol.Channel));

    /// <summary>
    /// Polls the shared channel for one message and returns its decoded frame. The message is
    /// released in finally, even when parsing fails. With seconds = 0 the loop polls once and then
    /// throws.
    /// </summary>
    public static (Msg Type, byte[] Payload) Receive(int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        var received = stackalloc IntPtr[1];
        do
        {
            if (Steam.MsgReceive(Steam.ClientMessages, Protocol.Channel, received, 1) == 1)
            {
                // Reads the message's data pointer at offset 0 and its int size at offset 8, which
                // is how the Steam networking message struct lays them out.
                try { Assert.True(Protocol.TryParse(*(byte**)received[0], *(int*)(received[0] + 8), out var type, out var payload)); return (type, payload!); }
                finally { Steam.MessageRelease(received[0]); }
            }
            if (seconds > 0) Thread.Sleep(20);
        }
        while (DateTime.UtcNow < end);
        throw new TimeoutException("no answer from the server");
    }

    /// <summary>
    /// Sends an auth request, expects the next message to be a Reject, and decodes it. Any other
    /// reply fails the test.
    /// </summary>
    public static Reject Refusal(ulong server, AuthRequest request)
    {
        Send(server, Msg.AuthRequest, Protocol.Encode(request));
        var (type, payload) = Receive();
        Assert.Equal(Msg.Reject, type);
        return Protocol.DecodeReject(payload);
    }
}

public class ServerTests(RunningServer server) : IClassFixture<RunningServer>
{
    /// <summary>
    /// Read from state.json on each use; the server writes its Steam ID there as a decimal string.
    /// </summary>
    ulong ServerId => ulong.Parse(server.State().GetProperty("steam_id").GetString()!);

    [Fact]
    public void StartedServerIsRunningWithIsolatedWorldAndAnswersQueries()
    {
        var state = server.State();
        Assert.True(state.GetProperty("logged_on").GetBoolean());
        Assert.Equal(Path.Combine(server.Game, "world", "MoonSessions", "slot-2"), state.GetProperty("save").GetProperty("dir").GetString());
        Assert.True(File.Exists(Path.Combine(server.ModDir, "class-dump.txt")));
        Assert.Contains("Steam game server logged on", server.Log);

        // Queries the server's query port the way a browser would; the answer must match the
        // fixture's environment values.
        var query = ServerQuery.Fetch("127.0.0.1:" + server.QueryPort).GetAwaiter().GetResult();
        Assert.Equal(("Test Server", 0, 4, true, "1.0.7"), (query.Name, query.Players, query.Capacity, query.Password, query.Version));
        Assert.Equal(ServerId, query.SteamId);
        Assert.Equal("need.mod@1.0", query.Rules["moon_mods"]);
        Assert.Equal("required", query.Rules["moon_policy"]);
    }

    /// <summary>
    /// The checks run in a fixed order. Stranger is not on the allow list, and Allowed sends bad
    /// versions, passwords and mods. A ticket made as Allowed but sent after switching to Other
    /// fails Steam auth. A request made as Other fails only the licence check.
    /// </summary>
    [Fact]
    public void AuthRequestsAreRefusedForEachFailedCheck()
    {
        TestPeer.Be(TestPeer.Stranger);
        Assert.Equal(Why.NotAllowed, TestPeer.Refusal(ServerId, TestPeer.Request()).Code);
        TestPeer.Be(TestPeer.Allowed);
        Assert.Equal(Why.Version, TestPeer.Refusal(ServerId, TestPeer.Request(version: "1.0.6")).Code);
        Assert.Equal(Why.Password, TestPeer.Refusal(ServerId, TestPeer.Request(password: "nope")).Code);
        var mods = TestPeer.Request();
        mods.Mods = [new ModInfo { Guid = "need.mod", Version = "0.9" }];
        var refusedMods = TestPeer.Refusal(ServerId, mods);
        Assert.Equal(Why.Mods, refusedMods.Code);
        Assert.Equal(["wrong version: need.mod needs 1.0, you have 0.9"], refusedMods.Details);
        var forOther = TestPeer.Request();
        TestPeer.Be(TestPeer.Other);
        Assert.Equal(Why.SteamAuth, TestPeer.Refusal(ServerId, forOther).Code);   // a ticket made for another account
        // A good request passes every check of its own, then Steam's licence check refuses it.
        var licence = TestPeer.Refusal(ServerId, TestPeer.Request());
        Assert.Equal(Why.NoLicense, licence.Code);
        // No refused request may leave a player entry behind.
        Assert.Equal(0, server.State().GetProperty("players").GetArrayLength());
    }

    [Fact]
    public void CommandFilesSaveSnapshotAndReport()
    {
        server.Command("1-save", "save");
        // A last_unix_ms above zero means a save has finished.
        var state = server.WaitFor(s => s.GetProperty("save").GetProperty("last_unix_ms").GetInt64() > 0);
        Assert.True(File.Exists(Path.Combine(server.Game, "world", "MoonSessions", "slot-2", "world.json")));
        server.Command("2-snapshot", "snapshot nightly");
        // An empty snapshot dir means no snapshot has been taken yet.
        state = server.WaitFor(s => s.GetProperty("snapshot").GetProperty("dir").GetString() != "");
        Assert.Equal("nightly", state.GetProperty("snapshot").GetProperty("request_id").GetString());
        Assert.True(File.Exists(Path.Combine(state.GetProperty("snapshot").GetProperty("dir").GetString()!, "world.json")));
        server.Command("3-say", "say hello crew");
        server.Command("4-probe", "probe-clean 1 2 3");
        server.Command("5-other", "dance now");
        server.Command("6-kick", "kick 76561198000000101");
        // Waits for the unknown-command line, then checks the lines from the other commands in
        // that same log text.
        var log = server.WaitForLog("unknown command: dance now");
        Assert.Contains("say: hello crew", log);
        // The fixture does not set MOON_DS_ENABLE_NATIVE_PROBES, so probe-clean only warns here.
        Assert.Contains("WARN Native probes are disabled", log);
        // The server removes each command file it reads, including unknown ones.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Runtime, "commands")));
    }

    [Fact]
    public void ClientJoinsEndWithTheServersNotice()
    {
        using (var client = new RunningClient(new() { ["MOON_STUB_STEAM_ID"] = TestPeer.Allowed.ToString() }))
        {
            // Without need.mod installed, the password is checked before the mods; the ageing case
            // shows that a stale join request is refused on its own.
            Assert.Equal("Wrong server password", client.Outcome(() => client.Join(ServerId, "nope")));
            Assert.Equal("Required mods: missing: need.mod@1.0", client.Outcome(() => client.Join(ServerId, "pw")));
            Assert.Equal("The join request was too old; press Join again.", client.Outcome(() => client.Join(ServerId, "pw", age: 700_000)));
            Assert.False(File.Exists(Path.Combine(client.ModDir, "connect.json")));
        }
        // With need.mod present, only the missing game licence stays, and this is the same refusal
        // as Why.NoLicense above.
        using (var client = new RunningClient(new() { ["MOON_STUB_STEAM_ID"] = TestPeer.Allowed.ToString(), ["MOON_STUB_PLUGINS"] = "need.mod@1.0" }))
            Assert.Equal("This Steam account does not own the game", client.Outcome(() => client.Join(ServerId, "pw")));
    }

    [Fact]
    public void BrowserAddsQueriesFavouritesAndJoinsSavedServers()
    {
        var home = HostRun.NewGameDir();
        var six = Enumerable.Range(1, 6).Select(i => new { name = "Old " + i, address = "127.0.0.2:" + (30000 + i), favorite = false });
        File.WriteAllText(Path.Combine(home, "servers.json"), JsonSerializer.Serialize(new { game_dir = "", servers = six }));
        // Screen 1120x740 puts the browser's design point (x, y) at pixel (x + 10, y + 10).
        string[] input =
        [
            "wait 5", "choose Dedicated servers", "wait 50",
            "click 39 85", "click 45 140", "type Local", "click 45 230", "type not a host!", "click 45 300", "wait 5",
            "click 45 230", "key 97 1", "type 127.0.0.1:" + server.QueryPort, "click 45 300", "wait 30",
            "click 470 85", "wait 5",
            "click 39 85", "click 45 230", "type 127.0.0.1:" + server.QueryPort, "click 45 300", "wait 5", "click 265 300", "wait 5",
            "click 180 570", "type pw", "click 760 570", "wait 60",
        ];
        // The script adds "Local" with a bad address, fixes it to the fixture's query port, tries
        // to save that address a second time, and finally joins with password pw.
        using var client = new RunningClient(new() { ["MOON_DS_HOME"] = home, ["MOON_STUB_STEAM_ID"] = TestPeer.Allowed.ToString(), ["MOON_STUB_PLUGINS"] = "need.mod@1.0" }, input);
        client.Wait(() => File.Exists(Path.Combine(client.ModDir, "last-join.json")));
        var labels = client.Labels;
        Assert.Contains("MOON SWEEPERS — DEDICATED SERVERS", labels);
        Assert.Contains("Invalid URI", labels);
        Assert.Contains("Page 2 / 2", labels);
        Assert.Contains("Test Server   0/4 players   game 1.0.7   Password required", labels);
        Assert.Contains("Mods: need.mod@1.0", labels);
        Assert.Contains("This address is already saved", labels);
        Assert.Contains("join request for Test Server", client.Log);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "servers.json"))).RootElement.GetProperty("servers");
        // Six old entries plus the one new entry; the attempt to save the address twice added
        // nothing.
        Assert.Equal(7, saved.GetArrayLength());
        Assert.Equal(("Local", "127.0.0.1:" + server.QueryPort, true), (saved[6].GetProperty("name").GetString(), saved[6].GetProperty("address").GetString(), saved[6].GetProperty("favorite").GetBoolean()));
        client.Wait(() => client.Labels.Contains("This Steam account does not own the game"));
    }

    [Fact]
    public void BrowserEditsDeletesAndCloses()
    {
        var home = HostRun.NewGameDir();
        // Two entries: A, a favourite, and B, which is not.
        File.WriteAllText(Path.Combine(home, "servers.json"), JsonSerializer.Serialize(new { game_dir = "", servers = new[] { new { name = "A", address = "127.0.0.2:30001", favorite = true }, new { name = "B", address = "127.0.0.2:30002", favorite = false } } }));
        string[] input = ["wait 5", "choose Dedicated servers", "wait 5", "click 880 85", "click 45 140", "key 97 1", "type Renamed", "click 45 300", "wait 5", "click 39 187", "click 655 85", "wait 5", "click 965 31", "wait 5"];
        using var client = new RunningClient(new() { ["MOON_DS_HOME"] = home }, input);
        client.Wait(() => client.Labels.Split("row Dedicated servers").Length > 2);   // the menu's rows come back on Close
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "servers.json"))).RootElement.GetProperty("servers");
        // A keeps its address and favourite flag after being renamed, and B is gone.
        Assert.Equal(("Renamed", "127.0.0.2:30001", true), (saved[0].GetProperty("name").GetString(), saved[0].GetProperty("address").GetString(), saved[0].GetProperty("favorite").GetBoolean()));
        Assert.Equal(1, saved.GetArrayLength());
    }

    [Fact]
    public void BrowserKeepsAnUnreadableServerList()
    {
        var home = HostRun.NewGameDir();
        File.WriteAllText(Path.Combine(home, "servers.json"), "{broken");
        using var client = new RunningClient(new() { ["MOON_DS_HOME"] = home }, ["wait 5", "choose Dedicated servers", "wait 20", "click 39 85", "wait 20"]);
        client.Wait(() => client.Labels.Contains("Saved servers could not be loaded. Original file retained"));
        // The unreadable file is left exactly as it was.
        Assert.Equal("{broken", File.ReadAllText(Path.Combine(home, "servers.json")));
    }

    [Fact]
    public void OperatorDiagnosticsRunProbesWhenEnabled()
    {
        // The flag file turns probes on for this test only; finally deletes it because the fixture
        // server is shared with CommandFilesSaveSnapshotAndReport, which expects probes to stay
        // off.
        File.WriteAllText(Path.Combine(server.ModDir, "native-tests.enabled"), "");
        try
        {
            // Each probe is started by writing its name to native-probe.txt and is confirmed
            // through the log.
            File.WriteAllText(Path.Combine(server.ModDir, "native-probe.txt"), "stroke");
            server.WaitForLog("native probe: stroke sent");
            Assert.Equal(19, JsonSerializer.Deserialize<float[]>(File.ReadLines(Path.Combine(server.ModDir, "native-tool-strokes.jsonl")).First())!.Length);
            File.WriteAllText(Path.Combine(server.ModDir, "native-probe.txt"), "entities world");
            server.WaitForLog("entities written");
            Assert.Contains("progress", File.ReadAllText(Path.Combine(server.ModDir, "native-world.txt")));
            File.WriteAllText(Path.Combine(server.ModDir, "native-probe.txt"), "repair-check");
            server.WaitForLog("repair-check passed");
        }
        finally { File.Delete(Path.Combine(server.ModDir, "native-tests.enabled")); }
    }
}

public class ServerLifecycleTests
{
    [Fact]
    public void FailedSteamStartIsRetriedAndStopSavesThenExits()
    {
        // One simulated Steam init failure and native probes turned on, on ports 27420/27421.
        using var server = new RunningServer(27420, new() { ["MOON_STUB_GS_INIT_FAILURES"] = "1", ["MOON_DS_ENABLE_NATIVE_PROBES"] = "1" });
        Assert.Contains("failed to initialize on ports 27420/27421 (attempt 1)", server.Log);
        // The failed first attempt plus the successful retry makes 2.
        Assert.Equal(2, server.State().GetProperty("errors").GetProperty("steam_start_attempts").GetInt32());
        server.Command("probe", "probe-clean 1 2 3 0.5");
        server.WaitForLog("probe-clean at (1, 2, 3) radius 0.5: result 1");
        server.Command("stop", "stop");
        // stop must save and then exit by itself with code 0 within 30 seconds.
        Assert.True(server.Process.WaitForExit(30000));
        Assert.Equal(0, server.Process.ExitCode);
        Assert.Equal("stopped", server.State().GetProperty("phase").GetString());
        Assert.Contains("stopping after the final save", server.Log);
        Assert.True(File.Exists(Path.Combine(server.Game, "world", "MoonSessions", "slot-2", "world.json")));
    }

    [Fact]
    public void ServerHoldsItsFrameRate()
    {
        var watch = Stopwatch.StartNew();
        var (code, _) = HostRun.Run("plugin", HostRun.NewGameDir(), new() { ["MOON_DEDICATED"] = "1", ["MOON_SERVER_FPS"] = "10", ["MOON_STUB_FRAMES"] = "45", ["MOON_GAME_PORT"] = "27430", ["MOON_QUERY_PORT"] = "27431" });
        Assert.Equal(0, code);
        // At 10 fps, 45 frames need about 4.5 s, so a run that takes more than 4 s shows the frame
        // cap is applied.
        Assert.True(watch.Elapsed > TimeSpan.FromSeconds(4), "45 frames took " + watch.Elapsed);   // 60 fps would take under a second
    }
}
