using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace MoreWizards;

// If enabled, the final level spawns a few extra bosses at once. They are not shared or locked:
// each one has its own health, and the others keep going when one dies.
[HarmonyPatch]
internal static class ExtraBosses
{
    private sealed class Extra
    {
        public NetworkObject Obj;
        public HealthContainer Health;
        public BossType Type;

        /// <summary>
        /// Dead also covers a boss still spawned at zero health, or one whose health container was
        /// never found. Gone only asks whether the object has left the network.
        /// </summary>
        public bool Dead => Obj == null || Obj.WasCollected || !Obj.IsSpawned || Health == null || Health.WasCollected || Health.IsHealthZero();
        public bool Gone => Obj == null || Obj.WasCollected || !Obj.IsSpawned;
    }

    private static readonly List<Extra> extras = new();
    private static EndBossObjective objective;
    private static EndBossObjective.__c__DisplayClass27_0 heldClosure; // the one the game planned to despawn when the main boss dies
    private static bool heldDepleted, heldDespawn;                     // and whether that has already happened
    private static bool releasing; // let the game's own despawn through when it happens
    private static float nextTick;
    internal static EndBossObjective CurrentObjective;
    private static bool Active => extras.Count > 0;

    // Every distinct boss that can be picked as an extra.
    internal static List<BossConfig> AllBosses()
    {
        var result = new List<BossConfig>();
        try
        {
            var list = BossConfigRepository.Get();
            for (var i = 0; list != null && i < list.Count; i++)
            {
                var cfg = list[i];
                if (cfg == null || cfg.BossPrefab == null) continue;
                // One entry per BossType, and the first config listed wins.
                if (result.Exists(x => x.BossType == cfg.BossType)) continue;
                result.Add(cfg);
            }
        }
        catch { }
        return result;
    }

    // Which boss the game itself spawned - they resolve the rest from this.
    internal static BossConfig ConfigFor(NetworkObject obj)
    {
        if (obj == null) return null;
        string name;
        // Stripping "(Clone)" lets a spawned instance match its prefab's name.
        try { name = obj.gameObject.name.Replace("(Clone)", "").Trim(); } catch { return null; }
        foreach (var cfg in AllBosses())
        {
            try { if (cfg.BossPrefab.gameObject.name == name) return cfg; } catch { }
        }
        return null;
    }

    internal static string DisplayName(BossType t) => t switch { BossType.BigEye => "Sol'phish", BossType.Wurm => "Krog'wa", BossType.Kiter => "Mul'gath", _ => t.ToString() };

    // The extras to fight alongside the main boss.
    private static List<BossConfig> PickExtras(BossConfig main, int count)
    {
        var result = new List<BossConfig>();
        if (!Plugin.ExtraBossRandom.Value)
        {
            for (var i = 0; i < count; i++) result.Add(main);
            return result;
        }

        var pool = AllBosses();
        // With no known bosses, the main boss is repeated.
        if (pool.Count == 0)
        {
            for (var i = 0; i < count; i++) result.Add(main);
            return result;
        }

        // Shuffle the other two (or more) bosses and take them in that order.
        var others = pool.FindAll(b => b.BossType != main.BossType);
        // Fisher-Yates shuffle. The int Range excludes its upper bound, so j falls in 0..i.
        for (var i = others.Count - 1; i > 0; i--)
        {
            var j = UnityEngine.Random.Range(0, i + 1);
            (others[i], others[j]) = (others[j], others[i]);
        }
        foreach (var cfg in others)
        {
            if (result.Count >= count) break;
            result.Add(cfg);
        }

        // Fewer different bosses than extras wanted: just repeat at random.
        while (result.Count < count) result.Add(pool[UnityEngine.Random.Range(0, pool.Count)]);
        return result;
    }

    // Whether every extra is dead, and whether every extra has left the network.
    private static bool AllExtrasDead { get { foreach (var e in extras) if (!e.Dead) return false; return true; } }
    private static bool AllExtrasGone { get { foreach (var e in extras) if (!e.Gone) return false; return true; } }
    // Since when all extras have been dead.
    private static float allDeadSince = -1;

    // The boss the main health bar is currently showing. Only used to know when to switch.
    private static Extra barOn;
    // True when the original boss is already dead and the extras carry the level.
    private static bool firstBossDown;

