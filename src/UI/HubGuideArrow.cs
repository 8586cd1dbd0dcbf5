/*
 * Shows a HUD arrow beside the player that points at the target HubGuide returns for the current
 * room, and only while a race or practice is running. Load hooks level loading so that a level
 * gets an arrow, and the Global tag keeps the arrow across room transitions. Update fades it by
 * distance, and Render aims it through GhostLabel.WorldToScreen.
 */
using System;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Generation;

namespace Celeste.Mod.CelesteRanked.UI {

	// Arrow at the player pointing towards the current hub room's target. Visible only
	// while racing, fading out near the target so it stops pointing once there.
	internal sealed class HubGuideArrow : Entity {
		private const float FadeSpeed = 2.5f;
		private const float HideDistance = 40f; // px from the target
		private const float ShowDistance = 96f;

		// Screen px from the player along the heading; keeps the arrow off the sprite.
		private const float OrbitGap = 70f;
		private const float ArrowScale = 1.75f;

		private static HubGuideArrow _current;

		private string _room;
		private Vector2? _exit;
		private float _inRoom;
		private float _alpha;

		private HubGuideArrow() {
			Tag = Tags.HUD | Tags.Global;
			Depth = 100;
		}

		public static void Load() => Everest.Events.Level.OnLoadLevel += OnLoadLevel;
		public static void Unload() => Everest.Events.Level.OnLoadLevel -= OnLoadLevel;

		private static void OnLoadLevel(Level level, Player.IntroTypes intro, bool isFromLoader) {
			// Returns early when the existing arrow is already in this level, so repeated loads in
			// one scene add no second arrow.
			if (_current != null && _current.Scene == level)
				return;
			_current = new HubGuideArrow();
			level.Add(_current);
		}

		/// <summary>
		/// Practice and test maps always count as racing; otherwise replay playback suppresses it,
		/// and an active match, lobby race or casual race enables it.
		/// </summary>
		private static bool Racing => ReplayPlayer.InPractice || TestMaps.Active
			|| (!ReplayPlayer.IsPlaying && (CelesteRankedModule.Match.State == MatchState.Active
				|| CelesteRankedModule.Lobby.Stage == LobbyFsm.RaceStage.Active || CasualMode.Racing));

		public override void Update() {
			base.Update();

			if (!(Scene is Level level))
				return;

			if (level.Session.Level != _room) {
				_room = level.Session.Level;
				_inRoom = 0f;
			}
			_exit = HubGuide.TargetFor(level.Session.LevelData, level.Session);
			if (!level.Transitioning)
				_inRoom += Engine.DeltaTime;

			float target = 0f;
			Player player = Scene.Tracker.GetEntity<Player>();
			if (Racing && _exit is Vector2 exit && player != null && !player.Dead
				&& !level.Transitioning && !level.InCutscene) {
				// Maps the distance range 40..96 px to an alpha of 0..1, so at 68 px the target is
				// 0.5 and inside 40 px the arrow hides.
				target = Calc.ClampedMap(Vector2.Distance(player.Center, exit), HideDistance, ShowDistance);
			}
			// At 2.5 per second, a full fade in or out takes 0.4 s.
			_alpha = Calc.Approach(_alpha, target, FadeSpeed * Engine.DeltaTime);
		}

		public override void Render() {
			base.Render();

			if (_alpha <= 0.01f || _exit is not Vector2 exit
				|| Scene is not Level level)
				return;

			Player player = level.Tracker.GetEntity<Player>();
			if (player == null)
				return;

			// World→screen through the live camera and zoom, so the arrow points where the
			// target renders.
			Vector2 playerScreen = GhostLabel.WorldToScreen(level, player.Center);
			Vector2 diff = GhostLabel.WorldToScreen(level, exit) - playerScreen;
			// Skips drawing when both points coincide on screen, where the angle would be
			// meaningless.
			if (diff.LengthSquared() < 1f)
				return;

			float angle = (float)Math.Atan2(diff.Y, diff.X);
			MTexture arrow = GFX.Gui["dotarrow_outline"];
			Vector2 position = playerScreen
				+ Calc.AngleToVector(angle, OrbitGap + arrow.Width * ArrowScale / 2f);
			arrow.DrawCentered(position, Color.White * _alpha, ArrowScale, angle);
		}
	}
}
