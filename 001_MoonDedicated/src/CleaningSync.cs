/*
 * Hooks native cleaning methods for the case where this process is the server or a dedicated
 * client. In that case join checks answer no, each stroke is flushed as soon as it is handled, and
 * received dust pages are applied without polishing. Install must run once: it stores each
 * original function returned by Hooks.Method, and each replacement calls through it. Two
 * thread-static fields carry state between the CleanDownTo and PolishDust hooks on the same
 * thread. RepairFailed reports a failed stroke completion until ResetRepairFailure clears it.
 */
using System;
using System.Runtime.InteropServices;
namespace MoonDedicated;

/// <summary>
/// On the authoritative side, stroke joining is disabled, each stroke is flushed at once,
/// pending strokes are completed before a dust page is applied, and polishing is
/// suppressed while a page is being received.
/// </summary>
static class CleaningSync
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate byte Joins(IntPtr world, IntPtr run, IntPtr stroke, IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate byte QueueJoins(IntPtr queued, IntPtr from, IntPtr right,
        float width, float depth, IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Stroke(IntPtr crew, IntPtr stroke, IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Repair(IntPtr world, IntPtr chunk, int key, IntPtr bytes, IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Polish(IntPtr world, IntPtr chunk, IntPtr bounds,
        float radius, IntPtr mi);

    static Repair? originalRepair;
    static Polish? originalPolish;
    static Joins? originalJoins;
    static Stroke? originalStroke;
    static QueueJoins? originalQueueJoins;
    static D_Inst0 flushStroke = null!;
    /// <summary>
    /// Counts nested CleanDownTo calls on this thread, so PolishDust stays suppressed until the
    /// outermost call returns.
    /// </summary>
    [ThreadStatic] static int receivingPage;
    /// <summary>
    /// Set while pending strokes are being completed, so a CleanDownTo call re-entered on the same
    /// thread skips a second completion.
    /// </summary>
    [ThreadStatic] static bool completingStrokes;
    internal static bool RepairFailed { get; private set; }

    internal static bool SuppressRepairPolish => receivingPage > 0;
    internal static void ResetRepairFailure() => RepairFailed = false;

    public static void Install()
    {
        // Returning 0 makes the join check answer no on the authoritative side, while other peers
        // keep the native result.
        originalJoins = Hooks.Method<Joins>(Game.KWorld, "Joins", 2,
            (world, run, stroke, mi) =>
                Cfg.Role == Role.Server || PlayerClient.IsDedicated ? (byte)0 :
                originalJoins!(world, run, stroke, mi));
        originalQueueJoins = Hooks.Method<QueueJoins>(Game.KWorld, "JoinsStraight", 5,
            (queued, from, right, width, depth, mi) =>
                Cfg.Role == Role.Server || PlayerClient.IsDedicated ? (byte)0 :
                originalQueueJoins!(queued, from, right, width, depth, mi));
        // Each stroke is flushed right away so individual tool segments stay intact.
        flushStroke = Marshal.GetDelegateForFunctionPointer<D_Inst0>(
            Il2.Code(Il2.Method(Game.KCrew, "FlushStroke", 0)));
        // flushStroke is resolved before this hook is installed because the hook calls it on every
        // authoritative stroke, passing IntPtr.Zero for the method-info argument.
        originalStroke = Hooks.Method<Stroke>(Game.KCrew, "OnStroke", 1,
            (crew, stroke, mi) =>
            {
                originalStroke!(crew, stroke, mi);
                NativeSyncDiagnostics.RecordStroke(stroke);
                if (Cfg.Role == Role.Server || PlayerClient.IsDedicated)
                    flushStroke(crew, IntPtr.Zero);
            });
        // While CleanDownTo applies a received page, polishing is suppressed.
        originalRepair = Hooks.Method<Repair>(Game.KWorld, "CleanDownTo", 3,
            (world, chunk, key, bytes, mi) =>
            {
                bool authoritative = Cfg.Role == Role.Server || PlayerClient.IsDedicated;
                if (authoritative && !completingStrokes && receivingPage == 0)
                {
                    // Pending local strokes are completed before the page is applied.
                    completingStrokes = true;
                    try
                    {
                        if (!Il2.TryInvoke(Il2.Method(Game.KWorld, "CompletePendingToolStrokes", 0), world, out _))
                        {
                            RepairFailed = true;
                            Log.Error("Dust synchronization failed: pending strokes could not complete. " +
                                "Reconnect before continuing: " + Il2.LastError);
                            // On failure the page is not applied and 0 is returned, and
                            // RepairFailed stays set until ResetRepairFailure is called.
                            return 0;
                        }
                    }
                    finally { completingStrokes = false; }
                }
                // The counter is decremented in finally, so an exception from the native call
                // cannot leave polishing suppressed.
                if (authoritative) receivingPage++;
                try
                {
                    return originalRepair!(world, chunk, key, bytes, mi);
                }
                finally
                {
                    if (authoritative) receivingPage--;
                }
            });
        // Only the authoritative side raises receivingPage, so on other peers polishing always
        // runs normally.
        originalPolish = Hooks.Method<Polish>(Game.KWorld, "PolishDust", 3,
            (world, chunk, bounds, radius, mi) =>
                SuppressRepairPolish ? 0 :
                originalPolish!(world, chunk, bounds, radius, mi));
        Log.Info("Dedicated cleaning preserves individual tool segments and received dust page shapes");
    }
}
