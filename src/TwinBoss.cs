using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MoreWizards;

/// <summary>
/// Each extra player gives the final boss a chance to have a twin (extra players × per-player
/// percent, capped at 100%). The twin is spawned alongside the boss. When the original boss falls
/// first, the health bar moves to the twin and the end of the fight is held back until the twin
/// is dead as well.
/// </summary>
[HarmonyPatch]
internal static class TwinBoss
{
    private static NetworkObject twin;
    private static HealthContainer twinHealth;
    private static EndBossObjective objective;
    private static EndBossObjective.__c__DisplayClass27_0 heldClosure;
    private static bool heldDepleted;
    private static bool heldDespawn;
    private static bool releasing;
    private static float nextTick;

    /// <summary>
    /// "is not null" checks the managed reference, so a twin already destroyed keeps the fight
    /// watched until the held lines are replayed.
    /// </summary>
    private static bool TwinActive =>
        twin is not null;

    /// <summary>
    /// Counts as dead when any reference is gone or collected, the twin is despawned, or its health
    /// is zero.
    /// </summary>
    private static bool TwinDead =>
        twin == null || twin.WasCollected || !twin.IsSpawned ||
        twinHealth == null || twinHealth.WasCollected || twinHealth.IsHealthZero();
    private static float twinDeadSince = -1f;

    private static void Reset()
    {
        twin = null;
        twinHealth = null;
        objective = null;
        heldClosure = null;
        heldDepleted = heldDespawn = releasing = false;
        twinDeadSince = -1f;
    }

    // Clear our references on every spawn of the objective.
    [HarmonyPostfix, HarmonyPatch(typeof(EndBossObjective), "OnNetworkSpawn")]
    private static void Objective_Spawn() => Reset();

