/*
 * Breaks one signature in the game's compiled code in memory to show how NativePatcher copes. A
 * failed player-cap site fails only that site, and the shop timer is written again once its site
 * is back. SignatureIn finds the bytes starting from the method pointer IL2CPP gives, and Poke
 * changes one byte under temporarily changed page protection. Tests that poke put the byte back
 * and reapply the patch in finally, so later tests see a patched game.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using MoreWizards;
using Xunit;

public class NativeTests
{
    [DllImport("kernel32.dll")]
    private static extern bool VirtualProtect(IntPtr address, nuint size, uint newProtect, out uint oldProtect);

    // The first byte of a signature in a game method's code, as IL2CPP's method table points at it.
    private static IntPtr SignatureIn(string assembly, string cls, string method, int args, params byte[] signature)
    {
        // Starting at the method's code, the scan moves one byte at a time and compares a window
        // the length of the signature; the first match is returned.
        var code = Marshal.ReadIntPtr(IL2CPP.il2cpp_class_get_method_from_name(IL2CPP.GetIl2CppClass(assembly, "", cls), method, args));
        for (int i = 0; ; i++)
        {
            var here = new byte[signature.Length];
            Marshal.Copy(code + i, here, 0, here.Length);
            if (here.AsSpan().SequenceEqual(signature)) return code + i;
        }
    }

    private static void Poke(IntPtr at, byte value)
    {
        // The first call returns the page's previous protection, which is restored after the
        // write.
        VirtualProtect(at, 1, 0x40, out var old);
        Marshal.WriteByte(at, value);
        VirtualProtect(at, 1, old, out _);
    }

    [Fact]
    public void AMissingSignatureFailsThatSiteOnly()
    {
        Host.Reset();
        // Changing the first byte of the signature is enough to stop it matching; the finally
        // writes 0x48 back.
        var site = SignatureIn("Networking.EOS.dll", "EOSLobbyService", "CreateLobbyOptions", 0, 0x48, 0xC7, 0x43, 0x08);
        Poke(site, 0x90);
        try
        {
            var log = Host.Logged(() => NativePatcher.ApplyAll(8));
            Assert.Contains("EOS lobby size (CreateLobbyOptions): signature not found", log);
            Assert.Contains("[native] 9/10 player-cap sites patched to 8.", log);
            Assert.Contains("Some sites were not patched", log);
        }
        finally
        {
            Poke(site, 0x48);
            // Reapplying after the byte is restored checks that all ten sites match again and
            // leaves the game patched.
            Assert.Contains("10/10 player-cap sites patched to 8.", Host.Logged(() => NativePatcher.ApplyAll(8)));
        }
    }

    [Fact]
    public void APartlyFailedShopTimerIsWrittenAgain()
    {
        Host.Reset();
        var site = SignatureIn("Runtime.dll", "StoreManager", "StartCountdown", 0, 0xC7, 0x81, 0x90, 0x01, 0x00, 0x00);
        Poke(site, 0x90);
        try
        {
            // With one of the three timer sites broken, two are written. Once the byte is back, a
            // second call writes all three, so a partial result does not block a later write.
            Assert.Contains("set to 50s (2/3 sites)", Host.Logged(() => NativePatcher.ApplyShopTimer(50)));
            Poke(site, 0xC7);
            Assert.Contains("set to 50s (3/3 sites)", Host.Logged(() => NativePatcher.ApplyShopTimer(50)));
            Assert.Contains("50 s to choose", Host.Logged(Game.OpenShop));
        }
        finally
        {
            Poke(site, 0xC7);
            // Puts the configured limit back for later tests.
            NativePatcher.ApplyShopTimer(Plugin.ShopTimeLimitSeconds.Value);
        }
    }

    [Fact]
    public void ShopSecondsAreClampedToFiveThroughThreeHundred()
    {
        Host.Reset();
        try
        {
            // 2 is raised to 5 and 600 lowered to 300.
            NativePatcher.ApplyShopTimer(2);
            Assert.Contains("5 s to choose", Host.Logged(Game.OpenShop));
            NativePatcher.ApplyShopTimer(600);
            Assert.Contains("300 s to choose", Host.Logged(Game.OpenShop));
        }
        finally { NativePatcher.ApplyShopTimer(Plugin.ShopTimeLimitSeconds.Value); }
    }
}
