/*
 * These tests run the host in separate processes to check server validation and client start-up,
 * and run hooks against the game module loaded into this process. Validate runs a server in
 * validate-only mode on a fresh game directory and returns its exit code and log. The client test
 * shows that a running client holds the game directory's world storage, so a second start fails
 * until the first is killed. HookTests resolves the game once in a static constructor, and then
 * checks hook errors and transaction rollback.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace MoonDedicated.Tests;

public class StartTests
{
    /// <summary>Runs server validation through the host; returns the exit code and server.log.</summary>
    static (int Code, string Log) Validate(string name, string value)
    {
        var game = HostRun.NewGameDir();
        // MOON_VALIDATE_ONLY makes the run install its hooks, check them and exit, without
        // starting a world.
        var (code, _) = HostRun.Run("plugin", game, new() { ["MOON_DEDICATED"] = "1", ["MOON_VALIDATE_ONLY"] = "1", [name] = value });
        return (code, File.ReadAllText(Path.Combine(game, "BepInEx", "moon-ds", "server.log")));
    }

    [Fact]
    public void ServerValidationPassesWithCleaningChecksAndExitsZero()
    {
        var (code, log) = Validate("MOON_NATIVE_CLEANING_CHECKS", "1");
        Assert.Equal(0, code);
        Assert.Contains("dedicated server hooks installed", log);
        Assert.Contains("native cleaning checks passed", log);
        Assert.Contains("VALIDATION PASSED; hooks rolled back; no world was started", log);
    }

    [Fact]
    public void ServerValidationFailsOnAnotherGameVersion()
    {
        var (code, log) = Validate("MOON_STUB_GAME_VERSION", "1.0.8");
        Assert.Equal(1, code);
        Assert.Contains("Unsupported running game version '1.0.8'", log);
        Assert.Contains("VALIDATION FAILED", log);
    }

    [Fact]
    public void ClientAddsMenuRowWritesModsAndHoldsTheSaveFolder()
    {
        var game = HostRun.NewGameDir();
        var labels = Path.Combine(game, "labels.txt");
        var mods = Path.Combine(game, "BepInEx", "moon-ds", "installed-mods.json");
        var first = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), "plugin", game])
        { Environment = { ["MOON_STUB_LABEL_LOG"] = labels, ["MOON_STUB_FRAMES"] = "0", ["MOON_DEDICATED"] = null }, RedirectStandardOutput = true })!;
        try
        {
            // Waits up to 200 × 100 ms = 20 s for the client to write its mod list.
            for (var i = 0; i < 200 && !File.Exists(mods); i++) Thread.Sleep(100);
            Assert.Contains("\"moon.dedicated\"", File.ReadAllText(mods));
            Assert.Contains("menu\trow Dedicated servers", File.ReadAllText(labels));
            // A second start on the same game directory while the first is still alive must fail,
            // because the first holds the world storage.
            var (code, output) = HostRun.Run("plugin", game, new() { ["MOON_STUB_FRAMES"] = "5" });
            Assert.Equal(1, code);
            Assert.Contains("World storage is in use", output);
        }
        finally { first.Kill(true); first.WaitForExit(); }
        // Once the first process is gone, the storage is free and validation passes.
        Assert.Equal(0, HostRun.Run("plugin", game, new() { ["MOON_VALIDATE_ONLY"] = "1" }).Code);
    }
}

/// <summary>Hook rules, run in this process against the stand-in game module.</summary>
public class HookTests
{
    /// <summary>
    /// Every test here needs both libraries loaded and every game member resolved; on failure the
    /// message lists the members that are missing.
    /// </summary>
    static HookTests()
    {
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libsteam_api64.so"));
        NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libGameAssembly.so"));
        Assert.True(Il2.Init());
        Assert.True(Game.Resolve(), string.Join(", ", Game.Missing));
    }

    [Fact]
    public void HookNeedsTheMethodAndAMatchingSignature()
    {
        Assert.Throws<MissingMethodException>(() => Hooks.Method<D_Static0>(Game.KLobby, "NoSuchMethod", 0, mi => { }));
        // IsSigned exists with one parameter, but D_Static0 does not fit it, so the hook is
        // refused instead of being installed.
        var mismatch = Assert.Throws<InvalidOperationException>(() => Hooks.Method<D_Static0>(Game.KSaveSlots, "IsSigned", 1, mi => { }));
        Assert.Contains("hook signature mismatch", mismatch.Message);
        Assert.Throws<MissingMethodException>(() => Hooks.Detour<D_Static0>(0, mi => { }, "nothing"));
    }

    [Fact]
    public void UncommittedTransactionRemovesItsHooksAndCommittedKeepsThem()
    {
        var active = Il2.Method(Game.KNewHire, "get_Active", 0);
        D_Bool0? original = null;
        // Disposing a transaction that was never committed removes the hooks made inside it; the
        // active method then returns the game's own value again.
        using (new Hooks.Transaction())
        {
            original = Hooks.Method<D_Bool0>(Game.KNewHire, "get_Active", 0, mi => 1);
            Assert.True(Il2.CallBool(active));
            Assert.Equal(0, original(0));                                   // the trampoline runs the game's own body
        }
        Assert.False(Il2.CallBool(active));
        var kept = new Hooks.Transaction();
        Hooks.Method<D_Bool0>(Game.KLobby, "get_Busy", 0, mi => 1);
        // After Commit, Dispose leaves the hook installed.
        kept.Commit();
        kept.Dispose();
        Assert.True(Il2.CallBool(Game.M_Busy));
    }
}
