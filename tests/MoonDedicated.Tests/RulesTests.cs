/*
 * Unit tests of the shared rules, with no game process. They cover Protocol framing and message
 * encoding with their size limits, Cfg parsing of environment variables and clamping, Mods checks
 * under each policy, ServerQuery address and query-reply parsing, and SaveSnapshot copying. Cfg is
 * static, so the config tests restore what they change.
 */
using System.Text;
using Xunit;

namespace MoonDedicated.Tests;

public class ProtocolTests
{
    static unsafe bool Parse(byte[] frame, out Msg type, out byte[]? payload)
    {
        // The array is pinned so TryParse can read it through a pointer.
        fixed (byte* p = frame) return Protocol.TryParse(p, frame.Length, out type, out payload);
    }

    [Fact]
    public void FrameRoundTripsAndHeaderIsChecked()
    {
        var frame = Protocol.Frame(Msg.Ping, new byte[100]);
        // 112 is the 100-byte payload plus a 12-byte header.
        Assert.Equal(112, frame.Length);
        Assert.True(Parse(frame, out var type, out var payload));
        Assert.Equal(Msg.Ping, type);
        Assert.Equal(100, payload!.Length);
        // Dropping the last byte makes the length declared in the header disagree with the frame.
        Assert.False(Parse(frame[..^1], out _, out _));                      // declared length must match
        // Byte 6 is the type field, and 9 is refused there.
        var badType = (byte[])frame.Clone(); badType[6] = 9;
        Assert.False(Parse(badType, out _, out _));
        var badMagic = (byte[])frame.Clone(); badMagic[0] ^= 1;
        Assert.False(Parse(badMagic, out _, out _));
        // Eleven bytes is shorter than the 12-byte header.
        Assert.False(Parse(new byte[11], out _, out _));
        Assert.Throws<InvalidDataException>(() => Protocol.Frame(Msg.Ping, new byte[Protocol.MaxPayload + 1]));
    }

    [Fact]
    public void AuthRequestRoundTripsAndDecodingRefusesBadInput()
    {
        var request = new AuthRequest { Ticket = [1, 2, 3], Password = "pw", Name = "Bob", GameVersion = "1.0.7", Mods = [new ModInfo { Guid = "a.b", Version = "1.2" }] };
        var bytes = Protocol.Encode(request);
        var back = Protocol.DecodeAuth(bytes);
        Assert.Equal(request.Ticket, back.Ticket);
        Assert.Equal(("pw", "Bob", "1.0.7"), (back.Password, back.Name, back.GameVersion));
        Assert.Equal("a.b@1.2", back.Mods[0].Guid + "@" + back.Mods[0].Version);
        // A trailing extra byte gives InvalidDataException, while a truncated buffer gives an
        // IOException such as EndOfStreamException.
        Assert.Throws<InvalidDataException>(() => Protocol.DecodeAuth([.. bytes, 0]));
        Assert.ThrowsAny<IOException>(() => Protocol.DecodeAuth(bytes[..^1]));
        Assert.Throws<InvalidDataException>(() => Protocol.DecodeAuth(new byte[4]));  // zero-length ticket
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new AuthRequest { Ticket = new byte[2049] }));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new AuthRequest { Ticket = [1], Name = new string('x', 1025) }));
        // The 250 GUIDs alone come to 18140 bytes (10×71 + 90×72 + 150×73), above the 16384-byte
        // payload cap.
        var manyMods = new AuthRequest { Ticket = [1], Mods = Enumerable.Range(0, 250).Select(i => new ModInfo { Guid = new string('g', 70) + i, Version = "1" }).ToList() };
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(manyMods));   // over the 16 KiB payload cap
    }

    [Fact]
    public void RosterAndRejectRoundTripWithTheirLimits()
    {
        var roster = new Roster { Server = 7, Name = "S", Motd = "hi", Players = [new(76561198000000001, "Ann")] };
        var back = Protocol.DecodeRoster(Protocol.Encode(roster));
        Assert.Equal((7UL, "S", "hi", "Ann"), (back.Server, back.Name, back.Motd, back.Players[0].Value));
        // A roster with 65 players is refused when it is encoded.
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new Roster { Players = Enumerable.Range(0, 65).Select(i => new KeyValuePair<ulong, string>((ulong)i, "p")).ToList() }));

        // 199 'm', a two-unit surrogate pair and 50 'n' make 251 UTF-16 units; the decoded message
        // stops at 199 and drops the whole pair.
        var longMessage = new string('m', 199) + "\ud83d\ude00" + new string('n', 50);
        var reject = Protocol.DecodeReject(Protocol.Encode(new Reject { Code = Why.Mods, Message = longMessage, Details = Enumerable.Range(0, 20).Select(i => "d" + i).ToList() }));
        Assert.Equal(Why.Mods, reject.Code);
        Assert.Equal(199, reject.Message.Length);                               // the high surrogate is not split off alone
        // The 20 details come back capped at 16.
        Assert.Equal(16, reject.Details.Count);
    }

    [Fact]
    public void SameSecretComparesWholeValues()
    {
        Assert.True(Protocol.SameSecret("secret", "secret"));
        // Null and an empty string count as the same secret.
        Assert.True(Protocol.SameSecret(null, ""));
        Assert.False(Protocol.SameSecret("secret", "secret2"));
        Assert.False(Protocol.SameSecret("secreT", "secret"));
        var big = new string('a', 300);
        // Values this long never match, even when they are identical.
        Assert.False(Protocol.SameSecret(big, big));
    }
}

