/*
 * Runs the server loop from the game's update hook. Until started, StartServer is retried whenever
 * nextStart is reached. After that, messages are pumped every frame, and host flow, stop, save and
 * command-file handling run every 250 ms, with state written once a second. Hook replacements make
 * the game see a lobby hosted by serverId whose members are only authenticated peers. The peers
 * dictionary, keyed by player id, is the shared source for both roster messages and lobby
 * membership. Saves run as one task at a time; requests made while that task is outstanding only
 * set saveQueued.
 */
using System.Text.Json;
using Il2CppInterop.Runtime;
namespace MoonDedicated;

internal static partial class DedicatedServer
{
	private static bool started;
	private static bool backendReady;
	private static bool worldReady;
	private static bool shuttingDown;
	private static bool stopAfterSave;
	private static bool quitRequested;
	private static ulong serverId;
	private static long stopDeadline;
	private static bool finalSaveStarted;
	private static bool stopSyncFailed;
	private static int pipe;
	private static nuint worldHandle, saveTask;
	private static long nextStart, nextHost, nextRoster, nextState, nextAutosave, saveDeadline;
	private static long lastSaveMs, startedAt;
	private static bool saveFailed, directLoad, rosterPublished, snapshotRequested, saveTimedOut, saveQueued;
	private static readonly Dictionary<ulong, long> closingPeers = [];
	private static string phase = "starting", lastError = "";
	private static readonly Dictionary<ulong, Peer> peers = [];
	/// <summary>
	/// OnPlayerLeft sets these to 3 s and 25 s after a departure; both start at -1.
	/// </summary>
	private static long nextSave1 = -1, nextSave2 = -1, snapshotMs;
	private static string snapshotDir = "", snapshotError = "", snapshotRequestId = "";
	private static string saveDir = "";
	private static int startAttempts;
	private static ulong publishedHash;
	private static nint setFrameRate, setVsync;
	private static string[]? modList;
	private static long nextFpsApply;
	private static nint findWorld;
	private static D_BoolInt? origSigned;
	private static D_BoolObjObj? origShow;
	private static D_Inst0? origSteamDestroy;
	private static D_Inst0? origWorldUpdate;
	private static D_Inst0? origRobotUpdate;
	/// <summary>
	/// Raw entry points of the Steamworks messaging stubs, filled by ResolveStubs, which returns
	/// true only when all six are found.
	/// </summary>
	private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, uint, int, int, nint, int> stubSend;
	private static unsafe delegate* unmanaged[Cdecl]<nint, int, nint, int, nint, int> stubReceive;
	private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, byte> stubAccept;
	private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, byte> stubClose;
	private static unsafe delegate* unmanaged[Cdecl]<nint, nint, int, nint, byte> stubCloseChannel;
	private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, int> stubInfo;
	private static nint miSend, miReceive, miAccept, miClose, miCloseChannel, miInfo;

	/// <summary>
	/// Record for one remote player. Authed gates the roster, lobby membership and robot updates,
	/// and Heard is refreshed by every Ping.
	/// </summary>
	private sealed class Peer
	{
		public ulong Id;
		public bool Authed;
		public long Heard;
		public long Since;
		public string Name = "Crewmate";
		public List<ModInfo> Mods = [];
	}

	private struct ProbeVector(float x, float y, float z)
	{
		public float X = x;
		public float Y = y;
		public float Z = z;
	}
	public static bool Dedicated => Cfg.Role == Role.Server;

	/// <summary>
	/// Looks up each ISteamNetworkingMessages_ method by name and argument count, keeping both the
	/// method handle and its code pointer. If any code pointer is zero, it logs and returns false
	/// before any function pointer is assigned, so a partial set is never installed.
	/// </summary>
	private static unsafe bool ResolveStubs(nint native)
	{
		nint Stub(string name, int argc, out nint mi)
		{
			mi = Il2.Method(native, "ISteamNetworkingMessages_" + name, argc);
			return Il2.Code(mi);
		}
		var send = Stub("SendMessageToUser", 6, out miSend);
		var receive = Stub("ReceiveMessagesOnChannel", 4, out miReceive);
		var accept = Stub("AcceptSessionWithUser", 2, out miAccept);
		var close = Stub("CloseSessionWithUser", 2, out miClose);
		var closeChannel = Stub("CloseChannelWithUser", 3, out miCloseChannel);
		var info = Stub("GetSessionConnectionInfo", 4, out miInfo);
		if (send == 0 || receive == 0 || accept == 0 || close == 0 || closeChannel == 0 || info == 0)
		{
			Log.Error("Steamworks networking stubs not found");
			return false;
		}

		stubSend = (delegate* unmanaged[Cdecl]<nint, nint, nint, uint, int, int, nint, int>)send;
		stubReceive = (delegate* unmanaged[Cdecl]<nint, int, nint, int, nint, int>)receive;
		stubAccept = (delegate* unmanaged[Cdecl]<nint, nint, nint, byte>)accept;
		stubClose = (delegate* unmanaged[Cdecl]<nint, nint, nint, byte>)close;
		stubCloseChannel = (delegate* unmanaged[Cdecl]<nint, nint, int, nint, byte>)closeChannel;
		stubInfo = (delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, int>)info;
		return true;
	}

	/// <summary>
	/// Membership needs a ready backend, and then only the server itself or an authenticated peer
	/// qualifies; pending or unknown ids are refused.
	/// </summary>
	private static bool Member(ulong id) => backendReady && (id == serverId || (peers.TryGetValue(id, out var p) && p.Authed));

