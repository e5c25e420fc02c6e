using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MoreWizards;

// Multiplayer-scaled enemy difficulty, applied as multipliers on the game's own difficulty
// values, which the game reads fresh every spawn. Player count comes from the in-run player
// identities first, falling back to the session's player count.
//
// With scaling off, the player count is still kept up to date; the multipliers then reduce
// to the flat settings.
[HarmonyPatch]
internal static class DifficultyPatches
{
    // ---- Player count --------------------------------------------------------

    private static int cachedFrame = -1;
    private static int cachedCount = 1;
    private static int lastLoggedCount = -1;

    // Per-frame cached so the hot enemy-construction patches below don't hammer the game.
    internal static int PlayerCount()
    {
        int frame = Time.frameCount;
        // Every call within one frame returns the same count, so the resolve and log in
        // QueryPlayerCount run at most once per frame.
        if (frame == cachedFrame) return cachedCount;
        cachedFrame = frame;
        cachedCount = Math.Max(1, QueryPlayerCount());
        return cachedCount;
    }

    // Singleton first, then a live-object cache (re-resolved at most once a second while stale).
    private static GameplayPlayerManager cachedGpm;
    private static SessionManager cachedSession;
    private static float nextGpmFind, nextSessionFind;

    private static T Resolve<T>(Func<T> singleton, ref T cache, ref float nextFind) where T : UnityEngine.Object
    {
        try
        {
            var s = singleton();
            if (s != null) return s;
        }
        catch { }

        // WasCollected is checked because the cached wrapper can outlive its native object across
        // scene changes.
        if (cache != null && !cache.WasCollected) return cache;
        // While nothing is found, FindObjectOfType is retried at most once a second, and null is
        // returned in between.
        if (Time.unscaledTime < nextFind) return null;
        nextFind = Time.unscaledTime + 1f;
        try { cache = UnityEngine.Object.FindObjectOfType<T>(); } catch { cache = null; }
        return cache;
    }

    // The in-run identity list is preferred; the session's player count is the fallback.
    internal static int QueryPlayerCount()
    {
        int count = 0;
        string source = "";
        try
        {
            var gpm = Resolve(() => Singleton<GameplayPlayerManager>.Instance, ref cachedGpm, ref nextGpmFind);
            var ids = gpm?.Identities;
            if (ids != null && ids.Count > 0)
            {
                count = ids.Count;
                source = "in-run players";
            }
        }
        catch { }

        if (count == 0)
        {
            try
            {
                var sm = Resolve(() => SingletonPersistent<SessionManager>.Instance, ref cachedSession, ref nextSessionFind);
                if (sm != null)
                {
                    count = sm.GetNumberOfPlayers();
                    source = "session";
                }
            }
            catch { }
        }

        if (count <= 0)
        {
            count = 1;
            source = "fallback";
        }

        // A line is logged only when the count changes, not on every frame's query.
        if (count != lastLoggedCount)
        {
            lastLoggedCount = count;
            Plugin.Log.LogInfo($"Player count: {count} ({source}).");
        }
        return count;
    }

    // Extra players beyond the configured baseline; 0 when scaling is off.
    internal static int ExtraPlayers()
    {
        if (!RunSettings.ScalingEnabled) return 0;
        // A count at or under the baseline gives 0; for example 4 players with a baseline of 2
        // give 2 extra.
        return Math.Max(0, PlayerCount() - RunSettings.ScalingStartsAbove);
    }

    /// <summary>
    /// With 2 extra players, 0.5 per player and a flat multiplier of 1, health is 1 × (1 + 2 × 0.5)
    /// = 2×.
    /// </summary>
    private static float HealthMult => RunSettings.FlatHealthMultiplier * (1f + ExtraPlayers() * RunSettings.HealthPerExtraPlayer);
    private static float DamageMult => RunSettings.FlatDamageMultiplier * (1f + ExtraPlayers() * RunSettings.DamagePerExtraPlayer);
    private static float SpawnMult  => RunSettings.FlatSpawnMultiplier  * (1f + ExtraPlayers() * RunSettings.SpawnsPerExtraPlayer);
    /// <summary>
    /// The cap is built on the flat spawn multiplier, with its own per-player rate.
    /// </summary>
    private static float CapMult    => RunSettings.FlatSpawnMultiplier  * (1f + ExtraPlayers() * RunSettings.EnemyCapPerExtraPlayer);

