/*
 * Hooks the main menu so a browser entry can call OpenBrowser through an IL2CPP Action. While the
 * browser is open, the menu's own Update is skipped. When the menu is destroyed, the browser is
 * closed and the pinned menu handle is released. Install must run before any hooked menu method
 * executes.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;

namespace MoonDedicated;

internal static partial class MenuButton
{
    private static D_Inst0 originalBuild = null!, originalDestroy = null!, originalUpdate = null!;
    private static IntPtr rowsField, homeRow, layout, choiceClass, actionPointer;
    private static object actionRoot = null!;
    private static nuint menuHandle;
    public static int RowsAdded { get; private set; }
    public static string LastError { get; private set; } = "";
    public static void Install()
    {
        rowsField = Il2.Field(Game.KMenu, "homeRows");
        homeRow = Il2.Method(Game.KMenu, "HomeRow", 3);
        layout = Il2.Method(Game.KMenu, "LayoutHome", 0);
        choiceClass = Il2.Nested(Game.C("MoonSimpleKit"), "Choice");
        if (rowsField == IntPtr.Zero || homeRow == IntPtr.Zero || layout == IntPtr.Zero || choiceClass == IntPtr.Zero) throw new MissingMethodException("Main menu row builder is not available");
        // Il2Cpp UI delegates must reference the IL2CPP-side Action, not Mono.
        var action = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Il2CppSystem.Action")).FirstOrDefault(t => t != null) ?? Assembly.Load("Il2Cppmscorlib").GetType("Il2CppSystem.Action", true)!;
        var conversion = typeof(DelegateSupport).GetMethods(BindingFlags.Public | BindingFlags.Static).Single(
            m => m.Name == "ConvertDelegate" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
        // ConvertDelegate wraps OpenBrowser as an IL2CPP Action. actionRoot keeps that wrapper
        // referenced, and actionPointer is its native pointer.
        actionRoot = conversion.MakeGenericMethod(action).Invoke(null, new object[] { (Action)OpenBrowser })!;
        actionPointer = (IntPtr)actionRoot.GetType().GetProperty("Pointer")!.GetValue(actionRoot)!;
        originalBuild = Hooks.Method<D_Inst0>(Game.KMenu, "BuildHome", 0, BuildHome);
        originalDestroy = Hooks.Method<D_Inst0>(Game.KMenu, "OnDestroy", 0, Destroy);
        // While the browser is open, the menu's Update is skipped, so the menu does not react
        // underneath it.
        originalUpdate = Hooks.Method<D_Inst0>(Game.KMenu, "Update", 0,
            (self, mi) => { if (!InGameBrowser.IsOpen) originalUpdate(self, mi); });
    }
    /// <summary>
    /// The pinned handle is released only if it still targets this menu instance, and the finally
    /// block runs even when the original OnDestroy throws.
    /// </summary>
    private static void Destroy(IntPtr self, IntPtr method)
    {
        try { if (InGameBrowser.IsOpen) InGameBrowser.Close(); originalDestroy(self, method); }
        finally { if (Il2.Target(menuHandle) == self) { Il2.Unpin(menuHandle); menuHandle = 0; } }
    }
    private static void OpenBrowser()
    {
        try { InGameBrowser.Open(); LastError = ""; }
        catch (Exception e) { LastError = e.Message; Log.Error("Could not open in-game server browser: " + e); }
    }
    /// <summary>
    /// Runs the menu's own BuildHome, then adds the browser's row to the home rows, pins this menu
    /// in menuHandle for ShowHome and lays the home out again. A failure leaves the menu as the
    /// game built it.
    /// </summary>
    private static unsafe void BuildHome(IntPtr self, IntPtr method)
    {
        originalBuild(self, method);
        try
        {
            if (Il2.Target(menuHandle) != self) { Il2.Unpin(menuHandle); menuHandle = Il2.Pin(self); }
            byte enabled = 1;
            var row = Il2.Invoke(homeRow, self, Il2.NewString("Dedicated servers"), actionPointer, (IntPtr)(&enabled));
            if (Il2.ClassOf(row) != choiceClass) throw new InvalidOperationException("the menu did not add the row: " + Il2.LastError);
            RowsAdded++;
            Il2.Invoke(layout, self);
            LastError = "";
        }
        catch (Exception e) { LastError = e.Message; Log.Error("Could not add the dedicated servers row: " + e.Message); }
    }
    /// <summary>
    /// Shows or hides the home rows of the pinned menu, which the browser covers while open.
    /// </summary>
    public static unsafe void ShowHome(bool visible)
    {
        var menu = Il2.Target(menuHandle);
        if (menu == IntPtr.Zero) return;
        Il2.SetField(menu, Il2.Field(Game.KMenu, "homeVisible"), (byte)(visible ? 1 : 0));
        Il2.Invoke(layout, menu);
    }
}