    /// <summary>
    /// After the boss is spawned, maybe spawn the twin too.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(EndBossObjective), "SpawnBoss")]
    private static void SpawnBoss_Postfix(EndBossObjective __instance)
    {
        try
        {
            NetworkManager netManager = NetworkManager.Singleton;
            // Only the server spawns the twin, and only one twin per fight.
            if (netManager == null || !netManager.IsServer || TwinActive)
            {
                return;
            }

            int extraCount = DifficultyPatches.ExtraPlayers();
            if (extraCount <= 0)
            {
                return;
            }

            // Example: 0.25 per extra player with 3 extra players gives 0.75, a 75% chance; 5
            // extra players clamp to 100%.
            float chance = Mathf.Clamp01(Plugin.TwinBossChancePerExtraPlayer.Value * extraCount);
            // Random.value is in [0, 1], so a chance of 0 never spawns and 1 almost always does.
            if (UnityEngine.Random.value >= chance)
            {
                Plugin.Log.LogInfo($"Twin boss: not this time ({chance:P0} chance).");
                return;
            }

            BossConfig config = __instance.bossConfigToSpawn;
            NetworkObject prefab = config?.BossPrefab;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Twin boss: no boss prefab.");
                return;
            }

            // Turned 180 degrees around Y; the offset is Plugin.TwinBossSpacing.Value along the
            // rotated right axis from the objective.
            Quaternion rotation = Quaternion.Euler(0f, 180f, 0f);
            Vector3 position = __instance.transform.position + rotation * Vector3.right * Plugin.TwinBossSpacing.Value;

            NetworkObject spawned = netManager.SpawnManager.InstantiateAndSpawn(prefab, 0UL, false, false, false, position, rotation);
            if (spawned == null)
            {
                Plugin.Log.LogWarning("Twin boss: spawn failed.");
                return;
            }

            twin = spawned;
            // May be null if the prefab has no HealthContainer; TwinDead then counts the twin as
            // dead at once.
            twinHealth = spawned.GetComponentInChildren<HealthContainer>();
            objective = __instance;

            // Reports the twin to the objective as a spawned enemy, like the original boss.
            __instance.InvokeEnemySpawnedRpc(new NetworkObjectReference(spawned));

            Plugin.Log.LogInfo($"Twin boss spawned: {config.BossType} x2 ({chance:P0} chance, {extraCount} extra wizard(s)).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Twin boss (spawn): {ex}");
        }
    }

    /// <summary>
    /// The original boss just went down. Hold the closure back and move the health bar to
    /// the twin instead. The prefix returns false, so the vanilla line is skipped.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_Boolean_DamageInfo_PDM_0")]
    private static bool BossHealthDepleted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
    {
        // The releasing flag lets the replayed call from Run_Update pass through instead of being
        // held again.
        if (releasing || !TwinActive || TwinDead)
        {
            return true;
        }

        // Keep the closure so Run_Update can replay this line once the twin is dead; without it
        // the end of the fight never starts.
        heldClosure = __instance;
        heldDepleted = true;
        SwitchHealthBarToTwin();
        Plugin.Log.LogInfo("Twin boss: first boss down, the twin is still fighting.");
        return false;
    }

    /// <summary>
    /// The original boss finished despawning. Hold that line back too while the twin still
    /// stands.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_PDM_0")]
    private static bool BossDespawnStarted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
    {
        // The despawn line can run before or after the depleted line; both prefixes store the same
        // closure, so either one is enough for the release in Run_Update.
        if (releasing || !TwinActive || TwinDead)
        {
            return true;
        }

        heldClosure = __instance;
        heldDespawn = true;
        return false;
    }

    /// <summary>
    /// Point the boss health bar at the twin.
    /// </summary>
    private static void SwitchHealthBarToTwin()
    {
        try
        {
            if (objective == null || objective.WasCollected || twin == null)
            {
                return;
            }

            // Keeps the original boss type for the bar, since the twin uses the same config.
            objective.SetBossHealthContainerRpc(new NetworkObjectReference(twin), objective.bossConfigToSpawn.BossType);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Twin boss (health bar): {ex.Message}");
        }
    }

    /// <summary>
    /// Check the boss fight's progress. Once both bosses are down, release the held closure.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(RunManager), "Update")]
    private static void Run_Update()
    {
        if (!TwinActive)
        {
            return;
        }

        float now = Time.time;
        if (now < nextTick)
        {
            return;
        }
        // Checks run at most four times a second, not every frame.
        nextTick = now + 0.25f;

        try
        {
            if (!TwinDead)
            {
                twinDeadSince = -1f;
                return;
            }

            // Stamp only the first tick the twin is seen dead; a living twin sets this back to -1
            // above.
            if (twinDeadSince < 0f)
            {
                twinDeadSince = now;
            }

            // The original boss went down first: release the held health-depleted line.
            if (heldDepleted && heldClosure != null)
            {
                heldDepleted = false;
                // Set before the replay so the prefix lets it through; the finally clears it even
                // if the call throws.
                releasing = true;
                try
                {
                    // Replayed with false and no damage info, since the original arguments are not
                    // kept.
                    heldClosure.Method_Internal_Void_Boolean_DamageInfo_PDM_0(false, null);
                }
                finally
                {
                    releasing = false;
                }
            }

            // Release the held despawn line once the twin is gone, or ten seconds after its death.
            bool twinGone = twin.WasCollected || !twin.IsSpawned;
            // The ten-second limit covers a twin that reaches zero health but stays spawned, so
            // the fight cannot stall forever.
            if (heldDespawn && heldClosure != null && (twinGone || now - twinDeadSince > 10f))
            {
                heldDespawn = false;
                releasing = true;
                try
                {
                    heldClosure.Method_Internal_Void_PDM_0();
                }
                finally
                {
                    releasing = false;
                }
            }

            // Nothing is held any more: once the twin is also gone, forget about the whole fight.
            if (!heldDespawn && !heldDepleted && (twinGone || now - twinDeadSince > 10f))
            {
                Plugin.Log.LogInfo("Twin boss: both bosses defeated.");
                Reset();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Twin boss (release): {ex}");
            // On any error drop all state, so the next tick stops watching the twin and later
            // calls are not held.
            Reset();
        }
    }

    /// <summary>
    /// Make sure nothing held carries over if the run ends before both bosses have died.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(RunManager), "OnNetworkDespawn")]
    private static void Run_Despawn() => Reset();
}
