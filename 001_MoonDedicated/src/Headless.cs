/*
 * Turns the game process into a display-less host by detouring selected compiled methods to empty
 * bodies or fixed results. Install resolves the engine's texture and object classes first. It then
 * places each hook through Hooks.Method, which looks a method up by name and argument count, or
 * through Hooks.Detour where an overload or a generic instance has to be picked by parameter
 * types. Three setters keep their original code through trampolines saved in static fields. Every
 * hook is required: a missing class, method or code pointer throws and stops Install at that
 * point, while hooks already placed stay in effect.
 */
using System;
using System.Runtime.InteropServices;

namespace MoonDedicated;

// The host server IS the MoonWalker client with graphics removed:
// Unity runs without a display and the GPU-only texture operations
// become no-ops.
internal static partial class Headless
{
    /// <summary>
    /// Set by Install before any hook goes in and stays zero until then; holds the texture array
    /// class pointer.
    /// </summary>
    private static nint texArray;

    // ---- shared no-op bodies -------------------------------------------
    private static void NoopInst(nint self, nint mi) { }
    private static void NoopStatic(nint mi) { }

    // ---- GPU-only operations neutralised -------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TextureCtor(nint self, int width, int height,
        int depth, int format, byte mipChain, byte linear, nint mi);

    /// <summary>
    /// The ?. guard covers the moment inside Hooks.Detour when the detour is already applied but
    /// the trampoline has not yet been returned and stored in origName, so an early call is dropped
    /// instead of failing.
    /// </summary>
    private static void SetName(nint self, nint value, nint mi)   { if (!IsProgressTexture(self)) origName?.Invoke(self, value, mi); }
    private static void SetFilter(nint self, int value, nint mi)  { if (!IsProgressTexture(self)) origFilter?.Invoke(self, value, mi); }
    private static void SetWrap(nint self, int value, nint mi)    { if (!IsProgressTexture(self)) origWrap?.Invoke(self, value, mi); }
    private static D_Inst1Obj origName;
    private static D_Inst1Int origFilter, origWrap;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PixelData(nint self, nint data, int mip,
        int element, int start, nint mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TextureApply(nint self, byte mip,
        byte unreadable, nint mi);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte BoolInst(nint self, nint mi);

    // ---- the replacements ----------------------------------------------

    public static void Install()
    {
        nint core = Game.CoreImage;
        texArray = Il2.Class(core, "UnityEngine", "Texture2DArray");
        nint texture = Il2.Class(core, "UnityEngine", "Texture");
        nint obj = Il2.Class(core, "UnityEngine", "Object");
        if (texArray == 0 || texture == 0 || obj == 0)
            throw new MissingMethodException(
                "headless Unity texture classes not found");

        // The dedicated host never opens a menu or plays the intro.
        Hooks.Method<D_Inst0>(Game.KMenu, "OnEnable", 0, NoopInst);
        Hooks.Method<D_Inst0>(Game.KMenu, "Update", 0, NoopInst);
        Hooks.Method<D_Static0>(Game.KIntro, "Launch", 0, NoopStatic);

        // The host owns no local walker; its per-frame updates are skipped.
        nint walker = Game.C("MoonWalker");
        foreach (string lifecycle in new[] { "Update", "FixedUpdate", "LateUpdate" })
            Hooks.Method<D_Inst0>(walker, lifecycle, 0, NoopInst);

        // A dedicated host has no pose to send.
        Hooks.Method<D_Inst0>(Game.KCrew, "SendPose", 0, NoopInst);

        // Hooks.Method cannot pick this constructor because it matches on name and count only, so
        // the six-parameter overload is chosen by its format and two boolean parameter types; if
        // nothing matches, Il2.Code yields zero and Hooks.Detour throws.
        Hooks.Detour<TextureCtor>(Il2.Code(Il2.FindMethod(texArray, ".ctor",
                m => Il2.ParamCount(m) == 6 &&
                     Il2.ParamType(m, 3) == "UnityEngine.TextureFormat" &&
                     Il2.ParamType(m, 4) == "System.Boolean" &&
                     Il2.ParamType(m, 5) == "System.Boolean")),
            (self, w, h, d, f, m, l, mi) => { }, "Texture2DArray ctor");

        // Name, filter and wrap pass through except on the progress texture.
        origName   = Hooks.Method<D_Inst1Obj>(obj, "set_name", 1, SetName);
        origFilter = Hooks.Method<D_Inst1Int>(texture, "set_filterMode", 1,
            SetFilter);
        origWrap   = Hooks.Method<D_Inst1Int>(texture, "set_wrapMode", 1, SetWrap);

        // SetPixelData is generic; the hook goes on its single generated
        // instantiation.
        nint sp = Il2.FindMethod(texArray, "SetPixelData", m =>
            Il2.ParamCount(m) == 4 && Il2.ParamType(m, 0).Contains("[]"));
        // A zero sp is mapped to zero code, so a missing method reaches the same
        // MissingMethodException in Hooks.Detour.
        Hooks.Detour<PixelData>(Il2.Code(sp == 0 ? 0 : Il2.MakeGenericSingle(sp)),
            (self, data, mip, el, start, mi) => { }, "Texture2DArray.SetPixelData<float>");

        // Argument count 2, plus self and the method-info pointer, gives the four parameters of
        // TextureApply that Hooks.Method checks.
        Hooks.Method<TextureApply>(texArray, "Apply", 2, (self, mip, ur, mi) => { });

        // RestoreRenderingBindings reports success without touching the GPU.
        Hooks.Method<BoolInst>(Game.KWorld, "RestoreRenderingBindings", 0,
            (self, mi) => 1);

        // Mask binding, visual snapshot uploads, dust prints and canister
        // streaming have no consumer in a headless process.
        nint clean = Game.C("MoonCleanMask");
        Hooks.Method<D_Inst1Obj>(clean, "Bind", 1, (self, p, mi) => { });
        // The two UploadVisualSnapshot overloads are told apart only by argument count, 3 and 4,
        // and each has its own delegate shape.
        Hooks.Method<VisualSnapshot>(clean, "UploadVisualSnapshot", 3,
            (self, pages, time, dur, mi) => { });
        Hooks.Method<VisualSnapshotBudget>(clean, "UploadVisualSnapshot", 4,
            (self, pages, time, dur, budget, mi) => { });
        Hooks.Method<D_Inst0>(Game.C("MoonDustPrints"), "LateUpdate", 0,
            NoopInst);
        Hooks.Method<D_Inst0>(Game.C("MoonCanisterStreaming"), "LateUpdate", 0,
            NoopInst);

        Log.Info("headless graphics hooks installed");
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VisualSnapshot(nint self, nint pages, float time, float duration, nint mi);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VisualSnapshotBudget(nint self, nint pages, float time, float duration, int budget, nint mi);

    /// <summary>
    /// The progress texture is the game's Texture2DArray; its name, filter and wrap setters are
    /// skipped because the headless constructor never created GPU storage for it.
    /// </summary>
    private static bool IsProgressTexture(nint self) => self != 0 && Il2.ClassOf(self) == texArray;
}
