/*
 * Decides each run setting from either a host payload or this computer's config entries. Serialize
 * builds the host's payload, Apply parses a received one into a key-value map, and Clear drops it.
 * Each property reads the map first and uses its local config entry when no map is held, the key
 * is absent, or the text does not parse. Apply and Clear also push the shop time limit through
 * NativePatcher whenever the source changes.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace MoreWizards;

/// <summary>
/// The run settings in effect: the host's while it has sent them, this computer's own otherwise.
/// </summary>
internal static class RunSettings
{
    /// <summary>
    /// Null means no host payload is held; any non-null map, even an empty one, makes IsSynced
    /// true.
    /// </summary>
    private static Dictionary<string, string>? synced;

    internal static bool IsSynced => synced != null;

    private static float Float(string key, ConfigEntry<float> local)
    {
        // Example: synced holds "HealthPerExtraPlayer" = "abc"; TryParse fails, so local.Value is
        // returned rather than zero. Invariant culture means "0.5" parses the same on a machine
        // whose decimal separator is a comma.
        if (synced == null || !synced.TryGetValue(key, out var text) ||
            !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return local.Value;
        return value;
    }

    private static int Int(string key, ConfigEntry<int> local)
    {
        if (synced == null || !synced.TryGetValue(key, out var text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return local.Value;
        return value;
    }

    private static bool Bool(string key, ConfigEntry<bool> local)
    {
        // bool.TryParse ignores case, so the "True"/"False" that Serialize writes via ToString()
        // parses back.
        if (synced == null || !synced.TryGetValue(key, out var text) || !bool.TryParse(text, out var value))
            return local.Value;
        return value;
    }

    internal static bool ScalingEnabled => Bool("ScalingEnabled", Plugin.ScalingEnabled);
    internal static int ScalingStartsAbove => Int("ScalingStartsAbove", Plugin.ScalingStartsAbove);
    internal static float HealthPerExtraPlayer => Float("HealthPerExtraPlayer", Plugin.HealthPerExtraPlayer);
    internal static float DamagePerExtraPlayer => Float("DamagePerExtraPlayer", Plugin.DamagePerExtraPlayer);
    internal static float SpawnsPerExtraPlayer => Float("SpawnsPerExtraPlayer", Plugin.SpawnsPerExtraPlayer);
    internal static float EnemyCapPerExtraPlayer => Float("EnemyCapPerExtraPlayer", Plugin.EnemyCapPerExtraPlayer);
    internal static float FlatHealthMultiplier => Float("FlatHealthMultiplier", Plugin.FlatHealthMultiplier);
    internal static float FlatDamageMultiplier => Float("FlatDamageMultiplier", Plugin.FlatDamageMultiplier);
    internal static float FlatSpawnMultiplier => Float("FlatSpawnMultiplier", Plugin.FlatSpawnMultiplier);
    internal static float BossAttackSpeedPerExtraPlayer => Float("BossAttackSpeedPerExtraPlayer", Plugin.BossAttackSpeedPerExtraPlayer);
    internal static float ShopTimeLimitSeconds => Float("ShopTimeLimitSeconds", Plugin.ShopTimeLimitSeconds);

    // "key=value" pairs joined by ';', numbers in the invariant culture.
    internal static string Serialize()
    {
        var inv = CultureInfo.InvariantCulture;
        // Apply stores the "Mod" entry like any other key, but no property here reads it.
        var parts = new List<string>
        {
            "Mod=" + Plugin.Version,
            "ScalingEnabled=" + Plugin.ScalingEnabled.Value.ToString(),
            "ScalingStartsAbove=" + Plugin.ScalingStartsAbove.Value.ToString(inv),
            "HealthPerExtraPlayer=" + Plugin.HealthPerExtraPlayer.Value.ToString(inv),
            "DamagePerExtraPlayer=" + Plugin.DamagePerExtraPlayer.Value.ToString(inv),
            "SpawnsPerExtraPlayer=" + Plugin.SpawnsPerExtraPlayer.Value.ToString(inv),
            "EnemyCapPerExtraPlayer=" + Plugin.EnemyCapPerExtraPlayer.Value.ToString(inv),
            "FlatHealthMultiplier=" + Plugin.FlatHealthMultiplier.Value.ToString(inv),
            "FlatDamageMultiplier=" + Plugin.FlatDamageMultiplier.Value.ToString(inv),
            "FlatSpawnMultiplier=" + Plugin.FlatSpawnMultiplier.Value.ToString(inv),
            "BossAttackSpeedPerExtraPlayer=" + Plugin.BossAttackSpeedPerExtraPlayer.Value.ToString(inv),
            "ShopTimeLimitSeconds=" + Plugin.ShopTimeLimitSeconds.Value.ToString(inv),
        };
        return string.Join(";", parts);
    }

    internal static void Apply(string payload)
    {
        var values = new Dictionary<string, string>();
        foreach (var pair in payload.Split(';'))
        {
            int eq = pair.IndexOf('=');
            // The key is the text before the first '=', so "a=b=c" gives key "a" and value "b=c".
            // Pairs with no '=' or an empty key are skipped, and a repeated key keeps its last
            // value.
            if (eq > 0) values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        // The whole map is replaced, so a key missing from the newer payload falls back to local
        // config instead of keeping an older host value.
        synced = values;
        // The shop timer is pushed immediately because it is applied natively rather than read
        // through RunSettings on demand.
        NativePatcher.ApplyShopTimer(ShopTimeLimitSeconds);
    }

    internal static void Clear()
    {
        // With nothing synced, this returns early and the shop timer is not pushed again.
        if (synced == null) return;
        synced = null;
        NativePatcher.ApplyShopTimer(Plugin.ShopTimeLimitSeconds.Value);
        Plugin.Log.LogInfo("Host settings cleared; using local config.");
    }
}