    // ---- Patches -------------------------------------------------------------

    // Enemy health (regular + boss -- both go through EnemyHealthContainer).
    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.CalculateMaxHealth))]
    [HarmonyPostfix]
    private static void MaxHealth_Postfix(ref float __result)
    {
        float m = HealthMult;
        // A multiplier of 1 is skipped as a no-op, and zero or negative ones are ignored so that
        // values never collapse to zero or flip sign.
        if (m != 1f && m > 0f) __result *= m;
    }

    // Enemy damage, via the difficulty attack multiplier.
    [HarmonyPatch(typeof(EnemyDifficultyParameters), nameof(EnemyDifficultyParameters.GetAttackMultiplier))]
    [HarmonyPostfix]
    private static void Attack_Postfix(ref float __result)
    {
        float m = DamageMult;
        if (m != 1f && m > 0f) __result *= m;
    }

    // Spawn concurrency, batch size and interval from the wave configuration.
    [HarmonyPatch(typeof(WaveConfiguration), nameof(WaveConfiguration.MinNumberOfConcurrentEnemiesForDifficulty), MethodType.Getter)]
    [HarmonyPostfix]
    private static void MinConcurrent_Postfix(ref int __result)
    {
        float m = SpawnMult;
        // Counts are rounded and kept at least 1, so scaling down never removes spawns entirely.
        if (m != 1f && m > 0f) __result = Mathf.Max(1, Mathf.RoundToInt(__result * m));
    }

    [HarmonyPatch(typeof(WaveConfiguration), nameof(WaveConfiguration.NumberOfEnemiesPerSpawnForCycle), MethodType.Getter)]
    [HarmonyPostfix]
    private static void PerSpawn_Postfix(ref int __result)
    {
        float m = SpawnMult;
        if (m != 1f && m > 0f) __result = Mathf.Max(1, Mathf.RoundToInt(__result * m));
    }

    [HarmonyPatch(typeof(WaveConfiguration), nameof(WaveConfiguration.SpawnIntervalInSecondsForDifficultyAndCycle), MethodType.Getter)]
    [HarmonyPostfix]
    private static void Interval_Postfix(ref float __result)
    {
        float m = SpawnMult;
        // The interval is divided, so a 2× spawn multiplier halves the time between spawns.
        if (m != 1f && m > 0f) __result = __result / m;
    }

    // Crowd cap: re-pinned every spawner frame from a cached un-scaled base, on its own
    // multiplier.
    private static readonly Dictionary<IntPtr, (EnemySpawner Spawner, int BaseCap)> baseCaps = new();

    [HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.Update))]
    [HarmonyPrefix]
    private static void Spawner_Update(EnemySpawner __instance)
    {
        try
        {
            IntPtr key = __instance.Pointer;
            int baseCap;
            // The base cap is read only on the first sight of a spawner; later frames read the
            // already-scaled field, so reading it again would compound the multiplier.
            if (baseCaps.TryGetValue(key, out var seen)) baseCap = seen.BaseCap;
            else
            {
                baseCap = __instance.maxNumberOfConcurrentEnemies;
                // Spawners that are gone are dropped once the cache exceeds 64 entries, which
                // bounds its growth; surviving spawners keep their un-scaled base.
                if (baseCaps.Count > 64)
                    foreach (var e in baseCaps) if (e.Value.Spawner == null) baseCaps.Remove(e.Key);
                baseCaps[key] = (__instance, baseCap);
            }
            float m = CapMult;
            int target = m > 0f ? Mathf.Max(1, Mathf.RoundToInt(baseCap * m)) : baseCap;
            if (__instance.maxNumberOfConcurrentEnemies != target) __instance.maxNumberOfConcurrentEnemies = target;
        }
        catch { }
    }
}
