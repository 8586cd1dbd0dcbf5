/*
 * Shows a full-screen HUD panel that halts the game behind it, with a title, the dialog message
 * lines, an optional detail in parentheses and a menu whose last button exits the game. The
 * constructor starts a coroutine that fades the panel in and builds the menu only once the fade is
 * complete. Until then the menu is null, so Update and Render both check for null before using it.
 * The detail is wrapped and scaled on the first Render that shows it, and the result is cached in
 * detailLines and detailScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.UI
{
    public class LockedOverlay : Entity
    {
        private readonly string[] messageLines;
        private readonly string detail;
        private TextMenu menu;
        private float fade = 0.0f;
        private List<string> detailLines;

        private const float DetailMinScale = 0.3f;
        private const float EdgeMargin = 60f;
        private readonly string extraLabel;
        private readonly Action extraAction;

        /// Detail must never be cut off: word-wrap it to the screen width and, if the
        /// wrapped block would still pass the bottom edge, shrink the scale until it fits
        /// (floored at DetailMinScale readability).
        private List<string> FitDetail(string text, Vector2 at)
        {
            // The space available runs from the detail's top-left corner to EdgeMargin short of
            // the screen's right and bottom edges.
            float maxWidth = Engine.Width - at.X - EdgeMargin;
            float maxHeight = Engine.Height - at.Y - EdgeMargin;
            while (true)
            {
                List<string> lines = JournalBase.WrapLines(text, maxWidth, detailScale);
                // The floor check ends the loop even when the block still overflows, so at the
                // minimum scale the text can pass the bottom edge.
                if (lines.Count * ActiveFont.LineHeight * detailScale <= maxHeight || detailScale <= DetailMinScale)
                    return lines;
                // Each pass rewraps at the smaller scale, so more words fit on each line and there
                // are fewer lines. The field keeps the shrunk value, which Render then uses both
                // to draw the text and to space its lines.
                detailScale -= 0.05f;
            }
        }
        /// <summary>
        /// This is the starting scale for the detail. FitDetail lowers it and Render reads it.
        /// </summary>
        private float detailScale = 0.5f;

        public LockedOverlay(
            string dialogKey,
            string detail = null,
            string extraLabel = null,
            Action extraAction = null
        )
        {
            Tag = (int)Tags.HUD;
            // The cleaned dialog text may hold several lines, and each one is drawn on its own
            // row.
            messageLines = Dialog.Clean(dialogKey).Split('\n');
            this.detail = detail;
            this.extraLabel = extraLabel;
            this.extraAction = extraAction;
            Add(new Coroutine(Routine()));
        }

        private IEnumerator Routine()
        {
            // Approach moves fade toward 1 at 3 units per second, so the fade-in takes about a
            // third of a second. The loop ends on the frame that fade reaches 1.
            while ((fade = Calc.Approach(fade, 1f, Engine.DeltaTime * 3f)) < 1f)
                yield return null;

            menu = new TextMenu
            {
                AutoScroll = false,
            };
            // Optional action first, then the exit fallback.
            if (extraLabel != null)
                menu.Add(new TextMenu.Button(extraLabel).Pressed(extraAction));
            menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_MENU_EXIT")).Pressed(delegate
                {
                    Engine.Instance.Exit();
                }));
            // The menu sits at 15% of the screen width and 60% of its height, centred on that
            // point.
            menu.Position = new Vector2(Engine.Width * 0.15f, Engine.Height * 0.6f);
            menu.Justify = new Vector2(0.5f, 0.5f);
            menu.RecalculateSize();
        }

        public override void Update()
        {
            base.Update();
            // Input reaches the menu only after the coroutine has built it.
            menu?.Update();
        }

        public override void Render()
        {
            // Full-screen panel that fades in over the game.
            Draw.Rect(-10f, -10f, Engine.Width + 20, Engine.Height + 20, new Color(32, 64, 96) * fade);

            // The title is anchored at its bottom-left corner. The message lines start at the same
            // point, indented by 50 pixels.
            var vector = new Vector2(Engine.Width * 0.3f, Engine.Height * 0.35f);
            ActiveFont.Draw("Celeste Ranked", vector, new Vector2(0.0f, 1f), new Vector2(3f), Color.White * fade);
            vector.X = vector.X + 50f;
            for (int i = 0; i < messageLines.Length; i++)
            {
                ActiveFont.Draw(messageLines[i], vector, Vector2.Zero, new Vector2(0.7f), Color.LightGray * fade);
                // Lines are spaced 1.1 line heights apart at the 0.7 text scale.
                vector.Y += ActiveFont.LineHeight * 1.1f * 0.7f;
            }
            if (!string.IsNullOrEmpty(detail))
            {
                // Fitting happens once, so the shrinking loop does not run every frame. It is
                // measured from where the detail starts below the message lines.
                if (detailLines == null) detailLines = FitDetail("(" + detail + ")", vector);
                foreach (string line in detailLines)
                {
                    ActiveFont.Draw(line, vector, Vector2.Zero, new Vector2(detailScale), Color.Gray * fade);
                    vector.Y += ActiveFont.LineHeight * detailScale;
                }
            }

            if (menu != null)
            {
                // The menu's alpha follows the panel fade so the menu is drawn with the same
                // transparency.
                menu.Alpha = fade;
                menu.Render();
            }
        }
    }
}
