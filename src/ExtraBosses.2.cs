using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;

namespace MoreWizards {

    // The level completes when its one boss dies, so the original boss's death and despawn
    // are held while any extra boss is still alive, then replayed.
    [HarmonyPatch]
    internal static class ExtraBosses {

        private static readonly List<Extra> extras = new List<Extra>();

        // the objective and the held closure of the original boss's callbacks
        private static EndBossObjective objective;
        /// <summary>
        /// Holds one closure; the depleted and despawn callbacks come from the same closure object,
        /// so the later hold overwrites the earlier with the same instance.
        /// </summary>
        private static EndBossObjective.__c__DisplayClass27_0 heldClosure;
        private static bool heldDepleted;   // which callback was held, replayed at release
        private static bool heldDespawn;
        /// <summary>
        /// Set only around our own replays so the prefixes below let the held calls run through.
        /// </summary>
        private static bool releasing;      // our own replay, let it through untouched
        private static bool firstBossDown;  // the original boss's death was held; extras remain

        // the extra the objective's boss health bar was moved to, null = original
        private static Extra barOn;
        private static float nextTick;

        private static bool Active => extras.Count > 0;
        private static bool AllExtrasDead
        {
            get { foreach (var e in extras) if (!e.Dead) return false; return true; }
        }
        private static bool AllExtrasGone
        {
            get { foreach (var e in extras) if (!e.Gone) return false; return true; }
        }

        private static void Reset()
        {
            extras.Clear();
            objective = null;
            heldClosure = null;
            barOn = null;
            firstBossDown = releasing = heldDespawn = heldDepleted = false;
            allDeadSince = -1f;
        }

        // a new level started, forget anything from the last one
        [HarmonyPatch(typeof(EndBossObjective), "OnNetworkSpawn")]
        [HarmonyPostfix]
        private static void Objective_Spawn() => Reset();

        // the boss is spawned here; on the server, roll and spawn the extras beside it
        [HarmonyPatch(typeof(EndBossObjective), "SpawnBoss")]
        [HarmonyPostfix]
        private static void SpawnBoss_Postfix(EndBossObjective __instance)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Active stops a second SpawnBoss in the same fight from adding more extras.
                if (nm == null || !nm.IsServer || Active || !Plugin.ExtraBossesEnabled.Value) return;

                int players = DifficultyPatches.QueryPlayerCount();
                int minPlayers = Plugin.ExtraBossMinPlayers.Value;
                if (players < minPlayers)
                {
                    Plugin.Log.LogInfo($"Extra bosses: {players} wizard(s), need {minPlayers}.");
                    return;
                }

                var config = __instance.bossConfigToSpawn;
                var prefab = config?.BossPrefab;
                if (prefab == null) { Plugin.Log.LogWarning("Extra bosses: no boss prefab."); return; }

                // roll each extra boss's chance and log what it decided
                int max = Math.Clamp(Plugin.ExtraBossCount.Value, 1, 5);
                var rolled = new List<string>();
                int spawning = 0;
                for (int i = 0; i < max; i++)
                {
                    float ch = Mathf.Clamp(Plugin.ExtraBossChances[i].Value, 0f, 100f);
                    bool gets = UnityEngine.Random.value * 100f < ch;
                    if (gets) spawning++;
                    rolled.Add($"boss {i + 2}: {ch:0.#}% {(gets ? "yes" : "no")}");
                }
                Plugin.Log.LogInfo($"Extra bosses ({players} wizards): {string.Join(", ", rolled)}.");

