/*
 * Builds the list of loaded BepInEx plugins and judges a player's list against the server's mod
 * policy. Installed reads the chainloader and returns the entries sorted case-insensitively by
 * GUID, and WriteInstalledFile writes that list as indented JSON into the mod folder. Check
 * compares a player's list with Cfg.RequiredMods under Cfg.Policy and returns readable problem
 * strings; an empty result means the player may join.
 */
using System.Linq;
using System.Text.Json;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;

/// <summary>Mod inventory and the dedicated server's exact-mod-set policy.</summary>
namespace MoonDedicated;

internal static class Mods
{
    public const string OwnGuid = "moon.dedicated";

    public static List<ModInfo> Installed()
    {
        var list = new List<ModInfo>();
        try
        {
            // If the chainloader is absent or throws, whatever was gathered is still returned,
            // possibly an empty list, instead of failing.
            if (IL2CPPChainloader.Instance is { } ch)
            {
                foreach (var p in ch.Plugins.Values)
                {
                    list.Add(new ModInfo
                    {
                        Guid = p.Metadata.GUID,
                        Name = p.Metadata.Name,
                        Version = p.Metadata.Version.ToString(),
                    });
                }
            }
        }
        catch (Exception e) { Log.Warn("could not list installed mods: " + e.Message); }
        // Sorting by GUID, ignoring case, gives the same order whatever order the plugins loaded
        // in.
        return list.OrderBy(m => m.Guid, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void WriteInstalledFile()
    {
        try
        {
            var items = Installed().Select(m => new { guid = m.Guid, name = m.Name, version = m.Version });
            File.WriteAllText(Path.Combine(Cfg.ModDir, "installed-mods.json"),
                              JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Warn("could not write installed-mods.json: " + e.Message); }
    }

    /// <summary>BepInEx itself plus our own marker never count against the match.</summary>
    private static bool IsInfrastructure(string guid)
        => guid.Equals(OwnGuid, StringComparison.OrdinalIgnoreCase)
           || guid.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the list of problems with <paramref name="player"/>'s mod set
    /// against the server policy; empty = allowed.
    /// </summary>
    public static List<string> Check(IList<ModInfo> player)
    {
        var problems = new List<string>();
        if (Cfg.Policy == ModPolicy.Off)
        {
            return problems;
        }
        foreach (var req in Cfg.RequiredMods)
        {
            var m = player.FirstOrDefault(p => p.Guid.Equals(req.Guid, StringComparison.OrdinalIgnoreCase));
            if (m == null)
            {
                problems.Add("missing: " + req);
                continue;
            }
            // A null required version accepts any version; otherwise the strings must match
            // exactly, so "1.0" and "1.0.0" differ.
            if (req.Version != null && m.Version != req.Version)
            {
                problems.Add("wrong version: " + req.Guid + " needs " + req.Version + ", you have " + m.Version);
            }
        }
        if (Cfg.Policy == ModPolicy.Strict)
        {
            foreach (var m in player)
            {
                if (IsInfrastructure(m.Guid))
                {
                    continue;
                }
                if (!Cfg.RequiredMods.Any(r => r.Guid.Equals(m.Guid, StringComparison.OrdinalIgnoreCase)))
                {
                    problems.Add("not allowed on this server: " + m.Guid);
                }
            }
        }
        return problems;
    }
}
