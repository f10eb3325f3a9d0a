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
using Il2CppInterop.Runtime.InteropTypes.Arrays;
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
		var messages = native;
		nint Stub(string name, int argc, out nint mi)
		{
			mi = Il2.Method(messages, "ISteamNetworkingMessages_" + name, argc);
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
		Steam.Send(Steam.ServerMessages, to, Protocol.Frame(type, payload), 3);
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
}
