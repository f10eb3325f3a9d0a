/*
 * Player side of the dedicated server. PollRequest reads connect.json while the menu is idle and
 * arms the join state. While active is set, the hooks from Install answer the game's lobby
 * questions from that state; otherwise they forward to the game's own code. The Steam Update hook
 * drives Tick every frame, NextCallbackHook watches for the auth ticket result, OnServerMessage
 * turns roster, reject and stop messages into state, and Publish copies the server's roster into
 * the game's member list. Leaving goes through RequestLeave and ends in FinishLeave, which calls
 * the original return-to-menu or quit.
 */
using System.Text.Json;
using static MoonDedicated.Il2;
using static MoonDedicated.Hooks;

/// <summary>
/// Player side: connect requests, the waiting screen, and pretending the
/// local Steam client is inside the right lobby.
/// </summary>
namespace MoonDedicated
{
    internal static partial class PlayerClient
    {
        /// <summary>
        /// The last join outcome shown to the user, set by Result and cleared by ClearNotice.
        /// </summary>
        public static string LastNotice { get; private set; } = "";
        /// <summary>
        /// The property names are lower case because System.Text.Json matches names
        /// case-sensitively by default, so they must equal the keys in connect.json.
        /// </summary>
        private sealed class Request
        {
            public string address { get; set; }
            public int query_port { get; set; }
            public string steam_id { get; set; }
            public string password { get; set; }
            public string name { get; set; }
            public long created_unix_ms { get; set; }
        }

        /// <summary>
        /// Set by a valid join request and kept until disconnect; every hook checks it first and
        /// otherwise leaves the game's behaviour unchanged.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Becomes true only once a roster from the chosen server lists this player; the
        /// lobby-membership and shift-started answers follow it.
        /// </summary>
        private static bool connected;
        private static bool joinStarted;   // the game began joining the server's world
        private static bool joinedWorld;
        private static bool interfaces;
        private static bool ticketReady;
        private static bool ticketFailed;
        private static bool modsWritten;
        private static bool rosterPublished;
        private static string password = "";
        private static ulong serverId;
        private static string serverName = "Dedicated server";
        private static string motd = "";
        private static ulong selfId;
        private static uint ticket;
        /// <summary>
        /// Holds the auth ticket bytes, which are zeroed once the server's roster confirms the
        /// join.
        /// </summary>
        private static readonly byte[] ticketBuf = new byte[2048];
        private static uint ticketSize;
        private static long ticketAt;
        private static long nextAuth;
        private static long nextPing;
        private static long lastHeard;
        private static long authStarted;
        internal static bool IsDedicated => active;
        private static string phase = "idle";
        private static long nextPoll;
        private static long requestStarted;
        private static ulong publishedHash;
        private static long joinDeadline;
        private static long nextDiagnostics;
        private static int tickCount;
        private static bool quitAfterDrain;
        private static bool executingLeave;
        private static bool goodbyeSent;
        private static bool goodbyeAck;
        private static bool leaveFailed;
        private static long leaveStarted;
        private static long leaveQuietSince;
        internal static bool Leaving { get; private set; }

        /// <summary>
        /// The last roster accepted from the server; Publish does nothing while it is null.
        /// </summary>
        private static Roster roster;
        /// <summary>
        /// Other players from the latest roster, excluding this player; IsMember checks the server
        /// id separately.
        /// </summary>
        private static readonly HashSet<ulong> others = new HashSet<ulong>();

        private static D_Static0 originalReturnToMenu;
        private static D_Static0 originalQuit;
        private static D_Inst0 origUpdate;
        private static D_Bool0 oInLobby;
        private static D_Bool0 oIsHost;
        private static D_Bool0 oShift;
        private static D_U64_0 oLobbyId;
        private static D_U64_0 oHostId;
        private static D_BoolU64 oIsMember;
        private static D_BoolU64 oInSteamLobby;
        private static D_BoolU64 oCanExchangeWith;
        private static D_Static0 oRefreshMembers;
        private static D_Static0 oRefreshMembersNow;
        private static D_Static0 oRefreshLobby;
        private static D_Static0 oPresence;
        private static D_Static0 oShare;
        private static D_Static0 oInvite;
        private static D_Static0 oPublishRemovals;
        private static D_Static0 oLeave;
        private static D_NextCallback oNext;

