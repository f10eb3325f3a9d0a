/*
 * Stand-in host: does BepInEx's part (preloader and chainloader) and the engine's frame loop for the
 * stand-in game in stubs/native, since neither BepInEx nor the game can be had here. Settings are
 * environment variables (README lists them); scripted input stands in for a person.
 *   Host plugin GAME_DIR    loads Plugin, calls Load(), then runs frames until the game quits
 *   Host patcher GAME_DIR   runs the loader's patcher over GAME_DIR/BepInEx as the preloader would
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.IL2CPP;

static unsafe class Host
{
    [DllImport("libc.so.6")] static extern nint dlopen(string path, int flags);
    [DllImport("libc.so.6")] static extern nint dlerror();
    [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] is not ("plugin" or "patcher")) { Console.Error.WriteLine("usage: Host plugin|patcher GAME_DIR"); return 2; }
        var game = Path.GetFullPath(args[1]);
        Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
        Directory.CreateDirectory(Paths.BepInExRootPath);
        // A relative input or label log names a file in the folder the command was started from.
        var input = Environment.GetEnvironmentVariable("MOON_STUB_INPUT") is { Length: > 0 } file ? Path.GetFullPath(file) : null;
        if (Environment.GetEnvironmentVariable("MOON_STUB_LABEL_LOG") is { Length: > 0 } log) setenv("MOON_STUB_LABEL_LOG", Path.GetFullPath(log), 1);
        Directory.SetCurrentDirectory(game);
        if (args[0] == "patcher")
        {
            foreach (var type in typeof(MoonDedicated.LoaderCompatibility).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BasePatcher)) && t.GetCustomAttribute<PatcherPluginInfo>() != null))
            {
                var patcher = (BasePatcher)Activator.CreateInstance(type)!;
                patcher.Initialize();
                patcher.Finalizer();
            }
            return 0;
        }
        // RTLD_NOW | RTLD_GLOBAL: the game finds the Steam exports the way the real one links them.
        foreach (var lib in new[] { "libsteam_api64.so", "libGameAssembly.so" })
            if (dlopen(Path.Combine(AppContext.BaseDirectory, lib), 2 | 0x100) == 0) { Console.Error.WriteLine(Marshal.PtrToStringUTF8(dlerror())); return 2; }
        var native = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libGameAssembly.so"));
        var frame = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(native, "moon_game_frame");
        var setEvent = (delegate* unmanaged[Cdecl]<int, float, float, int, int, int, void>)NativeLibrary.GetExport(native, "moon_game_event");
        var choose = (delegate* unmanaged[Cdecl]<byte*, int>)NativeLibrary.GetExport(native, "moon_game_choose");
        var clipboard = (delegate* unmanaged[Cdecl]<byte*, void>)NativeLibrary.GetExport(native, "moon_game_set_clipboard");

        IL2CPPChainloader.Instance = new IL2CPPChainloader();
        void List(BepInPlugin metadata, object instance) => IL2CPPChainloader.Instance.Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = instance };
        var plugin = new MoonDedicated.Plugin();
        List(typeof(MoonDedicated.Plugin).GetCustomAttribute<BepInPlugin>()!, plugin);
        // Other installed plugins, as "GUID@version" items separated by commas.
        foreach (var item in (Environment.GetEnvironmentVariable("MOON_STUB_PLUGINS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Trim().Split('@');
            List(new BepInPlugin(parts[0], parts[0], parts.Length > 1 ? parts[1] : "1.0.0"), new object());
        }
        plugin.Load();

        var script = input != null ? new Queue<string>(File.ReadAllLines(input)) : new Queue<string>();
        long limit = long.TryParse(Environment.GetEnvironmentVariable("MOON_STUB_FRAMES"), out var l) ? l : 0;
        long waitUntil = 0;
        void Gui(int type, float x, float y, int key, int character, int control)
        {
            setEvent(type, x, y, key, character, control);
            foreach (var component in BasePlugin.Components.ToArray()) component.GetType().GetMethod("OnGUI")?.Invoke(component, null);
        }
        for (long n = 1; limit == 0 || n <= limit; n++)
        {
            if (frame() == 0) return 0;
            while (n >= waitUntil && script.Count > 0)
            {
                var line = script.Dequeue().Trim();
                var space = line.IndexOf(' ');
                var verb = space < 0 ? line : line[..space];
                var rest = space < 0 ? "" : line[(space + 1)..];
                var numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.TryParse(v, CultureInfo.InvariantCulture, out var f) ? f : 0).ToArray();
                switch (verb)
                {
                    case "wait": waitUntil = n + (long)numbers[0]; break;
                    case "choose":
                        fixed (byte* label = System.Text.Encoding.UTF8.GetBytes(rest + "\0"))
                            if (choose(label) == 0) Console.Error.WriteLine("host: no menu row " + rest);
                        break;
                    case "click": Gui(0, numbers[0], numbers[1], 0, 0, 0); Gui(1, numbers[0], numbers[1], 0, 0, 0); break;
                    case "type": foreach (var c in rest) Gui(4, 0, 0, 0, c, 0); break;
                    case "key": Gui(4, 0, 0, (int)numbers[0], 0, numbers.Length > 1 ? (int)numbers[1] : 0); break;
                    case "clipboard": fixed (byte* text = System.Text.Encoding.UTF8.GetBytes(rest + "\0")) clipboard(text); break;
                    case "": case "#": break;
                    default: Console.Error.WriteLine("host: unknown input " + line); break;
                }
            }
            Gui(7, 0, 0, 0, 0, 0);
            setEvent(-1, 0, 0, 0, 0, 0);
        }
        return 0;
    }
}
