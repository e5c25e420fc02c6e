/*
 * Drives the plug-in's tests. Host loads the plug-in once into this process and captures
 * everything written to the console. Example runs the example program as a second process and
 * collects its output lines as they arrive. Tests step both games by running frames of this
 * process's player loop, either a fixed number of frames or in real time until a condition or an
 * expected log line appears, and Setting changes a config entry with an undo. Host is process-wide
 * static state, so the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using MoreWizards;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// This process as the game with the plug-in loaded once, as BepInEx loads it; every test starts
/// from the menu, offline, with one wizard.
/// </summary>
static class Host
{
    public static readonly Plugin Plugin;
    private static readonly StringWriter log = new();
    private static readonly TextWriter console = TextWriter.Synchronized(log);

    /// <summary>
    /// The config folder must be set before the plug-in is constructed, since BasePlugin's
    /// constructor builds its config file path from it. The console is redirected first so that
    /// every log line written during loading lands in the captured log.
    /// </summary>
    static Host()
    {
        Paths.ConfigPath = TempDir();
        Console.SetOut(console);
        Game.Boot();
        Plugin = new Plugin();
        Plugin.Load();
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "morewizards-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string ConfigFile => Plugin.Config.ConfigFilePath;
    /// <summary>
    /// Locks the synchronized writer so that a read does not interleave with a write in progress.
    /// </summary>
    public static string Log { get { lock (console) return log.ToString(); } }

    public static void Reset()
    {
        Game.Net.Shutdown();
        Frames(1);
        Game.SetPlayers(1);
        Game.LoadMenu();
    }

    public static void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++) PlayerLoop.RunFrame(seconds);
    }

    /// <summary>Runs the game in real time until the condition holds.</summary>
    public static void Until(Func<bool> condition, string what, double seconds = 30)
    {
        // clock bounds the whole wait, while frame measures the time since the previous frame.
        // Each frame therefore advances the game by the real time that passed, about 10 ms plus
        // the condition check.
        var clock = Stopwatch.StartNew();
        var frame = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting for: " + what);
            Thread.Sleep(10);
            PlayerLoop.RunFrame((float)frame.Elapsed.TotalSeconds);
            frame.Restart();
        }
    }

    /// <summary>Runs the game until the log written since <paramref name="mark"/> holds the text.</summary>
    public static void WaitFor(int mark, string text, double seconds = 30) =>
        Until(() => Log[mark..].Contains(text), text, seconds);

    /// <summary>The log this process writes while the action runs.</summary>
    public static string Logged(Action action)
    {
        int mark = Log.Length;
        action();
        return Log[mark..];
    }

    /// <summary>
    /// Ids take the form "Section.Key", as in "Lobby.MaxPlayers"; First throws when no entry
    /// matches.
    /// </summary>
    public static ConfigEntryBase Entry(string id) =>
        Plugin.Config.First(kv => kv.Key.Section + "." + kv.Key.Key == id).Value;

    /// <summary>Sets a setting as the config manager would, and puts it back when disposed.</summary>
    public static IDisposable Setting(string id, string value)
    {
        var entry = Entry(id);
        var old = entry.GetSerializedValue();
        entry.SetSerializedValue(value);
        return new Undo(() => entry.SetSerializedValue(old));
    }

    private sealed class Undo : IDisposable
    {
        private readonly Action action;
        public Undo(Action action) => this.action = action;
        public void Dispose() => action();
    }
}

/// <summary>The example program in a process of its own: the other computer.</summary>
sealed class Example : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();
    public readonly string ConfigDir = Host.TempDir();

    /// <summary>
    /// A given cfg is written before the process starts so the example loads it instead of
    /// defaults. The file is named after the plug-in's GUID plus ".cfg".
    /// </summary>
    public Example(bool vanilla = false, string cfg = null)
    {
        if (cfg != null) File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), cfg);
        var dll = Path.Combine(AppContext.BaseDirectory, "example.dll");
        process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --config \"{ConfigDir}\"" + (vanilla ? " --vanilla" : ""))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            },
        };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor(0, "Ready.");
    }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }
    public string CfgFile => File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"));

    /// <summary>Types a command and waits, running this process's game too, for a line with the text.</summary>
    public string Do(string command, string expect)
    {
        // The mark is taken before the command is sent, so only lines written after it are
        // searched.
        int mark;
        lock (lines) mark = lines.Count;
        process.StandardInput.WriteLine(command);
        return WaitFor(mark, expect);
    }

    public string WaitFor(int mark, string expect)
    {
        string Since() { lock (lines) return string.Join("\n", lines.Skip(mark)); }
        // Waiting also ends if the example exits, and the Assert then fails and reports the lines
        // seen so far.
        Host.Until(() => Since().Contains(expect) || process.HasExited, $"'{expect}' from the example");
        Assert.Contains(expect, Since());
        return Since();
    }

    /// <summary>
    /// Takes the text after the first "Hosting on port " and cuts it at the first ':'. For a line
    /// "Hosting on port 7777: ready" that gives 7777.
    /// </summary>
    public ushort StartHosting(string command = "host 0") =>
        ushort.Parse(Do(command, "Hosting on port").Split("Hosting on port ")[1].Split(':')[0]);

    public void Dispose()
    {
        try
        {
            // Asks the example to quit, and kills its whole process tree if it is still running
            // after ten seconds.
            process.StandardInput.WriteLine("quit");
            if (!process.WaitForExit(10000)) process.Kill(true);
        }
        catch (InvalidOperationException) { }
    }
}