	/// <summary>
	/// Presence and host status both follow backendReady, and the lobby and server Steam ids both
	/// report serverId, so the game treats this process as host of its own lobby.
	/// </summary>
	private static byte LobbyPresent(nint mi) => (byte)(backendReady ? 1 : 0);
	private static byte LobbyHost(nint mi) => (byte)(backendReady ? 1 : 0);
	private static ulong LobbyId(nint mi) => serverId;
	private static ulong ServerSteamIdHook(nint mi) => serverId;
	private static byte IsMember(ulong id, nint mi) => (byte)(Member(id) ? 1 : 0);
	/// <summary>
	/// PublishMembers(false) rebuilds the member list only when the authenticated roster's hash has
	/// changed.
	/// </summary>
	private static void RefreshMembers(nint mi)
	{
		if (backendReady) PublishMembers(false);
	}
	private static void Noop(nint mi) { }
	private static void NoopCreate(int a, int b, nint mi) { }
	private static void NoopInt(int a, nint mi) { }
	private static void NoopBool(byte a, nint mi) { }
	private static nint NoAvatar(ulong id, nint mi) => 0;
	/// <summary>
	/// Shift starts asked for before the backend is ready are dropped.
	/// </summary>
	private static void StartShiftHook(nint mi)
	{
		if (!backendReady) return;
		Il2.Invoke(Game.M_SessionStartShift, 0, []);
	}
	private static void LeaveHook(nint mi) { }
	/// <summary>
	/// With PauseJoonasWhenEmpty set and no authenticated peer, the original update is not called
	/// at all until someone joins.
	/// </summary>
	private static void RobotUpdateHook(nint self, nint mi)
	{
		if (Cfg.PauseJoonasWhenEmpty && !peers.Values.Any(p => p.Authed)) return;
		origRobotUpdate?.Invoke(self, mi);
	}
	private static void StartSteamHook(nint self, nint mi) => StartServer();
	/// <summary>
	/// Shutdown runs before the original destroy, while the original objects still exist.
	/// </summary>
	private static void DestroyHook(nint self, nint mi)
	{
		Shutdown();
		origSteamDestroy?.Invoke(self, mi);
	}
	/// <summary>
	/// The configured slot always reports signed; other slots defer to the original, or return 0 if
	/// none was captured.
	/// </summary>
	private static byte SignedHook(int slot, nint mi)
	{
		if (slot == Cfg.Slot) return 1;
		return origSigned?.Invoke(slot, mi) ?? 0;
	}
	/// <summary>
	/// A zero prelude returns 0 without calling the original.
	/// </summary>
	private static byte ShowHook(nint scene, nint prelude, nint mi)
	{
		if (prelude == 0) return 0;
		return origShow?.Invoke(scene, prelude, mi) ?? 0;
	}

	/// <summary>
	/// Exceptions are logged and swallowed so they do not escape into the game's update; the next
	/// frame tries again.
	/// </summary>
	private static void UpdateHook(nint self, nint mi)
	{
		try { Tick(); }
		catch (Exception ex) { Log.Error("tick failed: " + ex); }
	}

	/// <summary>
	/// Pump runs every frame, but everything after it is throttled through nextHost. For example,
	/// at now=1000 with nextHost=1100 only Pump runs; at 1100, nextHost becomes 1350. Once
	/// shuttingDown is set, nothing runs.
	/// </summary>
	private static void Tick()
	{
		var now = Environment.TickCount64;
		if (shuttingDown) return;
		if (!started)
		{
			if (now >= nextStart) StartServer();
			return;
		}

		Pump(now);
		if (now < nextHost) return;
		nextHost = now + 250;
		LimitFrameRate();

		HostFlow(now);
		NativeSyncDiagnostics.Tick();
		StopTick(now);
		SaveTick(now);
		Commands(now);
		if (now >= nextState)
		{
			nextState = now + 1000;
			WriteState();
		}
	}

	/// <summary>
	/// An invalid allowlist refuses every id, even with allowlisting disabled. Otherwise a disabled
	/// allowlist admits any valid id.
	/// </summary>
	private static bool Allowed(ulong id) => Cfg.ValidPlayerId(id) && !Cfg.AllowlistInvalid && (!Cfg.AllowlistEnabled || Cfg.AllowedIds.Contains(id));

	private static void SendTo(ulong to, Msg type, byte[]? payload)
	{
		// Messages are silently dropped while no server messaging handle is open.
		if (Steam.ServerMessages == 0) return;
		Steam.Send(Steam.ServerMessages, to, Protocol.Frame(type, payload), Protocol.Channel);
	}

	/// <summary>
	/// All traffic is ignored before the backend is ready or while shutting down, and unlisted
	/// message types are ignored. peer is null for senders not yet in peers.
	/// </summary>
	private static void Consume(ulong from, Msg type, byte[] payload, long now)
	{
		if (!backendReady || shuttingDown) return;
		peers.TryGetValue(from, out var peer);
		switch (type)
		{
		case Msg.AuthRequest: OnAuthRequest(from, peer, payload, now); break;
		// A known peer is dropped and then the crew's DropMissing is invoked. If there is no crew
		// instance or the call fails, stopSyncFailed is set and the sender gets a Reject instead
		// of GoodbyeAck. Unknown senders get the ack directly.
		case Msg.Goodbye:
			if (peer is not null)
			{
				Drop(peer, Why.Generic, "Disconnected", true, true);
				var crew = Il2.Invoke(Game.M_CrewInstance, 0, []);
				if (crew == 0 || !Il2.TryInvoke(Il2.Method(Game.KCrew, "DropMissing", 0), crew, out _))
				{
					stopSyncFailed = true;
					Refuse(from, Why.Generic, "Vehicle handover could not be confirmed");
					break;
				}
			}
			SendTo(from, Msg.GoodbyeAck, null);
			break;
		// Every ping refreshes Heard, but only authenticated peers get a reply, which is WaitWorld
		// until the world is ready.
		case Msg.Ping:
			if (peer is not null)
			{
				peer.Heard = now;
				if (peer.Authed) SendRoster(from);
			}
			break;
		}
	}

