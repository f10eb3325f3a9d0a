/*
 * Stand-in for BepInEx 6 (IL2CPP) and Il2CppInterop, which no registry serves: only the
 * members Moon Dedicated and its loader call. The host in stubs/Host does the chainloader's and the
 * preloader's part; detours swap the call slots that the stand-in native libraries export.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Unlike BepInEx, which adds the component to a Unity GameObject, this stub creates it with a
    /// zero native pointer and only keeps it in the static Components list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public Version Version { get; } = Version.Parse(version);
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "";
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        private void Write(string level, object data) => Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public class IL2CPPChainloader : Bootstrap.BaseChainloader
    {
        public static IL2CPPChainloader Instance { get; set; }
    }

    public abstract class BasePlugin
    {
        /// <summary>Components added by plugins; the host calls their OnGUI once per input event.</summary>
        public static readonly List<object> Components = new();
        public ManualLogSource Log { get; }
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public abstract void Load();
        public T AddComponent<T>()
        {
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException(typeof(T) + " is not registered in IL2CPP");
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            Components.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    public interface INativeDetour : IDisposable
    {
        static INativeDetour Create(nint original, Delegate target) => new SlotDetour(original, target);
        T GenerateTrampoline<T>() where T : Delegate;
        void Apply();
    }

    /// <summary>Redirects a hookable entry of a stand-in library by swapping its call slot.</summary>
    internal sealed unsafe class SlotDetour : INativeDetour
    {
        private readonly nint entry, original;
        private readonly Delegate target;
        private readonly delegate* unmanaged[Cdecl]<nint, nint, int> set;
        private bool applied;

        public SlotDetour(nint entry, Delegate target)
        {
            this.entry = entry;
            this.target = target;
            foreach (var name in new[] { "GameAssembly", "steam_api64" })
            {
                if (!NativeLibrary.TryLoad(name, out var lib) || !NativeLibrary.TryGetExport(lib, "moon_hook_target", out var get)) continue;
                original = ((delegate* unmanaged[Cdecl]<nint, nint>)get)(entry);
                if (original == 0) continue;
                set = (delegate* unmanaged[Cdecl]<nint, nint, int>)NativeLibrary.GetExport(lib, "moon_hook_set");
                return;
            }
            throw new InvalidOperationException("0x" + entry.ToString("x") + " is not a hookable native entry");
        }

        public T GenerateTrampoline<T>() where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(original);

        public void Apply()
        {
            if (set(entry, Marshal.GetFunctionPointerForDelegate(target)) == 0) throw new InvalidOperationException("detour could not be applied");
            applied = true;
        }

        public void Dispose()
        {
            if (applied) set(entry, original);
            applied = false;
        }
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatcherPluginInfo(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public abstract class BasePatcher
    {
        public ManualLogSource Log { get; }
        protected BasePatcher() => Log = new ManualLogSource(GetType().GetCustomAttribute<PatcherPluginInfo>()?.Name ?? GetType().Name);
        public virtual void Initialize() { }
        public virtual void Finalizer() { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static unsafe class DelegateSupport
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Thunk();
        private static readonly List<object> keep = new();

        /// <summary>
        /// Wraps the managed delegate in a native System.Action object of the game's runtime, whose
        /// method_ptr field the runtime's Action.Invoke calls, and returns T built on that pointer.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            // Unlike Il2CppInterop, which builds an IL2CPP delegate of the requested type matching
            // the delegate's signature, this stub always builds a System.Action and calls the
            // delegate with no arguments.
            var lib = NativeLibrary.Load("GameAssembly");
            nint Export(string name) => NativeLibrary.GetExport(lib, "il2cpp_" + name);
            var fromName = (delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint>)Export("class_from_name");
            var fieldFromName = (delegate* unmanaged[Cdecl]<nint, byte*, nint>)Export("class_get_field_from_name");
            var corlib = ((delegate* unmanaged[Cdecl]<nint>)Export("get_corlib"))();
            nint klass, field;
            fixed (byte* ns = "System\0"u8, name = "Action\0"u8, ptr = "method_ptr\0"u8)
            {
                klass = fromName(corlib, ns, name);
                field = fieldFromName(klass, ptr);
            }
            if (klass == 0 || field == 0) throw new InvalidOperationException("System.Action is not available in the IL2CPP runtime");
            var obj = ((delegate* unmanaged[Cdecl]<nint, nint>)Export("object_new"))(klass);
            var thunk = new Thunk(() => @delegate.DynamicInvoke());
            keep.Add(thunk);
            var fp = Marshal.GetFunctionPointerForDelegate(thunk);
            ((delegate* unmanaged[Cdecl]<nint, nint, void*, void>)Export("field_set_value"))(obj, field, &fp);
            return (T)Activator.CreateInstance(typeof(T), obj)!;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        /// <summary>
        /// Unlike Il2CppInterop, which creates an IL2CPP class for the type, this stub only records
        /// the type, so that AddComponent accepts it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type type) => registered.Add(type);
        internal static bool IsRegistered(Type type) => registered.Contains(type);
    }
}
