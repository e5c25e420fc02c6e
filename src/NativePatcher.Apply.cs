using System;
using System.Runtime.InteropServices;

namespace MoreWizards;

internal static partial class NativePatcher
{
    // Finds the site's signature within the first ScanLength bytes of its method and writes the
    // patch bytes (or `value` as ImmSize little-endian bytes) at the match plus ImmOffset. True when
    // written or already in place; false, with a warning, when the signature isn't there.
    private static bool Apply(Site s, int value)
    {
        nint method = GetMethodPointer(s);
        byte[] bytes = s.Patch;
        if (bytes == null)
        {
            bytes = new byte[s.ImmSize];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(value >> (8 * i));
        }

        byte[] code = new byte[s.ScanLength];
        Marshal.Copy(method, code, 0, code.Length);
        // A site patched before no longer shows its vanilla signature, but the patched one.
        byte[] patched = (byte[])s.Signature.Clone();
        for (int i = 0; i < bytes.Length; i++)
            if (s.ImmOffset + i < patched.Length) patched[s.ImmOffset + i] = bytes[i];

        int at = Find(code, s.Signature);
        if (at < 0) at = Find(code, patched);
        if (at < 0)
        {
            Plugin.Log.LogWarning($"[native] {s.Description}: signature not found");
            return false;
        }

        nint target = method + at + s.ImmOffset;
        byte[] current = new byte[bytes.Length];
        Marshal.Copy(target, current, 0, current.Length);
        if (current.AsSpan().SequenceEqual(bytes)) return true;

        if (!VirtualProtect(target, (nuint)bytes.Length, PAGE_EXECUTE_READWRITE, out uint oldProtect))
            throw new Exception($"VirtualProtect failed ({Marshal.GetLastWin32Error()})");
        try { Marshal.Copy(bytes, 0, target, bytes.Length); }
        finally { VirtualProtect(target, (nuint)bytes.Length, oldProtect, out _); }
        FlushInstructionCache(GetCurrentProcess(), target, (nuint)bytes.Length);
        return true;
    }

    private static int Find(byte[] code, byte[] signature)
    {
        for (int i = 0; i + signature.Length <= code.Length; i++)
            if (code.AsSpan(i, signature.Length).SequenceEqual(signature)) return i;
        return -1;
    }
}
