/*
 * Helpers for a self-test of the native cleaning code. They build a chunk object whose coarse grid
 * is filled with 255 and whose refined array is empty, then check that its single page kept
 * identical data and raw bytes. Any failed condition throws through Require.
 */
using System.Linq;
namespace MoonDedicated
{
    internal static partial class NativeCleaningChecks
    {
        static nint chunkClass, pageClass;
        /// <summary>
        /// Allocates the object and then runs its parameterless constructor, so its fields start as
        /// the constructor sets them.
        /// </summary>
        static nint New(nint klass) { var o = Il2.New(klass); Il2.Invoke(Il2.Method(klass, ".ctor", 0), o); return o; }
        static void Require(bool value, string message) { if (!value) throw new InvalidOperationException("Native cleaning check: " + message); }
        static nint Snapshot()
        {
            var chunk = New(chunkClass);
            // The coarse grid holds 129 × 129 = 16641 bytes, all 255.
            Il2.SetRef(chunk, Il2.Field(chunkClass, "coarse"), Array(Enumerable.Repeat((byte)255, 129 * 129).ToArray()));
            Il2.SetRef(chunk, Il2.Field(chunkClass, "refined"), Il2.NewArray(Il2.CorlibClass("System", "Int32"), 0));
            return chunk;
        }
        static void CheckPage(nint chunk, byte[] expected)
        {
            var pages = Il2.GetRef(chunk, Il2.Field(chunkClass, "pages"));
            Require(Il2.Int(Il2.Invoke(Il2.Method(Il2.ClassOf(pages), "get_Count", 0), pages)) == 1, "page count changed");
            var page = First(pages);
            foreach (var name in new[] { "data", "raw" })
            {
                Require(Bytes(Il2.GetRef(page, Il2.Field(pageClass, name))).SequenceEqual(expected), name + " pixels changed during save/restore");
            }
        }
        /// <summary>
        /// Builds the chunk, lets the game split it into its page, saves and restores the chunk
        /// state, and requires the page to come back with the same bytes as the coarse grid.
        /// </summary>
        public static void Run()
        {
            chunkClass = Game.C("MoonDustChunk");
            pageClass = Game.C("MoonDustPage");
            Require(chunkClass != 0 && pageClass != 0, "chunk or page class not found");
            var chunk = Snapshot();
            Require(Il2.TryInvoke(Il2.Method(chunkClass, "BuildPages", 0), chunk, out _), "pages could not be built: " + Il2.LastError);
            var expected = Enumerable.Repeat((byte)255, 129 * 129).ToArray();
            CheckPage(chunk, expected);
            Require(Il2.TryInvoke(Il2.Method(chunkClass, "SaveState", 0), chunk, out var state) && state != 0, "state could not be saved: " + Il2.LastError);
            Require(Il2.TryInvoke(Il2.Method(chunkClass, "RestoreState", 1), chunk, out _, state), "state could not be restored: " + Il2.LastError);
            CheckPage(chunk, expected);
            Log.Info("native cleaning checks passed");
        }
        internal static nint Array(byte[] bytes)
        {
            var array = Il2.NewArray(Il2.CorlibClass("System", "Byte"), bytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, Il2.ArrayData(array), bytes.Length);
            return array;
        }
        static nint First(nint list) => Item(list, 0);
        internal static unsafe nint Item(nint list, int index) => Il2.Invoke(Il2.Method(Il2.ClassOf(list), "get_Item", 1), list, (nint)(&index));
        /// <summary>
        /// The list's Count; a missing list counts as empty.
        /// </summary>
        internal static int Count(nint list) => list == 0 ? 0 : Il2.Int(Il2.Invoke(Il2.Method(Il2.ClassOf(list), "get_Count", 0), list));
        internal static byte[] Bytes(nint array)
        {
            var bytes = new byte[Il2.ArrayLength(array)];
            if (bytes.Length > 0) System.Runtime.InteropServices.Marshal.Copy(Il2.ArrayData(array), bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
