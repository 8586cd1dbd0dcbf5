// Stand-in for Everest's Celeste.Mod.UI.OuiModOptions: the mod options screen, one section per module (CreateModMenuSection).
using System.Collections;
using Monocle;

namespace Celeste.Mod.UI {
    public partial class OuiModOptions : Oui {
        private TextMenu menu;

        public override IEnumerator Enter(Oui from) {
            menu = new TextMenu();
            menu.Add(new TextMenu.Header("Mod Options"));
            foreach (EverestModule module in Everest.Modules)
                module.CreateModMenuSection(menu, false, null);
            menu.OnESC = menu.OnCancel = () => Overworld.Goto<OuiMainMenu>();
            Scene.Add(menu);
            Visible = true;
            yield return null;
        }

        public override IEnumerator Leave(Oui next) {
            yield return Everest.SaveSettings();
            menu?.RemoveSelf();
            menu = null;
            Visible = false;
        }
    }
}