	private static void Refuse(ulong to, Why code, string message, params string[] details) => SendTo(to, Msg.Reject, Protocol.Encode(new Reject { Code = code, Message = message, Details = [.. details] }));

	private static void OnRosterChanged()
	{
		BroadcastRoster();
		PublishRules();
	}

	/// <summary>
	/// Each departure reschedules both follow-up saves from the current time, so a later departure
	/// pushes earlier times back.
	/// </summary>
	private static void OnPlayerLeft()
	{
		var now = Environment.TickCount64;
		nextSave1 = now + 3000;
		nextSave2 = now + 25000;
	}

	/// <summary>
	/// Only authenticated peers are listed in Players; the server itself appears only as Server.
	/// </summary>
	private static Roster MakeRoster()
	{
		var roster = new Roster { Server = serverId, Name = Cfg.ServerName, Motd = Cfg.Motd };
		foreach (var peer in peers.Values.Where(p => p.Authed)) roster.Players.Add(new(peer.Id, peer.Name));
		return roster;
	}

	private static void SendRoster(ulong to)
	{
		if (!backendReady) return;
		if (!worldReady) { SendTo(to, Msg.WaitWorld, null); return; }
		SendTo(to, Msg.Roster, Protocol.Encode(MakeRoster()));
	}

	private static void BroadcastRoster()
	{
		if (!backendReady) return;
		PublishMembers(false);
		foreach (var peer in peers.Values.Where(p => p.Authed)) SendRoster(peer.Id);
	}

	/// <summary>
	/// Builds an FNV-1a-style hash over serverId and each authenticated peer's id and name
	/// characters, ordered by id so dictionary order does not change it. If the hash is unchanged,
	/// not forced, and a roster was already published, only the static lobby fields are refreshed.
	/// Otherwise the member list is rebuilt with the server first, the hash is stored, and the
	/// lobby-changed event is raised.
	/// </summary>
	private static void PublishMembers(bool force)
	{
		if (!backendReady) return;
		var hash = 1469598103934665603UL ^ serverId;
		foreach (var p in peers.Values.Where(p => p.Authed).OrderBy(p => p.Id))
		{
			hash = (hash ^ p.Id) * 1099511628211UL;
			foreach (var c in p.Name) hash = (hash ^ c) * 1099511628211UL;
		}
		if (!force && rosterPublished && hash == publishedHash)
		{
			Game.PublishLobbyState(serverId, true, Cfg.ServerName);
			return;
		}
		Game.ResetMembers();
		Game.AddMember(serverId, Cfg.ServerName, serverId, serverId);
		foreach (var peer in peers.Values.Where(p => p.Authed)) Game.AddMember(peer.Id, peer.Name, serverId, serverId);
		publishedHash = hash;
		rosterPublished = true;
		Game.PublishLobbyState(serverId, true, Cfg.ServerName);
		Game.RaiseLobbyChanged();
	}

	private static string CleanName(string? name)
	{
		// Drops control characters and the Unicode line and paragraph separators, keeps at most 40
		// characters, then trims. For example, "  Bob\n" becomes "Bob", and an empty or all-space
		// name becomes "Crewmate".
		var s = new string((name ?? "").Where(c => !char.IsControl(c) && c != '\u2028' && c != '\u2029').Take(40).ToArray()).Trim();
		return s.Length == 0 ? "Crewmate" : s;
	}

	/// <summary>
	/// Handles every *.cmd file under RuntimeDir/commands in file-name order. Each file is read and
	/// deleted before its command runs; if reading or deleting fails, the file is skipped and is
	/// seen again next pass if it still exists. The first word, lowercased, is the command, and the
	/// trimmed rest is its argument.
	/// </summary>
	private static void Commands(long now)
	{
		var dir = Path.Combine(Cfg.RuntimeDir, "commands");
		if (!Directory.Exists(dir)) return;
		foreach (var file in Directory.GetFiles(dir, "*.cmd").OrderBy(x => x))
		{
			string text;
			try { text = File.ReadAllText(file).Trim(); File.Delete(file); } catch { continue; }
			var split = text.IndexOf(' ');
			var cmd = (split < 0 ? text : text[..split]).ToLowerInvariant();
			var arg = split < 0 ? "" : text[(split + 1)..].Trim();
			switch (cmd)
			{
			// Runs only when the environment variable is exactly "1".
			case "probe-clean":
				if (Environment.GetEnvironmentVariable("MOON_DS_ENABLE_NATIVE_PROBES") == "1") ProbeClean(arg);
				else Log.Warn("Native probes are disabled");
				break;
			case "save":
				if (!worldReady) Log.Warn("save ignored: the world is not ready yet");
				else { saveFailed = false; RequestSaveNow(); phase = "saving"; }
				break;
			// Only one snapshot may be pending at a time. A new request clears the id and outcome
			// fields first, so a refused request reports its own error. If saveFailed is set after
			// RequestSaveNow, the snapshot is abandoned with lastError.
			case "snapshot":
				if (snapshotRequested) { Log.Warn("snapshot already pending; request ignored"); break; }
				snapshotRequestId = arg;
				snapshotDir = "";
				snapshotError = "";
				if (!worldReady || stopAfterSave)
					snapshotError = "World is not ready for a snapshot";
				else
				{
					snapshotRequested = true;
					RequestSaveNow();
					if (saveFailed)
					{
						snapshotRequested = false;
						snapshotError = lastError;
					}
				}
				break;
			// Repeated stops are ignored. The first one sets a 20-second deadline and sends
			// PrepareStop to each authenticated peer.
			case "stop":
				if (!stopAfterSave)
				{
					stopAfterSave = true;
					phase = "stopping";
					stopDeadline = now + 20000;
					foreach (var p in peers.Values.Where(p => p.Authed)) SendTo(p.Id, Msg.PrepareStop, null);
				}
				break;
			case "kick":
				// Non-numeric ids and ids not in peers are ignored.
				if (ulong.TryParse(arg, out var id) && peers.TryGetValue(id, out var kicked)) Drop(kicked, Why.Kicked, "You were removed by the server", false, false);
				break;
			case "say":
				Log.Info("say: " + arg + " (in-game broadcast is not supported yet)");
				break;
			default:
				Log.Warn("unknown command: " + text);
				break;
			}
		}
	}

