/*
 * Sets up a BepInEx IL2CPP plugin that lifts the lobby size past four and makes runs harder as
 * more wizards join. Load binds every configuration entry into static fields, hands HostConfig the
 * keys it lists plus a set of value overrides, applies native patches from the loaded values,
 * applies the Harmony patch classes one by one and adds the BossBars component. The static entries
 * are the shared state that the patch classes read at runtime. ScalingPatches resizes the shared
 * revive pool during the server-side run of the revive initialisation RPC and keeps capture points
 * moving when more than four wizards stand on them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace MoreWizards;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// The GUID doubles as the Harmony instance id in Load and is also passed to HostConfig.Init.
    /// </summary>
    public const string Guid = "minetro.MoreWizards";
    public const string Name = "MoreWizards";
    public const string Version = "1.5.4";

    /// <summary>
    /// Static copy of the plugin's logger so static patch classes such as ScalingPatches can log
    /// without a plugin instance.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// Every entry below is null until Load binds it, so no patch or callback may read one before
    /// Load has run that far.
    /// </summary>
    internal static ConfigEntry<int> MaxPlayers;
    internal static ConfigEntry<bool> ScalingEnabled;
    internal static ConfigEntry<int> ScalingStartsAbove;
    internal static ConfigEntry<float> HealthPerExtraPlayer;
    internal static ConfigEntry<float> DamagePerExtraPlayer;
    internal static ConfigEntry<float> SpawnsPerExtraPlayer;
    internal static ConfigEntry<float> EnemyCapPerExtraPlayer;
    internal static ConfigEntry<float> FlatHealthMultiplier;
    internal static ConfigEntry<float> FlatDamageMultiplier;
    internal static ConfigEntry<float> FlatSpawnMultiplier;
    internal static ConfigEntry<float> ExtraPlayerReviveShare;
    internal static ConfigEntry<int> BonusRevivesPerExtraPlayer;
    internal static ConfigEntry<bool> FixCaptureSpeed;
    internal static ConfigEntry<bool> ZonesGrowPastFour;
    internal static ConfigEntry<float> ElitesPerExtraPlayer;
    internal static ConfigEntry<float> StrongerEnemiesStacksPerExtraPlayer;
    internal static ConfigEntry<float> BossAttackSpeedPerExtraPlayer;
    internal static ConfigEntry<bool> BossAddsEnabled;
    internal static ConfigEntry<float> BossAddsPerExtraPlayer;
    internal static ConfigEntry<float> BossAddsIntervalSeconds;
    /// <summary>
    /// Upper bound for MaxExtraBosses and the length of ExtraBossChances; Load's defaultChances
    /// array must have at least this many values.
    /// </summary>
    internal const int MaxExtraBossSlots = 5;
    internal static ConfigEntry<bool> ExtraBossesEnabled;
    internal static ConfigEntry<int> ExtraBossMinPlayers;
    internal static ConfigEntry<int> ExtraBossCount;
    internal static ConfigEntry<bool> ExtraBossRandom;
    /// <summary>
    /// One chance entry per extra boss slot; index i is the chance for extra boss i + 1, which is
    /// boss i + 2 overall.
    /// </summary>
    internal static ConfigEntry<float>[] ExtraBossChances;
    internal static ConfigEntry<float> ExtraBossSpacing;
    internal static ConfigEntry<bool> OverheadHealthBars;
    internal static ConfigEntry<bool> OverheadBarsForSingleBoss;
    internal static ConfigEntry<float> OverheadBarExtraHeight;
    internal static ConfigEntry<float> ShopTimeLimitSeconds;
    internal static ConfigEntry<bool> RequireModForJoiners;
    internal static ConfigEntry<bool> SyncHostSettings;
    internal static ConfigEntry<string> SeatLayoutMode;
    internal static ConfigEntry<float> ExtraSeatOutwardOffset;
    internal static ConfigEntry<bool> ShowInviteCounter;
    internal static ConfigEntry<float> InviteCounterOffsetY;
    internal static ConfigEntry<float> InviteCounterFontSize;

    /// <summary>
    /// Called when ShopTimeLimitSeconds changes at runtime; it passes the value from RunSettings
    /// rather than the entry itself, and swallows any exception so a failed re-patch is not thrown
    /// back into the config change event.
    /// </summary>
    private static void OnShopTimeChanged(object sender, EventArgs e)
    {
        try { NativePatcher.ApplyShopTimer(RunSettings.ShopTimeLimitSeconds); } catch { }
    }

    public override void Load()
    {
        // Must come first, because later steps and the patch classes log through the static field.
        Log = base.Log;
        // The lambda reads SyncHostSettings, which is bound much later in Load, so it stays valid
        // only as long as HostConfig does not invoke it before that bind.
        HostConfig.Init(this, Guid,
            new[] { "Lobby.SeatLayout", "Lobby.ExtraSeatOutwardOffset", "UI.*",
                    "Extra Bosses.OverheadHealthBars", "Extra Bosses.OverheadBarsForSingleBoss",
                    "Extra Bosses.OverheadBarHeight", "Multiplayer.SyncHostSettings" },
            new System.Collections.Generic.Dictionary<string, string>
            {
                ["Difficulty.Enabled"] = "false",
                ["Difficulty.FlatDamageMultiplier"] = "1",
                ["Difficulty.FlatHealthMultiplier"] = "1",
                ["Difficulty.FlatSpawnMultiplier"] = "1",
            },
            () => SyncHostSettings.Value);

        // BepInEx clamps values outside AcceptableValueRange, so MaxPlayers always reaches the
        // native patch as a value from 2 to 16.
        MaxPlayers = Config.Bind("Lobby", "MaxPlayers", 8,
            new ConfigDescription("Maximum wizards in one lobby (vanilla is 4). Every player in the lobby needs this mod installed.",
                new AcceptableValueRange<int>(2, 16)));

        ScalingEnabled = Config.Bind("Difficulty", "Enabled", true,
            "Make the game harder as more players join. Only the host's settings matter for spawns; keep everyone on the same config for consistent enemy health.");
        // ScalingStartsAbove is the threshold behind every per-extra-player setting;
        // ScalingPatches subtracts it from the player count, so with 8 wizards and the default of
        // 4 there are 4 extra wizards.
        ScalingStartsAbove = Config.Bind("Difficulty", "ScalingStartsAbove", 4,
            new ConfigDescription("Extra scaling kicks in for every player above this number. The base game already scales up to 4 players, so 4 means 'only add difficulty for the extra wizards'. Set to 1 to scale from the second player.",
                new AcceptableValueRange<int>(1, 16)));
        HealthPerExtraPlayer = Config.Bind("Difficulty", "HealthPerExtraPlayer", 0.25f,
            "Extra enemy health per player above the threshold, on top of the game's own +50%/player boss & elite scaling. 0.25 = +25% per extra wizard.");
        DamagePerExtraPlayer = Config.Bind("Difficulty", "DamagePerExtraPlayer", 0.1f,
            "Extra enemy attack damage per player above the threshold. 0.10 = +10% per extra wizard.");
        SpawnsPerExtraPlayer = Config.Bind("Difficulty", "SpawnsPerExtraPlayer", 0.2f,
            "Extra enemy spawn rate per player above the threshold (more enemies per wave, shorter spawn interval, higher minimum horde size). 0.20 = +20% per extra wizard.");
        EnemyCapPerExtraPlayer = Config.Bind("Difficulty", "EnemyCapPerExtraPlayer", 0.2f,
            "Raises the max number of enemies alive at once per player above the threshold. Higher values = bigger hordes but heavier on the host's CPU/network.");
        FlatHealthMultiplier = Config.Bind("Difficulty", "FlatHealthMultiplier", 1f,
            "Always-on enemy health multiplier, regardless of player count. 1.0 = vanilla.");
        FlatDamageMultiplier = Config.Bind("Difficulty", "FlatDamageMultiplier", 1f,
            "Always-on enemy damage multiplier, regardless of player count. 1.0 = vanilla.");
        FlatSpawnMultiplier = Config.Bind("Difficulty", "FlatSpawnMultiplier", 1f,
            "Always-on enemy spawn multiplier, regardless of player count. 1.0 = vanilla.");

        // Used in ScalingPatches: 1.0 together with a zero bonus leaves the pool untouched.
        ExtraPlayerReviveShare = Config.Bind("Revives", "ExtraPlayerReviveShare", 1f,
            "The shared revive pool is the sum of every wizard's revives, so it already grows with the party. This sets how much each wizard above ScalingStartsAbove adds compared to a normal wizard: 1.0 = vanilla (full share), 0.5 = half, 0 = extra wizards add no revives (harder). Host's setting is used.");
        BonusRevivesPerExtraPlayer = Config.Bind("Revives", "BonusRevivesPerExtraPlayer", 0,
            new ConfigDescription("Flat revives added (or removed, if negative) to the pool for each wizard above ScalingStartsAbove. Host's setting is used.",
                new AcceptableValueRange<int>(-5, 10)));
        FixCaptureSpeed = Config.Bind("Objectives", "FixCaptureSpeed", true,
            "Vanilla capture points stop progressing when 5+ wizards stand on them (speed 0). This gives 5+ wizards the 4-player speed (2.5x) instead.");
        ZonesGrowPastFour = Config.Bind("Objectives", "ZonesGrowPastFour", true,
            "Capture and sacrifice zones get bigger for every wizard, not just up to 4 (8 wizards: radius ~9.9 instead of 8.25).");
        ElitesPerExtraPlayer = Config.Bind("Difficulty", "ElitesPerExtraPlayer", 0.25f,
            "Extra copies of each elite per wizard above the threshold. 0.25 with 8 wizards = 1 extra elite each time one spawns. Fractions are a chance. 0 = off.");
        StrongerEnemiesStacksPerExtraPlayer = Config.Bind("Difficulty", "StrongerEnemiesStacksPerExtraPlayer", 0.5f,
            "Extra wizards count as stacks of the game's 'Stronger Enemies' curse, which unlocks extra wave events and elite waves. 0.5 with 8 wizards = +2 stacks. Rounded down. 0 = off.");
        BossAttackSpeedPerExtraPlayer = Config.Bind("Bosses", "AttackSpeedPerExtraPlayer", 0.08f,
            "Bosses attack more often per wizard above the threshold. 0.08 with 8 wizards = 1.32x attack rate. 0 = off.");
        BossAddsEnabled = Config.Bind("Bosses", "AddsEnabled", true,
            "While a boss is alive, it periodically brings in a group of the current wave's enemies (only with more wizards than the threshold).");
        BossAddsPerExtraPlayer = Config.Bind("Bosses", "AddsPerExtraPlayer", 1f,
            "Enemies per add group, per wizard above the threshold. 1.0 with 8 wizards = 4 enemies per group.");
        BossAddsIntervalSeconds = Config.Bind("Bosses", "AddsIntervalSeconds", 20f,
            new ConfigDescription("Seconds between add groups during a boss fight.",
            new AcceptableValueRange<float>(5f, 120f)));
        ExtraBossesEnabled = Config.Bind("Extra Bosses", "Enabled", true,
            "The final boss can arrive with copies of itself. All bosses must die to win. Host's settings are used.");
        ExtraBossMinPlayers = Config.Bind("Extra Bosses", "MinPlayers", 5,
            new ConfigDescription("Extra bosses can only appear with at least this many wizards in the run. 1 = even solo.",
            new AcceptableValueRange<int>(1, 16)));
        ExtraBossCount = Config.Bind("Extra Bosses", "MaxExtraBosses", 1,
            new ConfigDescription(
                "How many extra bosses can appear at most (on top of the normal one). Each has its own chance below.",
                new AcceptableValueRange<int>(1, MaxExtraBossSlots)));
        ExtraBossRandom = Config.Bind("Extra Bosses", "RandomBosses", false,
            "false = the extra bosses are copies of the final boss; true = they are the other bosses, in random order.");
        // Five defaults, one per slot, giving Boss2ChancePercent through Boss6ChancePercent keys.
        float[] defaultChances = { 50f, 25f, 10f, 5f, 5f };
        ExtraBossChances = new ConfigEntry<float>[MaxExtraBossSlots];
        for (int i = 0; i < MaxExtraBossSlots; i++)
        {
            // Key and description numbers are offset from the index: i = 0 yields key
            // Boss2ChancePercent, described as extra boss #1 and boss 2 in total.
            ExtraBossChances[i] = Config.Bind("Extra Bosses", "Boss" + (i + 2) + "ChancePercent",
                defaultChances[i],
                new ConfigDescription(
                    "Chance (0-100%) that extra boss #" + (i + 1) + " (boss " + (i + 2) + " in total) appears. "
                    + "Only used if MaxExtraBosses is " + (i + 1) + " or more. Each is rolled separately.",
                    new AcceptableValueRange<float>(0f, 100f)));
        }
        ExtraBossSpacing = Config.Bind("Extra Bosses", "Spacing", 9f,
            "How far apart the bosses spawn (extra bosses alternate left and right of the normal one).");
        OverheadHealthBars = Config.Bind("Extra Bosses", "OverheadHealthBars", true,
            "Show a health bar over each boss's head when there's more than one boss.");
        OverheadBarsForSingleBoss = Config.Bind("Extra Bosses", "OverheadBarsForSingleBoss", false,
            "Also show the overhead bar when there's only one boss.");
        OverheadBarExtraHeight = Config.Bind("Extra Bosses", "OverheadBarHeight", 0.5f,
            "Extra height of the overhead bars above the boss's head (in world units).");

        ShopTimeLimitSeconds = Config.Bind("Shop", "TimeLimitSeconds", 30f,
            new ConfigDescription("Seconds everyone gets to pick in a level-up shop before the game picks for them (vanilla 30). The game warns at 10s left. Note: the game can kick players who repeatedly run out of time, so don't set this too low.",
                new AcceptableValueRange<float>(10f, 120f)));

        RequireModForJoiners = Config.Bind("Multiplayer", "RequireModForJoiners", true,
            "When you host, only players with the same MoreWizards version can join. Others get the game's 'incompatible version' message instead of a broken session.");
        SyncHostSettings = Config.Bind("Multiplayer", "SyncHostSettings", true,
            "When you join someone, use the host's difficulty and shop settings for that run (your config file is not changed).");
        SeatLayoutMode = Config.Bind("Lobby", "SeatLayout", "Auto",
            new ConfigDescription("Where lobby seats 5+ go. Auto = Ring if the chairs surround the table, otherwise SecondRow. Ring = in the gaps around the table. SecondRow = behind the existing chairs. Line = in a row after the last chair.",
                new AcceptableValueList<string>("Auto", "Ring", "SecondRow", "Line")));
        ExtraSeatOutwardOffset = Config.Bind("Lobby", "ExtraSeatOutwardOffset", 0.5f,
            "How far extra seats sit outward from the table (Ring) or how much extra depth the second row gets (SecondRow).");
        ShowInviteCounter = Config.Bind("UI", "ShowInviteCounter", true,
            "Show 'X/8 wizards - N invites left' under the Invite Friends button in the lobby.");
        InviteCounterOffsetY = Config.Bind("UI", "InviteCounterOffsetY", -6f,
            "Vertical position of the counter relative to the bottom of the Invite Friends button. Negative = further down.");
        InviteCounterFontSize = Config.Bind("UI", "InviteCounterFontSize", 0f,
            "Font size of the counter. 0 = automatic (matches the button text).");

        // The native patches below read the values once here; within Load only the shop timer gets
        // a change handler, so MaxPlayers and the objective options are applied only at load time.
        Log.LogInfo($"{Name} {Version} loading. MaxPlayers={MaxPlayers.Value}");

        // MaxPlayers is applied before the Harmony patches are installed.
        NativePatcher.ApplyAll(MaxPlayers.Value);
        NativePatcher.ApplyObjectiveFixes(FixCaptureSpeed.Value, ZonesGrowPastFour.Value);
        NativePatcher.ApplyShopTimer(ShopTimeLimitSeconds.Value);
        // Subscribed after the first ApplyShopTimer call, so later edits to the entry reapply the
        // timer through OnShopTimeChanged.
        ShopTimeLimitSeconds.SettingChanged += OnShopTimeChanged;

        // A single Harmony instance under the plugin GUID carries every patch class in the list.
        var harmony = new HarmonyLib.Harmony(Guid);
        foreach (var type in new Type[]
        {
            typeof(LobbyPatches),
            typeof(DifficultyPatches),
            typeof(ScalingPatches),
            typeof(EnemyExtras),
            typeof(ExtraBosses),
            typeof(ModHandshake),
            typeof(HostSync),
            typeof(InviteCounter),
        })
        {
            // Each class is patched separately so an exception in one is logged and the remaining
            // classes still get applied.
            try { harmony.PatchAll(type); }
            catch (Exception ex) { Log.LogError($"Failed to apply {type.Name}: {ex}"); }
        }

        // BossBars is attached as a Unity component through the plugin's AddComponent.
        AddComponent<BossBars>();
        Log.LogInfo($"{Name} ready.");
    }
}

/// <summary>Scales the shared revive pool with party size and keeps capture points working with more than four players.</summary>
[HarmonyLib.HarmonyPatch]
internal static class ScalingPatches
{
    // Only the server-side execution of the RPC should adjust the pool.

    [HarmonyLib.HarmonyPatch(typeof(ReviveManager), nameof(ReviveManager.InitializeOnServerRpc))]
    [HarmonyLib.HarmonyPrefix]
    private static void InitRevives_Prefix(ReviveManager __instance, out bool __state)
    {
        // Defaults to false so that the postfix does nothing if reading the execution stage
        // throws.
        __state = false;
        // The stage is read before the original RPC body runs and handed to the postfix through
        // Harmony's __state, so the postfix acts only for the invocation that began in the Server
        // stage, not for a client-side send.
        try { __state = __instance.__rpc_exec_stage == Unity.Netcode.NetworkBehaviour.__RpcExecStage.Server; }
        catch { }
    }

    [HarmonyLib.HarmonyPatch(typeof(ReviveManager), nameof(ReviveManager.InitializeOnServerRpc))]
    [HarmonyLib.HarmonyPostfix]
    private static void InitRevives_Postfix(ReviveManager __instance, bool __state)
    {
        // Skips every call that did not start as the server-side execution of the RPC.
        if (!__state) return;
        try
        {
            if (!__instance.IsServer) return;
            float share = Plugin.ExtraPlayerReviveShare.Value;
            int bonus = Plugin.BonusRevivesPerExtraPlayer.Value;
            // With a full share and no bonus the formula would only reproduce the vanilla pool, so
            // it returns early; the 0.001 tolerance absorbs float error in the configured share.
            if (Math.Abs(share - 1f) < 0.001f && bonus == 0) return; // vanilla behaviour

            int players = DifficultyPatches.QueryPlayerCount();
            int threshold = Plugin.ScalingStartsAbove.Value;
            int extra = players - threshold;
            // Nothing changes unless the party is larger than the threshold; since the threshold
            // is at least 1, players is at least 2 past this point, so the division below never
            // divides by zero.
            if (extra <= 0) return;

            // The baseline is whatever the original RPC body left in CurrentRevives, so this
            // postfix rescales the vanilla pool instead of computing one from scratch.
            var pool = __instance.CurrentRevives;
            int baseline = pool.Value;
            // Per-wizard share of the pool; wizards above the threshold count as `share` of a wizard.
            int newPool = (int)Math.Round(baseline / (float)players * (threshold + extra * share))
                        + bonus * extra;
            // A negative bonus can push the result below zero: baseline 16, 8 players, share 0,
            // bonus -5 gives 8 - 20 = -12, which is clamped to 0.
            newPool = Math.Max(0, newPool);
            // When the rescaled pool equals the baseline, nothing is written and no client RPC is
            // sent.
            if (newPool == baseline) return;

            // The server's value is written first and InitializeOnClientsRpc is then called with
            // the same number.
            pool.Value = newPool;
            __instance.InitializeOnClientsRpc(newPool);
            Plugin.Log.LogInfo($"Revive pool: {baseline} -> {newPool} ({players} wizards, {extra} above {threshold})");
        }
        catch (Exception ex) { Plugin.Log.LogError($"Revive pool: {ex}"); }
    }

    // With 5+ wizards in range the vanilla speed is 0 and capture stops; use the 4-player speed instead.
    [HarmonyLib.HarmonyPatch(typeof(CapturePoint), nameof(CapturePoint.GetPlayersInRangeSpeedMultiplier))]
    [HarmonyLib.HarmonyPostfix]
    private static void CaptureSpeed_Postfix(int playersInRange, ref float __result)
    {
        // Runs after the original method, so __result already holds the vanilla multiplier for
        // this player count.
        if (!Plugin.FixCaptureSpeed.Value) return;
        // The override applies only when more than four wizards are in range and the vanilla
        // result is zero or negative; any positive vanilla speed and every count of four or fewer
        // pass through unchanged. For example, 6 wizards with a vanilla result of 0 get 2.5.
        if (playersInRange > 4 && __result <= 0f) __result = 2.5f;
    }
}
