// Stand-in for the game's Celeste.Dialog and Language: key → text read from Dialog/English.txt files (LoadFile); a missing key answers "[KEY]".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Celeste {
    public partial class Language {
        public string Id = "english";
        /// <summary>Key → text; starts with the few game texts the stand-in's own screens show.</summary>
        public Dictionary<string, string> Dialog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["options_on"] = "On", ["options_off"] = "Off", ["menu_begin"] = "Climb", ["menu_options"] = "Options", ["menu_credits"] = "Credits",
            ["menu_exit"] = "Exit", ["title_press_confirm"] = "Press Confirm", ["options_title"] = "Options", ["options_gameplay"] = "Gameplay",
            ["options_speedrun"] = "Speedrun Clock", ["options_disableflashes"] = "Disable Flashes", ["options_audio"] = "Audio",
            ["options_music"] = "Music", ["options_sounds"] = "Sounds", ["KEY_CONFIG_TITLE"] = "Keyboard Config", ["BTN_CONFIG_TITLE"] = "Controller Config",
            ["menu_pause_resume"] = "Resume", ["menu_pause_retry"] = "Retry", ["menu_pause_savequit"] = "Save & Quit", ["menu_pause_options"] = "Options",
            ["menu_pause_restartarea"] = "Restart Chapter", ["menu_pause_return"] = "Return to Map", ["menu_pause_modoptions"] = "Mod Options",
            ["menu_pause_skip_cutscene"] = "Skip Cutscene", ["menu_restart_title"] = "Restart Chapter?", ["menu_restart_continue"] = "Continue",
            ["menu_restart_cancel"] = "Cancel", ["menu_return_title"] = "Return to Map?", ["menu_return_continue"] = "Continue", ["menu_return_cancel"] = "Cancel"
        };
    }

    public static partial class Dialog {
        public static Language Language = new Language();

        /// <summary>Reads "KEY= text" lines; lines without "KEY=" continue the last value (joined by '\n'); '#' lines are comments.</summary>
        public static void LoadFile(string path, Language language = null) {
            if (!File.Exists(path))
                return;
            var dialog = (language ?? Language).Dialog;
            string key = null;
            foreach (string line in File.ReadAllLines(path)) {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;
                Match m = Regex.Match(line, @"^\s*([\w.\-]+)\s*=(.*)$");
                if (m.Success)
                    dialog[key = m.Groups[1].Value] = m.Groups[2].Value.TrimStart();
                else if (key != null)
                    dialog[key] = dialog[key].Length == 0 ? trimmed : dialog[key] + "\n" + trimmed;
            }
        }

        public static bool Has(string name, Language language = null) => (language ?? Language).Dialog.ContainsKey(name);

        public static string Get(string name, Language language = null) =>
            (language ?? Language).Dialog.TryGetValue(name, out string text) ? text : "[" + name + "]";

        /// <summary>
        /// In this stub Clean is Get unchanged, so any formatting commands in the text are kept,
        /// unlike the game's Dialog.Clean, which gives the text with those commands removed.
        /// </summary>
        public static string Clean(string name, Language language = null) => Get(name, language);

        /// <summary>A level set's display name: its dialog entry, else the set's own name.</summary>
        public static string CleanLevelSet(string set) {
            string key = "levelset_" + Regex.Replace(set ?? "", @"[^\w]", "_");
            return Has(key) ? Clean(key) : set;
        }
    }
}