	/// <summary>
	/// The path is cached after the first success. While persistentDataPath is empty or throws,
	/// this returns "" and tries again on the next call. For example, root R and slot 2 give
	/// R/MoonSessions/slot-2.
	/// </summary>
	private static string SaveDir()
	{
		if (saveDir.Length > 0) return saveDir;
		try
		{
			var persistent = Il2.Invoke(Il2.Method(Il2.Class(Game.CoreImage, "UnityEngine", "Application"), "get_persistentDataPath", 0), 0, []);
			var root = Il2.ReadString(persistent);
			if (root.Length > 0)
				saveDir = Path.Combine(root, "MoonSessions", "slot-" + Cfg.Slot);
		}
		catch (Exception ex) { Log.Warn("persistentDataPath: " + ex.Message); }
		return saveDir;
	}

	/// <summary>
	/// Calls a parameterless getter by name on the task's own class and reads the result as a bool.
	/// </summary>
	private static bool TaskFlag(nint task, string name) => Il2.Bool(Il2.Invoke(Il2.Method(Il2.ClassOf(task), name, 0), task, []));

	/// <summary>
	/// Does nothing once quit is requested. While a save task is outstanding, the request only sets
	/// saveQueued, so at most one save task exists.
	/// </summary>
	private static void RequestSaveNow()
	{
		if (quitRequested) return;
		if (saveTask != 0) { saveQueued = true; return; }
		StartSave();
	}

	/// <summary>
	/// Returns true while the task exists and has not completed. Past saveDeadline, it records the
	/// failure once (saveTimedOut keeps this one-shot) and fails any pending snapshot, but it keeps
	/// waiting rather than abandoning the task.
	/// </summary>
	private static bool WaitForSave(bool completed, bool exists, long now)
	{
		if (completed || !exists) return false;
		if (now >= saveDeadline && !saveTimedOut)
		{
			saveTimedOut = true;
			saveFailed = true;
			lastError = "World save exceeded 90 seconds; waiting for the original task, no new saves will start";
			if (snapshotRequested) { snapshotRequested = false; snapshotError = lastError; }
			Log.Error(lastError);
		}
		// Do not start a second Task of the same type while the original is still unresolved.
		return true;
	}
	/// <summary>
	/// quitRequested is set first so RequestSaveNow refuses saves during shutdown. A sync or repair
	/// failure is folded into saveFailed, so the final phase becomes stopped-save-failed.
	/// </summary>
	private static void QuitNow()
	{
		quitRequested = true;
		saveFailed |= stopSyncFailed || CleaningSync.RepairFailed;
		if (stopSyncFailed) lastError = "Final save completed but client synchronization was unconfirmed";
		phase = saveFailed ? "stopped-save-failed" : "stopped";
		Shutdown();
		Il2.Invoke(Game.M_QuitGame, 0, []);
	}

