using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI {
	// Projects a world-space position through the current camera/zoom into 1920×1080 GUI
	// coordinates, and draws a small label there (e.g. a friend's nickname next to their ghost).
	internal static class GhostLabel {

		// World units above the entity origin, so the label sits above the entity.
		private const float WorldOffsetY = 16f;

		// Text scale of the label relative to the screen scale.
		private const float Scale = 0.5f;

		// Labels are clamped this far from the screen edge.
		private const float ScreenMargin = 32f;

		/// <summary>
		/// Fraction of the 320-px-wide buffer left after padding both sides, times zoom. Zoom 1
		/// with padding 16 gives 288 / 320 = 0.9.
		/// </summary>
		internal static float ScreenScale(Level level) => level.Zoom * ((320f - level.ScreenPadding * 2f) / 320f);

		// Mirror GameplayRenderer.Render() / Level.Render so the projection matches what is on
		// screen exactly, including mirror-mode flipping.
		internal static Vector2 WorldToScreen(Level level, Vector2 pos) {
			Camera cam = level.Camera;
			// With no camera the position is returned unprojected.
			if (cam == null) return pos;
			pos -= cam.Position;

			Vector2 size = new Vector2(320f, 180f);
			Vector2 vector = size / level.ZoomTarget;
			// Maps the focus point into buffer space. ZoomTarget 2 with focus (160, 90) gives (160
			// − 80) / (320 − 160) × 320 = 160 on X.
			Vector2 zoomFocusPoint = (level.ZoomTarget != 1f)
				? (level.ZoomFocusPoint - vector / 2f) / (size - vector) * size
				: Vector2.Zero;

			// Vertical padding is scaled by 9/16 to keep the 16:9 aspect.
			pos += new Vector2(level.ScreenPadding, level.ScreenPadding * (9f / 16f));
			pos -= zoomFocusPoint;
			pos *= ScreenScale(level);
			pos += zoomFocusPoint;
			// 1920 / 320 = 6 converts buffer pixels to GUI pixels.
			pos *= 6f;

			if (SaveData.Instance?.Assists.MirrorMode == true) {
				pos.X = 1920f - pos.X;
			}
			return pos;
		}

		internal static void Draw(Level level, Vector2 worldPos, string label, Color colour, float alpha = 1f) {
			if (string.IsNullOrEmpty(label)) return;
			float scale = ScreenScale(level);
			Vector2 size = ActiveFont.Measure(label) * scale;
			// Only half the width each side because the label is centred on X; the full height
			// because it hangs above the point (justify Y = 1), so only the top needs room.
			size.X *= Scale / 2f;
			size.Y *= Scale;
			// The offset is applied in world units before projecting, so it grows with zoom.
			Vector2 screen = WorldToScreen(level, worldPos - new Vector2(0f, WorldOffsetY));
			screen = Vector2.Clamp(screen, new Vector2(ScreenMargin + size.X, ScreenMargin + size.Y),
				new Vector2(1920f - ScreenMargin - size.X, 1080f - ScreenMargin));
			ActiveFont.DrawOutline(label, screen, new Vector2(0.5f, 1f), Vector2.One * Scale * scale,
				colour * alpha, 2f, Color.Black * alpha);
		}
	}
}
