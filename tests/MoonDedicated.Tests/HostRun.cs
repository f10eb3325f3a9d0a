/*
 * Gives each test a fresh temporary game folder and runs Host.dll as a child process, collecting
 * its exit code and both output streams. The assembly attribute runs all tests one at a time,
 * which the shared environment variables, the in-process server and the fixed UDP ports depend on.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoonDedicated.Tests;

/// <summary>Starts stubs/Host the way README does and collects its exit code and output.</summary>
internal static class HostRun
{
    public static string NewGameDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "moon-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static (int Code, string Output) Run(string mode, string game, Dictionary<string, string>? env = null, int timeoutMs = 60000)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), mode, game])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        // Removes MOON_ variables inherited from the test process, so the host sees only those
        // passed in env.
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("MOON_")).ToList()) start.Environment.Remove(name);
        foreach (var (key, value) in env ?? []) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously so that neither pipe can fill and stall the host.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // On timeout the whole process tree is killed and the output so far is included in the
        // exception.
        if (!process.WaitForExit(timeoutMs)) { process.Kill(true); throw new TimeoutException("host did not end: " + output.Result); }
        return (process.ExitCode, output.Result + error.Result);
    }
}