        // ---- hook ----

        public static bool Install()
        {
            // Without the Steam library nothing is hooked and false is returned, which Plugin
            // turns into a startup failure.
            if (!Steam.Load())
            {
                return false;
            }

            var kl = Game.KLobby;

            // During an active join the game sees itself in a lobby only once connected, is never
            // the host, and sees the server's Steam id as both lobby id and host id.
            oInLobby = Method<D_Bool0>(kl, "get_InLobby", 0,
                new D_Bool0((mi) => active ? (byte)(connected ? 1 : 0) : oInLobby(mi)));

            // Never claim ownership: the dedicated server is the authority.
            oIsHost = Method<D_Bool0>(kl, "get_IsHost", 0,
                new D_Bool0((mi) => active ? (byte)0 : oIsHost(mi)));
            oShift = Method<D_Bool0>(kl, "get_ShiftStarted", 0,
                new D_Bool0((mi) => active ? (byte)(connected ? 1 : 0) : oShift(mi)));

            oLobbyId = Method<D_U64_0>(kl, "get_LobbyId", 0,
                new D_U64_0((mi) => active ? serverId : oLobbyId(mi)));
            oHostId = Method<D_U64_0>(kl, "get_HostId", 0,
                new D_U64_0((mi) => active ? serverId : oHostId(mi)));
            // Membership, Steam-lobby presence and exchange permission all use the same IsMember
            // test, so only the server, this player and listed players pass.
            oIsMember = Method<D_BoolU64>(kl, "IsMember", 1,
                new D_BoolU64((id, mi) => active ? (byte)(IsMember(id) ? 1 : 0) : oIsMember(id, mi)));
            oInSteamLobby = Method<D_BoolU64>(kl, "InSteamLobby", 1,
                new D_BoolU64((id, mi) => active ? (byte)(IsMember(id) ? 1 : 0) : oInSteamLobby(id, mi)));
            oCanExchangeWith = Method<D_BoolU64>(kl, "CanExchangeWith", 1,
                new D_BoolU64((id, mi) => active ? (byte)(IsMember(id) ? 1 : 0) : oCanExchangeWith(id, mi)));

            // Client-driven roster refreshes are redirected to the dedicated
            // server's authoritative answer.
            oRefreshMembers = Method<D_Static0>(kl, "RefreshMembers", 0,
                new D_Static0((mi) => { if (active) { if (connected) { Publish(); } } else { oRefreshMembers(mi); } }));
            // Before the connection completes, refresh requests are swallowed instead of being
            // passed to the game.
            oRefreshMembersNow = Method<D_Static0>(kl, "RefreshMembersNow", 0,
                new D_Static0((mi) => { if (active) { if (connected) { Publish(); } } else { oRefreshMembersNow(mi); } }));
            oRefreshLobby = Method<D_Static0>(kl, "RefreshLobby", 0,
                new D_Static0((mi) => { if (active) { if (connected) { Publish(); } } else { oRefreshLobby(mi); } }));

            // Presence updates, look sharing, invites and removal publishing are suppressed
            // entirely while active and run normally otherwise.
            oPresence = Method<D_Static0>(kl, "UpdatePresence", 0,
                new D_Static0((mi) => { if (!active) { oPresence(mi); } }));

            oShare = Method<D_Static0>(kl, "ShareLook", 0,
                new D_Static0((mi) => { if (!active) { oShare(mi); } }));
            oInvite = Method<D_Static0>(kl, "InviteFriends", 0,
                new D_Static0((mi) => { if (!active) { oInvite(mi); } }));
            oPublishRemovals = Method<D_Static0>(kl, "PublishRemovals", 0,
                new D_Static0((mi) => { if (!active) { oPublishRemovals(mi); } }));

            // Leaving runs the lobby's shutdown code. Wrap it so it behaves.
            oLeave = Method<D_Static0>(kl, "Leave", 0,
                new D_Static0((mi) =>
                {
                    if (active)
                    {
                        // The second argument is true only when synchronization was confirmed;
                        // after an unconfirmed drain the message says so.
                        Disconnect(leaveFailed ? "Left with synchronization unconfirmed." : "You left the server.", !leaveFailed);
                    }
                    else
                    {
                        oLeave(mi);
                    }
                }));

            // Finish tool strokes and ordinary reliable messages before the
            // game drops its Steam objects.
            originalReturnToMenu = Method<D_Static0>(Game.KSession, "ReturnToMenu", 0,
                new D_Static0((mi) => RequestLeave(false, mi)));
            // Both exits go through RequestLeave; the flag tells it whether the leave should end
            // with the original quit or with the return to menu.
            originalQuit = Method<D_Static0>(Game.KSession, "QuitGame", 0,
                new D_Static0((mi) => RequestLeave(true, mi)));

            // MoonWalker stops updating while leaving.
            foreach (var name in new[] { "Update", "FixedUpdate", "LateUpdate" })
            {
                // Declared before it is assigned so the lambda can call the original that Method
                // returns; each loop iteration captures its own variable.
                D_Inst0 original = null;
                original = Method<D_Inst0>(Game.C("MoonWalker"), name, 0, new D_Inst0((self, mi) => { if (!Leaving) { original(self, mi); } }));
            }

            // Process Steam callbacks on the main thread, like the game does.
            origUpdate = Method<D_Inst0>(Game.KSteam, "Update", 0, UpdateHook);

            // Watch Steam callbacks for the auth ticket response.
            oNext = Detour<D_NextCallback>(Steam.NextCallbackExport, NextCallbackHook,
                                           "SteamAPI_ManualDispatch_GetNextCallback");

            Log.Info("player side ready (waiting for a join request)");
            return true;
        }

