/*
 * Builds and checks the binary control messages: Frame wraps a payload in a fixed header, TryParse
 * validates that header from a raw buffer, and the Decode methods then read the payload in the
 * same field order that the matching Encode wrote it. Strings carry a length prefix, decoders
 * throw on truncated or trailing bytes, and every encoded payload is capped at MaxPayload.
 * SameSecret compares passwords over a fixed number of bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MoonDedicated;

internal static class Protocol
{
    public const int Channel = 3;
    public const uint Magic = 0x3353_4444; // "DDS3" in little-endian byte order.
    public const int MaxPayload = 16 * 1024;
    /// <summary>
    /// Strict UTF-8 with no BOM: an unpaired surrogate on encode, or malformed bytes on decode,
    /// throws and fails the whole message.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    private static byte[] Finish(MemoryStream stream, BinaryWriter writer)
    {
        // Flushing first makes stream.Length include any bytes still buffered in the writer.
        writer.Flush();
        if (stream.Length > MaxPayload) throw new InvalidDataException("Login/mod inventory exceeds the 16384-byte protocol limit");
        return stream.ToArray();
    }
    private static void Complete(BinaryReader reader)
    {
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing protocol data");
    }
    private static byte[] Exact(BinaryReader reader, int length)
    {
        // ReadBytes returns fewer bytes at end of stream instead of throwing, and this check turns
        // that shortfall into an error.
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException("Truncated protocol field");
        return bytes;
    }

    public static byte[] Frame(Msg type, byte[] payload)
    {
        payload ??= [];
        if (payload.Length > MaxPayload) throw new InvalidDataException("Control message exceeds the protocol payload limit");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Header is magic (4 bytes), version 3 (2), type (2) and payload length (4), little-endian
        // as BinaryWriter writes them, so a 100-byte payload yields a 112-byte frame.
        writer.Write(Magic); writer.Write((ushort)Cfg.Protocol); writer.Write((ushort)type); writer.Write((uint)payload.Length); writer.Write(payload);
        writer.Flush();
        return stream.ToArray();
    }
    public static unsafe bool TryParse(byte* data, int size, out Msg type, out byte[]? payload)
    {
        type = 0;
        payload = null;
        if (data == null || size < 12 || size > MaxPayload + 12) return false;
        var span = new ReadOnlySpan<byte>(data, size);
        var magic = BitConverter.ToUInt32(span[..4]);
        var version = BitConverter.ToUInt16(span.Slice(4, 2));
        var raw = BitConverter.ToUInt16(span.Slice(6, 2));
        var length = BitConverter.ToUInt32(span.Slice(8, 4));
        // The declared length must equal the received body exactly, and only types 1 to 8 pass.
        if (magic != Magic || version != Cfg.Protocol || (ulong)length != (ulong)size - 12 || raw is < 1 or > 8) return false;
        type = (Msg)raw;
        payload = span[12..].ToArray();
        return true;
    }

    /// <summary>
    /// A ushort byte count is followed by the UTF-8 bytes, at most 1024 of them; null is sent as
    /// empty and decodes as empty.
    /// </summary>
    private static void Str(BinaryWriter w, string? s)
    {
        var bytes = Utf8.GetBytes(s ?? "");
        if (bytes.Length > 1024) throw new InvalidDataException("Protocol string exceeds 1024 UTF-8 bytes");
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }
    private static string Str(BinaryReader r)
    {
        var length = (int)r.ReadUInt16();
        if (length > 1024) throw new InvalidDataException("Protocol string exceeds 1024 bytes");
        return Utf8.GetString(Exact(r, length));
    }

    public static byte[] Encode(AuthRequest a)
    {
        if (a.Ticket.Length is 0 or > 2048 || a.Mods.Count > 256) throw new InvalidDataException("Ticket or plugin count exceeds protocol limits");
        using var mem = new MemoryStream();
        using var w = new BinaryWriter(mem);
        // Field order here must match DecodeAuth: ticket length and bytes, password, name, game
        // version, mod count, then the guid/version pairs.
        w.Write((uint)a.Ticket.Length); w.Write(a.Ticket); Str(w, a.Password); Str(w, a.Name); Str(w, a.GameVersion);
        w.Write((ushort)a.Mods.Count);
        foreach (var m in a.Mods) { Str(w, m.Guid); Str(w, m.Version); }
        return Finish(mem, w);
    }
    public static AuthRequest DecodeAuth(byte[] p)
    {
        using var r = new BinaryReader(new MemoryStream(p));
        var a = new AuthRequest(); var length = r.ReadUInt32();
        if (length is 0 or > 2048) throw new InvalidDataException("bad ticket size");
        a.Ticket = Exact(r, (int)length); a.Password = Str(r); a.Name = Str(r); a.GameVersion = Str(r);
        var count = r.ReadUInt16(); if (count > 256) throw new InvalidDataException("too many mods");
        for (var i = 0; i < count; i++) a.Mods.Add(new ModInfo { Guid = Str(r), Version = Str(r) });
        Complete(r); return a;
    }

    public static byte[] Encode(Roster x)
    {
        if (x.Players.Count > 64) throw new InvalidDataException("Too many roster entries");
        using var mem = new MemoryStream();
        using var w = new BinaryWriter(mem); w.Write(x.Server); Str(w, x.Name); Str(w, x.Motd); w.Write((ushort)x.Players.Count);
        foreach (var e in x.Players) { w.Write(e.Key); Str(w, e.Value); }
        return Finish(mem, w);
    }
    public static Roster DecodeRoster(byte[] p)
    {
        using var r = new BinaryReader(new MemoryStream(p));
        var roster = new Roster { Server = r.ReadUInt64(), Name = Str(r), Motd = Str(r) };
        var count = r.ReadUInt16(); if (count > 64) throw new InvalidDataException("too many players");
        for (var i = 0; i < count; i++) roster.Players.Add(new KeyValuePair<ulong, string?>(r.ReadUInt64(), Str(r)));
        Complete(r); return roster;
    }

    public static byte[] Encode(Reject x)
    {
        // Truncates to 200 chars and drops a trailing high surrogate, so the strict encoder never
        // sees half a pair; if char 200 of a 250-char string is a high surrogate, only 199 are
        // kept.
        static string? Short(string? value)
        {
            if (value is null) return "";
            var length = Math.Min(value.Length, 200);
            if (length > 0 && char.IsHighSurrogate(value[length - 1])) length--;
            return value[..length];
        }
        using var mem = new MemoryStream();
        using var w = new BinaryWriter(mem);
        w.Write((byte)x.Code); Str(w, Short(x.Message));
        // Details beyond the first 16 are dropped, not rejected.
        var count = (ushort)Math.Min(16, x.Details.Count);
        w.Write(count);
        for (var i = 0; i < count; i++) Str(w, Short(x.Details[i]));
        return Finish(mem, w);
    }
    public static Reject DecodeReject(byte[] p)
    {
        using var r = new BinaryReader(new MemoryStream(p)); var x = new Reject { Code = (Why)r.ReadByte(), Message = Str(r) };
        var count = r.ReadUInt16(); if (count > 256) throw new InvalidDataException("too many details");
        for (var i = 0; i < count; i++) x.Details.Add(Str(r)); Complete(r); return x;
    }
    public static bool SameSecret(string? a, string? b)
    {
        // The UTF-8 bytes of both strings are compared across all 256 positions, with the shorter
        // one padded with zeros, so the loop length does not depend on where they differ; a length
        // mismatch already sets diff.
        var left = Encoding.UTF8.GetBytes(a ?? ""); var right = Encoding.UTF8.GetBytes(b ?? "");
        var diff = left.Length ^ right.Length;
        for (var i = 0; i < 256; i++)
        {
            var x = i < left.Length ? left[i] : 0;
            var y = i < right.Length ? right[i] : 0;
            diff |= x ^ y;
        }
        // Secrets over 256 bytes never match, because later bytes are never compared.
        return diff == 0 && left.Length <= 256;
    }
}
