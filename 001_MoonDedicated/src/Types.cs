/*
 * Declares the plugin identity constants and the native delegate signatures used to hook or call
 * IL2CPP methods. Every delegate uses the C calling convention. Every one except D_NextCallback
 * ends with an IntPtr for the method-info pointer that compiled IL2CPP methods take last. Bool
 * values travel as a single byte.
 */
using System;
using System.Runtime.InteropServices;

namespace MoonDedicated;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "MoonDedicated";
    public const string PLUGIN_NAME = "MoonDedicated";
    public const string PLUGIN_VERSION = BuildVersion.Value;
}

/// <summary>
/// Each name encodes a signature. D_Bool returns a byte flag and D_Ref an object pointer. D_Inst
/// takes the instance pointer first and D_Static takes no instance. D_U64 returns a 64-bit value.
/// The suffix lists the arguments.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_Bool0(IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_BoolInt(int a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_BoolObjObj(IntPtr a, IntPtr b, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_BoolU64(ulong a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Inst0(IntPtr self, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Inst1Int(IntPtr self, int a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Inst1Obj(IntPtr self, IntPtr a, IntPtr mi);
/// <summary>
/// Has no method-info argument. Its pipe-and-message shape matches Steam.DispatchNext, the
/// manual-dispatch GetNextCallback export, not an IL2CPP method.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_NextCallback(int pipe, IntPtr msg);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr D_Ref0(IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr D_RefU64(ulong a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Static0(IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Static1Bool(byte a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Static1Int(int a, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void D_Static2Int(int a, int b, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate ulong D_U64_0(IntPtr mi);
/// <summary>
/// The Net delegates pass identities, buffers and arrays as raw pointers, with sizes, capacities,
/// flags and channels as explicit integers.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_NetIdentity(IntPtr identity, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate byte D_NetChannel(IntPtr identity, int channel, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int D_NetSend(IntPtr identity, IntPtr data, uint size, int flags, int channel, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int D_NetReceive(int channel, IntPtr array, int capacity, IntPtr mi);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int D_NetInfo(IntPtr identity, IntPtr details, IntPtr status, IntPtr mi);
