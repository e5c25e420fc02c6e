using System.IO;
using System.Linq;
using Xunit;

public class LoadTests
{
    // J1: the config file holds every setting, an out-of-range value is clamped, every patch applies
    // and the added components run.
    [Fact]
    public void LoadWritesEveryKeyClampsAndPatches()
    {
        Host.Reset();
        using var other = new Example(cfg: "[Lobby]\nMaxPlayers = 40\n");
        var output = other.Output;
        Assert.Contains("MoreWizards 1.5.4 loading. MaxPlayers=16", output);
        Assert.Contains("[native] 10/10 player-cap sites patched to 16", output);
        Assert.Contains("[native] 6/6 objective fixes applied", output);
        Assert.Contains("MoreWizards ready.", output);
        Assert.DoesNotContain("Failed to apply", output);
        Assert.DoesNotContain("[Error", output);

        var cfg = other.CfgFile;
        Assert.Contains("MaxPlayers = 16", cfg);
        foreach (var kv in Host.Plugin.Config)
        {
            Assert.Contains($"[{kv.Key.Section}]", cfg);
            Assert.Contains($"\n{kv.Key.Key} = ", cfg);
        }

        // The added components get their Update calls: HostConfigRunner sends the host's settings,
        // BossBars puts a bar over the boss.
        other.Do("host 0", "Sending this game's settings to all players.");
        other.Do("set Extra Bosses.OverheadBarsForSingleBoss true", "= true");
        other.Do("run", "Run started");
        other.Do("boss", "The final boss arrives");
        other.Do("wait 1", "s later");
        other.Do("bars", "screen: BigEye  100%");
    }

    // J2: the lobby and the server-full check follow MaxPlayers.
    [Fact]
    public void LobbySizeAndServerFullFollowMaxPlayers()
    {
        Host.Reset();
        Assert.Contains("lobby of 8 wizards; the server counts as full at 8", Host.Logged(() => Game.Host(0)));
        Game.Net.Shutdown();

        using var host = new Example(cfg: "[Lobby]\nMaxPlayers = 2\n");
        var port = host.StartHosting();
        Assert.Contains("lobby of 2 wizards", host.Output);
        using var first = new Example();
        first.Do($"join {port}", "Joined the host's lobby");
        using var second = new Example();
        Assert.Contains("Disconnected: ServerFull", second.Do($"join {port}", "Disconnected"));

        using var vanilla = new Example(vanilla: true);
        Assert.Contains("lobby of 4 wizards; the server counts as full at 4", vanilla.Do("host 0", "Hosting on port"));
    }
}
