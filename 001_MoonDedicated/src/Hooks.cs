/*
 * Places native detours over IL2CPP method code and keeps every detour and replacement delegate
 * referenced in one shared list. Method resolves a method by name and argument count and checks
 * that the replacement delegate has as many parameters as native code will pass. It then hands the
 * code pointer to Detour, which returns a trampoline to the original body. A Transaction records
 * the list length when it is created and can roll back everything added after that point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Hook;

namespace MoonDedicated;

// Installs native detours on IL2CPP method code through BepInEx's
// INativeDetour.
internal static class Hooks
{
    // Every created detour and its replacement delegate has to stay
    // alive for the whole session: a collected delegate leaves the
    // detour jumping into freed memory.
    private static readonly List<object> keep = new();

    // Transactions let callers remove the hooks they installed unless
    // the transaction was committed.
    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// Entries from this index on belong to this transaction; removal runs from the end, so the
        /// latest hook is undone first.
        /// </summary>
        private readonly int start = keep.Count;
        private bool committed;
        public void Commit() => committed = true;
        public void Dispose()
        {
            if (committed) return;
            for (int i = keep.Count - 1; i >= start; i--)
            {
                if (keep[i] is IDisposable disposable) disposable.Dispose();
                keep.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Counts both missing code pointers and failed detour creation; every counted failure is also
    /// thrown.
    /// </summary>
    public static int Failures;

    // Returns a trampoline to the original method.
    public static T Detour<T>(nint code, T replacement, string what)
        where T : Delegate
    {
        if (code == 0)
        {
            Failures++;
            throw new MissingMethodException(
                "required hook has no code: " + what);
        }

        INativeDetour detour = null;
        try
        {
            detour = INativeDetour.Create(code, replacement);
            // If generating the trampoline or Apply throws, the catch disposes the detour and
            // nothing is added to keep.
            T original = detour.GenerateTrampoline<T>();
            detour.Apply();
            keep.Add(detour);
            keep.Add(replacement);
            return original;
        }
        catch (Exception exception)
        {
            detour?.Dispose();
            Failures++;
            throw new InvalidOperationException(
                "required hook failed: " + what, exception);
        }
    }

    public static T Method<T>(nint klass, string name, int argc, T replacement)
        where T : Delegate
    {
        nint m = Il2.Method(klass, name, argc);
        if (m == 0 || Il2.ParamCount(m) != argc)
            throw new MissingMethodException(name);
        // Instance methods also receive self and the trailing method-info pointer, static ones
        // only the latter: set_filterMode with argc 1 needs 1 + 2 = 3 delegate parameters.
        int expected = argc + (Il2.IsStatic(m) ? 1 : 2);
        if (typeof(T).GetMethod("Invoke").GetParameters().Length != expected)
            throw new InvalidOperationException("hook signature mismatch: " + name);
        return Detour(Il2.Code(m), replacement, name);
    }
}