    private static void Reset()
    {
        extras.Clear();
        objective = null;
        heldClosure = null;
        barOn = null;
        firstBossDown = releasing = heldDespawn = heldDepleted = false;
        allDeadSince = -1;
    }

    // A fresh objective starts with no extras.
    [HarmonyPatch(typeof(EndBossObjective), "OnNetworkSpawn")]
    [HarmonyPostfix]
    private static void Objective_Spawn(EndBossObjective __instance)
    {
        // Clears anything left from an earlier objective before this one starts.
        Reset();
        CurrentObjective = __instance;
    }

    // The extras are started from here, after the original boss already exists.
    [HarmonyPatch(typeof(EndBossObjective), "SpawnBoss")]
    [HarmonyPostfix]
    private static void SpawnBoss_Postfix(EndBossObjective __instance)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // Spawning is server-only. Active stops a second SpawnBoss call from adding another
            // set of extras.
            if (nm == null || !nm.IsServer || Active) return;
            if (!Plugin.ExtraBossesEnabled.Value) return;

            var wizards = DifficultyPatches.QueryPlayerCount();
            var needed = Plugin.ExtraBossMinPlayers.Value;
            if (wizards < needed)
            {
                Plugin.Log.LogInfo($"Extra bosses: {wizards} wizard(s), need {needed}.");
                return;
            }

            var bossToSpawn = __instance.bossConfigToSpawn;
            var mainPrefab = bossToSpawn?.BossPrefab;
            if (mainPrefab == null)
            {
                Plugin.Log.LogWarning("Extra bosses: no boss prefab.");
                return;
            }
            // At most five rolls, so ExtraBossChances is indexed from 0 up to 4.
            var max = Math.Clamp(Plugin.ExtraBossCount.Value, 1, Plugin.MaxExtraBossSlots);
            var rolled = new List<string>();
            int count = 0;
            for (int i = 0; i < max; i++)
            {
                var chance = Mathf.Clamp(Plugin.ExtraBossChances[i].Value, 0f, 100f);
                var hit = UnityEngine.Random.value * 100f < chance;
                if (hit) count++;
                // Numbered from 2 because the original boss is boss 1.
                rolled.Add($"boss {i + 2}: {chance:0.#}% {(hit ? "yes" : "no")}");
            }
            Plugin.Log.LogInfo($"Extra bosses ({wizards} wizards): {string.Join(", ", rolled)}.");
            if (count == 0) return;

            var picks = PickExtras(bossToSpawn, count);
            // Face the way the main boss faces.
            var rot = Quaternion.Euler(0f, 180f, 0f);
            var origin = __instance.transform.position;
            var spacing = Plugin.ExtraBossSpacing.Value;
            for (int i = 1; i <= count; i++)
            {
                // Alternating left and right so they stack up as a group.
                var side = (i % 2 == 1 ? 1f : -1f) * spacing * ((i + 1) / 2);
                // Local X is the boss's own left and right.
                var pos = origin + rot * Vector3.right * side;
                // A null pick falls back to the main boss's config, and a null prefab to the main
                // prefab.
                var cfg = picks[i - 1] ?? bossToSpawn;
                var prefab = cfg.BossPrefab ?? mainPrefab;

                var obj = nm.SpawnManager.InstantiateAndSpawn(prefab, destroyWithScene: true, position: pos, rotation: rot);
                if (obj == null)
                {
                    Plugin.Log.LogWarning($"Extra bosses: spawn #{i} ({cfg.BossType}) failed.");
                    continue;
                }
                extras.Add(new Extra { Obj = obj, Health = obj.GetComponentInChildren<HealthContainer>(), Type = cfg.BossType });
                __instance.InvokeEnemySpawnedRpc(new NetworkObjectReference(obj));
            }

