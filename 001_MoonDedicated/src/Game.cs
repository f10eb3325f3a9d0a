/*
 * Holds handles to the game's IL2CPP classes, methods and fields and wraps them in typed calls for
 * the server. Lookups made through M and F add a label to Missing whenever the handle is zero or a
 * method has no code, so Missing lists what failed to resolve. PublishLobbyState and
 * ClearLobbyState write the lobby class's static fields directly, and AddMember and ResetMembers
 * rebuild the static member list. KLobby, F_Members, ListAdd and ListClear must be resolved before
 * any of these are used.
 */
namespace MoonDedicated;

internal static class Game
{
	public static nint Image, SteamworksImage, CoreImage;
	public static nint KSteam, KSession, KLobby, KMember, KCrew, KJoin, KNewHire, KWorld, KSaveSlots, KMenu, KIntro, KLoading;
	public static nint M_SteamInitialized, M_SetInitialized, M_SetSteamId, M_SetPersona, M_GetPersona;
	public static nint M_InMenu, M_InGame, M_Loading, M_SessionStartShift, M_Load, M_QuitGame, M_InLobby, M_IsHost, M_Busy, M_ShiftStarted;
	public static nint M_SetSlot, M_Dismiss, M_NewHireActive, M_CrewInstance, M_BeginJoin, M_JoinCtor, M_SaveProgress;
	public static nint F_CrewBound, F_GameScene, F_WorldProgress, F_WorldRegions, F_Members, F_MemberId, F_MemberName, F_MemberLook, F_MemberReady, F_MemberHost, F_MemberLocal;
	public static nint ListClear, ListAdd;
	public static nint F_LobbyChanged;
	public static readonly List<string> Missing = [];
	public static string RunningVersion = "";
	public static nint C(string name) => Il2.Class(Image, "MoonCleaners", name);
	/// <summary>
	/// Reads Application.version and accepts only an exact match. Any other value, including an
	/// empty string, is logged and returns false.
	/// </summary>
	public static bool CheckVersion()
	{
		var app = Il2.Class(Il2.Image("UnityEngine.CoreModule.dll"), "UnityEngine", "Application");
		RunningVersion = Il2.ReadString(Il2.Invoke(Il2.Method(app, "get_version", 0), 0, []));
		if (RunningVersion == Cfg.GameVersion) return true;
		Log.Error($"Unsupported running game version '{RunningVersion}'; this plugin requires {Cfg.GameVersion}. No hooks were installed.");
		return false;
	}
	/// <summary>
	/// The handle is returned even when missing, so callers see zero or a method without code
	/// rather than an exception.
	/// </summary>
	private static nint M(nint k, string name, int argc, string label)
	{
		var entry = Il2.Method(k, name, argc);
		if (entry == 0 || Il2.Code(entry) == 0) Missing.Add(label);
		return entry;
	}
	private static nint F(nint k, string name, string label)
	{
		var value = Il2.Field(k, name);
		if (value == 0) Missing.Add(label);
		return value;
	}
	private static nint K(string name)
	{
		var klass = C(name);
		if (klass == 0) Missing.Add(name);
		return klass;
	}
	/// <summary>
	/// Looks up every class, method and field the hooks and wrappers use. Everything is tried, so
	/// Missing names all that failed; the result is false when anything is missing.
	/// </summary>
	public static bool Resolve()
	{
		Missing.Clear();
		Image = Il2.Image("Assembly-CSharp.dll");
		SteamworksImage = Il2.Image("com.rlabrecque.steamworks.net.dll");
		CoreImage = Il2.Image("UnityEngine.CoreModule.dll");
		if (Image == 0) Missing.Add("Assembly-CSharp.dll");
		if (SteamworksImage == 0) Missing.Add("com.rlabrecque.steamworks.net.dll");
		if (CoreImage == 0) Missing.Add("UnityEngine.CoreModule.dll");
		KSteam = K("MoonSteam"); KSession = K("MoonSession"); KLobby = K("MoonLobby"); KCrew = K("MoonCrew");
		KJoin = K("MoonJoin"); KNewHire = K("MoonNewHire"); KWorld = K("MoonWorld"); KSaveSlots = K("MoonSaveSlots");
		KMenu = K("MoonMainMenu"); KIntro = K("MoonIntro"); KLoading = K("MoonLoading");
		KMember = Il2.Nested(KLobby, "Member");
		if (KMember == 0) Missing.Add("MoonLobby.Member");
		M_SteamInitialized = M(KSteam, "get_Initialized", 0, "MoonSteam.Initialized");
		M_SetInitialized = M(KSteam, "set_Initialized", 1, "MoonSteam.Initialized setter");
		M_SetSteamId = M(KSteam, "set_SteamId", 1, "MoonSteam.SteamId setter");
		M_SetPersona = M(KSteam, "set_PersonaName", 1, "MoonSteam.PersonaName setter");
		M_GetPersona = M(KSteam, "get_PersonaName", 0, "MoonSteam.PersonaName");
		M_InMenu = M(KSession, "get_InMenu", 0, "MoonSession.InMenu");
		M_InGame = M(KSession, "get_InGame", 0, "MoonSession.InGame");
		M_Loading = M(KLoading, "get_IsLoading", 0, "MoonLoading.IsLoading");
		M_SessionStartShift = M(KSession, "StartShift", 0, "MoonSession.StartShift");
		M_Load = M(KSession, "LoadSelectedSlot", 0, "MoonSession.LoadSelectedSlot");
		M_QuitGame = M(KSession, "QuitGame", 0, "MoonSession.QuitGame");
		M_InLobby = M(KLobby, "get_InLobby", 0, "MoonLobby.InLobby");
		M_IsHost = M(KLobby, "get_IsHost", 0, "MoonLobby.IsHost");
		M_Busy = M(KLobby, "get_Busy", 0, "MoonLobby.Busy");
		M_ShiftStarted = M(KLobby, "get_ShiftStarted", 0, "MoonLobby.ShiftStarted");
		M_SetSlot = M(KSaveSlots, "set_Selected", 1, "MoonSaveSlots.Selected setter");
		M_Dismiss = M(KNewHire, "Dismiss", 0, "MoonNewHire.Dismiss");
		M_NewHireActive = M(KNewHire, "get_Active", 0, "MoonNewHire.Active");
		M_CrewInstance = M(KCrew, "get_Instance", 0, "MoonCrew.Instance");
		M_BeginJoin = M(KJoin, "Begin", 0, "MoonJoin.Begin");
		M_JoinCtor = M(KJoin, ".ctor", 1, "MoonJoin constructor");
		M_SaveProgress = M(KWorld, "SaveProgress", 0, "MoonWorld.SaveProgress");
		F_CrewBound = F(KCrew, "bound", "MoonCrew.bound");
		F_GameScene = F(KSession, "gameScene", "MoonSession.gameScene");
		F_WorldProgress = F(KWorld, "progress", "MoonWorld.progress");
		F_WorldRegions = F(KWorld, "regions", "MoonWorld.regions");
		F_Members = F(KLobby, "members", "MoonLobby.members");
		F_MemberId = F(KMember, "id", "Member.id");
		F_MemberName = F(KMember, "name", "Member.name");
		F_MemberLook = F(KMember, "look", "Member.look");
		F_MemberReady = F(KMember, "ready", "Member.ready");
		F_MemberHost = F(KMember, "host", "Member.host");
		F_MemberLocal = F(KMember, "local", "Member.local");
		// The member list's own class gives Add and Clear, so the list must exist by now.
		var list = Il2.ClassOf(F_Members == 0 ? 0 : Il2.GetStaticRef(F_Members));
		ListAdd = M(list, "Add", 1, "MoonLobby.members.Add");
		ListClear = M(list, "Clear", 0, "MoonLobby.members.Clear");
		F_LobbyChanged = F(KLobby, "LobbyChanged", "MoonLobby.LobbyChanged");
		if (Missing.Count > 0) return false;
		Log.Info("game classes resolved");
		return true;
	}

