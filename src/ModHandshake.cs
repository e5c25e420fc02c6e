using System;
using System.Text;
using System.Text.Json.Nodes;
using HarmonyLib;
using Unity.Netcode;

namespace MoreWizards;

/// <summary>
/// A joiner with the plug-in adds its MoreWizards version to the connection data it sends. A host
/// with RequireModForJoiners refuses, with the game's own incompatible-version status, any joiner
/// whose data lacks that same version. The game's payload reader ignores the added field.
/// </summary>
[HarmonyPatch]
internal static class ModHandshake
{
    private const string Field = "moreWizards";

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartClient))]
    [HarmonyPrefix]
    private static void StartClient_Prefix(NetworkManager __instance)
    {
        try
        {
            var data = __instance.NetworkConfig.ConnectionData;
            var payload = data != null && data.Length > 0 ? JsonNode.Parse(Encoding.UTF8.GetString(data)) as JsonObject : null;
            payload ??= new JsonObject();
            payload[Field] = Plugin.Version;
            __instance.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(payload.ToJsonString());
        }
        catch (Exception e) { Plugin.Log.LogError($"Mod handshake (join): {e}"); }
    }

    [HarmonyPatch(typeof(HostState), nameof(HostState.OnApprovalCheck))]
    [HarmonyPostfix]
    private static void Approval_Postfix(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // Whoever the game refuses stays refused; with the option off, whoever it accepts gets in.
        if (!Plugin.RequireModForJoiners.Value || !response.Approved) return;
        string version = null;
        try { version = (JsonNode.Parse(Encoding.UTF8.GetString(request.Payload)) as JsonObject)?[Field]?.GetValue<string>(); }
        catch { }
        if (version == Plugin.Version) return;

        response.Approved = false;
        response.Reason = ConnectStatus.IncompatibleVersion.ToString();
        Plugin.Log.LogInfo($"Refused a joiner without MoreWizards {Plugin.Version} (it has {version ?? "none"}).");
    }
}
