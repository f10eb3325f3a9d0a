/*
 * Gives each side its own save storage. On the server, Unity's persistent data path is redirected
 * to a world folder. On the client, an exclusive lock file is taken inside the game's own save
 * folder. InstallServer hooks the path getter, then calls it back through the runtime and checks
 * the result, throwing on any mismatch. InstallClient reads the path and hands it to
 * ReserveClient.
 */
using System;
using System.IO;

namespace MoonDedicated;

internal static class WorldStorage
{
    /// <summary>
    /// The lock stays open for the whole process; FileShare.None makes any other attempt to open
    /// the same file fail while it is held.
    /// </summary>
    private static FileStream? lease;
    private static UIntPtr serverPath;

    public static void InstallServer()
    {
        var path = Environment.GetEnvironmentVariable("MOON_DS_SAVE_ROOT");
        // An unset or blank MOON_DS_SAVE_ROOT falls back to a world folder beside the runtime
        // directory.
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Cfg.RuntimeDir, "..", "world");
        path = Path.GetFullPath(path);
        path = ExtendedPath(path);
        Directory.CreateDirectory(path);
        serverPath = Il2.Pin(Il2.NewString(path));
        var application = Il2.Class(Il2.Image("UnityEngine.CoreModule.dll"), "UnityEngine", "Application");
        Hooks.Method<D_Ref0>(application, "get_persistentDataPath", 0, _ => Il2.Target(serverPath));
        var actual = Il2.ReadString(Il2.Invoke(Il2.Method(application, "get_persistentDataPath", 0), IntPtr.Zero, Array.Empty<IntPtr>()));
        if (actual != path) throw new IOException("Could not isolate the server save directory");
        Log.Info("Server world storage isolated at " + actual);
    }

    /// <summary>
    /// On Windows, adds the long-path prefix: C:\a becomes \\?\C:\a and \\host\share becomes
    /// \\?\UNC\host\share. Prefixed paths and all non-Windows paths come back unchanged.
    /// </summary>
    internal static string ExtendedPath(string path)
    {
        if (!OperatingSystem.IsWindows() || path.StartsWith(@"\\?\")) return path;
        if (!path.StartsWith(@"\\")) return @"\\?\" + path;
        return @"\\?\UNC\" + path[2..];
    }

    public static void ReserveClient(string persistentPath)
    {
        // Once the lock is held, later calls do nothing.
        if (lease != null) return;
        var root = Path.Combine(persistentPath, "MoonSessions");
        Directory.CreateDirectory(root);
        lease = new FileStream(Path.Combine(root, ".moon-ds-world.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static void InstallClient()
    {
        var application = Il2.Class(Game.CoreImage, "UnityEngine", "Application");
        var getPath = Il2.Method(application, "get_persistentDataPath", 0);
        var path = Il2.ReadString(Il2.Invoke(getPath, IntPtr.Zero, Array.Empty<IntPtr>()));
        if (string.IsNullOrEmpty(path))
            throw new IOException("Cannot determine world storage path");
        ReserveClient(path);
    }
}
