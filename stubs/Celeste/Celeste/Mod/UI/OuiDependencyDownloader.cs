// Stand-in for Everest's Celeste.Mod.UI.OuiDependencyDownloader: downloads each mod it is asked for from its URL in the update list (ModUpdaterHelper) into Mods/<Name>.zip, then offers the restart (confirm) or the main menu (cancel).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.UI {
    internal partial class OuiDependencyDownloader : Oui {
        public static List<EverestModuleMetadata> MissingDependencies = new List<EverestModuleMetadata>();

        private readonly List<string> lines = new List<string>();
        private Task downloads;

        public override IEnumerator Enter(Oui from) {
            lines.Clear();
            downloads = Task.Run(Download);
            Visible = true;
            yield return null;
        }

        public override IEnumerator Leave(Oui next) {
            Visible = false;
            yield return null;
        }

        private void Download() {
            Dictionary<string, ModUpdateInfo> list = ModUpdaterHelper.ReadUpdateList();
            foreach (EverestModuleMetadata mod in MissingDependencies) {
                string line;
                try {
                    if (!list.TryGetValue(mod.Name, out ModUpdateInfo info))
                        line = $"{mod.Name} {mod.VersionString} - not in the update list";
                    else {
                        // The zip is written exactly as downloaded with no checksum check, while
                        // Everest's downloader verifies each download against the checksum listed
                        // in the update list.
                        File.WriteAllBytes(Path.Combine(Everest.PathGame, "Mods", mod.Name + ".zip"), ModUpdaterHelper.Read(info.URL));
                        line = $"{mod.Name} {info.Version} - downloaded";
                    }
                } catch (Exception e) {
                    line = $"{mod.Name} - download failed: {e.GetBaseException().Message}";
                }
                Logger.Log(LogLevel.Info, "OuiDependencyDownloader", line);
                lock (lines)
                    lines.Add(line);
            }
        }

        public override void Update() {
            base.Update();
            if (!Selected || downloads?.IsCompleted != true)
                return;
            if (Input.MenuConfirm.Pressed)
                Restart();
            else if (Input.MenuCancel.Pressed)
                Overworld.Goto<OuiMainMenu>();
        }

        /// <summary>Exits; once shut down, the game's executable in the game folder starts again with the same arguments.</summary>
        private static void Restart() {
            Everest.Events.Celeste.OnShutdown += () => {
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Everest.PathGame, "Celeste")) { WorkingDirectory = Everest.PathGame };
                foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
                    start.ArgumentList.Add(arg);
                Process.Start(start);
            };
            Engine.Instance.Exit();
        }

        public override void Render() {
            float y = 200f;
            ActiveFont.Draw("Dependencies to download:", new Vector2(960f, y), new Vector2(0.5f, 0.5f), Vector2.One, Color.White);
            lock (lines)
                foreach (string line in lines)
                    ActiveFont.Draw(line, new Vector2(960f, y += 60f), new Vector2(0.5f, 0.5f), Vector2.One * 0.7f, Color.Gray);
            if (downloads?.IsCompleted == true)
                ActiveFont.Draw("Confirm: restart - Cancel: main menu", new Vector2(960f, y + 90f), new Vector2(0.5f, 0.5f), Vector2.One * 0.7f, Color.White);
        }
    }
}