	/// <summary>
	/// Loads Steam, finds the game's networking stubs and installs the headless hooks and every
	/// server hook. A failed hook logs and returns false; the caller's transaction rolls back.
	/// </summary>
	public static bool Install()
	{
		if (!Steam.Load()) return false;
		if (!ResolveStubs(Il2.Class(Game.SteamworksImage, "Steamworks", "NativeMethods"))) return false;
		try
		{
			Headless.Install();
			var lobby = Game.KLobby;
			Hooks.Method<D_Bool0>(lobby, "get_InLobby", 0, LobbyPresent);
			Hooks.Method<D_Bool0>(lobby, "get_IsHost", 0, LobbyHost);
			Hooks.Method<D_U64_0>(lobby, "get_LobbyId", 0, LobbyId);
			Hooks.Method<D_U64_0>(lobby, "get_HostId", 0, ServerSteamIdHook);
			foreach (var name in new[] { "IsMember", "InSteamLobby", "CanExchangeWith" }) Hooks.Method<D_BoolU64>(lobby, name, 1, IsMember);
			foreach (var name in new[] { "RefreshMembers", "RefreshMembersNow", "RefreshLobby" }) Hooks.Method<D_Static0>(lobby, name, 0, RefreshMembers);
			foreach (var name in new[] { "UpdatePresence", "ShareLook", "InviteFriends", "PublishRemovals" }) Hooks.Method<D_Static0>(lobby, name, 0, Noop);
			Hooks.Method<D_Static2Int>(lobby, "CreateLobby", 2, NoopCreate);
			Hooks.Method<D_Static1Int>(lobby, "SetPrivacy", 1, NoopInt);
			Hooks.Method<D_Static1Bool>(lobby, "SetJoinable", 1, NoopBool);
			Hooks.Method<D_RefU64>(lobby, "GetAvatar", 1, NoAvatar);
			Hooks.Method<D_Static0>(lobby, "StartShift", 0, StartShiftHook);
			Hooks.Method<D_Static0>(lobby, "Leave", 0, LeaveHook);
			origRobotUpdate = Hooks.Method<D_Inst0>(Game.C("MoonJoonas"), "Update", 0, RobotUpdateHook);
			Hooks.Method<D_Inst0>(Game.KSteam, "Start", 0, StartSteamHook);
			Hooks.Method<D_Inst0>(Game.KSteam, "Update", 0, UpdateHook);
			origSteamDestroy = Hooks.Method<D_Inst0>(Game.KSteam, "OnDestroy", 0, DestroyHook);
			origSigned = Hooks.Method<D_BoolInt>(Game.KSaveSlots, "IsSigned", 1, SignedHook);
			origShow = Hooks.Method<D_BoolObjObj>(Game.KNewHire, "Show", 2, ShowHook);
			// The world keeps updating; its first update hands the instance to HostFlow.
			origWorldUpdate = Hooks.Method<D_Inst0>(Game.KWorld, "Update", 0, (self, mi) =>
			{
				if (worldHandle == 0) worldHandle = Il2.Pin(self);
				origWorldUpdate!(self, mi);
			});
			// The game's own Steam networking-messages calls go to the game server's interface.
			var messages = Il2.Class(Game.SteamworksImage, "Steamworks", "SteamNetworkingMessages");
			unsafe
			{
				Hooks.Method<D_NetSend>(messages, "SendMessageToUser", 5, (identity, data, size, flags, channel, mi) => stubSend(Steam.ServerMessages, identity, data, size, flags, channel, miSend));
				Hooks.Method<D_NetReceive>(messages, "ReceiveMessagesOnChannel", 3, (channel, array, capacity, mi) => stubReceive(Steam.ServerMessages, channel, array, capacity, miReceive));
				Hooks.Method<D_NetIdentity>(messages, "AcceptSessionWithUser", 1, (identity, mi) => stubAccept(Steam.ServerMessages, identity, miAccept));
				Hooks.Method<D_NetIdentity>(messages, "CloseSessionWithUser", 1, (identity, mi) => stubClose(Steam.ServerMessages, identity, miClose));
				Hooks.Method<D_NetChannel>(messages, "CloseChannelWithUser", 2, (identity, channel, mi) => stubCloseChannel(Steam.ServerMessages, identity, channel, miCloseChannel));
				Hooks.Method<D_NetInfo>(messages, "GetSessionConnectionInfo", 3, (identity, details, status, mi) => stubInfo(Steam.ServerMessages, identity, details, status, miInfo));
			}
		}
		catch (Exception ex)
		{
			Log.Error("dedicated server hook failed: " + ex.Message);
			return false;
		}
		findWorld = Il2.Method(Game.KWorld, "get_Current", 0);
		setFrameRate = Il2.Method(Il2.Class(Game.CoreImage, "UnityEngine", "Application"), "set_targetFrameRate", 1);
		setVsync = Il2.Method(Il2.Class(Game.CoreImage, "UnityEngine", "QualitySettings"), "set_vSyncCount", 1);
		modList = Cfg.RequiredMods.Select(m => m.ToString()).ToArray();
		Log.Info("dedicated server hooks installed");
		return true;
	}

	/// <summary>
	/// Starts the Steam game server on the configured ports and logs it on anonymously. A failed
	/// init is retried every 5 s, and the third failure stops the process with exit code 1.
	/// </summary>
	private static unsafe void StartServer()
	{
		if (started || shuttingDown) return;
		var now = Environment.TickCount64;
		startAttempts++;
		nextStart = now + 5000;
		byte ok;
		using (var version = new CStr(Cfg.GameVersion)) ok = Steam.GameServerInit(0, 0, (ushort)Cfg.GamePort, (ushort)Cfg.QueryPort, 3, version.P);
		if (ok == 0)
		{
			lastError = "Steam game server failed to initialize on ports " + Cfg.GamePort + "/" + Cfg.QueryPort + " (attempt " + startAttempts + ")";
			phase = "steam-retry";
			Log.Error(lastError);
			WriteState();
			if (startAttempts < 3) return;
			phase = "failed";
			WriteState();
			Log.Error("Dedicated startup aborted: Steam game server could not start");
			Environment.Exit(1);
		}
		Steam.Server = Game.SteamInterface("SteamAPI_SteamGameServer_v015");
		Steam.ServerMessages = Game.SteamInterface("SteamAPI_SteamGameServerNetworkingMessages_SteamAPI_v002");
		Steam.ServerSockets = Game.SteamInterface("SteamAPI_SteamGameServerNetworkingSockets_SteamAPI_v012");
		Steam.Utils = Game.SteamInterface("SteamAPI_SteamNetworkingUtils_SteamAPI_v004");
		pipe = Steam.GameServerPipe();
		Steam.DispatchInit();
		void Text(delegate* unmanaged[Cdecl]<IntPtr, byte*, void> setter, string value) { using var text = new CStr(value); setter(Steam.Server, text.P); }
		Text(Steam.SetProduct, Steam.AppId.ToString());
		Text(Steam.SetGameDescription, "Moon Sweepers");
		Text(Steam.SetModDir, "moonsweepers");
		Text(Steam.SetServerName, Cfg.ServerName);
		Text(Steam.SetMapName, "slot-" + Cfg.Slot);
		Text(Steam.SetGameTags, "moon-ds,protocol" + Cfg.Protocol);
		Text(Steam.SetGameData, "v" + Cfg.GameVersion);
		Steam.SetDedicated(Steam.Server, 1);
		Steam.SetMaxPlayers(Steam.Server, Cfg.MaxPlayers);
		Steam.SetBotPlayers(Steam.Server, 0);
		Steam.SetPasswordProtected(Steam.Server, (byte)(Cfg.PasswordEnabled ? 1 : 0));
		Steam.SetAdvertise(Steam.Server, (byte)(Cfg.ListInSteam ? 1 : 0));
		Steam.LogOnAnonymous(Steam.Server);
		Steam.InitAuthentication(Steam.ServerSockets);
		Steam.InitRelayNetworkAccess(Steam.Utils);
		started = true;
		startedAt = now;
		nextAutosave = now + Cfg.AutosaveMinutes * 60_000L;
		phase = "logging-on";
		Log.Info("Steam game server started on game port " + Cfg.GamePort + ", query port " + Cfg.QueryPort);
	}

