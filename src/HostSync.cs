using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;

namespace MoreWizards;

/// <summary>
/// Host sends, one client receives, for the duration of the run.
///
/// The host sends its run settings as a named message from inside the StartRun RPC; clients listen
/// once RunManager spawns and use the host's values until RunManager is destroyed.
/// </summary>
[HarmonyPatch]
internal static class HostSync
{
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void RunManager_Spawn()
    {
        // Only clients listen; the server is the one sending.
        try
        {
            var nm = NetworkManager.Singleton;
            // The server returns here, so it never registers a handler for its own message.
            if (nm == null || nm.IsServer || nm.CustomMessagingManager == null) return;
            // The converted delegate is created once and kept in a static field, so later spawns
            // reuse the same one.
            if (handler == null)
                handler = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    new Action<ulong, FastBufferReader>(OnConfigReceived));
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, handler);
        }
        catch (Exception e) { Plugin.Log.LogError($"Host sync (listen): {e}"); }
    }
    private const string MessageName = Plugin.Guid + ".Config";
    private static CustomMessagingManager.HandleNamedMessageDelegate? handler;

    private static void OnConfigReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            // With syncing turned off, the message still arrives but is dropped. RunSettings stays
            // on the local config.
            if (!Plugin.SyncHostSettings.Value) return;
            reader.ReadValueSafe(out string payload);
            RunSettings.Apply(payload);
            Plugin.Log.LogInfo($"Using host settings for this run: {payload}");
        }
        catch (Exception e) { Plugin.Log.LogError($"Host sync (receive): {e}"); }
    }

    // ---- host: send, from inside the game's own RPC ---------------------------------------------
    // Prefix records whether this call is actually being executed on the server; the Postfix sends.
    // Anything that fails leaves the client on its own config.

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
    [HarmonyPrefix]
    private static void StartRun_Prefix(RunManager __instance, out bool __state)
    {
        __state = false;
        // The RPC method also runs on the caller's side to send the call. Only the Server
        // execution stage means the body is actually running on the server.
        try { __state = __instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Server; }
        catch { }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
    [HarmonyPostfix]
    private static void StartRun_Postfix(bool __state)
    {
        // Nothing is sent for the client-side pass of the RPC.
        if (!__state) return;
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;

            string payload = RunSettings.Serialize();
            // The buffer is sized from the UTF-8 byte count, doubled, plus 64 for the length
            // prefix.
            int size = System.Text.Encoding.UTF8.GetByteCount(payload) * 2 + 64;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(payload);
            // Not fragmented, so the serialized payload has to fit in a single message.
            nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
            Plugin.Log.LogInfo("Sent host settings to all clients.");
        }
        catch (Exception e) { Plugin.Log.LogError($"Host sync (send): {e}"); }
    }

    /// <summary>
    /// Leaving the run drops the host's values and puts the local shop timer back.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy))]
    [HarmonyPostfix]
    private static void RunManager_Despawn() => RunSettings.Clear();
}
