/*
 * Sends each message to the BepInEx log source when one is set and appends a UTC-timestamped line
 * to FilePath when set. File writes are serialized by a lock, and any write failure is ignored.
 */
using System;
using System.IO;

namespace MoonDedicated;

internal static class Log
{
    public static BepInEx.Logging.ManualLogSource? Source;
    public static string? FilePath;
    private static readonly object gate = new();
    private static void Write(string level, string msg)
    {
        string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + " " + level + " " + msg;
        if (FilePath != null) try { lock (gate) File.AppendAllText(FilePath, line + "\n"); } catch { }
    }
    public static void Info(string m) { Source?.LogInfo(m); Write("INFO", m); }
    public static void Warn(string m) { Source?.LogWarning(m); Write("WARN", m); }
    public static void Error(string m) { Source?.LogError(m); Write("ERROR", m); }
}