                // the extras stand in a row through the objective, alternating either side,
                // the configured gap apart
                if (spawning == 0) return;
                Quaternion spawnRot = Quaternion.Euler(0f, 180f, 0f);
                Vector3 origin = __instance.transform.position;
                float gap = Plugin.ExtraBossSpacing.Value; // gap between neighbours
                for (int i = 1; i <= spawning; i++)
                {
                    int side = i % 2 == 1 ? 1 : -1;
                    // Integer division pairs the steps: i=1..4 gives 1,-1,2,-2 times the gap, so
                    // with gap 8 the offsets are 8,-8,16,-16.
                    float offset = side * gap * ((i + 1) / 2); // 1,-1,2,-2: steps out each side
                    // Offsets run along the rotated right axis, so the row crosses the objective's
                    // position sideways.
                    Vector3 pos = origin + spawnRot * Vector3.right * offset;
                    var spawned = nm.SpawnManager.InstantiateAndSpawn(
                        prefab, 0UL, false, false, false, pos, spawnRot);
                    if (spawned == null)
                    {
                        Plugin.Log.LogWarning($"Extra bosses: spawn #{i} failed.");
                        continue;
                    }
                    extras.Add(new Extra { Obj = spawned, Health = spawned.GetComponentInChildren<HealthContainer>() });

                    // Reports each extra to the objective the same way the game reports spawned
                    // enemies.
                    __instance.InvokeEnemySpawnedRpc(new NetworkObjectReference(spawned));
                }

                if (extras.Count > 0)
                {
                    objective = __instance;
                    Plugin.Log.LogInfo($"Extra bosses: {config.BossType} x{extras.Count + 1} this fight.");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Extra bosses (spawn): " + e); }
        }

