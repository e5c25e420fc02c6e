using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MoreWizards;

/// <summary>
/// Every setting that isn't personal is taken from whoever hosts the lobby and used by everyone else
/// for the duration of the connection. You should only ever have to configure the game once: host it,
/// and whoever joins sees the same world.
///
/// The host re-sends its settings every 1.5 seconds while the lobby is open, so a joining client picks
/// them up as they arrive, not at the next run.
///
/// Safety: a client NEVER saves a host's value to its own config file, and leaving the game puts
/// everything back exactly as it was.
/// </summary>
internal static partial class HostConfig
{
    // Originals worth putting back are keyed by entry OBJECT, not key.
    private static readonly Dictionary<ConfigEntryBase, string> originals = new();

    /// <summary>
    /// Set once in Init. Every method that dereferences it with ! assumes Init has already run.
    /// </summary>
    private static ConfigFile? cfg;
    private static string messageName = "";

    // Settings this computer keeps to itself (section.key, or section.* for everything in a section).
    // Stops a host's font or keybind from landing in a joiner's own config file and staying there.
    private static string[] personal = Array.Empty<string>();

    private static Dictionary<string, string> whenHostLacksMod = new();

    // Whether a feature is actually on.
    private static Func<bool>? active;

    private static CustomMessagingManager.HandleNamedMessageDelegate? handler;
    private static IntPtr registeredOn = IntPtr.Zero;
    private static float nextSend;
    private static float joinedAt;
    private static string? lastSent;
    private static string? lastApplied;
    private static bool overriding;
    private static bool heardFromHost;
    private static bool warnedMissing;
    private static bool ownSaveOnConfigSet;

    // ---- who's driving ------------------------------------------------------------------------

    /// <summary>True while what you see in the config screen is the host's, not yours.</summary>
    internal static bool FromHost => overriding && heardFromHost;