        // ---- callbacks ----

        private static bool IsMember(ulong id)
            => connected && (id == selfId || id == serverId || others.Contains(id));

        private unsafe static byte NextCallbackHook(int pipe, nint msg)
        {
            var got = oNext(pipe, msg);
            // The second int of the callback message is its id, and the pointer at offset 8 is its
            // parameter block. Only callback id 163 is used, and only when the block's first uint
            // matches the stored ticket handle. The int at offset 4 is the result: 1 marks the
            // ticket ready, any other value marks it failed.
            if (got != 0 && active && ticket != 0 && ((int*)msg)[1] == 163)
            {
                byte* buffer = (byte*)*(nint*)(msg + 8);
                if (buffer != null && *(uint*)buffer == ticket)
                {
                    int result = *(int*)(buffer + 4);
                    ticketReady = result == 1;
                    ticketFailed = result != 1;
                }
            }
            // The callback is always returned unchanged, so the game's own dispatch still receives
            // it.
            return got;
        }

        private static void UpdateHook(nint self, nint mi)
        {
            try
            {
                // The game's update runs first and then Tick; an exception from either is logged
                // and, during an active join, ends the join through Disconnect with false.
                origUpdate?.Invoke(self, mi);
                Tick();
            }
            catch (Exception e)
            {
                Log.Error("player tick failed: " + e);
                if (active)
                {
                    Disconnect("Dedicated server connection failed: " + e.Message, false);
                }
            }
        }

        // ---- join flow ----

        public static void ClearNotice() => LastNotice = "";

