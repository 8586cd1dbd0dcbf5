/*
 * Holds the HUD-hidden toggle and the menu check that CelesteRanked labels consult before drawing,
 * plus a small badge popup for the journal. Poll flips Hidden on each ToggleHud press.
 * AchievementView is opened with a badge id and stats, handles input in Update while open, and
 * draws in Render.
 */
using Celeste;
using Celeste.Mod.UI;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.CelesteRanked.UI {
    /// <summary>
    /// Presentation-only HUD policy. Pause and journal surfaces own input and cursor policy; this
    /// class only centralizes when CelesteRanked's transient match/replay/casual labels should yield.
    /// </summary>
    public static class HudVisibility {
        public static bool Hidden { get; private set; }

        /// <summary>
        /// True when the current Level is paused or the ranked options screen is open; outside a
        /// Level only the options check counts.
        /// </summary>
        public static bool MenuOpen => (Engine.Scene as Level)?.Paused == true || OuiRankedOptions.IsOpen;

        public static bool Suppressed => Hidden || MenuOpen;

        public static void Poll() {
            // Each press flips the state, playing the back sound when hiding and the select sound
            // when showing.
            if (RankedKeys.ToggleHud.Pressed) {
                Hidden = !Hidden;
                Audio.Play(Hidden ? "event:/ui/main/button_back" : "event:/ui/main/button_select");
            }
        }
    }

    /// <summary>
    /// Short read-only popup for one unlocked badge. It reuses the shared journal's back-path cursor
    /// and navigation sounds.
    /// </summary>
    internal sealed class AchievementView {
        private const float IconScale = 12f;

        private string _id;
        private long? _bestMs;
        private int _count;

        public bool IsOpen => _id != null;

        public void Open(string id, long? bestMs, int count) {
            _id = id;
            _bestMs = bestMs;
            _count = count;
        }

        public void Close() {
            _id = null;
        }

        /// <summary>
        /// Returns true whenever the popup was open on entry, including the frame it closes.
        /// </summary>
        public bool Update() {
            if (!IsOpen) {
                return false;
            }

            if ((JournalCursor.TryClick(out JournalCursor.Kind clicked, out _)
                    && clicked == JournalCursor.Kind.AchievementBack)
                || Input.MenuCancel.Pressed || Input.MenuConfirm.Pressed) {
                // Both presses are consumed so later checks in the same frame don't also act on
                // them.
                Input.MenuCancel.ConsumePress();
                Input.MenuConfirm.ConsumePress();
                Audio.Play("event:/ui/main/button_back");
                Close();
            }

            return true;
        }

        public void Render(float a, float x, float y, float width) {
            if (_id == null) {
                return;
            }

            JournalBase.DrawBack(x, y, a, true, JournalCursor.Kind.AchievementBack);
            float centre = x + width / 2f;
            // Layout runs top-down: e.g. a 16-pixel icon at scale 12 spans 192 pixels, so the name
            // sits 222 below the icon top, the description 52 below that, and the best time 44
            // further down, shown only when a best is set.
            y += 70;

            MTexture icon = Achievements.Icon(_id);
            float iconScale = IconScale;
            JournalBase.DrawSharpCentered(icon, new Vector2(centre, y + icon.Height * iconScale / 2f),
                iconScale, Color.White * a);
            y += icon.Height * iconScale + 30;

            JournalBase.DrawTextCentered(Achievements.Name(_id, _count), centre, y, 0.6f, JournalBase.Ink, a);
            y += 52;
            JournalBase.DrawTextCentered(Achievements.Description(_id), centre, y, 0.4f, JournalBase.InkSoft, a);
            y += 44;
            if (_bestMs is long bestMs) {
                JournalBase.DrawTextCentered("Personal best: " + TimeFormat.Run(bestMs), centre, y, 0.4f,
                    JournalBase.Ink, a);
            }
        }
    }
}
