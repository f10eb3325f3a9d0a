using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using Xunit;

namespace MoonDedicated.Tests;

/// <summary>
/// The server runs in this process, loaded as the host loads it, so a test can begin behind Steam's
/// licence check, at the method that runs once it has passed (the stand-in never grants a licence).
/// </summary>
public unsafe class AdmissionTests
{
    static readonly delegate* unmanaged[Cdecl]<int> frame;
    static readonly string game = HostRun.NewGameDir();
    static readonly Type server = typeof(DedicatedServer);

    static AdmissionTests()
    {
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libsteam_api64.so"));
        var native = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libGameAssembly.so"));
        frame = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(native, "moon_game_frame");
        // MOON_MAX_PLAYERS is 1, so once one player is admitted a second request is refused as
        // full, and the runtime folder lives under this class's own temporary game folder.
        foreach (var (k, v) in new Dictionary<string, string> { ["MOON_DEDICATED"] = "1", ["MOON_MAX_PLAYERS"] = "1", ["MOON_GAME_PORT"] = "27440", ["MOON_QUERY_PORT"] = "27441",
            ["MOON_DS_RUNTIME"] = Path.Combine(game, "runtime"), ["MOON_PAUSE_JOONAS_WHEN_EMPTY"] = "1", ["MOON_SERVER_FPS"] = "120", ["MOON_ALLOWED_STEAM_IDS"] = "" })
            Environment.SetEnvironmentVariable(k, v);
        Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
        new Plugin().Load();
        // Cleared once Load has read them, so later processes and tests don't inherit the server
        // role or ports; MOON_ALLOWED_STEAM_IDS is not in this list.
        foreach (var k in new[] { "MOON_DEDICATED", "MOON_MAX_PLAYERS", "MOON_GAME_PORT", "MOON_QUERY_PORT", "MOON_DS_RUNTIME", "MOON_PAUSE_JOONAS_WHEN_EMPTY", "MOON_SERVER_FPS" })
            Environment.SetEnvironmentVariable(k, null);
        // If the backend never gets ready, the assertion fails inside the static constructor, and
        // every test in the class then fails with a TypeInitializationException.
        Until(() => Get<bool>("backendReady"));
    }

    static T Get<T>(string field) => (T)server.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    static ulong ServerId => Get<ulong>("serverId");
    static IDictionary Peers => Get<IDictionary>("peers");

    /// <summary>
    /// The condition is checked before each frame, so one that already holds costs no frame; after
    /// the given number of frames the test fails.
    /// </summary>
    static void Until(Func<bool> done, int frames = 3000)
    {
        for (var i = 0; i < frames; i++) { if (done()) return; frame(); }
        Assert.Fail("not reached in " + frames + " frames");
    }

    static (Msg Type, byte[] Payload) Answer()
    {
        (Msg, byte[])? got = null;
        // A TimeoutException from TestPeer.Receive(0) counts as "nothing yet", and Until runs
        // another frame before the next try.
        Until(() => { try { got = TestPeer.Receive(0); return true; } catch (TimeoutException) { return false; } });
        return got!.Value;
    }

    /// <summary>The point where Steam's licence answer was yes: a pending peer is admitted.</summary>
    static object AdmitBehindLicenceCheck(ulong id)
    {
        // Drains replies left over from earlier steps so that Answer sees only what this admission
        // produces.
        try { while (true) TestPeer.Receive(0); } catch (TimeoutException) { }
        TestPeer.Be(id);
        // The padded name "  Ann\n" is later expected back as "Ann" in the roster.
        TestPeer.Send(ServerId, Msg.AuthRequest, Protocol.Encode(new AuthRequest { Ticket = TestPeer.Ticket(), Name = "  Ann\n", GameVersion = "1.0.7" }));
        Until(() => Peers.Contains(id));
        var peer = Peers[id]!;
        // The current tick is passed as the admission time.
        server.GetMethod("Admit", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [peer, Environment.TickCount64]);
        return peer;
    }

    static int JoonasSteps()
    {
        // Reads MoonJoonas's static steps counter from the game runtime; the tests use it to see
        // whether the robot advances between frames.
        var field = Il2.Field(Game.C("MoonJoonas"), "steps");
        return (int)Il2.GetStaticRef(field);
    }

    [Fact]
    public void AdmittedPlayerGetsRosterPingsGoodbyeAndFollowUpSaves()
    {
        // Admitted before the world is ready, the player is told to wait.
        Assert.False(Get<bool>("worldReady"));
        AdmitBehindLicenceCheck(TestPeer.Allowed);
        Assert.Equal(Msg.WaitWorld, Answer().Type);

        Until(() => Get<bool>("worldReady"));
        var (type, payload) = Answer();
        Assert.Equal(Msg.Roster, type);
        var roster = Protocol.DecodeRoster(payload);
        Assert.Equal((ServerId, "Ann"), (roster.Server, Assert.Single(roster.Players).Value));
        // Reads Count from the game's member list through the runtime's get_Count and expects 2
        // once Ann is in.
        Assert.Equal(2, Il2.Int(Il2.Invoke(Il2.Method(Il2.ClassOf(Il2.GetStaticRef(Game.F_Members)), "get_Count", 0), Il2.GetStaticRef(Game.F_Members))));
        Until(() => JoonasSteps() > 0);

        TestPeer.Be(TestPeer.Other);
        TestPeer.Send(ServerId, Msg.AuthRequest, Protocol.Encode(TestPeer.Request()));
        // With MOON_MAX_PLAYERS at 1 and Ann admitted, the second account gets Why.Full.
        Assert.Equal(Why.Full, Protocol.DecodeReject(Answer().Payload).Code);

        TestPeer.Be(TestPeer.Allowed);
        TestPeer.Send(ServerId, Msg.Ping, null);
        Assert.Equal(Msg.Roster, Answer().Type);
        var saves = Get<long>("lastSaveMs");
        TestPeer.Send(ServerId, Msg.Goodbye, null);
        Assert.Equal(Msg.GoodbyeAck, Answer().Type);
        Assert.Empty(Peers);
        var steps = JoonasSteps();
        for (var i = 0; i < 20; i++) frame();
        Assert.Equal(steps, JoonasSteps());                                     // nobody admitted: the robot is held
        // Two follow-up saves are scheduled after the last player leaves, the second later than
        // the first.
        Assert.True(Get<long>("nextSave1") > 0 && Get<long>("nextSave2") > Get<long>("nextSave1"));
        var end = Environment.TickCount64 + 6000;
        // Waits up to six seconds of wall-clock time, with up to 100000 frames, for lastSaveMs to
        // pass the value read before Goodbye.
        Until(() => Get<long>("lastSaveMs") > saves || Environment.TickCount64 > end, 100000);
        Assert.True(Get<long>("lastSaveMs") > saves);
    }

    [Fact]
    public void SilentPeerIsDroppedAfterTheTimeout()
    {
        var peer = AdmitBehindLicenceCheck(TestPeer.Other);
        // Discards the first reply to the admission.
        Answer();
        // Backdates Heard to one millisecond past the session timeout; with a 30-second timeout,
        // Heard would become now minus 30001 ms, so the next frames treat the peer as silent.
        peer.GetType().GetField("Heard")!.SetValue(peer, Environment.TickCount64 - Cfg.SessionTimeoutSeconds * 1000L - 1);
        var (type, payload) = Answer();
        Assert.Equal(Msg.Reject, type);
        Assert.StartsWith("Timed out", Protocol.DecodeReject(payload).Message);
        Assert.False(Peers.Contains(TestPeer.Other));
    }
}