        private static void Result(bool ok, string message, params string[] details)
        {
            // Example: the message "Rejected" with details "a" and "b" becomes "Rejected — a; b".
            LastNotice = message + (details.Length > 0 ? " — " + string.Join("; ", details) : "");
            // The outcome, phase and server name are written to last-join.json; any write failure
            // is ignored, so reporting never interrupts the join flow.
            try { File.WriteAllText(Path.Combine(Cfg.ModDir, "last-join.json"), JsonSerializer.Serialize(new { ok, message, phase, server = serverName, details, time_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, new JsonSerializerOptions { WriteIndented = true })); } catch {}
            if (ok) Log.Info(message); else Log.Warn(message);
        }

        public static void CancelJoin() => Disconnect("Connection cancelled.", true);

        /// <summary>
        /// Reads the Count of a collection field on a native object. A null collection counts as
        /// empty. A missing field, a failed Count call or a zero result handle counts as one
        /// pending entry and marks the leave unconfirmed, so a lookup problem never passes as
        /// drained.
        /// </summary>
        private unsafe static int NativeCount(nint owner, string field)
        {
            nint fieldHandle = Field(ClassOf(owner), field);
            if (fieldHandle == 0) { leaveFailed = true; return 1; }
            nint values = GetRef(owner, fieldHandle);
            if (values == 0) { return 0; }
            if (!TryInvoke(Method(ClassOf(values), "get_Count", 0), values, out nint count) || count == 0) { leaveFailed = true; return 1; }
            return Int(count);
        }

        private static void FinishLeave(bool unconfirmed)
        {
            // Failure sticks: an earlier failed check or the caller's flag each leave leaveFailed
            // set.
            leaveFailed |= unconfirmed;
            // Read before quitAfterDrain is cleared below, because it decides which original exit
            // is called.
            bool sourceQuit = quitAfterDrain;
            // Record whether the native buffers reached zero before teardown.
            var crew = Invoke(Game.M_CrewInstance);
            NativeSyncDiagnostics.Capture(crew == 0 ? 0 : GetRef(crew, Game.F_CrewBound), "client-leave-drained");
            if (leaveFailed)
            {
                Log.Warn("Leaving before synchronization was confirmed: native or reliable messages remain pending");
            }
            else
            {
                Log.Info("Native tool strokes and reliable messages drained before leaving");
            }
            // Leaving is cleared before the original exit runs, so the MoonWalker update hooks
            // forward again.
            Leaving = false; quitAfterDrain = false;
            // executingLeave is true only during the original exit call and is reset in finally
            // even if that call throws.
            executingLeave = true;
            try
            {
                // Use the same parameter shape as the original call.
                if (sourceQuit) originalQuit(0); else originalReturnToMenu(0);
            }
            finally { executingLeave = false; }
        }

        private static string SafeName()
        {
            try
            {
                var n = ReadString(Invoke(Game.M_GetPersona));
                // An empty persona name, or any failure reading it, yields "Crewmate".
                return n.Length == 0 ? "Crewmate" : n;
            }
            catch { return "Crewmate"; }
        }

        private static void PollRequest()
        {
            var file = Path.Combine(Cfg.ModDir, "connect.json");
            // Requests wait while the game is loading or in a session; the file stays in place
            // until the menu is idle.
            if (!File.Exists(file) || !Game.InMenu() || Game.Loading() || Game.InGame()) return;
            Request r; ulong sid;
            try
            {
                r = JsonSerializer.Deserialize<Request>(File.ReadAllText(file));
                // The file is deleted once read, and also when parsing fails, so each request is
                // handled at most once.
                File.Delete(file);
            }
            catch (Exception e) { Log.Warn("bad connect.json: " + e.Message); try { File.Delete(file); } catch {} return; }
            // Never accept stale/incomplete requests as zero-ID connections.
            if (r == null || !ulong.TryParse(r.steam_id, out sid) || sid == 0) { Result(false, "The join request had no valid server Steam ID."); return; }
            // Requests older than 600000 ms (ten minutes by the wall clock) are rejected, so a
            // request written eleven minutes ago fails here.
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - r.created_unix_ms > 600000) { Result(false, "The join request was too old; press Join again."); return; }
            CleaningSync.ResetRepairFailure();
            // A new valid request replaces a current dedicated join, disconnecting it first.
            if (active) Disconnect("Switching to the newly selected server.", true);
            serverId = sid; serverName = r.name ?? "Dedicated server"; password = r.password ?? "";
            // Every per-join field is reset here so nothing from an earlier server carries over;
            // the phase then starts at waiting-steam.
            active = true; connected = false; joinStarted = false; joinedWorld = false;
            interfaces = false; ticket = 0; authStarted = lastHeard = nextAuth = 0;
            roster = null; rosterPublished = false; publishedHash = 0;
            leaveFailed = goodbyeSent = goodbyeAck = false;
            requestStarted = Environment.TickCount64;
            joinDeadline = requestStarted + 60000;
            Game.ResetMembers();
            phase = "waiting-steam";
            Log.Info("join request for " + serverName + " (" + serverId + ")");
        }