	/// <summary>
	/// Ends every auth session and stops the Steam game server; runs once.
	/// </summary>
	private static void Shutdown()
	{
		if (shuttingDown) return;
		shuttingDown = true;
		unsafe
		{
			if (started)
			{
				foreach (var id in peers.Keys) Steam.EndAuthSession(Steam.Server, id);
				Steam.GameServerShutdown();
			}
		}
		peers.Clear();
		backendReady = false;
		Il2.Unpin(worldHandle);
		worldHandle = 0;
		WriteState();
		Log.Info("dedicated server shut down (" + phase + ")");
	}

	/// <summary>
	/// Dispatches Steam callbacks, reads protocol messages from the server interface, closes the
	/// sessions of departed peers and drops peers silent for longer than the session timeout.
	/// </summary>
	private static unsafe void Pump(long now)
	{
		Steam.DispatchRunFrame(pipe);
		var message = stackalloc byte[24];
		while (Steam.DispatchNext(pipe, message) != 0)
		{
			try
			{
				if (*(int*)(message + 4) == 143)
				{
					var param = *(byte**)(message + 8);
					OnAuthValidated(*(ulong*)param, *(int*)(param + 8), now);
				}
			}
			finally { Steam.DispatchFree(pipe); }
		}
		if (!backendReady)
		{
			if (Steam.LoggedOn(Steam.Server) == 0) return;
			serverId = Steam.ServerSteamId(Steam.Server);
			backendReady = true;
			byte initialized = 1;
			ulong id = serverId;
			Il2.Invoke(Game.M_SetInitialized, 0, (nint)(&initialized));
			Il2.Invoke(Game.M_SetSteamId, 0, (nint)(&id));
			Il2.Invoke(Game.M_SetPersona, 0, Il2.NewString(Cfg.ServerName));
			PublishRules();
			PublishMembers(true);
			phase = "loading-world";
			Log.Info("Steam game server logged on as " + serverId);
		}
		var received = stackalloc IntPtr[32];
		int count;
		while ((count = Steam.MsgReceive(Steam.ServerMessages, Protocol.Channel, received, 32)) > 0)
		{
			for (var i = 0; i < count; i++)
			{
				var m = received[i];
				try
				{
					var from = Steam.IdentityToSteamId((byte*)m + 16);
					if (Protocol.TryParse(*(byte**)m, *(int*)(m + 8), out var type, out var payload)) Consume(from, type, payload!, now);
				}
				finally { Steam.MessageRelease(m); }
			}
		}
		foreach (var closing in closingPeers.Where(c => now >= c.Value).ToList())
		{
			closingPeers.Remove(closing.Key);
			Steam.Close(Steam.ServerMessages, closing.Key);
		}
		foreach (var silent in peers.Values.Where(p => now - p.Heard > Cfg.SessionTimeoutSeconds * 1000L).ToList())
			Drop(silent, Why.Generic, "Timed out: the server heard nothing for " + Cfg.SessionTimeoutSeconds + " seconds", false, false);
	}

	/// <summary>
	/// Runs every admission check that needs no Steam answer, in order, and refuses the first that
	/// fails; a passing request begins the Steam auth session and waits for its validation.
	/// </summary>
	private static unsafe void OnAuthRequest(ulong from, Peer? peer, byte[] payload, long now)
	{
		if (peer is not null)
		{
			// A repeated request from a known peer is answered, never restarted.
			peer.Heard = now;
			if (peer.Authed) SendRoster(from);
			return;
		}
		AuthRequest request;
		try { request = Protocol.DecodeAuth(payload); }
		catch (Exception ex) { Refuse(from, Why.Generic, "Malformed login request: " + ex.Message); return; }
		if (!Allowed(from)) { Refuse(from, Why.NotAllowed, "This server only admits allowlisted Steam accounts"); return; }
		if (peers.Values.Count(p => p.Authed) >= Cfg.MaxPlayers) { Refuse(from, Why.Full, "The server is full (" + Cfg.MaxPlayers + " players)"); return; }
		if (request.GameVersion != Cfg.GameVersion) { Refuse(from, Why.Version, "The server runs game version " + Cfg.GameVersion + "; you have " + request.GameVersion); return; }
		if (Cfg.PasswordEnabled && !Protocol.SameSecret(request.Password, Cfg.Password)) { Refuse(from, Why.Password, "Wrong server password"); return; }
		var problems = Mods.Check(request.Mods);
		if (problems.Count > 0) { Refuse(from, Why.Mods, "Your mods do not match this server", [.. problems]); return; }
		int result;
		fixed (byte* ticket = request.Ticket) result = Steam.BeginAuthSession(Steam.Server, ticket, request.Ticket.Length, from);
		if (result != 0) { Refuse(from, Why.SteamAuth, "Steam rejected the authentication ticket (" + result + ")"); return; }
		peers[from] = new Peer { Id = from, Heard = now, Since = now, Name = CleanName(request.Name), Mods = request.Mods };
		Log.Info("auth session begun for " + from);
	}