	/// <summary>
	/// Writes each resolved game class, and its nested classes, with its methods (return and
	/// parameter types, attribute flags) and fields (type, offset, flags).
	/// </summary>
	public static void DumpClasses(string path)
	{
		var text = new System.Text.StringBuilder();
		void Dump(nint klass, string indent)
		{
			text.Append(indent).Append("class ").AppendLine(Il2.ClassName(klass));
			foreach (var m in Il2.Methods(klass))
			{
				var parameters = Enumerable.Range(0, Il2.ParamCount(m)).Select(i => Il2.ParamType(m, i));
				text.Append(indent).Append("  method ").Append(Il2.ReturnType(m)).Append(' ').Append(Il2.MethodName(m))
					.Append('(').Append(string.Join(", ", parameters)).Append(") flags 0x").AppendLine(Il2.Flags(m).ToString("x"));
			}
			foreach (var f in Il2.Fields(klass))
				text.Append(indent).Append("  field ").Append(Il2.FieldType(f)).Append(' ').Append(Il2.FieldName(f))
					.Append(" offset ").Append(Il2.FieldOffset(f)).Append(" flags 0x").AppendLine(Il2.FieldFlags(f).ToString("x"));
			foreach (var nested in Il2.NestedTypes(klass)) Dump(nested, indent + "  ");
		}
		foreach (var klass in new[] { KSteam, KSession, KLobby, KCrew, KJoin, KNewHire, KWorld, KSaveSlots, KMenu, KIntro, KLoading }.Where(k => k != 0))
			Dump(klass, "");
		File.WriteAllText(path, text.ToString());
		Log.Info("class dump written to " + path);
	}
	public static bool SteamReady() => Il2.CallBool(M_SteamInitialized, 0);
	public static bool InMenu() => Il2.CallBool(M_InMenu, 0);
	public static bool InGame() => Il2.CallBool(M_InGame, 0);
	public static bool Loading() => Il2.CallBool(M_Loading, 0);
	public static bool NewHireActive() => Il2.CallBool(M_NewHireActive, 0);
	private static void Static(string field, nint value) => Il2.SetStaticRef(Il2.Field(KLobby, field), value);
	private static void StaticBool(string field, bool v) => Il2.SetStatic(Il2.Field(KLobby, field), (byte)(v ? 1 : 0));
	private static void StaticU64(string field, ulong v) => Il2.SetStatic(Il2.Field(KLobby, field), v);

