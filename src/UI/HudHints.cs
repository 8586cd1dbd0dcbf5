/*
 * Draws a bottom-left list of control hints over the finished frame by hooking Engine.RenderCore
 * and drawing after the original render. Each frame, BuildLines picks the hint lines from the HUD,
 * replay, lobby and match state and caches them in a shared list. That list is rebuilt when any
 * tracked flag changes, or every 60 frames. OnRenderCore then draws the lines bottom-up, and
 * DrawHint renders each binding's glyphs joined by "+" before its text. The KeyName overloads turn
 * bindings and keys into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Monocle;
using Celeste.Mod.CelesteRanked.LiveGhost;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod.CelesteRanked.UI {
    /// <summary>
    /// The bottom-left controls cheat sheet. Drawn after <c>Engine.RenderCore</c> so it is on top of
    /// everything else.
    /// </summary>
    public static class HudHints {
        private readonly record struct Hint(ButtonBinding Binding, string Text);

        private const float X = 30f;

        /// <summary>Baseline of the bottom line, in screen pixels. Stacks upward.</summary>
        private const float BottomY = 1062f;
        private const float Scale = 0.52f;
        /// <summary>
        /// Glyphs are drawn at this multiple of the scaled text line height, so button icons stand
        /// slightly taller than the words.
        /// </summary>
        private const float GlyphHeightRatio = 1.15f;
        private const float GlyphGap = 6f;
        /// <summary>
        /// Upper bound on how long a cached hint list is reused; lobby, casual, match and
        /// ghost-stream state are not among the tracked flags, so their changes show up within this
        /// many frames.
        /// </summary>
        private const int RefreshEveryFrames = 60;

        /// <summary>
        /// Reused scratch list returned by Glyphs; its contents are only valid until the next
        /// Glyphs call.
        /// </summary>
        private static readonly List<MTexture> _glyphs = [];

        /// <summary>
        /// Cached result of BuildLines; the _was* fields and _builtFrame record the state it was
        /// built for.
        /// </summary>
        private static readonly List<Hint> _lines = [];
        private static bool _built;
        private static bool _wasHidden;
        private static bool _wasPlaying;
        private static bool _wasPractice;
        private static bool _wasEligible;
        private static bool _wasGhosts;

        private static ulong _builtFrame;

        public static void Load() {
            On.Monocle.Engine.RenderCore += OnRenderCore;
        }

        public static void Unload() {
            On.Monocle.Engine.RenderCore -= OnRenderCore;
        }

        private static void OnRenderCore(On.Monocle.Engine.orig_RenderCore orig, Engine self) {
            orig(self);

            if (!CelesteRankedModule.Settings.ShowHudHints) {
                return;
            }

            // Hints only show inside a Level, and stay away while chat, the lobby journal, the
            // pause menu or the ranked options screen is up.
            if (Engine.Scene is not Level || MatchChat.IsOpen || LobbyJournal.IsOpen || HudVisibility.MenuOpen) {
                return;
            }

            List<Hint> lines = BuildLines();
            if (lines.Count == 0) {
                return;
            }

            // Drawn under ScreenMatrix, so the positions below are in 1920x1080 UI space whatever
            // the window size.
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null,
                null, null, Engine.ScreenMatrix);

            // The last line sits at the bottom; earlier lines stack above it.
            float lineH = ActiveFont.LineHeight * Scale;
            float y = BottomY;
            // With three lines and lineH 40, the third sits at y 1062, the second at 1022 and the
            // first at 982, each anchored by its bottom-left corner.
            for (int i = lines.Count - 1; i >= 0; i--) {
                DrawHint(lines[i], y, lineH);
                y -= lineH;
            }

            Draw.SpriteBatch.End();
        }

        private static void DrawHint(in Hint hint, float y, float lineH) {
            float x = X;
            List<MTexture> glyphs = Glyphs(hint.Binding);
            for (int i = 0; i < glyphs.Count; i++) {
                if (i > 0) {
                    ActiveFont.DrawOutline("+", new Vector2(x, y), new Vector2(0f, 1f), Vector2.One * Scale,
                        Color.White * 0.9f, 2f, Color.Black);
                    x += ActiveFont.Measure("+").X * Scale + GlyphGap;
                }

                MTexture glyph = glyphs[i];
                // Scaling to a fixed height lets glyph textures of any size line up; e.g. lineH 40
                // and a 64-pixel glyph give scale 0.71875, a 46-pixel-tall icon, and x advances by
                // its width at that scale.
                float glyphScale = lineH * GlyphHeightRatio / glyph.Height;
                glyph.DrawJustified(new Vector2(x, y), new Vector2(0f, 1f), Color.White, glyphScale);
                x += glyph.Width * glyphScale + GlyphGap;
            }

            // Text starts after the last glyph and its gap; with no glyphs it starts at the left
            // margin.
            ActiveFont.DrawOutline(hint.Text, new Vector2(x, y), new Vector2(0f, 1f), Vector2.One * Scale,
                Color.White * 0.9f, 2f, Color.Black);
        }

        private static List<MTexture> Glyphs(ButtonBinding binding) {
            _glyphs.Clear();
            // On keyboard, a binding with several keys shows every key; a single key or controller
            // input falls through to one glyph for the whole button, with the given path as the
            // fallback glyph.
            if (!Input.GuiInputController() && binding.Keys is { Count: > 1 }) {
                foreach (Keys key in binding.Keys) {
                    _glyphs.Add(Input.GuiKey(key, "controls/keyboard/oemquestion"));
                }

                return _glyphs;
            }

            // A binding without a Button yields an empty list, so DrawHint draws only the text.
            if (binding.Button is not null) {
                _glyphs.Add(Input.GuiButton(binding.Button, Input.PrefixMode.Latest, "controls/keyboard/oemquestion"));
            }

            return _glyphs;
        }

        private static List<Hint> BuildLines() {
            bool hidden = HudVisibility.Hidden;
            bool playing = ReplayPlayer.IsPlaying;
            bool practice = ReplayPlayer.InPractice;
            bool eligible = ReplayPlayer.HudEligible;
            bool ghosts = LiveGhosts.Enabled;

            // The cached list is reused only if it was built, every tracked flag matches and fewer
            // than 60 frames have passed since it was built.
            if (_built && hidden == _wasHidden && playing == _wasPlaying && practice == _wasPractice
                && eligible == _wasEligible && ghosts == _wasGhosts
                && Engine.FrameCounter - _builtFrame < RefreshEveryFrames) {
                return _lines;
            }
            _built = true;
            _builtFrame = Engine.FrameCounter;
            _wasHidden = hidden;
            _wasPlaying = playing;
            _wasPractice = practice;
            _wasEligible = eligible;
            _wasGhosts = ghosts;

            CelesteRankedModuleSettings s = CelesteRankedModule.Settings;
            _lines.Clear();

            if (hidden) {
                // The only thing left to do is bring it back.
                _lines.Add(new(s.ToggleHud, "to show hud"));
                return _lines;
            }

            // During replay practice the lines offer going back and the debug map; outside
            // practice the room picker appears only when the replay is HUD-eligible.
            if (playing) {
                if (practice) {
                    _lines.Add(new(s.ReplayPlayFromHere, "to return to replay"));
                    _lines.Add(new(s.PracticeDebugMap, "to open debug map"));
                } else if (eligible) {
                    _lines.Add(new(s.ReplayRoomPicker, "to open room picker"));
                }
            } else {
                AddLobbyOrMatchLines(s);
            }

            // The hide line is added in every non-hidden case except replay practice.
            if (!playing || !practice) {
                _lines.Add(new(s.ToggleHud, "to hide hud"));
            }

            return _lines;
        }

        private static void AddLobbyOrMatchLines(CelesteRankedModuleSettings s) {
            LobbyFsm lobby = CelesteRankedModule.Lobby;
            // In a lobby, chat and the ghost toggle are offered; casual racing gets chat only; a
            // match adds both only during countdown, active play or finishing.
            if (lobby is { InLobby: true }) {
                _lines.Add(new(s.ChatToggle, "to chat"));
                AddGhostLine(s);
                return;
            }

            if (CasualMode.Racing) {
                _lines.Add(new(s.ChatToggle, "to chat"));
                return;
            }

            MatchFsm match = CelesteRankedModule.Match;
            bool inMatch = match?.State is MatchState.Countdown or MatchState.Active or MatchState.Finishing;
            if (inMatch) {
                _lines.Add(new(s.ChatToggle, "to chat"));
                AddGhostLine(s);
            }
        }

        private static void AddGhostLine(CelesteRankedModuleSettings s) {
            // The ghost line appears only while ghosts are streamed, and its text follows
            // LiveGhosts.Enabled, which BuildLines tracks so the text updates as soon as it flips.
            if (!LiveGhosts.ShouldStreamGhosts()) {
                return;
            }

            _lines.Add(new(s.LiveGhostToggle, LiveGhosts.Enabled ? "to hide opponent ghost" : "to show opponent ghost"));
        }

        public static string KeyName(ButtonBinding binding) {
            // Multi-key bindings read as a chord, e.g. keys LeftShift and D1 give "LeftShift + 1";
            // without keys the first controller button's enum name is used.
            if (binding.Keys is { Count: > 0 }) {
                return string.Join(" + ", binding.Keys.Select(KeyName));
            }

            if (binding.Buttons is { Count: > 0 }) {
                return binding.Buttons[0].ToString();
            }

            return "idk :(";
        }

        public static string KeyName(VirtualButton button) {
            if (button.Binding?.Keyboard is { Count: > 0 } keys) {
                return KeyName(keys[0]);
            }

            foreach (VirtualButton.Node node in button.Nodes) {
                if (node is VirtualButton.KeyboardKey key) {
                    return KeyName(key.Key);
                }
            }

            return "idk :(";
        }

        public static string KeyName(Keys key) {
            string name = key.ToString();
            // D0..D9 read best as "0".."9"; NumPad keys as "Num 0".."Num 9".
            if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) {
                return name[1].ToString();
            }

            // "NumPad" is six characters long, so NumPad7 becomes "Num 7".
            if (name.StartsWith("NumPad")) {
                return "Num " + name[6..];
            }

            return name;
        }
    }
}