    // ---- wiring ---------------------------------------------------------------------------------

    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
                              Dictionary<string, string> offWithoutHost, Func<bool>? isActive = null)
    {
        cfg          = plugin.Config;
        messageName = guid + ".HostConfig";
        personal    = personalKeys ?? Array.Empty<string>();
        whenHostLacksMod = offWithoutHost   ?? new();
        active      = isActive;
        cfg.SettingChanged += OnSettingChanged;

        // Driven by a MonoBehaviour polling every frame rather than by patches on the game's
        // connect/disconnect methods, so it works whichever way the connection was made.
        plugin.AddComponent<HostConfigRunner>();
    }

    // While driving, a change to a personal setting puts this computer's own values back on disk.
    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // SavePersonal writes values back through SetSerializedValue, which raises
            // SettingChanged again. This flag keeps that from recursing. Changes made while not
            // driving are left to BepInEx's normal saving.
            if (!overriding || savingPersonal) return;
            if (IsPersonal(e.ChangedSetting.Definition)) SavePersonal();
        }
        catch { /* nothing we do is worth crashing the game over */ }
    }

    private static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    private static bool IsPersonal(ConfigDefinition d)
    {
        // A pattern ending in ".*" matches a whole section. For example, "Fonts.*" has the two
        // characters stripped and then matches any entry whose section is "Fonts".
        foreach (var p in personal)
            if (p.EndsWith(".*") ? d.Section == p[..^2] : Id(d) == p) return true;
        return false;
    }

    // ---- value format: serialized text, so we never need a converter per type ------------------
    //
    // "section\x1Fkey\x1Fserialized value" per entry, entries joined by \x1E, and each value lands
    // through SetSerializedValue().

    // ---- host: sample and send ------------------------------------------------------------------

    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // This only counts as "a client" when it's listening, NOT the server, and a feature is
            // actually running. Anything else gives the host's values back; the server sends.
            bool online = nm != null && nm.IsListening;
            // Only a connected non-server takes the host's values, and only while the feature is
            // active. The host and offline players fall through to the code below.
            if (online && !nm.IsServer && (active == null || active()))
            {
                ClientTick(nm!);
                return;
            }

            // Restore runs before HostTick, so a machine that goes from client to host never sends
            // values it borrowed from someone else.
            if (overriding) Restore();   // connection gone without a clean disconnect — fail back
            if (online && nm!.IsServer) HostTick(nm);
            if (!online) registeredOn = IntPtr.Zero;
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings: {e.Message}"); }
    }

    private static void HostTick(NetworkManager nm)
    {
        // Uses unscaledTime, so pausing or changing the time scale does not stall the resend. The
        // check also bails until messaging exists.
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        // Resending regardless of changes lets a late joiner get the settings within about 1.5
        // seconds.
        nextSend = Time.unscaledTime + 1.5f;

        var parts = new List<string>();
        foreach (var kv in cfg!)
        {
            if (IsPersonal(kv.Key)) continue;     // this computer's own — a joiner keeps theirs
            parts.Add($"{kv.Key.Section}\x1F{kv.Key.Key}\x1F{kv.Value.GetSerializedValue()}");
        }
        string payload = string.Join("\x1E", parts);

        // The starting capacity is two bytes per character plus 64 for the length prefix. A
        // 500-character payload gets 1064 bytes.
        using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(payload);
        // Fragmented delivery, because the full settings list can be larger than one packet.
        nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        // The payload goes out every 1.5 seconds, so it is logged only when its text differs from
        // the last send.
        if (payload != lastSent)
        {
            lastSent = payload;
            Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    // ---- client: receive and apply --------------------------------------------------------------

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload);
            // The first message from the host switches this machine into driving mode. Later
            // messages just refresh the values.
            if (!overriding) Begin();
            heardFromHost = true;
            // Identical resends are ignored, so the same payload is applied only once.
            if (payload == lastApplied) return;
            lastApplied = payload;

            // Set raw, through each entry's serialized value.
            int n = 0;
            foreach (var pair in payload.Split('\x1E'))
            {
                var p = pair.Split('\x1F');
                // Entries that don't split into exactly section, key and value are skipped, not
                // applied.
                if (p.Length != 3) continue;
                var def = new ConfigDefinition(p[0], p[1]);
                // Personal entries are filtered here as well as on the host, so a host that sends
                // them still can't override them.
                if (IsPersonal(def)) continue;     // a joiner's own — never taken from the host's computer
                if (Set(Id(def), p[2])) n++;
            }
            Plugin.Log.LogInfo($"Using the host's settings ({n} values).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings (receive): {e.Message}"); }
    }

    // Switch to driving, and stop every setting change from touching the disk for the duration.
    private static void Begin()
    {
        overriding    = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied   = null;
        // Remembered so that Restore can put back the saving behaviour this computer had before.
        ownSaveOnConfigSet = cfg!.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
    }

    // Write a serialized value into a live entry, remembering its original the first time.
    //
    // Returns false if the host sent something we don't have — the caller counts applied entries.
    private static bool Set(string id, string value)
    {
        foreach (var kv in cfg!)
        {
            if (Id(kv.Key) != id) continue;
            var entry = kv.Value;
            // Only the first value seen is recorded. Later host updates therefore never replace
            // this computer's own original.
            if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();
            // Skip when the value is unchanged.
            if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
            return true;
        }
        return false;
    }

    // Write this computer's own values back, save them, then put the host's values in place again —
    // so the settings file on disk only ever holds this computer's own settings.
    private static void SavePersonal()
    {
        // Must be set before the first SetSerializedValue below, or OnSettingChanged would
        // re-enter.
        savingPersonal = true;
        var host = new Dictionary<ConfigEntryBase, string>();
        try
        {
            foreach (var kv in originals)
            {
                // The host's value is captured before this computer's original replaces it, so the
                // finally block can bring it back.
                host[kv.Key] = kv.Key.GetSerializedValue();
                kv.Key.SetSerializedValue(kv.Value);
            }
            // The save happens while only this computer's own values are live in the entries.
            cfg!.Save();
        }
        finally
        {
            // The host's values are put back even if saving throws. One entry that fails doesn't
            // stop the rest.
            foreach (var kv in host)
                try { kv.Key.SetSerializedValue(kv.Value); } catch { }
            savingPersonal = false;
        }
    }
    private static bool savingPersonal;

    private static void Restore()
    {
        // Every borrowed entry gets its original back. The map is then cleared, so the next
        // session records fresh originals.
        foreach (var kv in originals)
            try { kv.Key.SetSerializedValue(kv.Value); } catch { /* leave this one alone */ }
        originals.Clear();
        overriding    = false;
        heardFromHost = false;
        lastApplied   = null;
        // The saving behaviour is restored before Save, so the file is written with this
        // computer's values.
        cfg!.SaveOnConfigSet = ownSaveOnConfigSet;
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

// Drives HostConfig.Tick() every frame.
public class HostConfigRunner : MonoBehaviour
{
    /// <summary>
    /// IL2CPP-injected MonoBehaviours need this pointer constructor for the interop layer to create
    /// them.
    /// </summary>
    public HostConfigRunner(IntPtr ptr) : base(ptr) { }
    private void Update() => HostConfig.Tick();
}