        // ---- server messages ----

        private static void OnServerMessage(Msg type, byte[] payload, long now)
        {
            switch (type)
            {
                case Msg.Roster:
                    {
                        var r = Protocol.DecodeRoster(payload);
                        // A roster for another server, or one that omits this player, is ignored
                        // entirely and does not refresh lastHeard.
                        if (r.Server != serverId || !r.Players.Any(p => p.Key == selfId)) return;
                        lastHeard = now;
                        serverName = r.Name; motd = r.Motd;
                        others.Clear();
                        foreach (var p in r.Players) if (p.Key != selfId) others.Add(p.Key);
                        // Once the server has accepted this player, the ticket bytes and the
                        // password are no longer kept.
                        Array.Clear(ticketBuf, 0, ticketBuf.Length);
                        password = "";
                        roster = r; connected = true;
                        Publish();
                        phase = "authenticated";
                        break;
                    }
                case Msg.Reject:
                    {
                        var rj = Protocol.DecodeReject(payload);
                        string why = rj.Message + (rj.Details.Count > 0
                            ? " - " + string.Join("; ", rj.Details) : "");
                        // For mod rejections the details replace the server's message, listing
                        // each problem.
                        if (rj.Code == Why.Mods)
                        {
                            why = "Required mods: " + string.Join("; ", rj.Details);
                        }
                        Disconnect(why, false);
                        break;
                    }
                case Msg.WaitWorld:
                    lastHeard = now; phase = "waiting-server-world";
                    break;
                // A stop notice from the server starts a return to menu, passing 0 as the
                // method-info argument.
                case Msg.PrepareStop: lastHeard = now; RequestLeave(false, 0); break;
                case Msg.GoodbyeAck: goodbyeAck = true; break;
            }
        }

        private static void Publish()
        {
            if (roster == null) return;
            // FNV-1a style: the offset basis is mixed with both ids, then each player id and each
            // name character is folded in with the FNV prime. Players are sorted first, so a
            // change in roster order alone never forces a rebuild.
            ulong hash = 0xcbf29ce484222325UL ^ serverId ^ selfId;
            foreach (var p in roster.Players.OrderBy(p => p.Key))
            {
                hash = (hash ^ p.Key) * 0x100000001b3UL;
                foreach (char c in p.Value) hash = (hash ^ c) * 0x100000001b3UL;
            }
            // The member list is rebuilt, and the change event raised, only on the first publish
            // or when player ids or names change; otherwise only the lobby state is published
            // again.
            if (!rosterPublished || hash != publishedHash)
            {
                Game.ResetMembers();
                // The server itself is added first, under the roster's name, followed by every
                // listed player including this one.
                Game.AddMember(serverId, roster.Name, serverId, selfId);
                foreach (var p in roster.Players)
                {
                    Game.AddMember(p.Key, p.Value, serverId, selfId);
                }
                publishedHash = hash;
                rosterPublished = true;
                Game.PublishLobbyState(serverId, false, serverName);
                Game.RaiseLobbyChanged();
            }
            else
            {
                Game.PublishLobbyState(serverId, false, serverName);
            }
        }

