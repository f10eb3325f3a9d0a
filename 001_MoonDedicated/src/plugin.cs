/*
 * BepInEx entry point that picks the server or client role from configuration, checks the game
 * runtime and build, and installs that role's hooks inside one Hooks.Transaction. The transaction
 * is committed only on a normal successful start. Validation runs, enabled by
 * MOON_VALIDATE_ONLY=1, and failed starts leave it uncommitted, and the finally block decides
 * whether the process exits and with which code.
 */
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace MoonDedicated;

/// <summary>
/// Dedicated-server support for the Steam build of Moon.
///
/// Role is chosen by the mod configuration:
///   server     -> run the dedicated server and wait for remote players
///   otherwise  -> join dedicated servers as a player
/// </summary>
[BepInPlugin(Mods.OwnGuid, "Moon Dedicated", BuildVersion.Value)]
public class Plugin : BasePlugin
{
    public override void Load()
    {
        MoonDedicated.Log.Source = base.Log;
        // Only the exact string "1" turns on validation mode.
        bool validateOnly = Environment.GetEnvironmentVariable("MOON_VALIDATE_ONLY") == "1";
        bool success = false;
        try
        {
            Cfg.Load(Paths.BepInExRootPath);
            // Server and client write separate log files in the mod folder.
            MoonDedicated.Log.FilePath = Path.Combine(Cfg.ModDir, Cfg.Role == Role.Server ? "server.log" : "client.log");
            MoonDedicated.Log.Info("Moon Dedicated " + BuildVersion.Value + " loading in " + Cfg.Role + " mode (game " + Cfg.GameVersion + ", protocol " + Cfg.Protocol + ")");
            if (!Il2.Init())
            {
                MoonDedicated.Log.Error("could not reach the game's IL2CPP runtime");
                // Early returns still pass through finally, which exits the process in validation
                // or server mode and otherwise just leaves Load.
                return;
            }
            if (!Game.CheckVersion())
            {
                return;
            }
            using var scan = new Hooks.Transaction();
            if (Cfg.Role == Role.Server)
            {
                // Server world storage is installed before Game.Resolve, while client world
                // storage is installed after it.
                WorldStorage.InstallServer();
            }
            if (!Game.Resolve())
            {
                MoonDedicated.Log.Error("this game build does not match what the mod expects. Missing: " + string.Join(", ", Game.Missing) + ". The mod is disabled.");
                return;
            }
            // A client that cannot take world storage exits with code 1 instead of continuing.
            if (!validateOnly && Cfg.Role == Role.Client)
            {
                try { WorldStorage.InstallClient(); }
                catch (Exception e) { MoonDedicated.Log.Error("World storage is in use or unavailable. Stop other clients/servers using this Windows account before launching: " + e.Message); Environment.Exit(1); }
            }
            bool ok;
            if (Cfg.Role == Role.Server)
            {
                Game.DumpClasses(Path.Combine(Cfg.ModDir, "class-dump.txt"));
                ok = DedicatedServer.Install();
            }
            else
            {
                ok = PlayerClient.Install();
                if (ok)
                {
                    MenuButton.Install();
                    if (!validateOnly) InGameBrowser.Install(this);
                }
            }
            // A failed install in either role becomes an exception, which the catch below records
            // as a failed startup.
            if (!ok) throw new InvalidOperationException("required plugin installation failed; hooks rolled back");
            CleaningSync.Install();
            // The native cleaning self-test runs only in server validation mode with
            // MOON_NATIVE_CLEANING_CHECKS=1; a failed check throws and fails validation.
            if (validateOnly && Cfg.Role == Role.Server && Environment.GetEnvironmentVariable("MOON_NATIVE_CLEANING_CHECKS") == "1")
            {
                NativeCleaningChecks.Run();
            }
            success = true;
            // Validation never commits, so its transaction is disposed uncommitted when the using
            // scope ends.
            if (!validateOnly) scan.Commit();
        }
        catch (Exception e)
        {
            success = false;
            MoonDedicated.Log.Error("startup failed: " + e);
        }
        finally
        {
            // Validation always exits, with 0 on success and 1 on failure; a failed server start
            // exits with 1, while a failed client start keeps the game running.
            if (validateOnly) { MoonDedicated.Log.Info(success ? "VALIDATION PASSED; hooks rolled back; no world was started" : "VALIDATION FAILED; no world was started"); Environment.Exit(success ? 0 : 1); }
            else if (!success && Cfg.Role == Role.Server) { MoonDedicated.Log.Error("Dedicated startup aborted before gameplay because required initialization failed"); Environment.Exit(1); }
        }
    }
}