public class ConfigAndModTests
{
    [Fact]
    public void ServerConfigParsesListsAndClampsNumbers()
    {
        var vars = new Dictionary<string, string?>
        {
            ["MOON_DEDICATED"] = "1", ["MOON_SERVER_NAME"] = "  " + new string('n', 70), ["MOON_MAX_PLAYERS"] = "20", ["MOON_SLOT"] = "0",
            ["MOON_SERVER_FPS"] = "abc", ["MOON_ALLOWED_STEAM_IDS"] = "76561198000000001; 42", ["MOON_REQUIRED_MODS"] = "a@1, ,b@",
            ["MOON_MOD_POLICY"] = "EXACT", ["MOON_DS_RUNTIME"] = "",
        };
        var root = HostRun.NewGameDir();
        foreach (var (k, v) in vars) Environment.SetEnvironmentVariable(k, v);
        // The finally block clears the variables even if Load throws, so later tests don't see
        // them.
        try { Cfg.Load(root); }
        finally { foreach (var k in vars.Keys) Environment.SetEnvironmentVariable(k, null); }
        Assert.Equal(63, Cfg.ServerName.Length);
        var (allowed, invalid, required) = (Cfg.AllowedIds.ToList(), Cfg.AllowlistInvalid, Cfg.RequiredMods.ToList());
        (Cfg.AllowlistInvalid, Cfg.ServerName) = (false, "Moon Sweepers Dedicated Server");
        Cfg.AllowedIds.Clear();
        Cfg.RequiredMods.Clear();
        Assert.Equal(Role.Server, Cfg.Role);
        Assert.Equal((15, 1, 30), (Cfg.MaxPlayers, Cfg.Slot, Cfg.ServerFps));
        Assert.Equal([76561198000000001UL], allowed);
        Assert.True(invalid);                                                   // "42" is not an individual account
        // The blank entry is dropped, and "b@" keeps no version.
        Assert.Equal(["a@1", "b"], required.Select(m => m.ToString()));
        // The policy name is matched without regard to case, and EXACT becomes Strict.
        Assert.Equal(ModPolicy.Strict, Cfg.Policy);
        Assert.Equal(Path.Combine(root, "moon-ds", "runtime"), Cfg.RuntimeDir);
        // The low 32 bits of a SteamID hold the account number; an account of 0 is refused, and 1
        // is accepted.
        Assert.False(Cfg.ValidPlayerId(0x0110000100000000));
        Assert.True(Cfg.ValidPlayerId(0x0110000100000001));
    }

    [Fact]
    public void ModReqParsesGuidAndVersion()
    {
        Assert.Null(ModReq.Parse("   "));
        // Surrounding spaces are trimmed from the GUID, and with no "@" the version is null.
        Assert.Equal(("g", null), (ModReq.Parse(" g ")!.Guid, ModReq.Parse(" g ")!.Version));
        Assert.Equal(("g", "1.0"), (ModReq.Parse("g @ 1.0")!.Guid, ModReq.Parse("g @ 1.0")!.Version));
        // A version that is blank after "@" becomes null.
        Assert.Null(ModReq.Parse("g@ ")!.Version);
    }

    [Fact]
    public void ModCheckFollowsEachPolicy()
    {
        var saved = (Cfg.Policy, Cfg.RequiredMods);
        try
        {
            Cfg.RequiredMods = [ModReq.Parse("need@1.0")!, ModReq.Parse("any")!];
            // "NEED" must match "need" without regard to case; "1.0.0" is a different version from
            // "1.0"; BepInEx.Core and Mods.OwnGuid are infrastructure.
            List<ModInfo> player = [new() { Guid = "NEED", Version = "1.0.0" }, new() { Guid = "extra", Version = "1" }, new() { Guid = "BepInEx.Core", Version = "6" }, new() { Guid = Mods.OwnGuid, Version = "0" }];
            Cfg.Policy = ModPolicy.Off;
            Assert.Empty(Mods.Check(player));
            Cfg.Policy = ModPolicy.Required;
            // Under Required, only missing mods and wrong versions are reported; "extra" is not.
            Assert.Equal(["missing: any", "wrong version: need needs 1.0, you have 1.0.0"], Mods.Check(player).OrderBy(x => x));
            Cfg.Policy = ModPolicy.Strict;
            Assert.Contains("not allowed on this server: extra", Mods.Check(player));
            // Three messages: the two from Required plus "extra".
            Assert.Equal(3, Mods.Check(player).Count);                          // infrastructure never counts
        }
        finally { (Cfg.Policy, Cfg.RequiredMods) = saved; }
    }
}

