using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Restart;

/// <summary>
/// Writes a script that starts the game as the ranked instance with the shortcut mod lists in
/// mods/ (RankedRestart rewrites them after each whitelist fetch). It goes on the desktop, or into
/// the game folder when there is none.
/// </summary>
internal static class RankedShortcut
{
    /// <summary>result is the text the options button shows afterwards.</summary>
    public static bool TryCreate(out string result)
    {
        try
        {
            var spec = RankedRestart.WriteShortcutModlists()
                ? RankedRestart.RankedLaunchSpec(RankedRestart.ShortCutBlacklistFileName, RankedRestart.ShortCutWhitelistFileName)
                : null;
            if (spec == null)
            {
                result = "No mod whitelist from the server yet";
                return false;
            }

            var windows = OperatingSystem.IsWindows();
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var path = Path.Combine(Directory.Exists(desktop) ? desktop : Everest.PathGame,
                windows ? "Celeste Ranked.bat" : "Celeste Ranked.sh");
            var args = string.Join(" ", spec.Arguments.Select(a => $"\"{a}\""));
            var lines = windows
                ? new List<string> { "@echo off", $"cd /d \"{spec.WorkingDirectory}\"" }
                : new List<string> { "#!/bin/sh", $"cd \"{spec.WorkingDirectory}\"" };
            foreach (var (key, value) in spec.Environment)
                lines.Add(windows ? $"set \"{key}={value}\"" : $"export {key}=\"{value}\"");
            lines.Add(windows ? $"start \"\" \"{spec.Executable}\" {args}" : $"exec \"{spec.Executable}\" {args}");
            File.WriteAllLines(path, lines);
            if (!windows)
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            Logger.Log(LogLevel.Info, "CelesteRanked", $"[Restart] Ranked shortcut written to {path}");
            result = $"Shortcut created: {path}";
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Restart] Couldn't create the ranked shortcut: {e.Message}");
            result = "Couldn't create the shortcut";
            return false;
        }
    }
}
