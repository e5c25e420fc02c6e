/*
 * Starts runs with a set number of wizards and checks, through log lines, how MoreWizards scales a
 * run: enemy health, damage and waves, the revive pool, capture speed and zones, the shop timer,
 * elites, curse stacks and bosses. StartRun resets the host, sets the wizard count and returns
 * what the start and one frame log. Enemy waits a frame and returns what spawning one enemy logs,
 * so each assert reads the values in effect at that moment. Settings change only inside
 * Host.Setting scopes, and Example instances load their own config text.
 */
using MoreWizards;
using Xunit;

public class RunTests
{
    private static string StartRun(int wizards)
    {
        Host.Reset();
        Game.SetPlayers(wizards);
        return Host.Logged(() => { Game.StartRun(); Host.Frames(1); });
    }

    private static string Enemy() => Host.Logged(() => { Host.Frames(1); Game.SpawnEnemy(); });

    // J8: extra wizards make enemies tougher, harder-hitting, more numerous and more frequent.
    [Fact]
    public void EnemiesScaleWithExtraWizards()
    {
        StartRun(4);
        // Four wizards give base values. At eight, health is 100 × (1 + 4 × 0.25) = 200 and damage
        // 1 + 4 × 0.1 = 1.4, using the 0.25 and 0.1 defaults seen in the multiplayer tests. Wave
        // counts are scaled by 1.8 and the interval divided by it: 10→18, 5→9, 60→108, and 3 / 1.8
        // ≈ 1.67.
        Assert.Contains("health 100, damage x1. Wave: at least 10 at once, 5 per spawn, every 3 s; at most 60 alive", Enemy());
        StartRun(8);
        Assert.Contains("health 200, damage x1.4. Wave: at least 18 at once, 9 per spawn, every 1.67 s; at most 108 alive", Enemy());
        // With scaling off, the flat multipliers apply instead: health 100 × 1.5 = 150, damage x2,
        // waves 10→20, 5→10 and 60→120, and an interval of 3 / 2 = 1.5 s.
        using (Host.Setting("Difficulty.Enabled", "false"))
        using (Host.Setting("Difficulty.FlatHealthMultiplier", "1.5"))
        using (Host.Setting("Difficulty.FlatDamageMultiplier", "2"))
        using (Host.Setting("Difficulty.FlatSpawnMultiplier", "2"))
            Assert.Contains("health 150, damage x2. Wave: at least 20 at once, 10 per spawn, every 1.5 s; at most 120 alive", Enemy());
    }

    [Fact]
    public void ScalingRulesThresholdNonPositiveMultipliersAndTheBaseCap()
    {
        StartRun(8);
        // A threshold of 8 leaves eight wizards with no extras, so every value is at base.
        using (Host.Setting("Difficulty.ScalingStartsAbove", "8"))
            Assert.Contains("health 100, damage x1. Wave: at least 10 at once, 5 per spawn, every 3 s; at most 60 alive", Enemy());
        // Here the non-positive flat multipliers leave health and waves at base, while damage
        // keeps its scaled x1.4.
        using (Host.Setting("Difficulty.FlatHealthMultiplier", "0"))
        using (Host.Setting("Difficulty.FlatSpawnMultiplier", "-1"))
            Assert.Contains("health 100, damage x1.4. Wave: at least 10 at once, 5 per spawn, every 3 s; at most 60 alive", Enemy());
        Host.Frames(30);
        Assert.Contains("at most 108 alive", Enemy());
        // Seventy spawners each live one frame and are destroyed. The cap still reads 108, so new
        // spawners do not scale an already scaled cap.
        for (int i = 0; i < 70; i++)
        {
            var passing = new UnityEngine.GameObject("Spawner").AddComponent<EnemySpawner>();
            Host.Frames(1);
            UnityEngine.Object.Destroy(passing.gameObject);
        }
        Assert.Contains("at most 108 alive", Enemy());
    }

