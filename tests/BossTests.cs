/*
 * Runs a game through Host and Game and checks the logged text and screen texts that the Extra
 * Bosses settings produce. Each setting is held by a using for its scope. Fight is the shared
 * setup: it resets the host, seats the given number of wizards, starts a run and returns what the
 * boss fight logs. Later calls such as HitBoss and Frames keep acting on that same run.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MoreWizards;
using Xunit;

public class BossTests
{
    /// <summary>
    /// The order matters here: reset, then players, then StartRun. One frame passes before the
    /// fight whose log is returned.
    /// </summary>
    private static string Fight(int wizards)
    {
        Host.Reset();
        Game.SetPlayers(wizards);
        Game.StartRun();
        Host.Frames(1);
        return Host.Logged(Game.FightBoss);
    }

    // J14: the final boss comes with extras; the level ends only once all are down.
    [Fact]
    public void ExtraBossesHoldTheLevelUntilAllAreDown()
    {
        // With both chances at 100 and room for two extras, the fight always has 1 + 2 = 3 bosses.
        // The extras stand mirrored at x = -9 and x = 9.
        using var chance2 = Host.Setting("Extra Bosses.Boss2ChancePercent", "100");
        using var chance3 = Host.Setting("Extra Bosses.Boss3ChancePercent", "100");
        using var count = Host.Setting("Extra Bosses.MaxExtraBosses", "2");
        var fight = Fight(8);
        Assert.Contains("3 boss(es)", fight);
        Assert.Contains("boss 1: BigEye(Clone) at (-9.00, 0.00, 10.00)", fight);
        Assert.Contains("boss 2: BigEye(Clone) at (9.00, 0.00, 10.00)", fight);

        // Boss 0 is the original, so downing it leaves both extras. The boss health bar moves on
        // to boss 1, still at full health.
        var hit = Host.Logged(() => { Game.HitBoss(0); Host.Frames(30); });
        Assert.Contains("Extra bosses: original boss down, more to go.", hit);
        Assert.Contains("The boss health bar shows boss 1.", hit);
        Assert.Contains("BigEye: 100%", Game.ScreenTexts());
        Assert.DoesNotContain("level complete", hit);

        // Only after both extras are down does the level complete. The boss stays in place at that
        // moment.
        var rest = Host.Logged(() => { Game.HitBoss(1); Game.HitBoss(2); Host.Frames(30); });
        Assert.Contains("The boss is defeated: level complete.", rest);
        Assert.DoesNotContain("sinks away", rest);
        // The extras stay spawned at zero health: the boss's despawn is let go after ten seconds.
        Assert.DoesNotContain("sinks away", Host.Logged(() => Host.Frames(8 * 60)));
        // Counting 60 frames a second, 30 + 480 = 510 frames is still short of ten seconds.
        // Another 180 frames brings the total to 690, past it.
        var released = Host.Logged(() => Host.Frames(3 * 60));
        Assert.Contains("The boss sinks away.", released);
        Assert.Contains("Extra bosses: all bosses defeated.", released);
    }

    [Fact]
    public void RandomExtrasAndMinimumWizards()
    {
        using var chance2 = Host.Setting("Extra Bosses.Boss2ChancePercent", "100");
        using var chance3 = Host.Setting("Extra Bosses.Boss3ChancePercent", "100");
        using var count = Host.Setting("Extra Bosses.MaxExtraBosses", "2");
        // With RandomBosses on, the extras are other kinds, not BigEye.
        using (Host.Setting("Extra Bosses.RandomBosses", "true"))
        {
            var fight = Fight(8);
            // The names of boss 1 and boss 2 are sorted, so spawn order does not affect the check.
            Assert.Equal(new[] { "Kiter", "Wurm" }, Regex.Matches(fight, @"boss [12]: (\w+)\(Clone\)").Select(m => m.Groups[1].Value).OrderBy(n => n));
        }
        // The 100% chances are still in force here, yet with MinPlayers 9 and only 8 wizards no
        // extra spawns.
        using (Host.Setting("Extra Bosses.MinPlayers", "9"))
        {
            var fight = Fight(8);
            Assert.Contains("Extra bosses: 8 wizard(s), need 9.", fight);
            Assert.Contains("1 boss(es)", fight);
        }
    }

    /// <summary>
    /// Overhead bars are the texts shaped as a name, two spaces and a percentage. The main health
    /// bar's "Name: 100%" form does not match.
    /// </summary>
    private static string[] Bars() => Game.ScreenTexts().Where(t => Regex.IsMatch(t, @"^\w+  \d+%$")).ToArray();

    // J15: an overhead bar with name and health over each boss while there is more than one.
    [Fact]
    public void OverheadBarsOverEachBoss()
    {
        // Only the second boss's chance is set, and two bars are expected.
        using var chance2 = Host.Setting("Extra Bosses.Boss2ChancePercent", "100");
        Fight(8);
        Host.Frames(40);
        Assert.Equal(new[] { "BigEye  100%", "BigEye  100%" }, Bars());
        // The downed boss's bar goes away while the other boss keeps its own.
        Game.HitBoss(1);
        Host.Frames(40);
        Assert.Equal(new[] { "BigEye  100%" }, Bars());
        using (Host.Setting("Extra Bosses.OverheadHealthBars", "false"))
        {
            // Turning the setting off removes the bars within a single frame.
            Host.Frames(1);
            Assert.Empty(Bars());
        }
    }
}
