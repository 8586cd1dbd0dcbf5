// The start: what Everest and the game do for the mod, and no more. Game folder: --game DIR, else the current
// folder; save folder: $EVEREST_SAVEPATH, else the game folder; the mods in the game folder's Mods/ load as Everest
// loads them (--blacklist / --whitelist name the list files there). Each stdin line is a host input (press, hold,
// type, wait, goto, screen, quit) or a line for the game's debug console. The game folder's executable starts this.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

string repo = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
Everest.PathGame = Path.GetFullPath(Arg("--game") ?? ".");
Everest.Loader.NameBlacklist = Arg("--blacklist");
Everest.Loader.NameWhitelist = Arg("--whitelist");
Directory.CreateDirectory(Path.Combine(Everest.PathGame, "Mods"));

// The game's executable, which the mod's restart launches (with --blacklist/--whitelist).
string exe = Path.Combine(Everest.PathGame, "Celeste");
const string Mark = "# CelesteRanked example: the game's executable";
if (!OperatingSystem.IsWindows() && (!File.Exists(exe) || File.ReadLines(exe).Take(2).Contains(Mark))) {
    File.WriteAllText(exe, $"#!/bin/sh\n{Mark}\nexec dotnet \"{typeof(Program).Assembly.Location}\" \"$@\"\n");
    File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
}

// An unfocused window (as under Xvfb) keeps the full frame rate.
var game = new Celeste.Celeste { InactiveSleepTime = TimeSpan.Zero };
var shown = new Shown(game);
game.Components.Add(shown);
Everest.Loader.LoadMods();
var module = new CelesteRankedModule { Metadata = Everest.Loader.ReadMetadata(repo)[0] };
Everest.Register(module);
module.Load();

var lines = new ConcurrentQueue<string>();
new Thread(() => {
    for (string line; (line = Console.ReadLine()) != null;)
        lines.Enqueue(line);
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();

bool started = false;
int wait = 0, held = 0;
Keys[] press = null;
// The keyboard device's keys (MonoGame keeps them in one list that Keyboard.GetState reads).
var keyboard = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
On.Monocle.Engine.Update += (orig, self, time) => {
    if (!started) {
        started = true;
        PlaceholderAreas.Register(Path.Combine(repo, "stubs", "Celeste", "Content"));
        foreach (EverestModule m in Everest.Modules.ToList())
            m.Initialize();
        foreach (EverestModule m in Everest.Modules.ToList())
            m.LoadContent(true);
    }
    // A pressed button is down for one frame, a held one for its frames.
    if (press != null && --held <= 0) {
        keyboard.RemoveAll(press.Contains);
        press = null;
    }
    if (wait > 0)
        wait--;
    else
        while (wait == 0 && lines.TryDequeue(out string line))
            try {
                Host(line.Trim());
            } catch (Exception e) {
                Console.WriteLine($"[example] {line}: {e.Message}");
            }
    orig(self, time);
};

game.Run();
foreach (EverestModule m in Everest.Modules.ToList())
    m.Unload();
Logger.Log(LogLevel.Info, "example", "Unloaded");

void Host(string line) {
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || line[0] == '#')
        return;
    switch (w[0]) {
        case "press":
        case "hold":
            press = KeysOf(w[1]);
            keyboard.AddRange(press);
            held = wait = w[0] == "hold" ? int.Parse(w[2]) : 1;
            break;
        case "type":
            foreach (char c in System.Text.RegularExpressions.Regex.Unescape(line.Substring(5)))
                typeof(TextInput).GetMethod("Raise", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { c });
            break;
        case "wait":
            wait = int.Parse(w[1]);
            break;
        case "goto":
            Goto(w);
            break;
        case "screen":
            Scene scene = Engine.Scene;
            string where = scene is Overworld o ? o.Current?.GetType().Name : scene is Level l ? l.Session.Level : null;
            Console.WriteLine($"[screen] {scene?.GetType().Name} {where}");
            foreach (string text in shown.Text)
                Console.WriteLine("  " + text.Replace("\n", "\n  "));
            break;
        case "quit":
            wait = -1;
            game.Exit();
            break;
        default:
            if (Engine.Commands.Enabled)
                Engine.Commands.EnterCommand(line);
            else
                Console.WriteLine("[example] the debug console is disabled");
            break;
    }
}

string Arg(string name) => Array.IndexOf(args, name) is int i and >= 0 ? args[i + 1] : null;

// A button of the game (Input), of the mod's settings, or a key by name.
Keys[] KeysOf(string name) {
    BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.IgnoreCase;
    if (typeof(Input).GetField(name, flags)?.GetValue(null) is VirtualButton button)
        return button.Binding.Keyboard.ToArray();
    if (module._Settings.GetType().GetProperty(name, flags)?.GetValue(module._Settings) is ButtonBinding binding)
        return binding.Keys.ToArray();
    return new[] { Enum.Parse<Keys>(name, true) };
}

// Places the player (no physics moves it here): on the first entity of a type, at the next room's spawn, or at x y.
void Goto(string[] w) {
    Level level = Engine.Scene as Level;
    Player player = level?.Tracker.GetEntity<Player>();
    if (player == null) {
        Console.WriteLine("[example] no player");
        return;
    }
    List<LevelData> rooms = level.Session.MapData.Levels;
    if (w.Length > 2)
        player.Position = new Vector2(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture));
    else if (w[1] == "next" && rooms.IndexOf(level.Session.LevelData) + 1 is int i && i < rooms.Count)
        player.Position = rooms[i].Spawns.Count > 0 ? rooms[i].Spawns[0] : rooms[i].Bounds.Center.ToVector2();
    else if (level.Entities.FirstOrDefault(e => e.GetType().Name.Equals(w[1], StringComparison.OrdinalIgnoreCase)) is Entity e)
        player.Position = e.Center;
    else
        Console.WriteLine("[example] nothing to go to: " + w[1]);
}

/// <summary>The text drawn in the last frame shown (taken after the game's render; a frame may update twice before one draw).</summary>
sealed class Shown(Game game) : DrawableGameComponent(game) {
    public List<string> Text = new List<string>();

    public override void Draw(GameTime gameTime) => Text = ActiveFont.Drawn.ToList();
}