        // hold the original boss's death while an extra is still alive, and move the bar on
        [HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_Boolean_DamageInfo_PDM_0")]
        [HarmonyPrefix]
        private static bool BossHealthDepleted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
        {
            // With no extras, or all of them already dead, the original boss's death goes through
            // normally.
            if (releasing || !Active || AllExtrasDead) return true;
            heldClosure = __instance;
            heldDepleted = true;
            firstBossDown = true;
            MoveHealthBarToNextLivingBoss();
            Plugin.Log.LogInfo("Extra bosses: original boss down, more to go.");
            // Returning false skips the game's completion handling until Run_Update replays it.
            return false;
        }

        // hold the original boss's despawn likewise
        [HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_PDM_0")]
        [HarmonyPrefix]
        private static bool BossDespawnStarted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
        {
            // Holding the despawn keeps the original boss's despawn from ending the level early.
            if (releasing || !Active || AllExtrasDead) return true;
            heldClosure = __instance;
            heldDespawn = true;
            return false;
        }

        // Point the objective's boss health bar at the first living extra, through the game's
        // own SetBossHealthContainerRpc.
        private static void MoveHealthBarToNextLivingBoss()
        {
            try
            {
                if (objective == null || objective.WasCollected) return;
                foreach (var e in extras)
                {
                    if (e.Dead) continue;
                    // Avoids resending the RPC while the bar already tracks this extra.
                    if (barOn == e) return; // already on it
                    barOn = e;
                    objective.SetBossHealthContainerRpc(new NetworkObjectReference(e.Obj), objective.bossConfigToSpawn.BossType);
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Extra bosses (health bar): " + e.Message); }
        }

        // When the boss the detail panel follows dies and another boss of the same kind is
        // still alive, set the panel up again on that boss instead of letting it close.
        [HarmonyPatch(typeof(ObjectiveDetailPanel_BossHealth.__c__DisplayClass18_0), "Method_Internal_Void_Boolean_DamageInfo_PDM_0")]
        [HarmonyPrefix]
        private static bool PanelBossDied_Prefix(ObjectiveDetailPanel_BossHealth.__c__DisplayClass18_0 __instance)
        {
            try
            {
                var died = __instance.healthContainer;
                var panel = __instance.__4__this;
                if (died == null || panel == null) return true;

                var next = OtherLivingBoss(died);
                // No other living boss of the same name means the panel closes as usual.
                if (next == null) return true;

                // the panel is set up from the network object that owns the health container
                var netObject = OwnerObject(next);
                if (netObject == null) return true;

                panel.InitializeUIEvents(netObject);
                panel.InitializeHealthBar(netObject);
                Plugin.Log.LogInfo($"Extra bosses: health bar moved to the next boss ({LivingBossCount(died)} left).");
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Extra bosses (panel): " + e.Message); }
            return true;
        }

        // ---- other bosses that are still up, found by scanning for health containers
        // whose owning object has the same name

        private static NetworkObject OwnerObject(Component c)
        {
            try { return c.GetComponentInParent<NetworkObject>(); }
            catch { return null; }
        }

        private static string BossName(Component c)
        {
            var no = OwnerObject(c);
            // Instantiated copies get a "(Clone)" suffix; stripping it lets extras match the
            // original by name.
            try { return no == null ? "" : no.gameObject.name.Replace("(Clone)", "").Trim(); }
            catch { return ""; }
        }

        // not destroyed, active in the hierarchy and with health left
        private static bool AliveBoss(EnemyHealthContainer c)
        {
            // Destroyed or inactive containers are not counted as living bosses.
            return c != null && !c.WasCollected && c != null && c.gameObject.activeInHierarchy && !c.IsHealthZero();
        }

        private static EnemyHealthContainer OtherLivingBoss(EnemyHealthContainer dead)
        {
            var name = BossName(dead);
            // An empty name would match any unnamed object, so no match is attempted.
            if (string.IsNullOrEmpty(name)) return null;
            var deadObj = OwnerObject(dead);
            foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
            {
                // Skips the boss that just died even if its health has not yet read zero.
                if (!AliveBoss(c) || OwnerObject(c) == deadObj) continue;
                if (BossName(c) == name) return c;
            }
            return null;
        }

        private static int LivingBossCount(EnemyHealthContainer dead)
        {
            var name = BossName(dead);
            var deadObj = OwnerObject(dead);
            int n = 0;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
                if (AliveBoss(c) && OwnerObject(c) != deadObj && BossName(c) == name) n++;
            return n;
        }

        // checked four times a second while extras are up
        [HarmonyPatch(typeof(RunManager), "Update")]
        [HarmonyPostfix]
        private static void Run_Update()
        {
            if (!Active) return;
            float now = Time.time;
            if (now < nextTick) return;
            nextTick = now + 0.25f;

            try
            {
                // once the original is down, keep the bar on a living extra
                if (firstBossDown && barOn != null && barOn.Dead && !AllExtrasDead)
                    MoveHealthBarToNextLivingBoss();

                // Any living extra restarts the all-dead clock.
                if (!AllExtrasDead) { allDeadSince = -1f; return; }

                // every extra is dead: replay what was held from the original boss
                if (allDeadSince < 0f) allDeadSince = now;

                // wait for the extras to despawn, or 10s at most
                bool extrasClear = AllExtrasGone || (now - allDeadSince) > 10f;

                // The held death is replayed as soon as every extra is dead; the despawn waits for
                // extrasClear.
                if (heldDepleted && heldClosure != null)
                {
                    heldDepleted = false;
                    releasing = true;
                    // Arguments false and null are what this replay passes in place of the
                    // original call's arguments.
                    try { heldClosure.Method_Internal_Void_Boolean_DamageInfo_PDM_0(false, null); }
                    finally { releasing = false; }
                }

                // the despawn is replayed only once the extras are clear
                if (heldDespawn && heldClosure != null && extrasClear)
                {
                    heldDespawn = false;
                    releasing = true;
                    try { heldClosure.Method_Internal_Void_PDM_0(); }
                    finally { releasing = false; }
                }

                // nothing held any more and the extras are clear: done with this fight
                if (!heldDepleted && !heldDespawn && extrasClear)
                {
                    Plugin.Log.LogInfo(firstBossDown
                        ? "Extra bosses: all bosses defeated."
                        : "Extra bosses: extras defeated, original boss remains.");
                    Reset();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Extra bosses (release): " + e);
                // On any failure tracking is dropped, so later original-boss callbacks are no
                // longer held.
                Reset();
            }
        }

        // drop everything when the run manager is destroyed
        [HarmonyPatch(typeof(RunManager), "OnDestroy")]
        [HarmonyPostfix]
        private static void Run_Despawn() => Reset();

        private sealed class Extra
        {
            public NetworkObject Obj;
            public HealthContainer Health;
            /// <summary>
            /// An extra counts as dead once despawned, destroyed, missing health, or at zero
            /// health.
            /// </summary>
            public bool Dead => Obj == null || Obj.WasCollected || !Obj.IsSpawned
                                || Health == null || Health.WasCollected || Health.IsHealthZero();
            /// <summary>
            /// Gone only tracks the network object, so a dead but still-spawned extra is not gone.
            /// </summary>
            public bool Gone => Obj == null || Obj.WasCollected || !Obj.IsSpawned;
        }

        // when all extras were first seen dead, -1 = not yet
        private static float allDeadSince = -1f;
    }
}
