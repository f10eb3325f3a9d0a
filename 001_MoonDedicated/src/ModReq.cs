/*
 * Turns one entry of the required-mods list into a GUID with an optional version. Blank or
 * whitespace-only entries give null, and ToString rebuilds the "GUID@version" form.
 */
#nullable enable

namespace MoonDedicated;

/// <summary>
/// A required mod as written in MOON_REQUIRED_MODS: "GUID" or "GUID@version".
/// An empty version after "@" counts as no version.
/// </summary>
internal sealed class ModReq
{
    public string Guid;
    public string? Version;

    public static ModReq? Parse(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        int at = s.IndexOf('@');
        if (at < 0) return new ModReq { Guid = s };
        string v = s.Substring(at + 1).Trim();
        return new ModReq { Guid = s.Substring(0, at).Trim(), Version = v.Length == 0 ? null : v };
    }

    public override string ToString() => Version == null ? Guid : Guid + "@" + Version;
}
