/*
 * Checks the multiplayer side of MoreWizards: this process hosts or joins while Example instances
 * play the other side. The tests cover the version gate on joining, the host's lobby-wide settings
 * used live but never saved, the per-run settings sent when a run starts, the parsing of a
 * received settings message and the culture of the run payload. Each test starts with Host.Reset
 * and takes Host.Log.Length as a mark so Host.WaitFor only looks at log text written afterwards.
 * Settings are changed only inside a using scope of Host.Setting.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using MoreWizards;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

public class MultiplayerTests
{
    /// <summary>
    /// Read from disk on every use, so asserts see what has been saved rather than the live values.
    /// </summary>
    private static string Cfg => File.ReadAllText(Host.ConfigFile);

    // J5: with RequireModForJoiners the host refuses joiners without this MoreWizards version.
    [Fact]
    public void HostRefusesJoinersWithoutTheSameVersion()
    {
        Host.Reset();
        Game.Host(0);
        // Joiners need the port that is actually in use, so it is read back after hosting starts.
        var port = Game.Net.Port;
        using var vanilla = new Example(vanilla: true);
        Assert.Contains("Disconnected: IncompatibleVersion", vanilla.Do($"join {port}", "Disconnected"));
        using var modded = new Example();
        modded.Do($"join {port}", "Joined the host's lobby");

        // Calling OnApprovalCheck directly with a hand-made payload shows that having the mod is
        // not enough: the right game version with MoreWizards 1.5.3 is still refused.
        var response = new NetworkManager.ConnectionApprovalResponse();
        var payload = "{\"playerName\":\"W\",\"gameVersion\":\"" + Game.Version + "\",\"moreWizards\":\"1.5.3\"}";
        UnityEngine.Object.FindObjectOfType<HostState>().OnApprovalCheck(
            new NetworkManager.ConnectionApprovalRequest { Payload = Encoding.UTF8.GetBytes(payload) }, response);
        Assert.False(response.Approved);
        Assert.Equal("IncompatibleVersion", response.Reason);

        // Inside this scope the requirement is off, so the same vanilla instance that was turned
        // away is let in.
        using (Host.Setting("Multiplayer.RequireModForJoiners", "false"))
            vanilla.Do($"join {port}", "Joined the host's lobby");
    }

    // J6: a joiner uses the host's lobby-wide settings live, never saves them, keeps and saves its
    // personal ones, and gets its own back on leaving.
    [Fact]
    public void JoinerUsesTheHostsSettingsWithoutSavingThem()
    {
        Host.Reset();
        using var host = new Example();
        host.Do("set Difficulty.HealthPerExtraPlayer 0.5", "= 0.5");
        host.Do("set Lobby.SeatLayout Line", "= Line");
        int mark = Host.Log.Length;
        Game.Join(host.StartHosting());
        Host.WaitFor(mark, "Using the host's settings (");

        // The host's 0.5 is in effect live, but the seat layout is personal, so the host's Line is
        // not taken and Auto stays.
        Assert.Equal(0.5f, Plugin.HealthPerExtraPlayer.Value);
        Assert.Equal("Auto", Plugin.SeatLayoutMode.Value);
        // The file keeps the local 0.25, so the host's value was never written.
        Assert.Contains("HealthPerExtraPlayer = 0.25", Cfg);
        // Saving a personal setting while joined writes the file but still leaves the host's
        // health value out of it, and that value stays in effect.
        using (Host.Setting("UI.InviteCounterFontSize", "30"))
        {
            Assert.Contains("InviteCounterFontSize = 30", Cfg);
            Assert.Contains("HealthPerExtraPlayer = 0.25", Cfg);
            Assert.Equal(0.5f, Plugin.HealthPerExtraPlayer.Value);
        }

        var left = Host.Logged(() => { Game.Leave(); Host.Frames(1); });
        Assert.Contains("Left the game; back to this computer's own settings.", left);
        Assert.Equal(0.25f, Plugin.HealthPerExtraPlayer.Value);
    }

    // J6: a host without the mod sends nothing; the joiner falls back to vanilla difficulty.
    [Fact]
    public void HostWithoutTheModGivesVanillaDifficulty()
    {
        Host.Reset();
        using var host = new Example(vanilla: true);
        int mark = Host.Log.Length;
        Game.Join(host.StartHosting());
        // A vanilla host sends no settings, so the joiner logs this and turns difficulty scaling
        // off; after leaving and one frame, scaling is on again.
        Host.WaitFor(mark, "The host doesn't have MoreWizards", 20);
        Assert.False(Plugin.ScalingEnabled.Value);
        Game.Leave();
        Host.Frames(1);
        Assert.True(Plugin.ScalingEnabled.Value);
    }

    // J7: the host's run settings are used for the run and cleared when it ends.
    [Fact]
    public void RunSettingsComeFromTheHostForTheRun()
    {
        Host.Reset();
        using var host = new Example();
        host.Do("set Shop.TimeLimitSeconds 45", "= 45");
        Game.Join(host.StartHosting());
        // The run is started only once this side is connected, so the run settings reach it.
        Host.Until(() => Game.Net.IsConnectedClient, "joining");
        int mark = Host.Log.Length;
        host.Do("run", "Run started");
        Host.WaitFor(mark, "Using host settings for this run: Mod=1.5.4;");
        Assert.True(RunSettings.IsSynced);
        Assert.Equal(45f, RunSettings.ShopTimeLimitSeconds);
        Assert.Contains("45 s to choose", Host.Logged(Game.OpenShop));
        mark = Host.Log.Length;
        host.Do("end", "Run over");
        Host.WaitFor(mark, "Host settings cleared; using local config.");
        Assert.False(RunSettings.IsSynced);

        // This scope turns sync off on the joining side. The ten frames give a sync message time
        // to arrive, and IsSynced staying false shows it was not taken.
        using (Host.Setting("Multiplayer.SyncHostSettings", "false"))
        {
            host.Do("run", "Run started");
            Host.Until(() => Game.Run != null, "the run on this side");
            Host.Frames(10);
            Assert.False(RunSettings.IsSynced);
        }
        Game.Leave();
    }

    [Fact]
    public void PersonalKeysAndMalformedEntriesAreNotTaken()
    {
        Host.Reset();
        // Entries are split by U+001E, and each entry into section, key and value by U+001F. Only
        // Difficulty.HealthPerExtraPlayer is taken: SeatLayout and InviteCounterFontSize are
        // personal, "broken" and "one/two" lack fields, and DamagePerExtraPlayer has a fourth
        // field. The log therefore counts 1 value.
        var payload = "Lobby\u001FSeatLayout\u001FLine\u001EDifficulty\u001FHealthPerExtraPlayer\u001F0.75\u001Ebroken\u001Eone\u001Ftwo\u001E"
                      + "Difficulty\u001FDamagePerExtraPlayer\u001F9\u001Fextra\u001EUI\u001FInviteCounterFontSize\u001F44";
        var writer = new FastBufferWriter(1024, Allocator.Temp);
        writer.WriteValueSafe(payload);
        // OnReceived is private, so it is reached by reflection and handed client id 0 and a
        // reader over the written bytes, with no network in between.
        var receive = typeof(HostConfig).GetMethod("OnReceived", BindingFlags.NonPublic | BindingFlags.Static);
        var log = Host.Logged(() => receive.Invoke(null, new object[] { 0UL, new FastBufferReader(writer.ToArray()) }));
        Assert.Contains("Using the host's settings (1 values).", log);
        Assert.Equal(0.75f, Plugin.HealthPerExtraPlayer.Value);
        Assert.Equal(0.1f, Plugin.DamagePerExtraPlayer.Value);
        Assert.Equal("Auto", Plugin.SeatLayoutMode.Value);
        Assert.Equal(0f, Plugin.InviteCounterFontSize.Value);
        HostConfig.Tick();
        Assert.Equal(0.25f, Plugin.HealthPerExtraPlayer.Value);
    }

    [Fact]
    public void RunSettingsRoundTripInTheInvariantCulture()
    {
        Host.Reset();
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // German culture would write 0.35 as "0,35", so finding "0.35" shows the payload is
            // written in the invariant culture, and Apply reads it back the same way.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string payload;
            using (Host.Setting("Difficulty.HealthPerExtraPlayer", "0.35")) payload = RunSettings.Serialize();
            Assert.Contains("HealthPerExtraPlayer=0.35", payload);
            RunSettings.Apply(payload);
            Assert.Equal(0.35f, RunSettings.HealthPerExtraPlayer);
            Assert.Equal(0.25f, Plugin.HealthPerExtraPlayer.Value);
        }
        finally
        {
            // Clearing the run values and restoring the culture keeps them from leaking into later
            // tests.
            RunSettings.Clear();
            CultureInfo.CurrentCulture = culture;
        }
    }
}
