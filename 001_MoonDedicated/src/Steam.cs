/*
 * Loads the Steam API native library and resolves its game-server, networking-messages,
 * manual-dispatch and user functions into unmanaged function pointers. Every pointer stays null
 * until Load returns true. The interface pointers Server, ServerMessages, ServerSockets, Utils,
 * User and ClientMessages are not set here. Functions whose first parameter is an IntPtr expect
 * one of those interfaces there. MakeIdentity and IdentityToSteamId build and read the fixed-size
 * networking identity that the message functions take by pointer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MoonDedicated;

internal static unsafe class Steam
{
    public const uint AppId = 5335510;
    /// <summary>
    /// Handle of the loaded steam_api64 library; Exp and OptExp look up every export in it.
    /// </summary>
    public static IntPtr Module;
    /// <summary>
    /// Byte size of a networking identity buffer. MakeIdentity clears exactly this many bytes, so
    /// any buffer passed to it must hold at least 136.
    /// </summary>
    public const int IdentitySize = 136;
    /// <summary>
    /// Type tag that MakeIdentity writes into the first four bytes and IdentityToSteamId requires
    /// there.
    /// </summary>
    public const int IdentityTypeSteamId = 16;
    public static delegate* unmanaged[Cdecl]<uint, ushort, ushort, ushort, int, byte*, byte> GameServerInit;
    public static delegate* unmanaged[Cdecl]<void> GameServerShutdown;
    public static delegate* unmanaged[Cdecl]<int> GameServerPipe;
    /// <summary>
    /// The byte* arguments of these setters are null-terminated byte strings, because the native
    /// side reads C strings.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetProduct;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetGameDescription;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetModDir;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetServerName;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetMapName;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetGameTags;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, void> SetGameData;
    /// <summary>
    /// Flag setters take a byte, 1 for true and 0 for false.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, byte, void> SetDedicated;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte, void> SetAdvertise;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte, void> SetPasswordProtected;
    public static delegate* unmanaged[Cdecl]<IntPtr, int, void> SetMaxPlayers;
    public static delegate* unmanaged[Cdecl]<IntPtr, int, void> SetBotPlayers;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, void> SetKeyValue;
    public static delegate* unmanaged[Cdecl]<IntPtr, void> ClearKeyValues;
    public static delegate* unmanaged[Cdecl]<IntPtr, void> LogOnAnonymous;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte> LoggedOn;
    public static delegate* unmanaged[Cdecl]<IntPtr, ulong> ServerSteamId;
    /// <summary>
    /// Takes the ticket bytes, their length and the SteamID the ticket claims. It returns a result
    /// code in which zero means the session began.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, void*, int, ulong, int> BeginAuthSession;
    public static delegate* unmanaged[Cdecl]<IntPtr, ulong, void> EndAuthSession;
    public static delegate* unmanaged[Cdecl]<IntPtr, ulong, uint, int> UserHasLicense;
    /// <summary>
    /// Resolved through OptExp, so it is null when the library lacks this export and must be
    /// checked before it is called.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, ulong, byte*, uint, byte> UpdateUserData;
    public static IntPtr Server;
    public static IntPtr ServerMessages;
    public static IntPtr ServerSockets;
    public static IntPtr Utils;
    public static delegate* unmanaged[Cdecl]<IntPtr, int> InitAuthentication;
    public static delegate* unmanaged[Cdecl]<IntPtr, void> InitRelayNetworkAccess;
    /// <summary>
    /// Takes the interface, the target identity buffer, the payload, its byte length, send flags
    /// and channel, and returns a result code.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, uint, int, int, int> MsgSend;
    /// <summary>
    /// Fills a caller array of message pointers up to the given count and returns how many it
    /// filled. Each returned message must be freed with MessageRelease after it is read.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, int, IntPtr*, int, int> MsgReceive;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, byte> MsgAccept;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, byte> MsgClose;
    public static delegate* unmanaged[Cdecl]<IntPtr, byte*, IntPtr, byte*, int> MsgInfo;
    public static delegate* unmanaged[Cdecl]<IntPtr, void> MessageRelease;
    /// <summary>
    /// Manual dispatch runs in a fixed order. DispatchInit is called once. Then on every frame,
    /// DispatchRunFrame runs on the pipe and DispatchNext is called until it returns zero, with
    /// DispatchFree after each callback it yields.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<void> DispatchInit;
    public static delegate* unmanaged[Cdecl]<int, void> DispatchRunFrame;
    public static delegate* unmanaged[Cdecl]<int, void*, byte> DispatchNext;
    public static delegate* unmanaged[Cdecl]<int, void> DispatchFree;
    /// <summary>
    /// Raw address of the same export DispatchNext points to. It is resolved only after Exp has
    /// already found that name, so it is nonzero whenever Load returns true.
    /// </summary>
    public static IntPtr NextCallbackExport;
    public static IntPtr User;
    public static IntPtr ClientMessages;
    public static delegate* unmanaged[Cdecl]<IntPtr, ulong> UserSteamId;
    /// <summary>
    /// Writes at most the given number of ticket bytes into the buffer and stores the real length
    /// through the uint pointer. It takes an identity pointer and returns a ticket handle that
    /// CancelAuthTicket later revokes.
    /// </summary>
    public static delegate* unmanaged[Cdecl]<IntPtr, void*, int, uint*, byte*, uint> GetAuthTicket;
    public static delegate* unmanaged[Cdecl]<IntPtr, uint, void> CancelAuthTicket;

    /// <summary>
    /// Throws EntryPointNotFoundException when the export is missing; Load catches it, so any
    /// missing required export makes Load return false.
    /// </summary>
    private static IntPtr Exp(string name)
    {
        if (!NativeLibrary.TryGetExport(Module, name, out var address))
            throw new EntryPointNotFoundException(name);
        return address;
    }

    /// <summary>
    /// Same lookup, but returns zero instead of throwing, for the exports Load treats as optional.
    /// </summary>
    private static IntPtr OptExp(string name)
    {
        return NativeLibrary.TryGetExport(Module, name, out var address) ? address : IntPtr.Zero;
    }

    public static bool Load()
    {
        // Tries the bare library name, then the name with its extension, then the game's plugin
        // folder next to the executable. The first load that succeeds sets Module.
        if (!NativeLibrary.TryLoad("steam_api64", out Module) &&
            !NativeLibrary.TryLoad("steam_api64.dll", out Module))
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            var candidate = Path.Combine(dir!, "MoonSweepers_Data", "Plugins", "x86_64", "steam_api64.dll");
            if (!NativeLibrary.TryLoad(candidate, out Module))
            {
                Log.Error("Steam API could not be loaded from " + candidate);
                return false;
            }
        }

        // All exports resolve inside one try block, so a single missing name makes Load return
        // false. Pointers resolved before that name keep their values.
        try
        {
            GameServerInit = (delegate* unmanaged[Cdecl]<uint, ushort, ushort, ushort, int, byte*, byte>)
                Exp("SteamInternal_GameServer_Init");
            GameServerShutdown = (delegate* unmanaged[Cdecl]<void>)Exp("SteamGameServer_Shutdown");
            GameServerPipe = (delegate* unmanaged[Cdecl]<int>)Exp("SteamGameServer_GetHSteamPipe");
            SetProduct = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Exp("SteamAPI_ISteamGameServer_SetProduct");
            SetGameDescription = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)
                Exp("SteamAPI_ISteamGameServer_SetGameDescription");
            SetModDir = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Exp("SteamAPI_ISteamGameServer_SetModDir");
            SetServerName = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)
                Exp("SteamAPI_ISteamGameServer_SetServerName");
            SetMapName = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Exp("SteamAPI_ISteamGameServer_SetMapName");
            SetGameTags = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Exp("SteamAPI_ISteamGameServer_SetGameTags");
            SetGameData = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Exp("SteamAPI_ISteamGameServer_SetGameData");
            SetDedicated = (delegate* unmanaged[Cdecl]<IntPtr, byte, void>)
                Exp("SteamAPI_ISteamGameServer_SetDedicatedServer");
            SetAdvertise = (delegate* unmanaged[Cdecl]<IntPtr, byte, void>)
                Exp("SteamAPI_ISteamGameServer_SetAdvertiseServerActive");
            SetPasswordProtected = (delegate* unmanaged[Cdecl]<IntPtr, byte, void>)
                Exp("SteamAPI_ISteamGameServer_SetPasswordProtected");
            SetMaxPlayers = (delegate* unmanaged[Cdecl]<IntPtr, int, void>)
                Exp("SteamAPI_ISteamGameServer_SetMaxPlayerCount");
            SetBotPlayers = (delegate* unmanaged[Cdecl]<IntPtr, int, void>)
                Exp("SteamAPI_ISteamGameServer_SetBotPlayerCount");
            SetKeyValue = (delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, void>)
                Exp("SteamAPI_ISteamGameServer_SetKeyValue");
            ClearKeyValues = (delegate* unmanaged[Cdecl]<IntPtr, void>)
                Exp("SteamAPI_ISteamGameServer_ClearAllKeyValues");
            LogOnAnonymous = (delegate* unmanaged[Cdecl]<IntPtr, void>)
                Exp("SteamAPI_ISteamGameServer_LogOnAnonymous");
            LoggedOn = (delegate* unmanaged[Cdecl]<IntPtr, byte>)Exp("SteamAPI_ISteamGameServer_BLoggedOn");
            ServerSteamId = (delegate* unmanaged[Cdecl]<IntPtr, ulong>)
                Exp("SteamAPI_ISteamGameServer_GetSteamID");
            BeginAuthSession = (delegate* unmanaged[Cdecl]<IntPtr, void*, int, ulong, int>)
                Exp("SteamAPI_ISteamGameServer_BeginAuthSession");
            EndAuthSession = (delegate* unmanaged[Cdecl]<IntPtr, ulong, void>)
                Exp("SteamAPI_ISteamGameServer_EndAuthSession");
            UserHasLicense = (delegate* unmanaged[Cdecl]<IntPtr, ulong, uint, int>)
                Exp("SteamAPI_ISteamGameServer_UserHasLicenseForApp");
            UpdateUserData = (delegate* unmanaged[Cdecl]<IntPtr, ulong, byte*, uint, byte>)
                OptExp("SteamAPI_ISteamGameServer_BUpdateUserData");
            InitAuthentication = (delegate* unmanaged[Cdecl]<IntPtr, int>)
                Exp("SteamAPI_ISteamNetworkingSockets_InitAuthentication");
            InitRelayNetworkAccess = (delegate* unmanaged[Cdecl]<IntPtr, void>)
                Exp("SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess");
            MsgSend = (delegate* unmanaged[Cdecl]<IntPtr, byte*, byte*, uint, int, int, int>)
                Exp("SteamAPI_ISteamNetworkingMessages_SendMessageToUser");
            MsgReceive = (delegate* unmanaged[Cdecl]<IntPtr, int, IntPtr*, int, int>)
                Exp("SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel");
            MsgAccept = (delegate* unmanaged[Cdecl]<IntPtr, byte*, byte>)
                Exp("SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser");
            MsgClose = (delegate* unmanaged[Cdecl]<IntPtr, byte*, byte>)
                Exp("SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser");
            MsgInfo = (delegate* unmanaged[Cdecl]<IntPtr, byte*, IntPtr, byte*, int>)
                Exp("SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo");
            MessageRelease = (delegate* unmanaged[Cdecl]<IntPtr, void>)Exp("SteamAPI_SteamNetworkingMessage_t_Release");
            DispatchInit = (delegate* unmanaged[Cdecl]<void>)Exp("SteamAPI_ManualDispatch_Init");
            DispatchRunFrame = (delegate* unmanaged[Cdecl]<int, void>)Exp("SteamAPI_ManualDispatch_RunFrame");
            DispatchNext = (delegate* unmanaged[Cdecl]<int, void*, byte>)Exp("SteamAPI_ManualDispatch_GetNextCallback");
            DispatchFree = (delegate* unmanaged[Cdecl]<int, void>)Exp("SteamAPI_ManualDispatch_FreeLastCallback");
            NativeLibrary.TryGetExport(Module, "SteamAPI_ManualDispatch_GetNextCallback", out NextCallbackExport);
            UserSteamId = (delegate* unmanaged[Cdecl]<IntPtr, ulong>)Exp("SteamAPI_ISteamUser_GetSteamID");
            GetAuthTicket = (delegate* unmanaged[Cdecl]<IntPtr, void*, int, uint*, byte*, uint>)
                Exp("SteamAPI_ISteamUser_GetAuthSessionTicket");
            CancelAuthTicket = (delegate* unmanaged[Cdecl]<IntPtr, uint, void>)Exp("SteamAPI_ISteamUser_CancelAuthTicket");
        }
        catch (Exception exception)
        {
            Log.Error("Steam API export missing: " + exception.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears all 136 bytes, then writes the type tag at offset 0, the value size 8 at offset 4 and
    /// the SteamID at offset 8. For example, steamId 1 gives 16 in bytes 0-3, 8 in bytes 4-7, 1 in
    /// bytes 8-15 and zeros after them, in little-endian order.
    /// </summary>
    public static void MakeIdentity(byte* buf, ulong steamId)
    {
        for (var i = 0; i < IdentitySize; i++) buf[i] = 0;
        *(int*)buf = IdentityTypeSteamId;
        *(int*)(buf + 4) = 8;
        *(long*)(buf + 8) = (long)steamId;
    }

    /// <summary>
    /// Inverse of MakeIdentity. A null pointer, a different type tag or a size field other than 8
    /// all return 0. Otherwise it returns the 64-bit value at offset 8, so 0 also stands for "not a
    /// SteamID identity".
    /// </summary>
    public static ulong IdentityToSteamId(byte* identity)
    {
        if (identity == null) return 0;
        if (*(int*)identity != IdentityTypeSteamId || *(int*)(identity + 4) != 8) return 0;
        return (ulong)*(long*)(identity + 8);
    }

    /// <summary>
    /// ControlFlags holds the same value as SendReliable.
    /// </summary>
    public const int SendReliable = 40;
    public const int SendUnreliable = 37;
    public const int ControlFlags = 40;

    /// <summary>
    /// Sends one reliable message to the SteamID on the given channel of the interface; true when
    /// Steam accepted it.
    /// </summary>
    public static bool Send(IntPtr iface, ulong steamId, byte[] frame, int channel)
    {
        byte* identity = stackalloc byte[IdentitySize];
        MakeIdentity(identity, steamId);
        fixed (byte* data = frame) return MsgSend(iface, identity, data, (uint)frame.Length, SendReliable, channel) == 1;
    }

    /// <summary>
    /// Closes the interface's messaging session with the SteamID.
    /// </summary>
    public static void Close(IntPtr iface, ulong steamId)
    {
        byte* identity = stackalloc byte[IdentitySize];
        MakeIdentity(identity, steamId);
        MsgClose(iface, identity);
    }
}
