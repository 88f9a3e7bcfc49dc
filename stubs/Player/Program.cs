// Host stand-in (plays Unity's player): options, the build scenes and the frame loop; see the README.md at the repository root.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

static class Options
{
    /// <summary>--server: every serialized server address of the scenes; null when not given.</summary>
    public static string Server;
}

static class Program
{
    static int Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        string data = "./PlayerData", version = "1.0.0";
        int width = 1920, height = 1080;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--server": Options.Server = value?.TrimEnd('/'); i++; break;
                case "--data": data = value; i++; break;
                case "--version": version = value; i++; break;
                case "--screen":
                    var wh = (value ?? "").Split('x');
                    if (wh.Length != 2 || !int.TryParse(wh[0], out width) || !int.TryParse(wh[1], out height))
                    { Console.Error.WriteLine("--screen WxH, e.g. 1920x1080"); return 2; }
                    i++; break;
                default:
                    Console.Error.WriteLine("usage: Player [--server URL] [--data DIR] [--version V] [--screen WxH]");
                    return 2;
            }
        }
        data = Path.GetFullPath(data ?? "./PlayerData");
        Directory.CreateDirectory(data);
        EngineHost.Configure(data, version, width, height);

        Register(0, "Start", Scene0.Build);
        Register(1, "Menu", Scene1.Build);
        Register(2, "Simulation", Scene2.Build);
        Register(3, "Module", Scene3.Build);
        EngineHost.Boot();
        // As in Unity, the first frame (Start) runs before any input can reach the scene.
        EngineHost.RunFrame();

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var commands = new Commands();
        IEnumerator<object> current = null;
        var clock = Stopwatch.StartNew();
        double frameTime = 1.0 / 60, next = 0;
        // Unlike Unity's player, which runs until it is told to quit, this loop also ends once
        // standard input has closed and no command is still in progress; each step of a command
        // runs just before a frame.
        while (!commands.Quit && !EngineHost.QuitRequested)
        {
            if (current == null)
            {
                if (lines.TryTake(out var line))
                {
                    line = line.Trim();
                    // Blank lines and lines starting with # go back to the loop head through
                    // continue, so they take no frame.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    EngineHost.Print("> " + line);
                    current = commands.Run(line).GetEnumerator();
                }
                else if (lines.IsCompleted) break;
            }
            if (current != null)
            {
                bool more;
                try { more = current.MoveNext(); }
                catch (Exception e) { EngineHost.Print($"Exception: {e.GetType().Name}: {e.Message}"); more = false; }
                if (!more) current = null;
                if (commands.Quit) break;
            }
            // Pace frames to 60 per second of real time; after a long stall start afresh rather than catch up.
            double now = clock.Elapsed.TotalSeconds;
            if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
            next = Math.Max(next, clock.Elapsed.TotalSeconds - 0.1) + frameTime;
            try { EngineHost.RunFrame(); }
            catch (Exception e) { EngineHost.Print($"Exception: {e.GetType().Name}: {e.Message}"); }
        }
        Console.Out.Flush();
        return 0;
    }

    static void Register(int index, string name, Action build) =>
        EngineHost.RegisterScene(index, name, () => { Kit.BeginScene(); build(); });
}
