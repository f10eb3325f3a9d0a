/*
 * Holds process-wide settings that Load fills once at startup from environment variables and
 * command-line arguments. Load first decides the role: a client only gets the mod directory, while
 * a server also reads its name, password, allowlist, ports, limits, required mods, mod policy and
 * runtime paths. Numeric settings go through Int, which clamps each value to a range and falls
 * back to its default when the value can't be parsed. Other code reads these static fields
 * afterwards, so Load must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
#nullable enable

namespace MoonDedicated;

internal static class Cfg
{
    public static Role Role;
    public static string ServerName = "Moon Sweepers Dedicated Server";
    public static string Motd = "";
    public static string Password = "";
    public static bool PasswordEnabled => Password.Length > 0;
    public static HashSet<ulong> AllowedIds = new HashSet<ulong>();
    /// <summary>
    /// An unreadable entry sets AllowlistInvalid, so the allowlist stays enabled even when
    /// AllowedIds ends up empty.
    /// </summary>
    public static bool AllowlistEnabled => AllowedIds.Count > 0 || AllowlistInvalid;
    public static bool AllowlistInvalid;
    public static int ServerFps = 30;
    public static int GamePort = 27025, QueryPort = 27026, MaxPlayers = 8, Slot = 1, AutosaveMinutes = 10;
    public static bool ListInSteam, PauseJoonasWhenEmpty;
    public static List<ModReq> RequiredMods = new List<ModReq>();
    public static ModPolicy Policy = ModPolicy.Required;
    public static string RuntimeDir, ModDir;
    public static string InstanceId = "";
    public const string GameVersion = "1.0.7";
    public const int Protocol = 3;

    public const int SessionTimeoutSeconds = 45;

    static string Env(string k) => Environment.GetEnvironmentVariable(k) ?? "";

    /// <summary>SteamIDs use the fixed 64-bit layout: individual account, public universe.
    /// Anything else, or a zero account number, is rejected.</summary>
    public static bool ValidPlayerId(ulong id) =>
        id >> 56 == 1 && (id >> 52 & 0xf) == 1 && (id >> 32 & 0xfffff) == 1 && (id & 0xffff_ffffUL) != 0;

    /// <param name="bepInExRoot">BepInEx directory.</param>
    public static void Load(string bepInExRoot)
    {
        var a = Environment.GetCommandLineArgs();
        Role = (Env("MOON_DEDICATED") == "1" || a.Any(x => x == "-moon-dedicated"))
            ? Role.Server : Role.Client;
        ModDir = Path.Combine(bepInExRoot, "moon-ds");
        Directory.CreateDirectory(ModDir);
        if (Role != Role.Server) return;                     // a client reads no server settings

        if (Env("MOON_SERVER_NAME").Trim().Length > 0) ServerName = Env("MOON_SERVER_NAME").Trim();
        if (ServerName.Length > 63) ServerName = ServerName.Substring(0, 63);
        Motd = Env("MOON_MOTD");
        // Read from the environment only (never on a command line).
        Password = Env("MOON_SERVER_PASSWORD");

        // Entries may be separated by commas, semicolons, spaces or tabs. An entry that fails to
        // parse or fails ValidPlayerId is not just skipped: it marks the whole list invalid.
        foreach (var s in Env("MOON_ALLOWED_STEAM_IDS").Split(new[] { ',', ';', ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (ulong.TryParse(s.Trim(), out var id) && ValidPlayerId(id)) AllowedIds.Add(id);
            else AllowlistInvalid = true;
        }

        GamePort = Int("MOON_GAME_PORT", 27025, 1024, 65535);
        QueryPort = Int("MOON_QUERY_PORT", 27026, 1024, 65535);
        MaxPlayers = Int("MOON_MAX_PLAYERS", 8, 1, 15);
        Slot = Int("MOON_SLOT", 1, 1, 5);
        AutosaveMinutes = Int("MOON_AUTOSAVE_MINUTES", 10, 0, 1440);
        ServerFps = Int("MOON_SERVER_FPS", 30, 10, 120);

        // Empty entries are dropped here and ModReq.Parse drops whitespace-only ones, so "a@1, ,b"
        // yields two requirements.
        foreach (var m in Env("MOON_REQUIRED_MODS").Split(new[] { ',', ';', '\n' },
                     StringSplitOptions.RemoveEmptyEntries))
            if (ModReq.Parse(m) is { } req) RequiredMods.Add(req);

        // Any unrecognized or missing value, including an empty variable, selects
        // ModPolicy.Required.
        switch (Env("MOON_MOD_POLICY").Trim().ToLowerInvariant())
        {
            case "off" or "none": Policy = ModPolicy.Off; break;
            case "strict" or "exact": Policy = ModPolicy.Strict; break;
            default: Policy = ModPolicy.Required; break;
        }

        ListInSteam = Env("MOON_STEAM_LISTING") == "1" ||
                      Env("MOON_STEAM_LISTING").Equals("true", StringComparison.OrdinalIgnoreCase);
        PauseJoonasWhenEmpty = Env("MOON_PAUSE_JOONAS_WHEN_EMPTY") == "1" ||
                               Env("MOON_PAUSE_JOONAS_WHEN_EMPTY").Equals("true", StringComparison.OrdinalIgnoreCase);

        RuntimeDir = Env("MOON_DS_RUNTIME");
        // A relative MOON_DS_RUNTIME is created and then resolved against the current working
        // directory, so RuntimeDir is always absolute on a server.
        if (RuntimeDir.Length == 0) RuntimeDir = Path.Combine(ModDir, "runtime");
        Directory.CreateDirectory(RuntimeDir);
        RuntimeDir = Path.GetFullPath(RuntimeDir);
        InstanceId = Env("MOON_DS_INSTANCE_ID");
    }

    /// <summary>
    /// Out-of-range values are clamped, not rejected: MOON_MAX_PLAYERS=20 gives 15, 0 gives 1, and
    /// "abc" or an unset variable gives the default 8.
    /// </summary>
    static int Int(string key, int def, int lo, int hi)
        => int.TryParse(Env(key), out var v) ? Math.Max(lo, Math.Min(hi, v)) : def;
}