	/// <summary>
	/// Steam's validation answer for a pending peer: a failed validation or a missing licence
	/// refuses it; otherwise the peer is admitted.
	/// </summary>
	private static unsafe void OnAuthValidated(ulong id, int response, long now)
	{
		if (!peers.TryGetValue(id, out var peer) || peer.Authed) return;
		if (response != 0) { Drop(peer, Why.SteamAuth, "Steam could not validate your session (" + response + ")", false, false); return; }
		if (Steam.UserHasLicense(Steam.Server, id, Steam.AppId) != 0) { Drop(peer, Why.NoLicense, "This Steam account does not own the game", false, false); return; }
		Admit(peer, now);
	}

	/// <summary>
	/// Admits a peer that passed every check, the licence included: sends it the roster (or
	/// WaitWorld) and republishes members and rules.
	/// </summary>
	private static unsafe void Admit(Peer peer, long now)
	{
		peer.Authed = true;
		peer.Heard = now;
		if (Steam.UpdateUserData != null)
		{
			using var name = new CStr(peer.Name);
			Steam.UpdateUserData(Steam.Server, peer.Id, name.P, 0);
		}
		Log.Info("player admitted: " + peer.Name + " (" + peer.Id + ")");
		OnRosterChanged();
	}

	/// <summary>
	/// Removes a peer and ends its auth session. Unless quiet, it is sent a Reject with the reason;
	/// a graceful drop keeps the session open for 2 s so a last reply still arrives. An admitted
	/// peer's departure republishes the roster and schedules the follow-up saves.
	/// </summary>
	private static unsafe void Drop(Peer peer, Why code, string message, bool quiet, bool graceful)
	{
		peers.Remove(peer.Id);
		Steam.EndAuthSession(Steam.Server, peer.Id);
		if (!quiet) Refuse(peer.Id, code, message);
		if (graceful) closingPeers[peer.Id] = Environment.TickCount64 + 2000;
		else Steam.Close(Steam.ServerMessages, peer.Id);
		Log.Info("player dropped: " + peer.Name + " (" + peer.Id + "): " + message);
		if (!peer.Authed) return;
		OnPlayerLeft();
		OnRosterChanged();
	}

	/// <summary>
	/// Loads the configured slot from the menu once, dismisses the new-hire screen, and marks the
	/// world ready when the game is in it; a world that unloads is reported.
	/// </summary>
	private static unsafe void HostFlow(long now)
	{
		if (!backendReady || stopAfterSave) return;
		if (worldReady)
		{
			if (Game.InGame()) return;
			worldReady = false;
			lastError = "The world was unloaded";
			phase = "world-lost";
			Log.Error(lastError);
			return;
		}
		if (Game.NewHireActive()) { Il2.Invoke(Game.M_Dismiss); return; }
		if (Game.Loading()) return;
		if (Game.InGame())
		{
			if (worldHandle == 0 && findWorld != 0)
			{
				var world = Il2.Invoke(findWorld);
				if (world != 0) worldHandle = Il2.Pin(world);
			}
			if (worldHandle == 0) return;
			worldReady = true;
			phase = "running";
			nextAutosave = now + Cfg.AutosaveMinutes * 60_000L;
			Log.Info("world of slot " + Cfg.Slot + " is running at " + SaveDir());
			BroadcastRoster();
			return;
		}
		if (directLoad || !Game.InMenu()) return;
		directLoad = true;
		int slot = Cfg.Slot;
		Il2.Invoke(Game.M_SetSlot, 0, (nint)(&slot));
		if (Il2.TryInvoke(Game.M_Load, 0, out _)) { phase = "loading-world"; Log.Info("loading slot " + slot); }
		else { phase = "load-failed"; lastError = "Slot " + slot + " could not be loaded: " + Il2.LastError; Log.Error(lastError); }
	}

	/// <summary>
	/// After a stop, waits up to the 20 s deadline for admitted players to leave, starts the final
	/// save and quits once no save is outstanding.
	/// </summary>
	private static void StopTick(long now)
	{
		if (!stopAfterSave || quitRequested) return;
		if (!finalSaveStarted)
		{
			if (peers.Values.Any(p => p.Authed) && now < stopDeadline) return;
			finalSaveStarted = true;
			if (worldReady) { saveFailed = false; RequestSaveNow(); }
			return;
		}
		if ((saveTask != 0 || saveQueued) && !saveTimedOut) return;
		Log.Info("stopping after the final save");
		QuitNow();
	}

	/// <summary>
	/// Follows the outstanding save task, then starts the queued, periodic and post-departure
	/// saves when they are due.
	/// </summary>
	private static void SaveTick(long now)
	{
		if (saveTask != 0)
		{
			var task = Il2.Target(saveTask);
			if (WaitForSave(task != 0 && TaskFlag(task, "get_IsCompleted"), task != 0, now)) return;
			bool faulted = task != 0 && TaskFlag(task, "get_IsFaulted");
			Il2.Unpin(saveTask);
			saveTask = 0;
			if (faulted || saveTimedOut)
			{
				saveFailed = true;
				if (faulted) lastError = "World save failed";
				if (snapshotRequested) { snapshotRequested = false; snapshotError = lastError; }
				Log.Error(lastError);
			}
			else
			{
				lastSaveMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				Log.Info("world saved");
				if (snapshotRequested) TakeSnapshot();
			}
			saveTimedOut = false;
			if (phase == "saving") phase = "running";
			if (saveQueued) { saveQueued = false; RequestSaveNow(); }
			return;
		}
		if (!worldReady || stopAfterSave) return;
		bool due = false;
		if (Cfg.AutosaveMinutes > 0 && now >= nextAutosave) { nextAutosave = now + Cfg.AutosaveMinutes * 60_000L; due = true; }
		if (nextSave1 >= 0 && now >= nextSave1) { nextSave1 = -1; due = true; }
		if (nextSave2 >= 0 && now >= nextSave2) { nextSave2 = -1; due = true; }
		if (due) RequestSaveNow();
	}

