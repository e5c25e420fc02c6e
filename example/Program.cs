// The host's part: makes the config folder, loads the plug-in as BepInEx does, runs the player loop
// and turns each typed command into the game event it stands for. It holds no logic of the plug-in.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

/// <summary>
/// Command-line options choose the config folder and whether to skip the plug-in, and the folder
/// path is set before the plug-in is created. A background thread feeds typed lines into a queue.
/// The main loop ticks the player loop with the real elapsed time, then takes at most one queued
/// line. Run maps the line's first word to a Game action, and Set edits one setting of the plug-in
/// kept in the static field. The Show methods only print what the scene holds.
/// </summary>
static class Program
{
    /// <summary>
    /// Fixed step for wait and the pause between frames; the pause truncates to 16 ms.
    /// </summary>
    const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// The last plug-in instance created; it stays null under --vanilla, and Set then refuses.
    /// </summary>
    static BasePlugin plugin;

    static int Main(string[] args)
    {
        string config = "config";
        bool vanilla = false;
        for (int i = 0; i < args.Length; i++)
        {
            // --config takes the next argument as the folder; a trailing --config with nothing
            // after it keeps "config", and other arguments are ignored.
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
            else if (args[i] == "--vanilla") vanilla = true;
        }
        Paths.ConfigPath = Path.GetFullPath(config);
        Directory.CreateDirectory(Paths.ConfigPath);

        Game.Boot();
        if (!vanilla)
        {
            // As BepInEx does: every BasePlugin with a BepInPlugin attribute in the plug-in's assembly.
            foreach (var type in typeof(MoreWizards.Plugin).Assembly.GetTypes()
                         .Where(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // If several types match, each is created and loaded, but the field keeps only the
                // last.
                plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
            }
        }
        Game.LoadMenu();
        Console.WriteLine("Ready. Commands: host [port], join [port], leave, menu, players N, set Section.Key value, run, end, "
                          + "enemy, elite, curse, capture N, shop, boss, hit I, wait S, bars, quit");

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            // End of input, as when piped commands run out, queues a quit so the loop stops.
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        // Frames take the real time that passed, as the engine's do.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Time since the last Restart, so it includes the previous frame's command and sleep.
            float elapsed = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            PlayerLoop.RunFrame(elapsed);
            // One game event a frame.
            if (commands.TryTake(out var line) && !Run(line.Trim())) { Game.Net.Shutdown(); return 0; }
            Thread.Sleep((int)(FrameSeconds * 1000));
        }
    }

    static bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        Console.WriteLine("> " + line);
        string arg = words.Length > 1 ? words[1] : null;
        // A missing or non-numeric argument gives 0, so "capture" alone means capture 0 and "hit
        // x" hits boss 0.
        int number = int.TryParse(arg, out var n) ? n : 0;
        switch (words[0])
        {
            case "quit": return false;
            // With an argument the number is cast to ushort: 70000 wraps to 4464, -1 to 65535 and
            // text to 0; 7777 is used only when no argument is given.
            case "host": Game.Host((ushort)(arg != null ? number : 7777)); break;
            case "join": Game.Join((ushort)(arg != null ? number : 7777)); break;
            case "leave": Game.Leave(); break;
            case "menu": Game.LoadMenu(); ShowLobby(); break;
            case "players": Game.SetPlayers(number); ShowLobby(); break;
            case "set": Set(words); break;
            case "run": Game.StartRun(); break;
            case "end": Game.EndRun(); break;
            case "enemy": Game.SpawnEnemy(); break;
            case "elite": Game.SpawnElite(); break;
            case "curse": Game.TakeCurse(); break;
            case "capture": Game.Capture(number); break;
            case "shop": Game.OpenShop(); break;
            case "boss": Game.FightBoss(); break;
            case "hit": Game.HitBoss(number); break;
            case "wait":
                float seconds = float.Parse(arg ?? "1", System.Globalization.CultureInfo.InvariantCulture);
                // Frames run back to back at the fixed step without sleeping, so "wait 1" advances
                // about 60 frames at once.
                for (float t = 0; t < seconds; t += FrameSeconds) PlayerLoop.RunFrame(FrameSeconds);
                Console.WriteLine($"{seconds} s later.");
                break;
            case "bars": ShowScreen(); break;
            default: Console.WriteLine("Unknown command: " + words[0]); break;
        }
        return true;
    }

    // What a config-manager window does: set one entry from its text.
    static void Set(string[] words)
    {
        if (plugin == null || words.Length < 3) { Console.WriteLine("Usage: set Section.Key value (needs the plug-in)"); return; }
        // Section names may hold spaces ("Extra Bosses.Spacing 12"); the value is the last word.
        string name = string.Join(" ", words[1..^1]);
        // Splits at the last dot: "Extra Bosses.Spacing" gives section "Extra Bosses" and key
        // "Spacing"; with no dot, dot is -1, the section is empty and the whole name is the key.
        int dot = name.LastIndexOf('.');
        string section = dot > 0 ? name[..dot] : "", key = name[(dot + 1)..];
        // When nothing matches, FirstOrDefault yields a default pair whose Value is null; section
        // and key must match exactly, case included.
        var entry = plugin.Config.FirstOrDefault(kv => kv.Key.Section == section && kv.Key.Key == key).Value;
        if (entry == null) { Console.WriteLine($"No setting {name}."); return; }
        entry.SetSerializedValue(words[^1]);
        // The value is read back after setting, so text that fails to parse or gets clamped prints
        // the value actually kept.
        Console.WriteLine($"{section}.{key} = {entry.GetSerializedValue()}");
    }

    static void ShowLobby()
    {
        var updater = UnityEngine.Object.FindObjectOfType<PlayerSeatUpdater>();
        var cameras = UnityEngine.Object.FindObjectOfType<MainMenuCameraController>();
        if (updater == null) return;
        for (int i = 0; i < updater.seats.Length; i++)
            Console.WriteLine($"  seat {i + 1} at {updater.seats[i].position}: {(i < updater.seated.Count ? updater.seated[i] : "empty")}"
                              + $", camera at {cameras.seatCameras[i]?.transform.position}");
        // Wizards past the seat count: with six players and four seats, two stand.
        int standing = Game.Session.GetNumberOfPlayers() - updater.seated.Count;
        if (standing > 0) Console.WriteLine($"  {standing} wizard(s) have no seat");
        ShowScreen();
    }

    static void ShowScreen()
    {
        foreach (var text in Game.ScreenTexts()) Console.WriteLine("  screen: " + text);
    }
}
