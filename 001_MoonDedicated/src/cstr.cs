/*
 * Copies a string into unmanaged memory as NUL-terminated UTF-8 and frees it on Dispose.
 */
using System;
using System.Runtime.InteropServices;
namespace MoonDedicated;

// Heap NUL-terminated UTF-8 pointer for il2cpp_string_new and
// class lookup; freed on Dispose.
internal sealed class CStr : IDisposable
{
    public readonly unsafe byte* P;

    public unsafe CStr(string s)
    {
        // A null string becomes empty, which gives a single zero byte.
        byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        P = (byte*)Marshal.AllocHGlobal(b.Length + 1);
        for (int i = 0; i < b.Length; i++) P[i] = b[i];
        P[b.Length] = 0;
    }

    public unsafe void Dispose() => Marshal.FreeHGlobal((nint)P);
}