public class ServerQueryTests
{
    [Fact]
    public void AddressTakesHostAndPortOrTheDefault()
    {
        // Surrounding spaces are trimmed, and with no port the default 27026 is used.
        Assert.Equal(("example.org", 27026), ServerQuery.Address(" example.org "));
        // An IPv6 host is given in brackets and comes back without them.
        Assert.Equal(("::1", 27015), ServerQuery.Address("[::1]:27015"));
        Assert.Equal(("10.0.0.5", 1), ServerQuery.Address("10.0.0.5:1"));
        Assert.Throws<FormatException>(() => ServerQuery.Address("host:1/path"));
        Assert.Throws<FormatException>(() => ServerQuery.Address("user@host"));
        // Port 99999 is out of range.
        Assert.ThrowsAny<FormatException>(() => ServerQuery.Address("host:99999"));
    }

    /// <summary>
    /// Z gives UTF-8 bytes with a terminating zero, the string form that the query replies use.
    /// </summary>
    static byte[] Z(string s) => [.. Encoding.UTF8.GetBytes(s), 0];

    [Fact]
    public void ParseInfoReadsFieldsAndExtraData()
    {
        var info = new List<byte> { 0x49, 17 };
        info.AddRange(Z("Name")); info.AddRange(Z("map")); info.AddRange(Z("dir")); info.AddRange(Z("game"));
        // In order: a 16-bit app id of 0, 3 players, 8 slots, 0 bots, server type 'd', environment
        // 'l', visibility 1 (a password is set), and VAC 0.
        info.AddRange([0, 0, 3, 8, 0, (byte)'d', (byte)'l', 1, 0]);
        info.AddRange(Z("1.0.7"));
        // These extra-data flag bits announce, in that order, the port, SteamID and keywords
        // appended below.
        info.Add(0x10 | 0x80 | 0x20);
        info.AddRange(BitConverter.GetBytes((ushort)27025));
        info.AddRange(BitConverter.GetBytes(90000000000000001UL));
        info.AddRange(Z("tags"));
        var q = ServerQuery.ParseInfo([.. info]);
        Assert.Equal(("Name", 3, 8, true, "1.0.7", 90000000000000001UL), (q.Name, q.Players, q.Capacity, q.Password, q.Version, q.SteamId));
        // A reply with another header byte is refused.
        Assert.Throws<IOException>(() => ServerQuery.ParseInfo([0x41, 0]));
        // Eight bytes end inside the name string, so reading runs out of data.
        Assert.ThrowsAny<IOException>(() => ServerQuery.ParseInfo([.. info.Take(8)]));
    }

    [Fact]
    public void ParseRulesRefusesDuplicatesAndTrailingData()
    {
        // Header, then a player-count of 2 as a little-endian 16-bit value, then key and value
        // pairs as zero-terminated strings.
        byte[] rules = [0x45, 2, 0, .. Z("moon_mods"), .. Z("a@1"), .. Z("moon_policy"), .. Z("off")];
        var parsed = ServerQuery.ParseRules(rules);
        Assert.Equal("a@1", parsed["moon_mods"]);
        Assert.Equal("off", parsed["moon_policy"]);
        // A byte after the declared rules makes parsing fail.
        Assert.Throws<IOException>(() => ServerQuery.ParseRules([.. rules, 0]));
        // A repeated key throws ArgumentException, as Dictionary.Add does for a duplicate key.
        Assert.Throws<ArgumentException>(() => ServerQuery.ParseRules([0x45, 2, 0, .. Z("k"), .. Z("1"), .. Z("k"), .. Z("2")]));
    }
}

public class SnapshotTests
{
    [Fact]
    public void SnapshotCopiesTheWorldTreeUnderRuntime()
    {
        var root = HostRun.NewGameDir();
        var world = Path.Combine(root, "world");
        Directory.CreateDirectory(Path.Combine(world, "slot-1"));
        File.WriteAllText(Path.Combine(world, "slot-1", "world.json"), "{}");
        // The copy lands under runtime/snapshots, and no directory ending in .part may remain once
        // it succeeds.
        var copy = SaveSnapshot.Create(world, Path.Combine(root, "runtime"));
        Assert.StartsWith(Path.Combine(root, "runtime", "snapshots"), copy);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(copy, "slot-1", "world.json")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "runtime", "snapshots"), "*.part"));

        var link = Path.Combine(root, "linked");
        Directory.CreateSymbolicLink(link, world);
        // A world path that is a symbolic link is refused.
        Assert.Throws<IOException>(() => SaveSnapshot.Create(link, Path.Combine(root, "runtime")));
        // The refused snapshot leaves no directory behind; only the first copy remains.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "runtime", "snapshots")));
    }
}
