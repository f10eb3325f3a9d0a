/*
 * Draws a modal server browser with Unity IMGUI and handles its input. Install must run first: it
 * injects a component whose OnGUI calls Render once per GUI event, then resolves the IL2CPP GUI
 * methods that drawing uses. Each Render pass redraws everything and reacts to the current event.
 * Controls are identified by an id derived from their position. Saved servers live in a JSON store
 * that Open reloads and Save rewrites. One background query at a time is polled by Pump and cached
 * by address. Join checks the cached details and writes a connect request file for the rest of the
 * mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace MoonDedicated;

public static partial class InGameBrowser
{
    private sealed class Entry { public string name { get; set; } = ""; public string address { get; set; } = ""; public bool favorite { get; set; } }
    /// <summary>
    /// Root of servers.json, where the order of servers is the display order. The indices selected
    /// and editIndex point into that list.
    /// </summary>
    private sealed class Store { public string game_dir { get; set; } = ""; public List<Entry> servers { get; set; } = new(); }
    public static bool IsOpen { get; private set; }
    public static int DrawCount { get; private set; }
    public static string LastError { get; private set; } = "";
    private static Store store = new();
    private static string loadError = "";
    private static bool editing;
    private static int page;
    private static string status = "";
    private static string label = "", address = "", password = "";
    /// <summary>
    /// Both index store.servers, and -1 means no selection, or for editIndex that the edit form
    /// adds a new entry.
    /// </summary>
    private static int selected = -1, editIndex = -1;
    private static bool connecting;
    private static string queryAddress = "";
    /// <summary>
    /// At most one query runs at a time, and queryAddress records which saved address its result
    /// belongs to, even if the selection changes meanwhile.
    /// </summary>
    private static Task<ServerQuery>? query;
    private static readonly Dictionary<string, ServerQuery> results = new();
    /// <summary>
    /// Holds the Environment.TickCount64 value at which each result was stored, and DrawList treats
    /// details older than 30000 ms as expired.
    /// </summary>
    private static readonly Dictionary<string, long> queriedAt = new();
    private readonly record struct Rect(float x, float y, float w, float h);
    private readonly record struct Color(float r, float g, float b, float a = 1);
    private struct Point { public float x; public float y; }
    private static nint gui, labelMethod, screenW, screenH;
    private static bool installed;
    private static nint eventClass, drawTexture, setColor, whiteTexture, labelStyle;
    /// <summary>
    /// An eventType of -1 means there is no event left to handle, because Use sets it after a
    /// control consumes the event. pressedControl and focusedControl hold Id values, and 0 means
    /// none.
    /// </summary>
    private static int eventType = -1, keyCode;
    private static int pressedControl, focusedControl, caret;
    private static bool selectAll, controlKey;
    private static char typedCharacter;
    /// <summary>
    /// scale, left and top map the 1100x720 design canvas onto the screen and are recomputed every
    /// Render.
    /// </summary>
    private static float mouseX, mouseY, scale, left, top;
    /// <summary>
    /// Keeps a reference to the added component for as long as the browser exists.
    /// </summary>
    private static readonly List<object> roots = new();

    /// <summary>
    /// Builds a runtime MonoBehaviour subclass whose OnGUI only calls Render, registers it with
    /// IL2CPP and adds it through the plugin's generic AddComponent. It then resolves the GUI,
    /// Event, Texture2D and Screen pointers. If any pointer is zero it throws before installed is
    /// set, so Open keeps refusing.
    /// </summary>
    public static void Install(object plugin)
    {
        var monoBehaviourType = Assembly.Load("UnityEngine.CoreModule").GetType("UnityEngine.MonoBehaviour", true)!;
        var innerAsm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MoonDedicated.UI"), AssemblyBuilderAccess.Run);
        var innerMod = innerAsm.DefineDynamicModule("UI");
        var tb = innerMod.DefineType("MoonDedicatedBrowserGui", TypeAttributes.Public, monoBehaviourType);
        // Il2CppInterop creates injected objects through a constructor taking the native IntPtr,
        // so this constructor only forwards it to the base.
        var innerCtor = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[] { typeof(IntPtr) });
        var il = innerCtor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, monoBehaviourType.GetConstructor(new Type[] { typeof(IntPtr) })!);
        il.Emit(OpCodes.Ret);
        var onGui = tb.DefineMethod("OnGUI", MethodAttributes.Public, typeof(void), Type.EmptyTypes);
        il = onGui.GetILGenerator();
        il.Emit(OpCodes.Call, typeof(InGameBrowser).GetMethod("Render")!);
        il.Emit(OpCodes.Ret);
        var innerType = tb.CreateType();
        ClassInjector.RegisterTypeInIl2Cpp(innerType);
        object comp = plugin.GetType().GetMethod("AddComponent")!.MakeGenericMethod(innerType).Invoke(plugin, null)!;
        roots.Add(comp);
        gui = Il2.Class(Il2.Image("UnityEngine.IMGUIModule.dll"), "UnityEngine", "GUI");
        // GUI.Label has several overloads, so this picks the three-parameter one whose second
        // parameter is a string.
        labelMethod = Il2.FindMethod(gui, "Label", m => Il2.ParamCount(m) == 3 && Il2.ParamType(m, 1) == "System.String");
        drawTexture = Il2.Method(gui, "DrawTexture", 2);
        setColor = Il2.Method(gui, "set_color", 1);
        whiteTexture = Il2.Invoke(Il2.Method(Il2.Class(Game.CoreImage, "UnityEngine", "Texture2D"), "get_whiteTexture", 0), IntPtr.Zero);
        eventClass = Il2.Class(Il2.Image("UnityEngine.IMGUIModule.dll"), "UnityEngine", "Event");
        var screen = Il2.Class(Game.CoreImage, "UnityEngine", "Screen");
        screenW = Il2.Method(screen, "get_width", 0);
        screenH = Il2.Method(screen, "get_height", 0);
        if (new[] { labelMethod, drawTexture, setColor, whiteTexture, eventClass, screenW, screenH }.Any(p => p == IntPtr.Zero)) throw new MissingMethodException("Unity browser rendering API unavailable");
        installed = true;
    }
    /// <summary>
    /// Does nothing outside the main menu or while loading. It reloads the store on every open, so
    /// external edits to the file show up. It clears any typed password and starts a query for the
    /// first saved server.
    /// </summary>
    public static void Open()
    {
        if (!installed) throw new InvalidOperationException("In-game browser is not initialized");
        if (!Game.InMenu() || Game.Loading()) return;
        Load();
        password = "";
        status = "Select a saved server or add a host address. Query port defaults to 27026.";
        selected = store.servers.Count > 0 ? 0 : -1; page = 0; editing = false; IsOpen = true; connecting = false;
        MenuButton.ShowHome(false);
        if (selected >= 0) Refresh();
    }
    /// <summary>
    /// Also restores the home menu that Open hid, and drops any typed password.
    /// </summary>
    public static void Close() { IsOpen = false; connecting = false; password = ""; editing = false; MenuButton.ShowHome(true); }

    /// <summary>
    /// MOON_DS_HOME, when set, replaces the default MoonDS folder under the user's application data
    /// directory.
    /// </summary>
    private static string StorePath => Path.Combine(Environment.GetEnvironmentVariable("MOON_DS_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoonDS"), "servers.json");
    /// <summary>
    /// On any failure the browser shows an empty list and keeps loadError set. Save then refuses to
    /// write, so the unreadable file on disk is never overwritten.
    /// </summary>
    private static void Load()
    {
        loadError = "";
        try
        {
            store = File.Exists(StorePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath)) ?? throw new IOException("Empty saved-server document") : new Store();
            if (store.servers == null || store.servers.Any(e => e == null || e.address == null || e.name == null)) throw new IOException("Invalid saved-server entries");
        }
        catch (Exception e) { store = new Store(); loadError = "Saved servers could not be loaded. Original file retained: " + e.Message; }
    }
    /// <summary>
    /// The lock file is opened with FileShare.None, so a second concurrent writer fails with an
    /// IOException instead of interleaving. The store is written to a per-process temp file,
    /// flushed to disk and moved over servers.json. The finally block removes the temp file when
    /// the move did not happen.
    /// </summary>
    private static bool Save()
    {
        if (loadError.Length > 0) { status = loadError; return false; }
        string temporaryPath = "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            string lockPath = Path.Combine(Path.GetDirectoryName(StorePath)!, "servers.lock");
            using var guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            temporaryPath = StorePath + "." + Environment.ProcessId + ".tmp";
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, store);
                stream.Flush(true);
            }
            File.Move(temporaryPath, StorePath, true);
            return true;
        }
        catch (Exception e) { status = "Could not save servers: " + e.Message; return false; }
        finally { if (temporaryPath.Length > 0) { try { File.Delete(temporaryPath); } catch { } } }
    }
    /// <summary>
    /// Drops the cached result first, so stale details vanish until the new answer arrives. While
    /// another query runs, it only reports that and starts nothing.
    /// </summary>
    private static void Refresh()
    {
        if (selected < 0 || selected >= store.servers.Count) return;
        if (query != null) { status = "A query is already running; please wait."; return; }
        queryAddress = store.servers[selected].address;
        results.Remove(queryAddress);
        queriedAt.Remove(queryAddress);
        query = ServerQuery.Fetch(queryAddress);
        status = "Querying " + queryAddress + "...";
    }
    /// <summary>
    /// Runs on every Render, even while the browser is closed, so a query started before closing
    /// still gets collected. GetResult rethrows the task's exception, which becomes the status
    /// text.
    /// </summary>
    private static void Pump()
    {
        if (connecting && PlayerClient.LastNotice.Length > 0) status = PlayerClient.LastNotice;
        if (query == null || !query.IsCompleted) return;
        try { results[queryAddress] = query.GetAwaiter().GetResult(); queriedAt[queryAddress] = Environment.TickCount64; status = "Server details updated."; }
        catch (Exception e) { status = "Query failed: " + e.Message; }
        query = null;
    }

    /// <summary>
    /// The +1 keeps ids nonzero because 0 means no control. For example, a control at (24, 70) gets
    /// 24*1000 + 70 + 1 = 24071.
    /// </summary>
    static int Id(float x, float y) => (int)x * 1000 + (int)y + 1;
    /// <summary>
    /// Edges count as inside, and coordinates are in screen pixels like the rectangles from R.
    /// </summary>
    static bool Over(Rect rect) => mouseX >= rect.x && mouseX <= rect.x + rect.w && mouseY >= rect.y && mouseY <= rect.y + rect.h;
    /// <summary>
    /// A click counts only when the press began on this button and the release happens over it. The
    /// press is captured by id on event type 0 and completed on event type 1. Pressing any button
    /// also removes text-field focus.
    /// </summary>
    static bool Button(string text, float x, float y, float w, float h = 38)
    {
        var rect = R(x, y, w, h); int id = Id(x, y); bool hot = Over(rect);
        Fill(rect, hot ? new Color(.29f, .46f, .64f) : new Color(.16f, .23f, .32f));
        Label(text, x + 10, y + 5, w - 20, h - 5);
        if (eventType == 0 && hot) { pressedControl = id; focusedControl = 0; Use(); }
        if (eventType == 1 && pressedControl == id) { pressedControl = 0; if (hot) { Use(); return true; } }
        return false;
    }
    /// <summary>
    /// Converts design units to screen pixels; with scale 1 on a 1120x740 screen, R(0,0,…) starts
    /// at pixel (10, 10).
    /// </summary>
    static Rect R(float x, float y, float w, float h) => new(left + x * scale, top + y * scale, w * scale, h * scale);
    /// <summary>
    /// Marks the current Unity event as used and resets eventType, so controls drawn later in the
    /// same pass ignore it.
    /// </summary>
    static void Use()
    {
        var current = Il2.Invoke(Il2.Method(eventClass, "get_current", 0), IntPtr.Zero);
        Il2.Invoke(Il2.Method(eventClass, "Use", 0), current);
        eventType = -1;
    }

    /// <summary>
    /// Clicking focuses the field and puts the caret at the end. Key events edit the value only
    /// while it is focused. Inserted text is capped at 128 characters for secret fields and 260
    /// otherwise. The caller must store the returned string, because the field keeps no copy.
    /// </summary>
    static string Field(string value, float x, float y, float w, bool secret = false)
    {
        var rect = R(x, y, w, 38); int id = Id(x, y), capacity = secret ? 128 : 260;
        bool isEditing = focusedControl == id;
        if (eventType == 0 && Over(rect)) { focusedControl = id; caret = value.Length; selectAll = false; isEditing = true; Use(); }
        if (isEditing && eventType == 4)
        {
            // The value may have changed since the caret was set, for example after a deletion
            // elsewhere, so the caret is clamped before use.
            caret = Math.Clamp(caret, 0, value.Length);
            string incoming = "";
            // With control held, these key codes mark the whole text as selected and the next two
            // paste from the system clipboard.
            bool selectAllKey = controlKey && (keyCode == 97 || keyCode == 65);
            bool pasteKey = controlKey && (keyCode == 118 || keyCode == 86);
            if (selectAllKey) { selectAll = true; Use(); }
            else if (pasteKey)
            {
                incoming = Il2.ReadString(Il2.Invoke(Il2.Method(Il2.Class(Il2.Image("UnityEngine.IMGUIModule.dll"), "UnityEngine", "GUIUtility"), "get_systemCopyBuffer", 0), IntPtr.Zero));
                Use();
            }
            else if (keyCode == 8 || keyCode == 127)
            {
                // With everything selected, either delete key clears the whole value.
                if (selectAll) { value = ""; caret = 0; selectAll = false; }
                else if (keyCode == 8 && caret > 0)
                {
                    // Removes both halves of a surrogate pair, so one backspace never leaves a
                    // lone low surrogate.
                    int unit = caret > 1 && char.IsLowSurrogate(value[caret - 1]) ? 2 : 1;
                    value = value.Remove(caret - unit, unit); caret -= unit;
                }
                else if (keyCode == 127 && caret < value.Length)
                {
                    int unit = char.IsHighSurrogate(value[caret]) && caret + 1 < value.Length ? 2 : 1;
                    value = value.Remove(caret, unit);
                }
                Use();
            }
            else if (keyCode == 276) { caret = Math.Max(0, caret - 1); selectAll = false; Use(); }
            else if (keyCode == 275) { caret = Math.Min(value.Length, caret + 1); selectAll = false; Use(); }
            else if (keyCode == 278) { caret = 0; selectAll = false; Use(); }
            else if (keyCode == 279) { caret = value.Length; selectAll = false; Use(); }
            else if (!controlKey && !char.IsControl(typedCharacter) && typedCharacter != 0)
            {
                incoming = typedCharacter.ToString();
                Use();
            }
            if (incoming.Length > 0)
            {
                if (selectAll) { value = ""; caret = 0; selectAll = false; }
                // Control characters are stripped and the text is cut so the total stays within
                // capacity. For example, with 255 of 260 used, pasting 10 characters inserts 5. If
                // the value is already at or over capacity, nothing is inserted.
                incoming = new string(incoming.Where(c => !char.IsControl(c)).Take(capacity - value.Length).ToArray());
                value = value.Insert(caret, incoming);
                caret += incoming.Length;
            }
        }
        Fill(rect, isEditing ? new Color(.19f, .28f, .40f) : new Color(.09f, .12f, .18f));
        var visible = secret ? new string('*', value.Length) : value;
        // The caret bar blinks on a 500 ms cycle and is drawn into the masked string for secret
        // fields.
        if (isEditing && Environment.TickCount64 / 500 % 2 == 0) visible = visible.Insert(Math.Clamp(caret, 0, visible.Length), "|");
        Label(visible, x + 8, y + 4, w - 16, 34);
        return value;
    }
    /// <summary>
    /// The checks run in order, and the first failure becomes the status text. The request is
    /// written to a temp file and then moved onto connect.json, so a reader never sees a partial
    /// file. The typed password is cleared only after the request is written.
    /// </summary>
    static void Join(ServerQuery q)
    {
        try
        {
            if (q.SteamId == 0) throw new IOException("Server did not advertise its Steam ID");
            if (q.Version != Cfg.GameVersion) throw new IOException("Server game version is " + q.Version + "; client requires " + Cfg.GameVersion);
            if (q.Players >= q.Capacity) throw new IOException("Server is full");
            var missing = Requirements(q);
            if (missing.Count > 0) throw new IOException(string.Join("; ", missing));
            if (q.Password && password.Length == 0) throw new IOException("Enter this server's password first");
            var request = new { address = store.servers[selected].address, steam_id = q.SteamId.ToString(), password, name = q.Name, created_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            PlayerClient.ClearNotice();
            string temp = Path.Combine(Cfg.ModDir, "connect.json.tmp");
            File.WriteAllText(temp, JsonSerializer.Serialize(request));
            File.Move(temp, Path.Combine(Cfg.ModDir, "connect.json"), true);
            password = "";
            status = "Connecting to " + q.Name + ". The game will load when the server accepts your connection.";
            connecting = true;
        }
        catch (Exception e) { status = e.Message; }
    }
    /// <summary>
    /// If the server reports moon_policy "off", nothing is checked. Otherwise each comma-separated
    /// moon_mods item is matched to an installed mod by case-insensitive GUID. The version must
    /// match exactly only when the requirement names one.
    /// </summary>
    static List<string> Requirements(ServerQuery q)
    {
        var issues = new List<string>();
        if (q.Rules.TryGetValue("moon_policy", out var policy) && policy == "off") return issues;
        var installed = Mods.Installed();
        foreach (var raw in q.Rules.GetValueOrDefault("moon_mods", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var req = ModReq.Parse(raw);
            var match = installed.FirstOrDefault(m => m.Guid.Equals(req.Guid, StringComparison.OrdinalIgnoreCase));
            if (match == null) issues.Add("Missing " + raw); else if (req.Version != null && req.Version != match.Version) issues.Add("Needs " + raw + "; installed " + match.Version);
        }
        return issues;
    }
    /// <summary>
    /// While closed, only Pump runs. The browser closes as soon as the game leaves the menu or
    /// starts loading. Any exception while drawing is logged and closes the browser, and LastError
    /// keeps the message until a pass succeeds.
    /// </summary>
    public static void Render()
    {
        if (!IsOpen) { Pump(); return; }
        try
        {
            if (!Game.InMenu() || Game.InGame() || Game.Loading()) { Close(); return; }
            DrawCount++; Pump();
            ReadEvent();
            int sw = Il2.Int(Il2.Invoke(screenW, IntPtr.Zero)), sh = Il2.Int(Il2.Invoke(screenH, IntPtr.Zero));
            // Fitting 1120x740 leaves a margin around the 1100x720 panel. On a 1920x1080 screen,
            // scale = min(1.714, 1.459) = 1.459, left ≈ (1920 - 1605.4)/2 ≈ 157 and top ≈ (1080 -
            // 1050.8)/2 ≈ 15.
            scale = Math.Min(sw / 1120f, sh / 740f); left = (sw - 1100 * scale) / 2; top = (sh - 720 * scale) / 2;
            Font();
            Fill(R(0, 0, 1100, 720), new Color(.055f, .075f, .11f, .99f));
            Label("MOON SWEEPERS — DEDICATED SERVERS", 24, 16, 850, 36);
            if (Button("Close", 950, 16, 125, 38)) { Close(); return; }
            if (loadError.Length > 0) Label(loadError, 24, 80, 1045, 150);
            else if (editing) DrawEdit(); else DrawList();
            Label(status, 24, 622, 1045, 70);
            LastError = "";
        }
        catch (Exception e) { LastError = e.Message; status = "Browser error: " + e.Message; Log.Error(status); Close(); }
    }
    /// <summary>
    /// Shows the label and address form. Saving validates the address, rejects duplicates and the
    /// 1024-entry cap, then writes the list, keeping the old list in memory if the write fails.
    /// </summary>
    static void DrawEdit()
    {
        Label("Server label", 30, 90, 300, 32); label = Field(label, 30, 125, 1030);
        Label("Address (host:query-port, default 27026)", 30, 180, 1000, 32); address = Field(address, 30, 215, 1030);
        if (Button("Save server", 30, 285, 200))
        {
            try
            {
                // The parsed result is discarded, and only an exception thrown by the call stops
                // the save.
                ServerQuery.Address(address); string normalized = address.Trim();
                if (editIndex < 0 && store.servers.Count >= 1024) throw new IOException("Saved-server limit is 1024");
                // The duplicate check compares trimmed addresses exactly and skips the entry being
                // edited, so re-saving it unchanged is allowed.
                if (store.servers.Where((_, i) => i != editIndex).Any(e => e.address == normalized)) throw new IOException("This address is already saved");
                var old = editIndex >= 0 ? store.servers[editIndex] : null;
                // An empty label falls back to the address, and an edited entry keeps its
                // favourite flag.
                var entry = new Entry { name = string.IsNullOrWhiteSpace(label) ? normalized : label.Trim(), address = normalized, favorite = old?.favorite ?? false };
                if (editIndex >= 0) store.servers[editIndex] = entry; else store.servers.Add(entry);
                // The selection page follows the saved index; for example, index 13 gives page
                // 13/6 = 2. If Save fails, the in-memory list is put back as it was.
                if (Save()) { selected = editIndex >= 0 ? editIndex : store.servers.Count - 1; page = selected / 6; editing = false; Refresh(); }
                else if (editIndex >= 0) store.servers[editIndex] = old!; else store.servers.RemoveAt(store.servers.Count - 1);
            }
            catch (Exception e) { status = e.Message; }
        }
        if (Button("Cancel", 250, 285, 150)) editing = false;
    }
    /// <summary>
    /// Lists saved servers six per page with the action buttons. It shows the cached details,
    /// password field and join controls only for the selected server.
    /// </summary>
    static void DrawList()
    {
        if (Button("Add server", 24, 70, 170)) { editing = true; editIndex = -1; label = ""; address = ""; status = "Enter the address supplied by the server host."; return; }
        if (Button("Refresh selected", 210, 70, 230)) Refresh();
        if (selected >= 0 && selected < store.servers.Count)
        {
            var current = store.servers[selected];
            if (Button("Edit selected", 865, 70, 210)) { editing = true; editIndex = selected; label = current.name; address = current.address; status = "Edit the saved label or host address."; return; }
            if (Button(current.favorite ? "Unfavourite" : "Favourite", 455, 70, 170)) { current.favorite = !current.favorite; Save(); }
            // Deleting clears the selection and pulls the page back into range. For example, with
            // 7 servers on page 1, deleting one leaves 6, and (6-1)/6 = 0 moves to page 0.
            if (Button("Delete selected", 640, 70, 210)) { store.servers.RemoveAt(selected); Save(); selected = -1; page = Math.Min(page, Math.Max(0, (store.servers.Count - 1) / 6)); password = ""; return; }
        }
        if (store.servers.Count == 0) Label("No saved servers. Add an address to get started.", 30, 140, 1000, 32);
        for (int i = page * 6; i < Math.Min(store.servers.Count, page * 6 + 6); i++)
        {
            var entry = store.servers[i];
            string mark = i == selected ? "> " : "";
            // Rows sit 47 units apart starting at y 125, so the sixth row on each page starts at
            // 125 + 5*47 = 360.
            if (Button(mark + (entry.favorite ? "* " : "") + entry.name + "   " + entry.address, 24, 125 + i % 6 * 47, 1048, 42)) { selected = i; password = ""; Refresh(); }
        }
        if (page > 0 && Button("Previous", 24, 415, 150)) page--;
        // The page count rounds up, so 7 servers give (7+5)/6 = 2 pages, and an empty list still
        // shows 1.
        Label("Page " + (page + 1) + " / " + Math.Max(1, (store.servers.Count + 5) / 6), 195, 420, 200, 32);
        if ((page + 1) * 6 < store.servers.Count && Button("Next", 400, 415, 150)) page++;
        if (selected >= 0 && selected < store.servers.Count)
        {
            var entry = store.servers[selected];
            if (results.TryGetValue(entry.address, out var q))
            {
                string requiredMods = q.Rules.GetValueOrDefault("moon_mods", "");
                Label(q.Name + "   " + q.Players + "/" + q.Capacity + " players   game " + q.Version + "   " + (q.Password ? "Password required" : "No password"), 24, 465, 1048, 32);
                Label("Mods: " + (requiredMods.Length == 0 ? "none required" : requiredMods), 24, 500, 1048, 50);
                Label("Password", 24, 560, 140, 32); password = Field(password, 165, 555, 550, true);
                if (Button("Join server", 745, 555, 200))
                {
                    // A missing timestamp defaults to 0, so a server with no recorded query time
                    // always counts as expired.
                    if (Environment.TickCount64 - queriedAt.GetValueOrDefault(entry.address) > 30000) status = "Details expired. Refresh selected before joining.";
                    else Join(q);
                }
                if (Button("Cancel join", 955, 555, 120)) { PlayerClient.CancelJoin(); connecting = false; status = "Connection cancelled."; }
            }
        }
    }
    /// <summary>
    /// Copies the current IMGUI event into eventType, the mouse position, keyCode,
    /// typedCharacter and controlKey; with no current event, eventType is -1.
    /// </summary>
    static void ReadEvent()
    {
        var current = Il2.Invoke(Il2.Method(eventClass, "get_current", 0), IntPtr.Zero);
        if (current == IntPtr.Zero) { eventType = -1; return; }
        nint Get(string name) => Il2.Invoke(Il2.Method(eventClass, name, 0), current);
        eventType = Il2.Int(Get("get_type"));
        var position = Il2.Unbox<Point>(Get("get_mousePosition"));
        mouseX = position.x; mouseY = position.y;
        keyCode = Il2.Int(Get("get_keyCode"));
        typedCharacter = Il2.Unbox<char>(Get("get_character"));
        controlKey = Il2.Bool(Get("get_control"));
    }
    /// <summary>
    /// Draws text in design units through GUI.Label with the browser's label style.
    /// </summary>
    static unsafe void Label(string text, float x, float y, float w, float h)
    {
        var rect = R(x, y, w, h);
        Il2.Invoke(labelMethod, IntPtr.Zero, (IntPtr)(&rect), Il2.NewString(text), labelStyle);
    }
    /// <summary>
    /// Fills a screen rectangle with a colour by tinting the white texture, then restores white.
    /// </summary>
    static unsafe void Fill(Rect rect, Color color)
    {
        var white = new Color(1, 1, 1);
        Il2.Invoke(setColor, IntPtr.Zero, (IntPtr)(&color));
        Il2.Invoke(drawTexture, IntPtr.Zero, (IntPtr)(&rect), whiteTexture);
        Il2.Invoke(setColor, IntPtr.Zero, (IntPtr)(&white));
    }
    /// <summary>
    /// Makes the label style once, as a copy of the skin's label style, and sizes its font to the
    /// current scale on every pass.
    /// </summary>
    static unsafe void Font()
    {
        var styleClass = Il2.Class(Il2.Image("UnityEngine.IMGUIModule.dll"), "UnityEngine", "GUIStyle");
        if (labelStyle == IntPtr.Zero)
        {
            var skin = Il2.Invoke(Il2.Method(gui, "get_skin", 0), IntPtr.Zero);
            var skinLabel = Il2.Invoke(Il2.Method(Il2.ClassOf(skin), "get_label", 0), skin);
            var style = Il2.New(styleClass);
            if (!Il2.TryInvoke(Il2.Method(styleClass, ".ctor", 1), style, out _, skinLabel)) throw new InvalidOperationException("GUIStyle: " + Il2.LastError);
            Il2.Pin(style);
            byte wrap = 1;
            Il2.Invoke(Il2.Method(styleClass, "set_wordWrap", 1), style, (IntPtr)(&wrap));
            labelStyle = style;
        }
        int size = Math.Max(10, (int)(18 * scale));
        Il2.Invoke(Il2.Method(styleClass, "set_fontSize", 1), labelStyle, (IntPtr)(&size));
    }
}
