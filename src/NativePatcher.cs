/*
 * Holds tables of native patch sites and the three entry points that apply them. ApplyAll raises
 * the player cap at ten networking and matchmaking sites. ApplyObjectiveFixes patches the
 * capture-speed and zone-radius sites on request, and ApplyShopTimer writes a float seconds value
 * into three shop timer sites. Each entry point loops over its Site list, calls Apply for each
 * site, counts successes and logs each failure without stopping. GetMethodPointer resolves a
 * Site's assembly, class, optional nested type and method through the IL2CPP runtime to a native
 * address, and Hex turns the spaced hex text of the tables into byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace MoreWizards;

// Patches the game's native code: locates each target method with Il2CppInterop,
// scans its first bytes for an instruction signature, and overwrites the immediate
// (or short conditional jump) in place.
internal static partial class NativePatcher
{
    /// <summary>
    /// The Win32 page protection value that allows read, write and execute together, for use with
    /// VirtualProtect.
    /// </summary>
    private const uint PAGE_EXECUTE_READWRITE = 0x40;

    /// <summary>
    /// The kernel32 imports are the Win32 calls for changing a memory region's protection and for
    /// flushing the processor's instruction cache after code bytes change.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualProtect(nint lpAddress, nuint dwSize, uint flNewProtect, out uint lpflOldProtect);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool FlushInstructionCache(nint hProcess, nint lpBaseAddress, nuint dwSize);

    /// <summary>
    /// Describes one patch location: how to find its method and the byte pattern to look for inside
    /// it.
    /// </summary>
    private sealed class Site
    {
        /// <summary>
        /// Used only as the label in log lines.
        /// </summary>
        public string Description;
        public string Assembly;
        public string Class;
        /// <summary>
        /// Null means the method sits directly on Class; otherwise it is looked up as a nested type
        /// of Class.
        /// </summary>
        public string? Nested;
        public string Method;
        /// <summary>
        /// Passed to the IL2CPP method lookup, which picks the method by name and parameter count.
        /// </summary>
        public int ArgCount;
        public byte[] Signature;
        public int ImmOffset;
        public int ImmSize;
        /// <summary>
        /// Sizes differ per entry, from 0x50 to 0xC00 bytes.
        /// </summary>
        public int ScanLength;
        /// <summary>
        /// Null in every player-cap entry; the objective entries set a one-byte value, and
        /// ApplyShopTimer fills it at run time.
        /// </summary>
        public byte[]? Patch;
    }

    /// <summary>
    /// None of these ten entries sets Patch; ApplyAll hands each one the requested player count
    /// instead. ImmSize is 4 for the lobby entries and 1 for the matchmaking and host entries.
    /// </summary>
    private static readonly List<Site> Sites = new()
    {
        new()
        {
            // Hex runs while the static lists are built, so a malformed signature string would
            // fail type initialization rather than a single patch.
            Description = "Steam lobby size (CreateLobbyAsync(4))",
            Assembly = "Networking.Steam.dll", Class = "SteamLobbyService",
            Nested = "<InitializeAsHost>d__3", Method = "MoveNext", ArgCount = 0,
            Signature = Hex("B9 04 00 00 00 E8"), ImmOffset = 1, ImmSize = 4, ScanLength = 0x500,
        },
        new()
        {
            Description = "EOS lobby size (host)", Assembly = "Networking.EOS.dll", Class = "EOSLobbyService",
            Nested = "<InitializeAsHost>d__24", Method = "MoveNext", ArgCount = 0,
            Signature = Hex("48 C7 44 24 68 04 00 00 00"), ImmOffset = 5, ImmSize = 4, ScanLength = 0xA00,
        },
        new()
        {
            Description = "EOS lobby size (CreateLobbyOptions)", Assembly = "Networking.EOS.dll", Class = "EOSLobbyService",
            Nested = null, Method = "CreateLobbyOptions", ArgCount = 0,
            Signature = Hex("48 C7 43 08 04 00 00 00"), ImmOffset = 4, ImmSize = 4, ScanLength = 0x180,
        },
        new()
        {
            Description = "EOS free-slot count (GetSlotsAvailable)", Assembly = "Networking.EOS.dll", Class = "EOSLobbySearcher",
            Nested = null, Method = "GetSlotsAvailable", ArgCount = 1,
            Signature = Hex("B9 04 00 00 00 2B C8"), ImmOffset = 1, ImmSize = 4, ScanLength = 0x60,
        },
        new()
        {
            Description = "EOS free-slot count (GetLobbies)", Assembly = "Networking.EOS.dll", Class = "EOSLobbySearcher",
            Nested = "<GetLobbies>d__8", Method = "MoveNext", ArgCount = 0,
            Signature = Hex("BE 04 00 00 00 2B F0"), ImmOffset = 1, ImmSize = 4, ScanLength = 0xB00,
        },
        new()
        {
            Description = "Matchmaking: lobby has places left", Assembly = "Runtime.dll", Class = "LobbyFiller",
            Nested = null, Method = "LobbyHasPlacesLeft", ArgCount = 0,
            Signature = Hex("83 F8 04 0F 9C C0"), ImmOffset = 2, ImmSize = 1, ScanLength = 0xA0,
        },
        new()
        {
            Description = "Matchmaking: squad filling", Assembly = "Runtime.dll", Class = "LobbyFiller",
            Nested = "<TryToFillSquad>d__5", Method = "MoveNext", ArgCount = 0,
            Signature = Hex("83 F8 04 0F 8D"), ImmOffset = 2, ImmSize = 1, ScanLength = 0xC00,
        },
        new()
        {
            Description = "Host approval check", Assembly = "Runtime.dll", Class = "HostState",
            Nested = null, Method = "OnApprovalCheck", ArgCount = 2,
            Signature = Hex("83 F8 04 0F 8D"), ImmOffset = 2, ImmSize = 1, ScanLength = 0x340,
        },
        new()
        {
            Description = "Host connection status", Assembly = "Runtime.dll", Class = "HostState",
            Nested = null, Method = "GetConnectionStatus", ArgCount = 1,
            Signature = Hex("83 F8 04 0F 8D"), ImmOffset = 2, ImmSize = 1, ScanLength = 0x1C0,
        },
        new()
        {
            Description = "Server full check", Assembly = "Runtime.dll", Class = "NetworkStateMachine",
            Nested = null, Method = "IsServerFull", ArgCount = 0,
            Signature = Hex("83 F8 04 0F 9D C0"), ImmOffset = 2, ImmSize = 1, ScanLength = 0xF0,
        },
    };

    // Lift the limit on capture speed scaling past 4 players.
    private static readonly List<Site> CaptureSpeedSites = new()
    {
        new()
        {
            // ImmOffset 4 points at the fifth signature byte, and the single-byte Patch replaces
            // it.
            Description = "Capture speed for 5+ players (IncreaseCaptureTime)", Assembly = "Runtime.dll", Class = "CapturePoint",
            Nested = null, Method = "IncreaseCaptureTime", ArgCount = 1,
            Signature = Hex("41 83 F8 01 74 05 0F 57 F6"), ImmOffset = 4, Patch = Hex("EB"), ScanLength = 0xE0,
        },
        new()
        {
            Description = "Capture speed for 5+ players (UpdateProgressOnOwner)", Assembly = "Runtime.dll", Class = "CapturePoint",
            Nested = null, Method = "UpdateProgressOnOwner", ArgCount = 0,
            Signature = Hex("83 F9 01 74 05 0F 57 F6"), ImmOffset = 3, Patch = Hex("EB"), ScanLength = 0x330,
        },
    };

    private static readonly List<Site> ZoneRadiusSites = new()
    {
        new()
        {
            // Both radius methods share one signature, while the variant-change and spawn entries
            // use a second one.
            Description = "Capture zone radius past 4 players", Assembly = "Runtime.dll", Class = "CapturePoint",
            Nested = null, Method = "GetRadiusForNumberOfPlayers", ArgCount = 0,
            Signature = Hex("0F 2F C1 76 08 0F 28 C1 EB 03"), ImmOffset = 3, Patch = Hex("EB"), ScanLength = 0xA0,
        },
        new()
        {
            Description = "Capture zone radius past 4 players (variant change)", Assembly = "Runtime.dll", Class = "CapturePoint",
            Nested = null, Method = "OnActiveVariantIndexChanged", ArgCount = 2,
            Signature = Hex("0F 2F C8 76 08 0F 28 C8 EB 03"), ImmOffset = 3, Patch = Hex("EB"), ScanLength = 0x170,
        },
        new()
        {
            Description = "Sacrifice zone radius past 4 players", Assembly = "Runtime.dll", Class = "SacrificePoint",
            Nested = null, Method = "GetRadiusForNumberOfPlayers", ArgCount = 0,
            Signature = Hex("0F 2F C1 76 08 0F 28 C1 EB 03"), ImmOffset = 3, Patch = Hex("EB"), ScanLength = 0xA0,
        },
        new()
        {
            Description = "Sacrifice zone radius past 4 players (spawn)", Assembly = "Runtime.dll", Class = "SacrificePoint",
            Nested = null, Method = "OnNetworkSpawn", ArgCount = 0,
            Signature = Hex("0F 2F C8 76 08 0F 28 C8 EB 03"), ImmOffset = 3, Patch = Hex("EB"), ScanLength = 0x3B0,
        },
    };

    // The shop purchase timer is written at several sites that must agree, so every
    // write site is patched together.
    private static readonly List<Site> ShopTimerSites = new()
    {
        new()
        {
            // ImmOffset 6 equals the signature length, so the target bytes start right after the
            // matched six bytes.
            Description = "Shop time limit (SetChoosingPlayersRpc)", Assembly = "Runtime.dll", Class = "StoreManager",
            Nested = null, Method = "SetChoosingPlayersRpc", ArgCount = 1,
            Signature = Hex("C7 87 90 01 00 00"), ImmOffset = 6, ScanLength = 0x450,
        },
        new()
        {
            Description = "Shop time limit (StartCountdown)", Assembly = "Runtime.dll", Class = "StoreManager",
            Nested = null, Method = "StartCountdown", ArgCount = 0,
            Signature = Hex("C7 81 90 01 00 00"), ImmOffset = 6, ScanLength = 0x50,
        },
        new()
        {
            Description = "Shop time limit (selection loop)", Assembly = "Runtime.dll", Class = "StoreManager",
            Nested = "<HandleMultiplayerStoreSelection>d__82", Method = "MoveNext", ArgCount = 0,
            Signature = Hex("C7 87 90 01 00 00"), ImmOffset = 6, ScanLength = 0x150,
        },
    };

    /// <summary>
    /// Starting at 30 means a first request for 30 seconds writes nothing.
    /// </summary>
    private static float appliedShopSeconds = 30f;

    // Sets the shop purchase timer (seconds) to the requested value at every known
    // write site, unless that value is already in place.
    public static void ApplyShopTimer(float seconds)
    {
        // Out-of-range input is pulled to the nearest limit, e.g. 2 becomes 5 and 600 becomes 300.
        seconds = Math.Clamp(seconds, 5f, 300f);
        // A tolerance of 0.01 treats, e.g., 30.004 as already applied.
        if (Math.Abs(seconds - appliedShopSeconds) < 0.01f) return;

        // BitConverter yields four bytes in the machine's byte order.
        byte[] floatBytes = BitConverter.GetBytes(seconds);
        int ok = 0;
        foreach (Site s in ShopTimerSites)
        {
            // All three sites share the same array instance, and a 0 is passed where ApplyAll
            // passes a player count.
            s.Patch = floatBytes;
            try { if (Apply(s, 0)) ok++; }
            catch (Exception e) { Plugin.Log.LogWarning($"[native] {s.Description}: error {e.Message}"); }
        }

        // The value is recorded only when every site succeeded. After a partial failure no value
        // counts as applied, so a later call with any value, the previous one too, writes again.
        appliedShopSeconds = ok == ShopTimerSites.Count ? seconds : float.NaN;
        // The "0.#" format prints 30 as "30" and 12.5 as "12.5".
        Plugin.Log.LogInfo($"[native] Shop time limit set to {seconds:0.#}s ({ok}/{ShopTimerSites.Count} sites).");
    }

    /// <summary>
    /// Takes no action when both flags are false. Unlike the shop timer, it keeps no record of
    /// earlier calls, so each call patches the chosen sites again.
    /// </summary>
    public static void ApplyObjectiveFixes(bool captureSpeed, bool zoneRadius)
    {
        // A fresh list keeps the static tables unchanged while the chosen groups are combined.
        List<Site> sites = new();
        if (captureSpeed) sites.AddRange(CaptureSpeedSites);
        if (zoneRadius) sites.AddRange(ZoneRadiusSites);
        if (sites.Count == 0) return;

        int ok = 0;
        foreach (Site s in sites)
        {
            // A false result or an exception leaves ok unchanged; the exception message is logged
            // and the loop moves on.
            try { if (Apply(s, 0)) ok++; }
            catch (Exception e) { Plugin.Log.LogWarning($"[native] {s.Description}: error {e.Message}"); }
        }
        Plugin.Log.LogInfo($"[native] {ok}/{sites.Count} objective fixes applied.");
    }

    /// <summary>
    /// maxPlayers goes to every player-cap site as given; no range check is made here.
    /// </summary>
    public static void ApplyAll(int maxPlayers)
    {
        int applied = 0;
        foreach (Site s in Sites)
        {
            try { if (Apply(s, maxPlayers)) applied++; }
            catch (Exception e) { Plugin.Log.LogWarning($"[native] {s.Description}: error {e.Message}"); }
        }
        Plugin.Log.LogInfo($"[native] {applied}/{Sites.Count} player-cap sites patched to {maxPlayers}.");
        // A site counts as missed whether Apply returned false or threw, e.g. 8/10 triggers this
        // warning.
        if (applied < Sites.Count)
            Plugin.Log.LogWarning("[native] Some sites were not patched - the game may have updated. Lobbies may still cap at 4 in some paths.");
    }

    private static nint GetMethodPointer(Site s)
    {
        // The empty string is the namespace, so Class must be in the global namespace of the named
        // assembly.
        nint klass = IL2CPP.GetIl2CppClass(s.Assembly, "", s.Class);
        if (klass == IntPtr.Zero)
            throw new Exception($"class {s.Class} not found");
        // Nested lookup replaces klass, so Method is then searched on the nested type only.
        if (s.Nested != null)
        {
            klass = IL2CPP.GetIl2CppNestedType(klass, s.Nested);
            if (klass == IntPtr.Zero)
                throw new Exception($"nested type {s.Nested} not found");
        }
        // Returns zero when no method matches both the name and the argument count.
        nint methodInfo = IL2CPP.il2cpp_class_get_method_from_name(klass, s.Method, s.ArgCount);
        if (methodInfo == IntPtr.Zero)
            throw new Exception($"method {s.Method} not found");
        // Reads the first pointer-sized field of the method info record and takes it as the native
        // entry address; zero means there is no native body.
        nint ptr = Marshal.ReadIntPtr(methodInfo);
        if (ptr == IntPtr.Zero)
            throw new Exception("method has no native code");
        // Each failure throws a plain Exception whose message the callers put into their warning
        // log.
        return ptr;
    }

    private static byte[] Hex(string s)
    {
        // Spaces are only separators, e.g. "83 F8 04" becomes "83F804".
        s = s.Replace(" ", "");
        // Integer division drops a trailing odd character; six pairs give a six-byte array.
        byte[] b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }
}
