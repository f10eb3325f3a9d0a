/*
 * Builds two tiny assemblies with Mono.Cecil, one holding a nested type with no declaring type,
 * runs the host in patcher mode over the game folder and checks the result. Only the broken
 * assembly may be rewritten: its orphan row is gone, its other types survive, and the untouched
 * original is kept as a timestamped backup.
 */
using Mono.Cecil;
using Xunit;

namespace MoonDedicated.Tests;

public class LoaderTests
{
    static void WriteAssembly(string path, bool orphan)
    {
        using var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(Path.GetFileNameWithoutExtension(path), new Version(1, 0)), "Main", ModuleKind.Dll);
        var module = assembly.MainModule;
        module.Types.Add(new TypeDefinition("Game", "Kept", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object));
        // A row marked nested with no declaring type, as a broken generator leaves it.
        if (orphan) module.Types.Add(new TypeDefinition("", "Orphan", TypeAttributes.NestedPublic | TypeAttributes.Class, module.TypeSystem.Object));
        assembly.Write(path);
    }

    [Fact]
    public void PatcherRepairsOrphanAssemblyAndLeavesCleanOne()
    {
        var game = HostRun.NewGameDir();
        var interop = Path.Combine(game, "BepInEx", "interop");
        Directory.CreateDirectory(interop);
        var broken = Path.Combine(interop, "Broken.dll");
        var clean = Path.Combine(interop, "Clean.dll");
        WriteAssembly(broken, true);
        WriteAssembly(clean, false);
        // Saved so the clean assembly can be shown to be unchanged byte for byte after patching.
        var cleanBytes = File.ReadAllBytes(clean);
        Assert.Equal(1, LoaderCompatibility.OrphanCount(broken));

        var (code, output) = HostRun.Run("patcher", game);

        Assert.Equal(0, code);
        Assert.Contains("Repaired Broken.dll: removed 1 orphan", output);
        Assert.Equal(0, LoaderCompatibility.OrphanCount(broken));
        using (var repaired = ModuleDefinition.ReadModule(broken)) Assert.Contains(repaired.Types, t => t.Name == "Kept");
        // The backup still holds the one orphan, so it is the file as it was before the repair.
        var backup = Assert.Single(Directory.GetFiles(interop, "Broken.dll.before-moon-repair-*"));
        Assert.Equal(1, LoaderCompatibility.OrphanCount(backup));
        Assert.Equal(cleanBytes, File.ReadAllBytes(clean));
        Assert.Empty(Directory.GetFiles(interop, "Clean.dll.before-moon-repair-*"));
    }
}