	/// <summary>
	/// Builds a member with an empty look and ready set, marking host and local by comparing id
	/// with host and self. The server passes serverId for both, so only its own entry is host and
	/// local. Nothing is added if allocation returns zero.
	/// </summary>
	public static void AddMember(ulong id, string name, ulong host, ulong self)
	{
		var member = Il2.New(KMember);
		if (member == 0) return;
		Il2.SetField(member, F_MemberId, id);
		Il2.SetRef(member, F_MemberName, Il2.NewString(name));
		Il2.SetRef(member, F_MemberLook, Il2.NewString(""));
		Il2.SetField(member, F_MemberReady, (byte)1);
		Il2.SetField(member, F_MemberHost, (byte)(id == host ? 1 : 0));
		Il2.SetField(member, F_MemberLocal, (byte)(id == self ? 1 : 0));
		Il2.Invoke(ListAdd, Il2.GetStaticRef(F_Members), member);
	}

	/// <summary>
	/// Invokes the static lobby-changed delegate with no arguments. It is skipped when the field
	/// was not resolved or holds no delegate.
	/// </summary>
	public static void RaiseLobbyChanged()
	{
		if (F_LobbyChanged == 0) return;
		var delegateValue = Il2.GetStaticRef(F_LobbyChanged);
		if (delegateValue == 0) return;
		Il2.Invoke(Il2.Method(Il2.ClassOf(delegateValue), "Invoke", 0), delegateValue, []);
	}

	public static void ResetMembers() => Il2.Invoke(ListClear, Il2.GetStaticRef(F_Members), []);

	/// <summary>
	/// Each call replaces the crew name and status strings, marks the shift started and not busy,
	/// and points both lobby and HostId at host.
	/// </summary>
	public static void PublishLobbyState(ulong host, bool isHost, string crewName)
	{
		StaticU64("lobby", host);
		StaticU64("<HostId>k__BackingField", host);
		StaticBool("<IsHost>k__BackingField", isHost);
		StaticBool("<ShiftStarted>k__BackingField", true);
		StaticBool("<Busy>k__BackingField", false);
		Il2.SetStatic(Il2.Field(KLobby, "<CurrentPrivacy>k__BackingField"), 2);
		Static("<CrewName>k__BackingField", Il2.NewString(crewName));
		Static("<Status>k__BackingField", Il2.NewString(""));
		StaticBool("<StatusIsError>k__BackingField", false);
	}

	/// <summary>
	/// Clears membership, host ids and flags; crew name, privacy and status keep their last
	/// published values.
	/// </summary>
	public static void ClearLobbyState()
	{
		ResetMembers();
		StaticU64("lobby", 0);
		StaticU64("<HostId>k__BackingField", 0);
		StaticBool("<IsHost>k__BackingField", false);
		StaticBool("<ShiftStarted>k__BackingField", false);
	}

	/// <summary>
	/// Calls one of the Steamworks interface accessors compiled into the game, such as
	/// SteamAPI_SteamUser_v023, and returns the interface pointer.
	/// </summary>
	public static nint SteamInterface(string accessor)
		=> Il2.Unbox<nint>(Il2.Invoke(Il2.Method(Il2.Class(SteamworksImage, "Steamworks", "NativeMethods"), accessor, 0)));
}