            if (extras.Count > 0)
            {
                // objective is set only when at least one extra exists.
                // MoveHealthBarToNextLivingBoss does nothing without it.
                objective = __instance;
                Plugin.Log.LogInfo($"Extra bosses: {bossToSpawn.BossType} with {string.Join(", ", extras.ConvertAll(e => e.Type.ToString()))} this fight.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Extra bosses (spawn): {e}");
        }
    }

    // The final objective marks the level over the moment its boss dies. Holding that one call
    // back is the whole trick: the extras play on, and the level ends only once they are down too.
    [HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_Boolean_DamageInfo_PDM_0")]
    [HarmonyPrefix]
    private static bool BossHealthDepleted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
    {
        // Pass the call through when it is our own replay from Run_Update, when no extras were
        // spawned, or when every extra is already dead. Otherwise swallow it so the level does not
        // end yet.
        if (releasing || !Active || AllExtrasDead) return true;

        // Hold the call until the extras are down, and point the health bar at one of them.
        heldClosure = __instance;
        heldDepleted = true;
        firstBossDown = true;
        MoveHealthBarToNextLivingBoss();
        Plugin.Log.LogInfo("Extra bosses: original boss down, more to go.");
        return false;
    }

    // The boss begins to sink away. While extras are still alive this is held back as well.
    [HarmonyPatch(typeof(EndBossObjective.__c__DisplayClass27_0), "Method_Internal_Void_PDM_0")]
    [HarmonyPrefix]
    private static bool BossDespawnStarted_Prefix(EndBossObjective.__c__DisplayClass27_0 __instance)
    {
        if (releasing || !Active || AllExtrasDead) return true;
        // Both prefixes store the same closure type into heldClosure. The release in Run_Update
        // replays both held methods on that one instance.
        heldClosure = __instance;
        heldDespawn = true;
        return false;
    }

    // The boss health bar can only watch one boss, and the objective normally points it at the
    // original on spawn. Once that one is dead and the level is running on a different boss,
    // the bar has to follow it - otherwise the players are fighting with an empty bar.
    private static void MoveHealthBarToNextLivingBoss()
    {
        try
        {
            if (objective == null || objective.WasCollected) return;
            foreach (var e in extras)
            {
                if (e.Dead) continue;
                // The bar is already on this boss, so no RPC is sent again.
                if (ReferenceEquals(barOn, e)) return;
                barOn = e;
                objective.SetBossHealthContainerRpc(new NetworkObjectReference(e.Obj), e.Type);
                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Extra bosses (health bar): {e.Message}");
        }
    }

    // The boss status panel reacts to a boss dying by showing that dead boss. While another
    // boss is still alive, the panel is repainted to that one instead.
    [HarmonyPatch(typeof(ObjectiveDetailPanel_BossHealth.__c__DisplayClass18_0), "Method_Internal_Void_Boolean_DamageInfo_PDM_0")]
    [HarmonyPrefix]
    private static bool PanelBossDied_Prefix(ObjectiveDetailPanel_BossHealth.__c__DisplayClass18_0 __instance)
    {
        try
        {
            var dead = __instance.healthContainer;
            var panel = __instance.__4__this;
            // Returning true lets the game's own handling run unchanged.
            if (dead == null || panel == null) return true;

            var alive = OtherLivingBoss(dead);
            if (alive == null) return true;
            var obj = OwnerObject(alive);
            if (obj == null) return true;

            var cfg = ConfigFor(obj);
            if (cfg != null)
            {
                // A cached entry can point at the dead boss's old portrait; refresh both.
                try { panel.bossConfig = cfg; panel.InitializeUIElements(); } catch { }
            }
            panel.InitializeUIEvents(obj);
            panel.InitializeHealthBar(obj);
            Plugin.Log.LogInfo($"Extra bosses: health bar moved to the next boss ({LivingBossCount(dead)} left).");
            return false; // the replacement wrote the screen - the game's own line would only undo it
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Extra bosses (panel): {e.Message}");
            return true;
        }
    }

    private static NetworkObject OwnerObject(UnityEngine.Component c)
    {
        // The health container is usually a child of the boss, but not always the direct parent.
        try { return c.GetComponentInParent<NetworkObject>(); }
        catch { return null; }
    }

    private static string BossName(UnityEngine.Component c)
    {
        var obj = OwnerObject(c);
        try { return obj == null ? "" : obj.gameObject.name.Replace("(Clone)", "").Trim(); }
        catch { return ""; }
    }

    private static bool AliveBoss(EnemyHealthContainer c)
    {
        // "is not null" checks the managed reference. WasCollected and Unity's overloaded != then
        // catch a wrapper whose native object is already destroyed.
        return c is not null && !c.WasCollected && c != null && c.gameObject.activeInHierarchy && !c.IsHealthZero();
    }

    // Another living boss whose prefab is one of the known bosses.
    private static EnemyHealthContainer OtherLivingBoss(EnemyHealthContainer dead)
    {
        var deadObj = OwnerObject(dead);
        var names = BossPrefabNames();
        foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
        {
            if (!AliveBoss(c)) continue;
            // Compared by owning NetworkObject, so the dying boss is skipped even if its container
            // is a deeper child.
            if (OwnerObject(c) == deadObj) continue;
            // Only objects named like a boss prefab count, so ordinary enemies with an
            // EnemyHealthContainer never take the bar.
            if (!names.Contains(BossName(c))) continue;
            return c;
        }
        return null;
    }

    private static int LivingBossCount(EnemyHealthContainer dead)
    {
        var deadObj = OwnerObject(dead);
        var names = BossPrefabNames();
        int result = 0;
        foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
        {
            if (!AliveBoss(c)) continue;
            if (OwnerObject(c) == deadObj) continue;
            if (!names.Contains(BossName(c))) continue;
            result++;
        }
        return result;
    }

    // The prefab name of every boss that can appear.
    internal static HashSet<string> BossPrefabNames()
    {
        var result = new HashSet<string>();
        foreach (var cfg in AllBosses())
        {
            try { result.Add(cfg.BossPrefab.gameObject.name); } catch { }
        }
        return result;
    }

    [HarmonyPatch(typeof(RunManager), "Update")]
    [HarmonyPostfix]
    private static void Run_Update()
    {
        if (!Active) return;
        var now = Time.time;
        if (now < nextTick) return;
        // Checks run at most four times a second, not every frame.
        nextTick = now + 0.25f;
        try
        {
            // If the extra on the health bar died, move the bar to the next one still standing.
            if (firstBossDown && barOn != null && barOn.Dead && !AllExtrasDead)
                MoveHealthBarToNextLivingBoss();
            // Any living extra restarts the ten-second wait from scratch.
            if (!AllExtrasDead) { allDeadSince = -1; return; }
            if (allDeadSince < 0) allDeadSince = now;

            // The extras are all down. Let the calls that were being held back go through; the
            // despawn waits until the extras are gone too, or ten seconds have passed.
            var done = AllExtrasGone || now - allDeadSince > 10;
            if (heldDepleted && heldClosure != null)
            {
                // Cleared before the call, so the held call runs at most once even if it throws.
                heldDepleted = false;
                releasing = true;
                // The held call is replayed with releasing set, so the prefix above lets it
                // through instead of holding it again. The finally clears the flag even if the
                // call throws.
                try { heldClosure.Method_Internal_Void_Boolean_DamageInfo_PDM_0(false, null); }
                finally { releasing = false; }
            }
            if (heldDespawn && heldClosure != null && done)
            {
                heldDespawn = false;
                releasing = true;
                try { heldClosure.Method_Internal_Void_PDM_0(); }
                finally { releasing = false; }
            }
            // Reset only once nothing is held and the extras are gone or ten seconds have passed.
            // If the original boss is still alive, nothing was held, and Reset makes Active false
            // so its later death goes through untouched.
            if (!heldDepleted && !heldDespawn && done)
            {
                Plugin.Log.LogInfo(firstBossDown ? "Extra bosses: all bosses defeated." : "Extra bosses: extras defeated, original boss remains.");
                Reset();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Extra bosses (release): {e}");
            Reset();
        }
    }

    [HarmonyPatch(typeof(RunManager), "OnDestroy")]
    [HarmonyPostfix]
    private static void Run_Despawn()
    {
        try
        {
            // On the host, despawn any extras still around when the run ends.
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
                foreach (var e in extras)
                {
                    // Despawn(true) also destroys the object. Each extra has its own try so one
                    // failure does not skip the rest.
                    try { if (!e.Gone) e.Obj.Despawn(true); }
                    catch { }
                }
        }
        catch { }
        // Runs on clients as well, so no state carries into the next run.
        Reset();
    }
}
