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
		if (RunningVersion == "1.0.7") return true;
		Log.Error($"Unsupported running game version '{RunningVersion}'; this plugin requires 1.0.7. No hooks were installed.");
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
}