    // J9: the revive pool counts extra wizards at their share, plus the bonus, never below zero.
    [Fact]
    public void RevivePoolShareAndBonus()
    {
        // The asserted pools fit two revives a wizard with four extras, as 8 + 8 × share + 4 ×
        // bonus: 16 by default, 8 + 4 = 12 at a share of 0.5, 16 + 4 = 20 with a bonus of 1, and 8
        // + 0 − 20 = −12 raised to 0.
        Assert.Contains("Revive pool: 16.", StartRun(8));
        using (Host.Setting("Revives.ExtraPlayerReviveShare", "0.5"))
            Assert.Contains("Revive pool: 12.", StartRun(8));
        using (Host.Setting("Revives.BonusRevivesPerExtraPlayer", "1"))
            Assert.Contains("Revive pool: 20.", StartRun(8));
        using (Host.Setting("Revives.ExtraPlayerReviveShare", "0"))
        using (Host.Setting("Revives.BonusRevivesPerExtraPlayer", "-5"))
            Assert.Contains("Revive pool: 0.", StartRun(8));
    }

    // J10: five or more wizards keep capturing; the zones keep growing past four.
    [Fact]
    public void CaptureSpeedAndZonesPastFour()
    {
        Host.Reset();
        Assert.Contains("speed 2.5x", Host.Logged(() => Game.Capture(6)));
        using (Host.Setting("Objectives.FixCaptureSpeed", "false"))
            Assert.Contains("speed 0x", Host.Logged(() => Game.Capture(6)));
        // At eight wizards both radii are 1.2 times the vanilla ones: 8.25 × 1.2 = 9.9 and 6 × 1.2
        // = 7.2.
        Assert.Contains("radius 9.9; sacrifice zone radius 7.2", Host.Logged(() => Game.Capture(8)));
        using var vanillaZones = new Example(cfg: "[Objectives]\nZonesGrowPastFour = false\n");
        Assert.Contains("radius 8.25; sacrifice zone radius 6.", vanillaZones.Do("capture 8", "Capture point"));
    }

    // J11: the shop time limit, at load and when the setting changes while the game runs.
    [Fact]
    public void ShopTimeLimitAtLoadAndAtRuntime()
    {
        Host.Reset();
        Assert.Contains("30 s to choose", Host.Logged(Game.OpenShop));
        // Nested scopes change the limit while the game runs, and the next shop opened picks it
        // up.
        using (Host.Setting("Shop.TimeLimitSeconds", "45"))
        {
            Assert.Contains("45 s to choose", Host.Logged(Game.OpenShop));
            using (Host.Setting("Shop.TimeLimitSeconds", "60"))
                Assert.Contains("60 s to choose", Host.Logged(Game.OpenShop));
        }
        using var loaded = new Example(cfg: "[Shop]\nTimeLimitSeconds = 45\n");
        Assert.Contains("45 s to choose", loaded.Do("shop", "Level-up shop"));
    }

    // J12: extra elites and Stronger Enemies stacks for the extra wizards.
    [Fact]
    public void ExtraElitesAndCurseStacks()
    {
        StartRun(8);
        Assert.Contains("Elite wave: 2 elite Golem(s).", Host.Logged(Game.SpawnElite));
        Assert.Contains("stacks in effect: 3.", Host.Logged(Game.TakeCurse));
    }

    [Fact]
    public void FractionalElitesAreAChance()
    {
        StartRun(8);
        // A fixed seed keeps the random draws the same on every run.
        UnityEngine.Random.InitState(7);
        using (Host.Setting("Difficulty.ElitesPerExtraPlayer", "0.1"))
        {
            int before = Game.Spawner.elitesSpawned;
            for (int i = 0; i < 200; i++) Game.SpawnElite();
            // Each call spawns one elite of its own, hence the 200 taken off. What remains comes
            // from the chance of 0.1 × 4 extras per call.
            int extra = Game.Spawner.elitesSpawned - before - 200;
            Assert.InRange(extra, 50, 110);   // 200 x 0.4 = 80 expected
        }
    }

    // J13: bosses attack faster, and bring adds while they live.
    [Fact]
    public void BossAttackSpeedAndAdds()
    {
        // With extra bosses off, only the one boss fights, so its line and its adds are counted
        // alone.
        using (Host.Setting("Extra Bosses.Enabled", "false"))
        {
            StartRun(8);
            Assert.Contains("boss 0: BigEye(Clone) at (0.00, 0.00, 10.00), health 10000, attacks every 2.27 s, first after 1.52 s",
                Host.Logged(Game.FightBoss));
            // Over 21 × 60 frames, exactly one group of four adds must appear, each a Skeleton or
            // an Imp.
            var adds = Host.Logged(() => Host.Frames(21 * 60));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(adds, "Boss adds: 4 x "));
            Assert.Matches(@"4 (Skeleton|Imp)\(s\) spawned round Body\.", adds);
        }
    }
}
