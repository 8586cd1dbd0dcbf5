using System;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI {

	// Shared styling for the card-style HUD elements (room timer, level info, record panel).
	internal static class HudBanner {

		// Default backdrop colour for banners and trapezoids.
		internal static readonly Color PanelColor = new Color(10, 10, 15);

		// A wing texture (white where solid, transparent elsewhere), drawn mirrored or
		// flipped through SpriteEffects.
		private static Texture2D _wingTex;
		private const int WingTexSize = 64;
		/// <summary>
		/// Built lazily on first draw, because it needs the graphics device, then cached.
		/// </summary>
		private static Texture2D WingTex => _wingTex ?? (_wingTex = BuildWingTexture());

		// Fraction of height the tip protrudes at its thickest.
		private const float WingRatio = 0.8f;

		// Extra pixels the body strip extends past the screen border.
		private const int EdgeBleed = 2;

		// Constant-width digit cells for timers, so digits rolling over (9→0) don't change
		// the text's width and twitch it sideways; '.' ':' '/' use a fixed narrow cell.
		private static float _digitWidth;
		private static float _narrowWidth;

		private static Texture2D BuildWingTexture() {
			Texture2D tex = new Texture2D(Engine.Instance.GraphicsDevice, WingTexSize, WingTexSize);
			Color[] data = new Color[WingTexSize * WingTexSize];
			for (int y = 0; y < WingTexSize; y++) {
				float u = (y + 0.5f) / WingTexSize;
				for (int x = 0; x < WingTexSize; x++) {
					// Pixel centres are sampled, so the diagonal u + v = 1 splits cells evenly;
					// (0,0) is solid and (63,63) is transparent.
					float v = (x + 0.5f) / WingTexSize;
					// Top-left triangle is solid wing.
					data[y * WingTexSize + x] = v + u <= 1f ? Color.White : Color.Transparent;
				}
			}
			tex.SetData(data);
			return tex;
		}

		// Draws a card occupying topLeft .. (topLeft + contentWidth × height): a body strip
		// plus one wing up to WingRatio × height wide. mirrorX mirrors the wing and puts it
		// on the left; flipY flips it vertically. tint defaults to PanelColor.
		public static void DrawBanner(Vector2 topLeft, float contentWidth, float height,
				bool mirrorX = false, bool flipY = false, Color? tint = null) {
			Color color = tint ?? PanelColor;
			int x = (int)MathF.Round(topLeft.X), y = (int)MathF.Round(topLeft.Y);
			int cw = (int)MathF.Round(contentWidth), h = (int)MathF.Round(height);
			// The wing never exceeds the content width. Height 50 gives a 40-px wing; content
			// width 30 then gives wing 30 and body 0.
			int wing = (int)MathF.Round(Math.Min(cw, h * WingRatio));
			int body = cw - wing;
			SpriteEffects e = SpriteEffects.None;
			if (mirrorX) e |= SpriteEffects.FlipHorizontally;
			if (flipY) e |= SpriteEffects.FlipVertically;
			// Mirrored wings sit at the left edge, others after the body strip.
			int wingX = mirrorX ? x : x + body;
			int bodyX = mirrorX ? x + wing : x;
			if (body > 0) {
				int bx = bodyX, bw = body;
				// Bleed the strip past the screen border.
				if (mirrorX && bx + bw >= 1920)
					bw += EdgeBleed;
				else if (!mirrorX && bx <= 0) {
					bx -= EdgeBleed;
					bw += EdgeBleed;
				}
				Draw.Rect(new Rectangle(bx, y, bw, h), color);
			}
			DrawWing(wingX, y, wing, h, e, color);
		}

		private static void DrawWing(int x, int y, int width, int height, SpriteEffects effects, Color color) {
			// Zero or negative sizes draw nothing.
			if (width <= 0 || height <= 0) {
				return;
			}
			Draw.SpriteBatch.Draw(WingTex, new Rectangle(x, y, width, height), null, color, 0f, Vector2.Zero, effects, 0f);
		}

		// Draws a filled horizontal trapezoid with a wing on each end.
		public static void DrawTrapezoid(Vector2 topLeft, float width, float height, Color? tint = null) {
			DrawTrapezoidCore(topLeft, width, height, tint, flipY: false);
		}

		// Vertically flipped variant of DrawTrapezoid.
		public static void DrawInvertedTrapezoid(Vector2 topLeft, float width, float height, Color? tint = null) {
			DrawTrapezoidCore(topLeft, width, height, tint, flipY: true);
		}

		private static void DrawTrapezoidCore(Vector2 topLeft, float width, float height, Color? tint, bool flipY) {
			int x = (int)MathF.Round(topLeft.X), y = (int)MathF.Round(topLeft.Y);
			int w = (int)MathF.Round(width), h = (int)MathF.Round(height);
			// Each end wing is at most half the width, so the two wings never overlap. Width 60
			// and height 50 give wing 30 and no middle strip.
			int wing = (int)MathF.Round(Math.Min(w / 2f, h * WingRatio));
			if (wing <= 0) {
				return;
			}
			Color color = tint ?? PanelColor;
			// With contentWidth equal to the wing size, the banner's body comes out zero and only
			// the wing is drawn.
			DrawBanner(new Vector2(x, y), wing, h, mirrorX: true, flipY: flipY, tint: color);
			if (w > wing * 2) {
				Draw.Rect(new Rectangle(x + wing, y, w - wing * 2, h), color);
			}
			DrawBanner(new Vector2(x + w - wing, y), wing, h, mirrorX: false, flipY: flipY, tint: color);
		}

		// Draws text with every character on an equal-width cell, so digit changes don't
		// reflow it; '.' ':' '/' use a narrower cell. justify.X 0 = left edge, 1 = right.
		// Returns the drawn width so callers can build a stable background behind it.
		public static float DrawMonospaceText(string text, Vector2 position, float scale, Color color,
				Vector2 justify) {
			// Measuring first also fills the cell widths read in the loop below.
			float width = MeasureMonospaceText(text, scale);
			Vector2 size = new Vector2(width, 0f);
			Vector2 drawStart = position - size * new Vector2(justify.X, 0f);
			float cursorX = drawStart.X;
			foreach (char c in text) {
				float cellWidth = (IsNarrow(c) ? _narrowWidth : _digitWidth) * scale;
				Vector2 charPos = new Vector2(cursorX + cellWidth / 2f, drawStart.Y);
				ActiveFont.DrawOutline(c.ToString(), charPos, new Vector2(0.5f, justify.Y),
					Vector2.One * scale, color, 2f, Color.Black);
				// The 2 × scale gap follows every character, including the last, matching
				// MeasureMonospaceText.
				cursorX += cellWidth + 2f * scale;
			}
			return width;
		}

		public static float MeasureMonospaceText(string text, float scale) {
			EnsureMetrics();
			float width = 0f;
			foreach (char c in text)
				width += (IsNarrow(c) ? _narrowWidth : _digitWidth) * scale + 2f * scale;
			return width;
		}

		private static bool IsNarrow(char c) => c == '.' || c == ':' || c == '/';

		// Truncates a name with "..." so it fits a pixel width.
		public static string TruncateNameToWidth(string name, float maxWidth, float scale) {
			if (string.IsNullOrEmpty(name)) return name;
			if (ActiveFont.Measure(name).X * scale <= maxWidth) return name;
			// Drops one trailing character at a time and keeps at least one; if none fit, only
			// "..." is returned, even if that is wider.
			for (int n = name.Length - 1; n > 0; --n) {
				string candidate = name.Substring(0, n) + "...";
				if (ActiveFont.Measure(candidate).X * scale <= maxWidth) return candidate;
			}
			return "...";
		}

		// A HUD group over rect that fades with Occlusion under key; drawn at full alpha by callers,
		// it is composited when disposed.
		public static HudLayer.Group Win(string key, Rectangle rect) =>
			HudLayer.Begin(Occlusion.Alpha(key, rect, Engine.DeltaTime), out _);

		// Fades a HUD rect down while it overlaps the player, unless the cursor hovers it;
		// the result is scaled by the HUD opacity setting.
		internal static class Occlusion {
			/// <summary>
			/// Keyed per banner so each fades independently; keys must stay stable across frames,
			/// and entries are never removed.
			/// </summary>
			private static readonly Dictionary<string, float> _alpha = new Dictionary<string, float>();

			private const float OccludedAlpha = 0.22f;
			private const float FadeSpeed = 4.5f;

			private static Vector2? PlayerScreenPos(Level level) {
				Player player = level.Tracker.GetEntity<Player>();
				return player == null ? null : (player.Center - level.Camera.Position) * 6f;
			}

			public static float Alpha(string key, Rectangle bannerRect, float dt) {
				bool occluded = !Cursor.IsHovering(bannerRect)
					&& Engine.Scene is Level level && PlayerScreenPos(level) is Vector2 p
					&& bannerRect.Intersects(new Rectangle((int)(p.X - 60f), (int)(p.Y - 90f), 120, 180));
				float target = occluded ? OccludedAlpha : 1f;
				// An unseen key starts fully opaque.
				float a = _alpha.TryGetValue(key, out float v) ? v : 1f;
				a = Calc.Approach(a, target, FadeSpeed * dt);
				_alpha[key] = a;
				// HudOpacity is a percentage: alpha 0.22 at 50 gives 0.11.
				return a * CelesteRankedModule.Settings.HudOpacity / 100f;
			}
		}

		private static void EnsureMetrics() {
			// A positive digit width marks the metrics as measured. It holds the widest of 0–9,
			// and the narrow cell uses ':' alone.
			if (_digitWidth > 0f) return;
			for (int d = 0; d <= 9; d++)
				_digitWidth = Math.Max(_digitWidth, ActiveFont.Measure(d.ToString()).X);
			_narrowWidth = ActiveFont.Measure(":").X;
		}
	}
}