        // ---- tick ----

        /// <summary>
        /// Runs every frame from the Steam Update hook: writes the installed-mods list once, polls
        /// for join requests, and during a join walks the join through Steam, the ticket,
        /// the AuthRequest and the world join, keeps it alive with pings and drives a leave.
        /// </summary>
        private unsafe static void Tick()
        {
            var now = Environment.TickCount64;
            tickCount++;
            if (!modsWritten) { modsWritten = true; Mods.WriteInstalledFile(); }
            NativeSyncDiagnostics.Tick();
            // Polled whether or not a join is active, so a new request can replace a pending join.
            if (now >= nextPoll) { nextPoll = now + 500; PollRequest(); }
            if (!active) return;
            if (now >= nextDiagnostics) { nextDiagnostics = now + 10000; Log.Info("join " + phase + " (" + tickCount + " ticks)"); }
            if (!interfaces)
            {
                if (!Game.SteamReady()) { if (now > joinDeadline) Disconnect("Steam is not running.", false); return; }
                Steam.User = Game.SteamInterface("SteamAPI_SteamUser_v023");
                Steam.ClientMessages = Game.SteamInterface("SteamAPI_SteamNetworkingMessages_SteamAPI_v002");
                selfId = Steam.UserSteamId(Steam.User);
                if (selfId == 0) { Disconnect("Steam has no signed-in user.", false); return; }
                interfaces = true; ticketReady = ticketFailed = false;
                byte* identity = stackalloc byte[Steam.IdentitySize];
                Steam.MakeIdentity(identity, serverId);
                uint size = 0;
                fixed (byte* buffer = ticketBuf) ticket = Steam.GetAuthTicket(Steam.User, buffer, ticketBuf.Length, &size, identity);
                ticketSize = size; ticketAt = now;
                if (ticket == 0 || size == 0) { Disconnect("Steam could not create an authentication ticket.", false); return; }
                phase = "waiting-ticket";
            }
            Receive(now);
            if (!active) return;
            if (ticketFailed) { Disconnect("Steam could not create an authentication ticket.", false); return; }
            if (!ticketReady)
            {
                if (now - ticketAt > 15000) Disconnect("Steam did not confirm the authentication ticket.", false);
                return;
            }
            if (Leaving) { LeaveTick(now); return; }
            if (!connected)
            {
                // Before admission the request is repeated every 5 s; once the server answers
                // WaitWorld, pings keep the admitted session alive until the roster arrives.
                if (now >= nextAuth)
                {
                    nextAuth = now + 5000;
                    if (lastHeard == 0) SendAuth(now); else SendServer(Msg.Ping, null);
                }
                if (lastHeard == 0 ? now > joinDeadline : now - lastHeard > Cfg.SessionTimeoutSeconds * 1000L) Disconnect("The server did not answer.", false);
                return;
            }
            if (!joinStarted)
            {
                joinStarted = true;
                var join = New(Game.KJoin);
                ulong lobby = serverId;
                if (!TryInvoke(Game.M_JoinCtor, join, out _, (nint)(&lobby)) || !TryInvoke(Game.M_BeginJoin, join, out _)) { Disconnect("The game could not join the world: " + LastError, false); return; }
                phase = "joining-world";
            }
            if (!joinedWorld && Game.InGame()) { joinedWorld = true; phase = "in-world"; Result(true, "Joined " + serverName + "."); }
            if (now >= nextPing) { nextPing = now + 2000; SendServer(Msg.Ping, null); }
            if (now - lastHeard > Cfg.SessionTimeoutSeconds * 1000L) Disconnect("The server stopped responding.", false);
        }

        private static void SendServer(Msg type, byte[] payload) => Steam.Send(Steam.ClientMessages, serverId, Protocol.Frame(type, payload), Protocol.Channel);

