using System;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;

namespace MoreWizards;

internal static partial class HostConfig
{
    // Nothing from the host this long after joining (well over its 1.5 s resend) means it has no mod.
    private const float HostSilenceSeconds = 5f;

    // ---- client: listen, and fall back when the host is silent ----------------------------------

    private static void ClientTick(NetworkManager nm)
    {
        if (nm.CustomMessagingManager == null) return;
        // Once per NetworkManager; going offline clears registeredOn, so each new connection listens again.
        if (registeredOn != nm.Pointer)
        {
            handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                new Action<ulong, FastBufferReader>(OnReceived));
            nm.CustomMessagingManager.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = nm.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }

        if (heardFromHost || warnedMissing || Time.unscaledTime - joinedAt < HostSilenceSeconds) return;
        // Begin first: it clears warnedMissing. A payload that arrives later still takes over.
        if (!overriding) Begin();
        warnedMissing = true;
        Plugin.Log.LogWarning("The host doesn't have MoreWizards: nothing came from it, so this game uses vanilla difficulty.");
        foreach (var kv in whenHostLacksMod) Set(kv.Key, kv.Value);
    }
}
