/*
 * Queries a game server over UDP for its info and rules and returns them as one ServerQuery. Fetch
 * resolves the host, then runs two request/reply exchanges over a single connected UdpClient.
 * Exchange repeats a request once when the server answers with a challenge, and Reply reassembles
 * split datagrams. ParseInfo and ParseRules turn the resulting bytes into fields. One 4-second
 * deadline covers DNS and every receive, and a static semaphore caps concurrent DNS lookups across
 * all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MoonDedicated;

internal sealed class ServerQuery
{
    private const int DnsWorkers = 4;
    private const int PacketOverheadBytes = 12;
    private const int MaxSplitReplies = 8;
    private const int MaxAssembledBytes = 1024 * 1024;

    public ulong SteamId;
    public int Players;
    public int Capacity;
    public bool Password;
    public string Name = "";
    public string Version = "";
    public Dictionary<string, string> Rules = new();
    /// <summary>
    /// Shared by every Fetch call; Fetch takes a slot with Wait(0), so a fifth concurrent lookup
    /// fails at once instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim dnsSlots = new(DnsWorkers);
    internal static (string Host, int Port) Address(string text)
    {
        // The udp scheme lets Uri split host from port, and any path, user info, query or fragment
        // is refused. With no port given, 27026 is used, and brackets are stripped so
        // "[::1]:27015" yields host ::1 and port 27015.
        var uri = new Uri("udp://" + text.Trim());
        if (uri.Host.Length == 0 || uri.AbsolutePath != "/" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new FormatException("Enter host:query-port, for example play.example.com:27026");
        var port = uri.IsDefaultPort || uri.Port < 0 ? 27026 : uri.Port;
        if (port is < 1 or > 65535) throw new FormatException("The port must be from 1 to 65535");
        return (uri.Host.Trim('[', ']'), port);
    }
    public static async Task<ServerQuery> Fetch(string address)
    {
        const int TotalTimeoutMilliseconds = 4000;
        var end = Environment.TickCount64 + TotalTimeoutMilliseconds;
        // Returns the time left until the shared deadline, so each wait gets only the remainder;
        // after a 1500 ms lookup, the receives share the last 2500 ms.
        int timeout()
        {
            var remaining = end - Environment.TickCount64;
            if (remaining <= 0) throw new TimeoutException("Server query timed out");
            return (int)remaining;
        }
        var (host, port) = Address(address);
        if (port is < 1 or > 65535) throw new FormatException("Invalid query port");
        if (!IPAddress.TryParse(host, out var ip))
        {
            if (!dnsSlots.Wait(0)) throw new IOException("DNS workers busy; try again shortly");
            Task<IPAddress[]> lookup;
            try { lookup = Dns.GetHostAddressesAsync(host); }
            catch { dnsSlots.Release(); throw; }
            // A timed-out getaddrinfo may complete much later; retain its worker slot until then.
            _ = lookup.ContinueWith(t => { _ = t.Exception; dnsSlots.Release(); }, TaskScheduler.Default);
            var addresses = await lookup.WaitAsync(TimeSpan.FromMilliseconds(timeout())).ConfigureAwait(false);
            // IPv4 is preferred when the name resolves to both families.
            ip = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault()
                 ?? throw new IOException("No address found");
        }
        using var udp = new UdpClient(ip.AddressFamily);
        udp.Connect(ip, port);
        var query = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(Encoding.ASCII.GetBytes("Source Engine Query\0")).ToArray();
        var info = ParseInfo(await Exchange(query).ConfigureAwait(false));
        // The four 0xFF bytes fill the challenge position; Exchange replaces them if the server
        // asks for a challenge.
        var rules = ParseRules(await Exchange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x56, 0xFF, 0xFF, 0xFF, 0xFF }).ConfigureAwait(false));
        info.Rules = rules;
        return info;
        async Task<byte[]> Reply()
        {
            // Fragments are keyed by split id and live only for this one reply, with at most eight
            // ids in progress at once.
            var fragments = new Dictionary<uint, (int Count, int Size, byte[][] Parts)>();
            var total = 0;
            while (true)
            {
                var r = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromMilliseconds(timeout())).ConfigureAwait(false);
                byte[] b = r.Buffer;
                // A 0xFFFFFFFF prefix marks a complete single datagram; the prefix is stripped and
                // the rest is returned.
                if (b.Length >= 5 && BitConverter.ToUInt32(b, 0) == 0xFFFF_FFFF) return b.Skip(4).ToArray();
                if (b.Length < 13 || BitConverter.ToUInt32(b, 0) != 0xFFFF_FFFE) throw new IOException("Invalid query packet");
                var id = BitConverter.ToUInt32(b, 4);
                int count = b[8], number = b[9];
                var size = BitConverter.ToUInt16(b, 10);
                // Split header is id (4 bytes), fragment count, fragment number and declared
                // packet size; ids with the top bit set, counts outside 1 to 128 and datagrams
                // larger than their declared size are refused.
                if ((id & 0x8000_0000) != 0 || count is < 1 or > 128 || number >= count || size < PacketOverheadBytes || b.Length > size) throw new IOException("Unsupported split query packet");
                if (!fragments.TryGetValue(id, out var split))
                {
                    if (fragments.Count >= MaxSplitReplies) throw new IOException("Too many split replies");
                    split = (count, size, new byte[count][]);
                    fragments.Add(id, split);
                }
                if (split.Count != count || split.Size != size) throw new IOException("Inconsistent split reply");
                var payload = b.Skip(PacketOverheadBytes).ToArray();
                // A repeated fragment must match the stored copy byte for byte, and it counts
                // toward the 1 MiB total only once.
                if (split.Parts[number] != null && !split.Parts[number].SequenceEqual(payload)) throw new IOException("Conflicting query fragments");
                if (split.Parts[number] == null) { total += payload.Length; split.Parts[number] = payload; }
                if (total > MaxAssembledBytes) throw new IOException("Query reply too large");
                // Parts are joined by fragment number, not arrival order, so fragments arriving as
                // 2, 0, 1 assemble as 0, 1, 2.
                if (split.Parts.All(p => p != null))
                {
                    var all = split.Parts.SelectMany(p => p!).ToArray();
                    if (all.Length < 5 || BitConverter.ToUInt32(all, 0) != 0xFFFF_FFFF) throw new IOException("Invalid assembled query");
                    return all.Skip(4).ToArray();
                }
            }
        }
        async Task<byte[]> Exchange(byte[] request)
        {
            await udp.SendAsync(request, request.Length).ConfigureAwait(false);
            var reply = await Reply().ConfigureAwait(false);
            // A first byte of 0x41 marks a challenge followed by exactly four bytes. For a rules
            // request those bytes replace the placeholder after byte 4, and for any other request
            // they are appended. Only one challenge round is made.
            if (reply[0] == 0x41)
            {
                if (reply.Length != 5) throw new IOException("Invalid query challenge");
                var challenged = request[4] == 0x56
                    ? request.Take(5).Concat(reply.Skip(1)).ToArray()
                    : request.Concat(reply.Skip(1)).ToArray();
                await udp.SendAsync(challenged, challenged.Length).ConfigureAwait(false);
                reply = await Reply().ConfigureAwait(false);
            }
            return reply;
        }
    }
    private static string String(BinaryReader reader)
    {
        var bytes = new List<byte>();
        byte b;
        // Reads up to a zero byte; ReadByte throws at end of stream, so an unterminated string
        // fails the parse.
        while ((b = reader.ReadByte()) != 0) { if (bytes.Count >= 65_535) throw new IOException("Query string too long"); bytes.Add(b); }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
    internal static ServerQuery ParseInfo(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        if (r.ReadByte() != 0x49) throw new IOException("Unexpected info reply");
        // After the reply type, one byte is skipped, the first string is kept as Name and the next
        // three strings are skipped.
        r.ReadByte(); var s = new ServerQuery { Name = String(r) }; String(r); String(r); String(r);
        r.ReadUInt16();
        s.Players = r.ReadByte();
        s.Capacity = r.ReadByte();
        r.ReadByte(); r.ReadByte(); r.ReadByte();
        s.Password = r.ReadByte() != 0;
        r.ReadByte();
        s.Version = String(r);
        // Extra data is optional; each flag bit decides whether a field follows, and only the 0x10
        // field is kept, as SteamId.
        if (r.BaseStream.Position < bytes.Length)
        {
            var flags = r.ReadByte();
            if ((flags & 0x80) != 0) r.ReadUInt16();
            if ((flags & 0x10) != 0) s.SteamId = r.ReadUInt64();
            if ((flags & 0x40) != 0) { r.ReadUInt16(); String(r); }
            if ((flags & 0x20) != 0) String(r);
            if ((flags & 0x01) != 0) r.ReadUInt64();
        }
        return s;
    }
    internal static Dictionary<string, string> ParseRules(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        if (r.ReadByte() != 0x45) throw new IOException("Unexpected rules reply");
        var count = r.ReadUInt16();
        var rules = new Dictionary<string, string>();
        // Each rule is a name string followed by a value string; Dictionary.Add throws on a
        // repeated name, so duplicate rules fail the parse.
        for (var i = 0; i < count; i++) rules.Add(String(r), String(r));
        if (r.BaseStream.Position != bytes.Length) throw new IOException("Trailing rules data");
        return rules;
    }
}
