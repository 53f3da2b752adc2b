using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.StandIn;
using GameStandIn;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The host's part: lays out a game folder, boots the engine stand-in, starts the loader (which loads the plugin)
/// and runs the commands of a script, one per line. Tests drive it in-process through Start and Run.
/// </summary>
public static class Host
{
    /// <summary>Frames run after a game action, so that it lands (scene loads happen at the end of a frame).</summary>
    const int ActionFrames = 5;
    static bool _quit;

    public static void Main(string[] args)
    {
        string game = Path.Combine(Path.GetTempPath(), "streplay-game"), script = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else script = Path.GetFullPath(args[i]);   // before Start changes to the game folder
        Start(game);
        using TextReader input = script == null ? Console.In : new StringReader(File.ReadAllText(script));
        string line;
        while (!_quit && (line = input.ReadLine()) != null)
        {
            string printed = Run(line);
            if (printed.Length > 0) Console.WriteLine(printed);
        }
        if (!_quit) Run("quit");
    }

    /// <summary>Lays out gameDir as a game folder with the plugin installed, makes it the working directory and starts the game.</summary>
    public static void Start(string gameDir)
    {
        gameDir = Path.GetFullPath(gameDir);
        string plugins = Path.Combine(gameDir, "BepInEx", "plugins");
        string app = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config"));
        Directory.CreateDirectory(Path.Combine(plugins, "Streplay"));
        File.Copy(Path.Combine(app, "Streplay.dll"), Path.Combine(plugins, "Streplay", "Streplay.dll"), true);
        string companion = Path.Combine(plugins, "StreplayFfmpeg");
        Directory.CreateDirectory(companion);
        File.Copy(Path.Combine(app, "companion", "StreplayFfmpeg.dll"), Path.Combine(companion, "StreplayFfmpeg.dll"), true);
        // The companion's package carries ffmpeg.exe; here it is a link to the machine's ffmpeg.
        string link = Path.Combine(companion, "ffmpeg.exe"), ffmpeg = FindOnPath("ffmpeg");
        if (File.Exists(link) || new FileInfo(link).LinkTarget != null) File.Delete(link);
        if (ffmpeg != null) File.CreateSymbolicLink(link, ffmpeg);

        Directory.SetCurrentDirectory(gameDir);
        Engine.Boot();
        World.Register();
        Loader.Start(gameDir);
        World.Menu();
        Engine.RunFrames(10);
    }

    static string FindOnPath(string name)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Where(d => d.Length > 0).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);

    /// <summary>Runs one command (see the table in the README); returns what it printed.</summary>
    public static string Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line[..hash];
        var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        try
        {
            switch (a[0])
            {
                case "wait": Paced(F(a[1])); break;
                case "frames": Engine.RunFrames(int.Parse(a[1])); break;
                case "key": HostInput.Tap(Key(a[1])); Engine.RunFrames(2); break;
                case "down": HostInput.Down(Key(a[1])); Engine.Frame(); break;
                case "up": HostInput.Up(Key(a[1])); Engine.Frame(); break;
                case "click": HostInput.Click(0, F(a[1]), F(a[2])); Engine.RunFrames(2); break;
                case "rclick": HostInput.Click(1, F(a[1]), F(a[2])); Engine.RunFrames(2); break;
                case "mousedown": HostInput.MouseDown(0, F(a[1]), F(a[2])); Engine.Frame(); break;
                case "move-mouse": HostInput.MoveMouse(F(a[1]), F(a[2])); Engine.Frame(); break;
                case "mouseup": HostInput.MouseUp(0, F(a[1]), F(a[2])); Engine.Frame(); break;
                case "scroll": HostInput.Scroll(F(a[1]), F(a[2]), F(a[3])); Engine.Frame(); break;
                case "type": HostInput.Type(line.Trim()[4..].Trim()); Engine.Frame(); break;
                case "screen": return HostScreen.Print();
                case "quit": Engine.Quit(); _quit = true; break;
                default: Act(a); Engine.RunFrames(ActionFrames); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException)
        {
            return $"bad command '{line.Trim()}': {e.Message}";
        }
        return "";
    }

    /// <summary>Runs S seconds of frames paced to the wall clock (60 a second, as the game runs), so that the
    /// plugin's background threads get the time they would have in the game; `frames N` runs flat out.</summary>
    static void Paced(float s)
    {
        var clock = Stopwatch.StartNew();
        int n = (int)MathF.Round(s / Engine.Step);
        for (int i = 1; i <= n; i++)
        {
            Engine.Frame();
            double ahead = i * (double)Engine.Step - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    /// <summary>The game's actions.</summary>
    static void Act(string[] a)
    {
        switch (a[0])
        {
            case "menu": World.Menu(); break;
            case "join": World.Join(a[1], a[2], a[3..]); break;
            case "leave": World.Leave(); break;
            case "walk": World.Walk(a[1], new Vector3(F(a[2]), F(a[3]), F(a[4]))); break;
            case "aim": World.Aim(a[1], F(a[2]), F(a[3])); break;
            case "shoot": World.Shoot(a[1]); break;
            case "kill": World.Kill(a[1], a[2], a[3], a.Length > 4 && a[4] == "head"); break;
            case "sound": World.Sound(a[1], a[2]); break;
            case "take": World.NextTake(); break;
            case "win": World.Win(a[1]); break;
            case "lobby" when a[1] == "search": World.QuickMatch(true); break;
            case "lobby": World.QuickMatch(false); World.Lobby(a[1] == "on"); break;
            default: throw new ArgumentException("unknown command");
        }
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static KeyCode Key(string s) => Enum.Parse<KeyCode>(s, true);
}