        private static void SendAuth(long now)
        {
            if (authStarted == 0) authStarted = now;
            var request = new AuthRequest { Ticket = ticketBuf[..(int)ticketSize], Password = password, Name = SafeName(), GameVersion = Cfg.GameVersion, Mods = Mods.Installed() };
            SendServer(Msg.AuthRequest, Protocol.Encode(request));
            phase = "authenticating";
        }

        /// <summary>
        /// Hands every protocol message from the chosen server to OnServerMessage; messages from
        /// anyone else are dropped.
        /// </summary>
        private unsafe static void Receive(long now)
        {
            var received = stackalloc IntPtr[16];
            int count;
            while (active && (count = Steam.MsgReceive(Steam.ClientMessages, Protocol.Channel, received, 16)) > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var m = received[i];
                    try
                    {
                        if (active && Steam.IdentityToSteamId((byte*)m + 16) == serverId && Protocol.TryParse(*(byte**)m, *(int*)(m + 8), out var type, out var payload))
                            OnServerMessage(type, payload, now);
                    }
                    finally { Steam.MessageRelease(m); }
                }
            }
        }

        // ---- leave ----

        /// <summary>
        /// ReturnToMenu and QuitGame land here. Outside a dedicated session, or while the original
        /// exit itself runs, the original is called at once; otherwise the leave waits for the
        /// crew's strokes to drain and the server's GoodbyeAck first.
        /// </summary>
        private static void RequestLeave(bool quit, nint mi)
        {
            if (executingLeave || !active || !connected)
            {
                if (active && !executingLeave) Disconnect("You left the server.", true);
                if (quit) originalQuit(mi); else originalReturnToMenu(mi);
                return;
            }
            quitAfterDrain |= quit;
            if (Leaving) return;
            Leaving = true;
            leaveStarted = Environment.TickCount64;
            leaveQuietSince = 0;
            goodbyeSent = goodbyeAck = false;
            Log.Info("leaving " + serverName + ": draining tool strokes");
        }

        /// <summary>
        /// Sends Goodbye once the crew's pending strokes and outbox have stayed empty for 250 ms,
        /// finishes on GoodbyeAck, and finishes unconfirmed after 10 s.
        /// </summary>
        private static void LeaveTick(long now)
        {
            var crew = Invoke(Game.M_CrewInstance);
            int pending = crew == 0 ? 0 : NativeCount(crew, "pendingStrokes") + NativeCount(crew, "outbox");
            if (pending > 0) leaveQuietSince = 0;
            else if (leaveQuietSince == 0) leaveQuietSince = now;
            if (!goodbyeSent && leaveQuietSince != 0 && now - leaveQuietSince >= 250) { goodbyeSent = true; SendServer(Msg.Goodbye, null); }
            if (goodbyeAck) FinishLeave(false);
            else if (now - leaveStarted > 10000) FinishLeave(true);
        }

        /// <summary>
        /// Ends the dedicated session: the ticket is cancelled, the server session closed and the
        /// game's lobby state cleared; a session that was in the world returns to the menu.
        /// </summary>
        private unsafe static void Disconnect(string message, bool ok)
        {
            if (!active) { Result(ok, message); return; }
            bool inWorld = joinStarted;
            if (ticket != 0) Steam.CancelAuthTicket(Steam.User, ticket);
            if (interfaces) Steam.Close(Steam.ClientMessages, serverId);
            Result(ok, message);
            Array.Clear(ticketBuf, 0, ticketBuf.Length);
            active = connected = joinStarted = joinedWorld = interfaces = ticketReady = ticketFailed = false;
            ticket = 0; password = ""; roster = null; others.Clear(); rosterPublished = false;
            Leaving = false; quitAfterDrain = false;
            phase = "idle";
            Game.ClearLobbyState();
            if (inWorld && !executingLeave && (Game.InGame() || Game.Loading()))
            {
                executingLeave = true;
                try { originalReturnToMenu(0); } finally { executingLeave = false; }
            }
        }
    }
}
