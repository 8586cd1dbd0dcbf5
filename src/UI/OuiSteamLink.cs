/*
 * An overworld screen that lets the player start a Steam account link and follow its progress.
 * Enter builds a fresh TextMenu, slides it in from the right and fades in a dark backdrop. Leave
 * slides the menu out and removes it. While the screen is selected, Update polls SteamLink each
 * frame and rewrites the status line and button only when the status or code changed. Once the
 * status becomes Linked, it clears the module's link flag, reconnects to the server and returns to
 * the main menu.
 */
using System.Collections;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    /// <summary>
    /// A button asks to link with the server account through Steam
    /// and then just shows the status of that.
    /// </summary>
    public class OuiSteamLink : Oui
    {
        private TextMenu _menu;
        /// <summary>
        /// Fade amount from 0 to 1, set by the enter and leave animations and read by Render for
        /// the backdrop.
        /// </summary>
        private float _alpha;
        private TextMenu.Button _linkButton;
        private TextMenu.SubHeader _status;
        /// <summary>
        /// Last seen code and status, which Update compares against so the menu is refreshed only
        /// on a change.
        /// </summary>
        private string _lastCode = "";
        private SteamLink.State _lastStatus;

        private TextMenu BuildMenu()
        {
            var menu = new TextMenu();

            menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_LINK_TITLE")));
            menu.Add(
                new TextMenu.SubHeader(Dialog.Clean("RANKED_LINK_EXPLAIN"))
            );

            _linkButton = new TextMenu.Button(Dialog.Clean("RANKED_LINK_BUTTON"));
            _linkButton.Pressed(() =>
            {
                if (!CanLink)
                    return;
                Audio.Play(SFX.ui_main_button_select);
                SteamLink.Begin();
                // Only the status line is refreshed here; Update disables the button once it sees
                // the status change to Waiting.
                RefreshStatus();
            });
            menu.Add(_linkButton);

            _status = new TextMenu.SubHeader("");
            menu.Add(_status);

            RefreshLinkButton();
            RefreshStatus();
            return menu;
        }

        /// <summary>One request at a time to avoid weird stalled states.</summary>
        private static bool CanLink =>
            SteamLink.Status != SteamLink.State.Waiting;

        private void RefreshLinkButton()
        {
            if (_linkButton != null)
                _linkButton.Disabled = !CanLink;
        }

        private void RefreshStatus()
        {
            if (_status == null)
                return;
            // Waiting shows the code after the prompt, Failed shows the failure reason as given,
            // and any other state leaves the line blank.
            _status.Title = SteamLink.Status switch
            {
                SteamLink.State.Waiting =>
                    $"{Dialog.Clean("RANKED_LINK_WAITING")} {SteamLink.Code}",
                SteamLink.State.Linked => Dialog.Clean("RANKED_LINK_DONE"),
                SteamLink.State.Failed => SteamLink.FailureReason,
                _ => "",
            };
        }

        public override IEnumerator Enter(Oui from)
        {
            _menu = BuildMenu();
            Scene.Add(_menu);
            _menu.Visible = Visible = true;
            _menu.Focused = false;
            // p grows by four times the frame time, so at 60 fps the slide takes about 15 frames.
            for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
            {
                // X moves from 2880 to 960, which is the centre of a 1920-wide screen.
                _menu.X = 2880f + (-1920f * Ease.CubeOut(p));
                _alpha = Ease.CubeOut(p);
                yield return null;
            }
            // The loop stops before p reaches 1, so the final values are set here.
            _menu.X = 960f;
            _alpha = 1f;
            _menu.Focused = true;
        }

        public override IEnumerator Leave(Oui next)
        {
            Audio.Play(SFX.ui_main_whoosh_large_out);
            // These null checks let Leave run even when no menu was built.
            if (_menu != null)
                _menu.Focused = false;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
            {
                if (_menu != null)
                    _menu.X = 960f + (1920f * Ease.CubeIn(p));
                _alpha = 1f - Ease.CubeIn(p);
                yield return null;
            }
            if (_menu != null)
            {
                _menu.Visible = false;
                // Removing the menu keeps the next Enter's new menu from stacking on this one.
                _menu.RemoveSelf();
                _menu = null;
            }
            Visible = false;
        }

        public override void Update()
        {
            if (Selected)
            {
                if (SteamLink.Status != _lastStatus || SteamLink.Code != _lastCode)
                {
                    _lastStatus = SteamLink.Status;
                    _lastCode = SteamLink.Code;
                    RefreshStatus();
                    RefreshLinkButton();
                    // linked -> reconnect and go back to the main menu
                    if (_lastStatus == SteamLink.State.Linked)
                    {
                        // This runs once, because _lastStatus now equals Linked and later frames
                        // see no change.
                        CelesteRankedModule.NeedsSteamLink = false;
                        ServerConnection.Connect();
                        Overworld.Goto<OuiMainMenu>();
                    }
                }
            }

            base.Update();
        }

        public override void Render()
        {
            if (_menu != null && _alpha > 0f)
            {
                // The rectangle is slightly larger than the 1920x1080 screen and is at most 40
                // percent black, scaled by _alpha.
                Draw.Rect(
                    -10f,
                    -10f,
                    1940f,
                    1100f,
                    Color.Black * _alpha * 0.4f
                );
            }

            base.Render();
        }
    }
}
