using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MoreWizards;

// extra elites, curse stacks, boss attack speed and boss adds, scaled by the extra wizards
[HarmonyPatch]
internal static class EnemyExtras
{
    private static bool spawningExtraElites;

    // live boss objective we keep topping up with adds, nulled when it is collected
    private static EndBossObjective bossObjective;
    private static float addsTimer;
    private static float nextCheck;

    private static bool IsServer
    {
        get
        {
            try
            {
                // Touching NetworkManager outside a session can throw, so any failure counts as
                // not the server.
                return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
            }
            catch
            {
                return false;
            }
        }
    }

    // integer part + chance of one more, so 1.6 is usually 2, sometimes 1
    private static int RollCount(float amount)
    {
        // Zero or negative amounts spawn nothing; e.g. 1.6 floors to 1 and adds one more when
        // Random.value < 0.6, so 2 about 60% of the time.
        if (amount <= 0f) return 0;
        int whole = (int)Math.Floor(amount);
        return whole + (UnityEngine.Random.value < amount - whole ? 1 : 0);
    }


    // more elites per extra wizard; the guard stops the re-entrant call double counting
    [HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.SpawnEliteEnemy))]
    [HarmonyPostfix]
    private static void SpawnElite_Postfix(EnemySpawner __instance, EliteEnemyConfiguration eliteEnemyConfig)
    {
        // SpawnEliteEnemy is called again from inside this postfix, so without this guard each
        // extra elite would trigger another round of extras and recurse.
        if (spawningExtraElites) return;
        if (!IsServer) return;

        int extra = DifficultyPatches.ExtraPlayers();
        int count = RollCount(extra * Plugin.ElitesPerExtraPlayer.Value);
        if (count <= 0) return;

        spawningExtraElites = true;
        try
        {
            for (int i = 0; i < count; i++)
                __instance.SpawnEliteEnemy(eliteEnemyConfig);
            Plugin.Log.LogInfo($"Elite spawn: +{count} extra for {extra} extra wizard(s).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Extra elites: " + e);
        }
        finally
        {
            spawningExtraElites = false;
        }
    }


    // adds Stronger Enemies curse stacks per extra wizard
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.SetHighestStrongerEnemiesCurseStacks))]
    [HarmonyPostfix]
    private static void CurseStacks_Postfix(RunManager __instance)
    {
        try
        {
            int extra = DifficultyPatches.ExtraPlayers();
            // Floored, not rolled, so a fractional per-player setting only adds a stack once extra
            // * value reaches a whole number; e.g. 2 extra at 0.4 gives 0.
            int add = (int)Math.Floor(extra * Plugin.StrongerEnemiesStacksPerExtraPlayer.Value);
            if (add <= 0) return;

            int before = __instance.highestStrongerEnemiesCurseStacks;
            __instance.highestStrongerEnemiesCurseStacks = before + add;
            Plugin.Log.LogInfo($"Stronger Enemies stacks: {before} -> {before + add} ({extra} extra wizard(s)).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Curse stacks: " + e);
        }
    }


    // divide the boss's time between attacks and its delay before the first attack
    // by 1+extra*mult
    [HarmonyPatch(typeof(BossPhase), nameof(BossPhase.Awake))]
    [HarmonyPostfix]
    private static void BossPhase_Awake(BossPhase __instance)
    {
        try
        {
            float mult = 1f + DifficultyPatches.ExtraPlayers() * RunSettings.BossAttackSpeedPerExtraPlayer;
            // No extra wizards (or a zero multiplier) leaves the boss timings untouched; e.g. 2
            // extra at 0.25 gives 1.5, so 3s between attacks becomes 2s.
            if (mult <= 1.001f) return;
            __instance.timeBetweenAttacks /= mult;
            __instance.delayBeforeFirstAttack /= mult;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Boss attack speed: " + e);
        }
    }


    // waves of regular enemies to help the boss, scaled to the extra wizards.
    // RunManager.Update spawns one burst every interval while the boss is alive.
    [HarmonyPatch(typeof(EndBossObjective), nameof(EndBossObjective.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void BossObjective_Spawn(EndBossObjective __instance)
    {
        // Runs for every client too; only the spawning in Run_Update is limited to the server.
        bossObjective = __instance;
        addsTimer = 0f;
    }

    // piggybacks on RunManager.Update for a cadence
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.Update))]
    [HarmonyPostfix]
    private static void Run_Update()
    {
        if (!Plugin.BossAddsEnabled.Value || bossObjective == null) return;
        float now = Time.time;
        // Throttles the work to every half second; addsTimer advances by the tick period, not by
        // real elapsed time.
        if (now < nextCheck) return;
        const float tickPeriod = 0.5f;
        nextCheck = now + tickPeriod;

        try
        {
            // The boss objective's native object is gone (level ended), so stop tracking it.
            if (bossObjective.WasCollected)
            {
                bossObjective = null;
                return;
            }
            if (!IsServer) return; // spawn waves on the server only

            HealthContainer boss = bossObjective.bossHealthContainer;
            // no boss spawned yet, or it's dead: nothing to add for
            if (boss == null || boss.WasCollected || boss.IsHealthZero())
            {
                // Resetting here means the first wave comes a full interval after the boss
                // appears, not immediately.
                addsTimer = 0f;
                return;
            }

            int extra = DifficultyPatches.ExtraPlayers();
            if (extra <= 0) return;

            addsTimer += tickPeriod;
            // The interval is never shorter than 5 seconds whatever the config says.
            if (addsTimer < Mathf.Max(5f, Plugin.BossAddsIntervalSeconds.Value)) return;
            addsTimer = 0f;

            int count = RollCount(extra * Plugin.BossAddsPerExtraPlayer.Value);
            if (count <= 0) return;

            EnemySpawner spawner = null;
            // Singleton lookup can throw when no instance is registered; falls back to a scene
            // search.
            try { spawner = Singleton<EnemySpawner>.Instance; } catch { }
            if (spawner == null) spawner = UnityEngine.Object.FindObjectOfType<EnemySpawner>();
            if (spawner == null) return;

            if (!TryPickWaveEnemy(spawner, out EnemyType type)) return;

            // ring around the boss rather than on top of it
            var cfg = new EnemyGroupSpawnConfig(type, count, boss.transform, 6f, 12f, 0f, 1.5f, EnemySpawnRotation.RandomYRotationAroundAllAxis);
            spawner.SpawnGroupAsync(cfg);
            Plugin.Log.LogInfo($"Boss adds: {count} x {type}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Boss adds: " + e);
            bossObjective = null; // drop a stale reference so we stop retrying this level
        }
    }

    // a random enemy from the current wave, weighted by its probabilities for the selected world
    private static bool TryPickWaveEnemy(EnemySpawner spawner, out EnemyType type)
    {
        type = default;
        WaveConfiguration wave = spawner.currentWave;
        if (wave == null) return false;

        Il2CppSystem.Collections.Generic.List<WaveConfiguration.EnemyProbability> probs =
            wave.EnemyProbabilitiesForSelectedWorld;
        // Falls back to the world-independent table when the selected world has none.
        if (probs == null || probs.Count == 0) probs = wave.EnemyProbabilities;
        if (probs == null || probs.Count == 0) return false;

        float total = 0f;
        for (int i = 0; i < probs.Count; i++)
            total += Mathf.Max(0f, probs[i].Probability);

        // Negative weights count as zero; if every weight is zero the pick falls through to the
        // last entry.
        float pick = UnityEngine.Random.value * (total > 0f ? total : 1f);
        for (int i = 0; i < probs.Count; i++)
        {
            pick -= Mathf.Max(0f, probs[i].Probability);
            // The last-entry check covers float rounding leaving pick just above zero.
            if (pick <= 0f || i == probs.Count - 1)
            {
                type = probs[i].Type;
                return true;
            }
        }
        return false;
    }
}
