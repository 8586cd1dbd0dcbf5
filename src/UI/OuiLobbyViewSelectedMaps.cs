/*
 * Shows the maps in the lobby's PendingCustomMaps as a numbered list of menu rows, followed by a
 * Back button that returns to the lobby creation screen. Enter builds a new menu each time, so the
 * list reflects the pending maps at that moment. It adds the menu to the scene and fades it in.
 * Leave fades the menu out and removes it from the scene.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.CelesteRanked.Lobby;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// Simple read-only list of the maps picked for this custom session.
    public class OuiLobbyViewSelectedMaps : Oui
    {
        private TextMenu _menu;

        public override System.Collections.IEnumerator Enter(Oui from)
        {
            // Rebuilding on each visit picks up any changes to PendingCustomMaps made since the
            // last visit.
            _menu = BuildMenu();
            Scene.Add(_menu);
            Visible = true;
            _menu.Alpha = 0f;
            _menu.Focused = false;
            yield return OuiFade.In(_menu);
        }

        public override System.Collections.IEnumerator Leave(Oui next)
        {
            yield return OuiFade.Out(_menu);
            Visible = false;
            // The menu is removed and cleared here so the next Enter starts with a new one.
            _menu?.RemoveSelf();
            _menu = null;
        }

        public override void Render()
        {
            if (!Visible || _menu == null) return;
            // The dark backdrop fades together with the menu's alpha.
            float a = MathHelper.Clamp(_menu.Alpha, 0f, 1f);
            Draw.Rect(0, 0, 1920, 1080, Color.Black * 0.55f * a);
            base.Render();
        }

        private TextMenu BuildMenu()
        {
            var lobby = CelesteRankedModule.Lobby;
            var menu = new TextMenu();
            menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_LOBBY_VIEW_SELECTED_TITLE")));

            if (lobby.PendingCustomMaps.Count == 0)
            {
                menu.Add(new CenteredSubHeader(Dialog.Clean("RANKED_NO_MAPS_SELECTED")));
            }
            else
            {
                for (int i = 0; i < lobby.PendingCustomMaps.Count; i++)
                {
                    var m = lobby.PendingCustomMaps[i];
                    // Numbering starts at 1. Each entry's Item1 and Item2 are passed to
                    // MapNames.MapName to get the label.
                    string line = (i + 1) + ". " + MapNames.MapName(m.Item1, m.Item2);
                    menu.Add(new TextMenu.Button(line)
                    {
                        AlwaysCenter = true
                    });
                }
            }

            var back = new TextMenu.Button(Dialog.Clean("RANKED_LOBBY_BACK"))
            {
                AlwaysCenter = true
            };
            back.Pressed(delegate
            {
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiLobbyCreate>();
            });
            menu.Add(back);

            // Cancel does the same as the Back button.
            menu.OnCancel = delegate
            {
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiLobbyCreate>();
            };
            // Pausing also returns to the lobby creation screen.
            menu.OnPause = menu.OnCancel;
            return menu;
        }
    }
}
