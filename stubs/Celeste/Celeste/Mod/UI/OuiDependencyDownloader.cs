// Stand-in for Everest's Celeste.Mod.UI.OuiDependencyDownloader: lists the mods it was asked for (no mod server here, nothing is downloaded); confirm or cancel returns to the main menu.
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.UI {
    internal partial class OuiDependencyDownloader : Oui {
        public static List<EverestModuleMetadata> MissingDependencies = new List<EverestModuleMetadata>();

        public override IEnumerator Enter(Oui from) {
            foreach (EverestModuleMetadata mod in MissingDependencies)
                Logger.Log(LogLevel.Warn, "OuiDependencyDownloader", $"Cannot download {mod.Name} {mod.VersionString}: no mod server is reachable");
            Visible = true;
            yield return null;
        }

        public override IEnumerator Leave(Oui next) {
            Visible = false;
            yield return null;
        }

        public override void Update() {
            base.Update();
            if (Selected && (Input.MenuConfirm.Pressed || Input.MenuCancel.Pressed))
                Overworld.Goto<OuiMainMenu>();
        }

        public override void Render() {
            float y = 200f;
            ActiveFont.Draw("Dependencies to download:", new Vector2(960f, y), new Vector2(0.5f, 0.5f), Vector2.One, Color.White);
            foreach (EverestModuleMetadata mod in MissingDependencies)
                ActiveFont.Draw($"{mod.Name} {mod.VersionString} - not available offline", new Vector2(960f, y += 60f), new Vector2(0.5f, 0.5f), Vector2.One * 0.7f, Color.Gray);
        }
    }
}