	private static void TakeSnapshot()
	{
		snapshotRequested = false;
		var watch = System.Diagnostics.Stopwatch.StartNew();
		try { snapshotDir = SaveSnapshot.Create(SaveDir(), Cfg.RuntimeDir); Log.Info("snapshot " + snapshotRequestId + " written to " + snapshotDir); }
		catch (Exception ex) { snapshotError = ex.Message; Log.Error("snapshot failed: " + ex.Message); }
		snapshotMs = watch.ElapsedMilliseconds;
	}

	/// <summary>
	/// Asks the world to save and keeps its task pinned; a world that can't start a save sets
	/// saveFailed and lastError.
	/// </summary>
	private static void StartSave()
	{
		var world = Il2.Target(worldHandle);
		if (world == 0 || !Il2.TryInvoke(Game.M_SaveProgress, world, out var task) || task == 0)
		{
			saveFailed = true;
			lastError = "World save could not start" + (world == 0 ? ": no world" : ": " + Il2.LastError);
			Log.Error(lastError);
			return;
		}
		saveTask = Il2.Pin(task);
		saveDeadline = Environment.TickCount64 + 90_000;
		Log.Info("world save started");
	}

	/// <summary>
	/// Rewrites runtime/state.json through a temporary file, so readers never see half of it.
	/// </summary>
	private static void WriteState()
	{
		try
		{
			var state = new
			{
				instance_id = Cfg.InstanceId,
				phase,
				pid = Environment.ProcessId,
				uptime_s = started ? (Environment.TickCount64 - startedAt) / 1000 : 0,
				server_name = Cfg.ServerName,
				steam_id = serverId.ToString(),
				logged_on = backendReady,
				world_ready = worldReady,
				game_port = Cfg.GamePort,
				query_port = Cfg.QueryPort,
				max_players = Cfg.MaxPlayers,
				players = peers.Values.Where(p => p.Authed).Select(p => new { steam_id = p.Id.ToString(), name = p.Name, since_s = (Environment.TickCount64 - p.Since) / 1000 }).ToArray(),
				pending_players = peers.Values.Count(p => !p.Authed),
				save = new { dir = saveDir, last_unix_ms = lastSaveMs, pending = saveTask != 0, queued = saveQueued, failed = saveFailed, timed_out = saveTimedOut },
				snapshot = new { request_id = snapshotRequestId, pending = snapshotRequested, dir = snapshotDir, error = snapshotError, ms = snapshotMs },
				errors = new { last = lastError, steam_start_attempts = startAttempts, repair_failed = CleaningSync.RepairFailed, stop_sync_failed = stopSyncFailed },
			};
			var path = Path.Combine(Cfg.RuntimeDir, "state.json");
			File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
			File.Move(path + ".tmp", path, true);
		}
		catch (Exception ex) { Log.Warn("state.json: " + ex.Message); }
	}

	/// <summary>
	/// Publishes the rules that the browser reads (required mods and policy) with the version,
	/// protocol and player names.
	/// </summary>
	private static unsafe void PublishRules()
	{
		if (!started) return;
		void Rule(string key, string value)
		{
			using CStr k = new(key), v = new(value);
			Steam.SetKeyValue(Steam.Server, k.P, v.P);
		}
		Steam.ClearKeyValues(Steam.Server);
		Rule("moon_mods", string.Join(",", modList ?? []));
		Rule("moon_policy", Cfg.Policy.ToString().ToLowerInvariant());
		Rule("moon_version", Cfg.GameVersion);
		Rule("moon_protocol", Cfg.Protocol.ToString());
		Rule("moon_players", string.Join(",", peers.Values.Where(p => p.Authed).Select(p => p.Name)));
		Steam.SetPasswordProtected(Steam.Server, (byte)(Cfg.PasswordEnabled ? 1 : 0));
	}

	/// <summary>
	/// Holds the frame rate at MOON_SERVER_FPS with vsync off, reapplied every 5 s in case the game
	/// changes it.
	/// </summary>
	private static unsafe void LimitFrameRate()
	{
		var now = Environment.TickCount64;
		if (now < nextFpsApply) return;
		nextFpsApply = now + 5000;
		int vsync = 0, fps = Cfg.ServerFps;
		Il2.Invoke(setVsync, 0, (nint)(&vsync));
		Il2.Invoke(setFrameRate, 0, (nint)(&fps));
	}

	/// <summary>
	/// Operator probe: "X Y Z [RADIUS]" polishes the world's dust chunk around that point through
	/// the game's own PolishDust and logs its answer.
	/// </summary>
	private static unsafe void ProbeClean(string arg)
	{
		var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var numbers = parts.Select(p => float.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
		var world = Il2.Target(worldHandle);
		if (numbers.Length < 3 || numbers.Any(float.IsNaN) || world == 0) { Log.Warn("probe-clean needs a running world and X Y Z [RADIUS]"); return; }
		var center = new ProbeVector(numbers[0], numbers[1], numbers[2]);
		float radius = numbers.Length > 3 ? numbers[3] : 1f;
		var chunk = Il2.GetRef(world, Il2.Field(Game.KWorld, "dustChunk"));
		bool ok = Il2.TryInvoke(Il2.Method(Game.KWorld, "PolishDust", 3), world, out var result, chunk, (nint)(&center), (nint)(&radius));
		Log.Info("probe-clean at (" + center.X + ", " + center.Y + ", " + center.Z + ") radius " + radius + ": " + (ok ? "result " + Il2.Int(result) : "failed: " + Il2.LastError));
	}
}
