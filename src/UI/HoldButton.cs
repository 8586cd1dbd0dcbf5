/*
 * Counts how long the confirm input is held while this menu item is focused and selected, and
 * calls the supplied callback once that time reaches the hold length. Update feeds that condition
 * into TickHold each frame, and Render draws a progress bar under the centred label only while the
 * count is above zero.
 */
using System;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI {

	// TextMenu item that fires a callback once its confirm input has been held for
	// holdSeconds while the item is selected.
	internal sealed class HoldButton : TextMenu.Item {

		public const float BarWidth = 200f;
		private const float BarHeight = 6f;

		private readonly float _holdSeconds;
		private readonly Action _onHeld;
		private readonly Color _barColor;
		/// <summary>
		/// Seconds held so far; it goes back to zero on release and after each completed hold.
		/// </summary>
		private float _timer;

		public string Label { get; set; }

		public HoldButton(string label, float holdSeconds, Action onHeld, Color? barColor = null) {
			Label = label;
			_holdSeconds = holdSeconds;
			_onHeld = onHeld;
			_barColor = barColor ?? Color.Crimson;
			Selectable = true;
		}

		public float HeldFraction => Math.Min(_timer / _holdSeconds, 1f);

		public static void DrawBar(float x, float y, float width, float fraction, Color color, float alpha) {
			Draw.Rect(x, y, width, BarHeight, Color.Black * 0.6f * alpha);
			Draw.Rect(x, y, width * Math.Min(fraction, 1f), BarHeight, color * alpha);
		}

		// Advances the hold timer; returns true (and resets) once the hold completes.
		public static bool TickHold(ref float timer, bool held, float holdSeconds) {
			if (!held) {
				timer = 0f;
				return false;
			}
			// RawDeltaTime ignores game time scaling, so a 1.5 s hold at 60 fps takes about 90
			// frames even during slowdown.
			timer += Engine.RawDeltaTime;
			if (timer < holdSeconds)
				return false;
			// Because of this reset, a continuous hold fires again every holdSeconds rather than
			// only once.
			timer = 0f;
			return true;
		}

		public override float LeftWidth() => ActiveFont.Measure(Label).X;
		public override float Height() => ActiveFont.LineHeight + 12f;

		public override void Update() {
			bool selected = Container.Focused && Container.Current == this;
			// Focus, selection and enabled state all gate the input, so moving the selection away
			// clears the progress.
			if (TickHold(ref _timer, selected && !Disabled && Input.MenuConfirm.Check, _holdSeconds))
				_onHeld();
		}

		public override void Render(Vector2 position, bool highlighted) {
			float alpha = Container.Alpha;
			Color strokeColor = Color.Black * (alpha * alpha * alpha);
			Color color = Disabled ? Color.DarkSlateGray : (highlighted ? Container.HighlightColor : Color.White) * alpha;
			Vector2 center = position + new Vector2(Container.Width * 0.5f, 0f);
			ActiveFont.DrawOutline(Label, center, new Vector2(0.5f, 0.5f), Vector2.One, color, 2f, strokeColor);

			if (_timer > 0f) {
				Vector2 barPos = center + new Vector2(-BarWidth / 2f, ActiveFont.LineHeight * 0.5f + 6f);
				DrawBar(barPos.X, barPos.Y, BarWidth, HeldFraction, _barColor, alpha);
			}
		}
	}
}
