/*
 * Runs a timed rank-up sequence as a HUD entity driven by one clock, _time, which Update advances
 * with raw delta time. As _time passes each mark (shake pulses, shatter, seeds sound, combine,
 * reveal), Update fires that event once and sets a flag. Render and its helpers derive every
 * position, scale and alpha from _time and those flags alone. The combine mark depends on the
 * seeds sound's length, so every later mark shifts with it. Added freezes the level and locks
 * pausing; Close restores both, calls the close callback, then keeps the entity for a short
 * hand-over before removing it.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI {
    // The full-screen celebration for a rank change: the old rank's icon shakes and shatters into
    // shards, seeds spin in and merge, and the new rank's icon pops in with its caption. Confirming
    // after the reveal fades the screen out.
    internal class RankUpScreen : Entity {
        private const string PulseSound = "event:/game/general/seed_pulse";
        private const string SeedsSound = "event:/game/general/seed_complete_main";
        private const string BerrySound = "event:/game/general/seed_complete_berry";
        private const string ShatterSound = "event:/game/general/seed_poof";
        private const int SeedCount = 8;
        private const float SeedScale = 8f;
        private const float IconScale = 14f;
        private const float SpinRadius = 200f;
        private const float EntryRadius = 1300f;
        private const float EntryPortion = 0.55f; // share of the spin it takes the seeds to fly in
        private const float SpinTurns = 32.201324f;
        private const float IntroFadeTime = 1.2f;
        private const float OutroFadeTime = 1f;
        private const float BackdropDim = 0.85f;
        /// <summary>
        /// The old icon starts shaking at 2.4 s and shatters at 4.6 s, with pulses sounding in
        /// between.
        /// </summary>
        private const float ShakeAt = 2.4f;
        private const float BreakAt = 4.6f;
        private const float MaxShake = 20f;
        /// <summary>
        /// Pulse gaps start at 0.5 s and shrink by a quarter each time, down to 0.12 s. Pulses
        /// therefore land at about 2.4, 2.9, 3.28, 3.56, 3.77 and 3.93 s and keep quickening until
        /// the break.
        /// </summary>
        private const float FirstPulseGap = 0.5f;
        private const float PulseGapShrink = 0.75f;
        private const float MinPulseGap = 0.12f;
        /// <summary>
        /// Caps the value passed as the pulse sound's count parameter, not the number of pulses.
        /// </summary>
        private const int MaxPulseCount = 4;
        private const int ShardCount = 28;
        private const float ShardLife = 1.5f;
        /// <summary>
        /// With the fallback sound length of 4.45 s, seeds start at 5.5 s, spin from 5.95 s,
        /// combine at 10.45 s and reveal at 11.05 s; confirm is accepted from 11.7 s.
        /// </summary>
        private const float SeedsAt = 5.5f;
        private const float SpinDelay = 0.45f;
        private const float SpinOverhang = 0.5f;
        private const float FallbackSeedsSoundLength = 4.45f; // used if the event's length can't be read
        private const float MinSeedsSoundLength = 3f;
        private const float MaxSeedsSoundLength = 7f;
        private const float CombineTime = 0.6f;
        private const float FlashTime = 0.3f;
        private const float PopTime = 0.45f;
        private const float TextDelay = 0.35f;
        private const float TextFadeTime = 0.3f;
        private const float EdgeBleed = 8f;
        private const float TitleScale = 1.2f;
        private const float TextGap = 30f;
        private const float LabelScale = 1.6f;
        private const float GlimmerPeriod = 2.5f;
        private const float GlimmerSweepTime = 0.9f;
        private const float GlimmerBand = 90f;
        private const float GlimmerStrength = 0.75f;
        private const float ScreenWidth = 1920f;
        private const float ScreenHeight = 1080f;
        /// <summary>
        /// An index into RankIcon.Ladder, clamped in the constructor.
        /// </summary>
        private readonly int _rank;
        private readonly (string tier, string subTier) _from;
        private readonly Action _onClose;
        private float _time;
        private bool _broken;
        private bool _seedsStarted;
        private bool _combineStarted;
        private bool _revealed;
        private float _nextPulseAt;
        private float _pulseGap;
        private int _pulseCount;
        private readonly List<Shard> _shards = new();
        /// <summary>
        /// Fixed at construction from the seeds sound length; SpinTime, RevealAt and DoneAt all
        /// follow from it.
        /// </summary>
        private readonly float _combineAt;
        private bool _prevFrozen;
        private bool _prevPauseLock;
        private string _backdropKey;

        /// <summary>
        /// Centres the whole stack on screen height 540: the icon art plus the title and label
        /// beneath it, not the icon alone. With an art top of -168 and a stack bottom of 400, the
        /// centre sits at 540 - 116 = 424.
        /// </summary>
        private Vector2 IconCenter {
            get {
                var (tier, subTier) = RankIcon.Ladder[_rank];
                float top = RankIcon.ArtTop(tier, subTier) * IconScale;
                float bottom = RankIcon.ArtBottom(tier, subTier) * IconScale
                               + TextGap + ActiveFont.LineHeight * TitleScale * 0.8f
                               + ActiveFont.LineHeight * LabelScale;
                return new Vector2(960f, 540f - (top + bottom) / 2f);
            }
        }

        // The spin starts shortly after the seeds sound and ends SpinOverhang seconds after it.
        private float SpinAt => SeedsAt + SpinDelay;
        private float SpinTime => _combineAt - SpinAt;
        private float RevealAt => _combineAt + CombineTime;
        /// <summary>
        /// Confirm is ignored until the caption has fully faded in.
        /// </summary>
        private float DoneAt => RevealAt + TextDelay + TextFadeTime;
        /// <summary>
        /// Static, so the event length is read once and shared by every instance.
        /// </summary>
        private static float? seedsSoundLength;
        /// <summary>
        /// -1 means no outro; from 0 it counts the seconds of fade-out.
        /// </summary>
        private float outro = -1f;
        /// <summary>
        /// Stays -1 until Close runs after an outro; then it counts the updates left before
        /// removal.
        /// </summary>
        private int handOverFrames = -1;
        internal const float HandOverDim = 0.85f;

        public RankUpScreen(int rank, string fromTier, string fromSubTier,
            string backdropKey, Action onClose) {
            _rank = Math.Clamp(rank, 0, RankIcon.Ladder.Length - 1);
            _from = (fromTier, fromSubTier);
            _backdropKey = backdropKey;
            _onClose = onClose;
            // FrozenUpdate and PauseUpdate keep Update running while Added holds the level frozen
            // and while the game is paused.
            Tag = Tags.HUD | Tags.FrozenUpdate | Tags.PauseUpdate;
            Depth = -2000002;
            // Computed once, so the whole timeline is fixed before the first update.
            _combineAt = SeedsAt + SeedsSoundLength() + SpinOverhang;
        }

        private float ContentAlpha {
            get {
                // Zero during the hand-over, so the new icon and caption vanish while the backdrop
                // and dim stay.
                if (handOverFrames >= 0) return 0f;
                if (outro < 0f) return 1f;
                // A cubic ease-in fade from 1 to 0 over OutroFadeTime; halfway, at 0.5 s, alpha is
                // 0.875.
                return 1f - Ease.CubeIn(Math.Min(1f, outro / OutroFadeTime));
            }
        }

        private static float SeedsSoundLength() {
            if (seedsSoundLength is { } cached) return cached;
            float length = FallbackSeedsSoundLength;
            var event_ = Audio.GetEventDescription(SeedsSound);
            // A missing event, a non-OK result or a zero length keeps the fallback. A readable
            // length is clamped to 3–7 s, so 9000 ms becomes 7 s and 3200 ms becomes 3.2 s.
            if (event_ is not null && event_.getLength(out int ms) == FMOD.RESULT.OK && ms > 0)
                length = Calc.Clamp(ms / 1000f, MinSeedsSoundLength, MaxSeedsSoundLength);
            seedsSoundLength = length;
            return length;
        }

        private (string tier, string subTier) PreviousRank => _from;

        public override void Added(Scene scene) {
            base.Added(scene);
            _prevFrozen = scene is Level { Frozen: var frozen } && (scene as Level).Frozen;
            _prevPauseLock = scene is Level level && level.PauseLock;
            // The previous values are saved before being overwritten, so Close can restore
            // whatever the level had.
            if (scene is Level lvl) {
                lvl.Frozen = true;
                lvl.PauseLock = true;
            }
            // The random suffix gives each screen its own render-target name; Removed and SceneEnd
            // dispose it.
            _labelFill = VirtualContent.CreateRenderTarget($"ranked-rankup-label-{Calc.Random.Next()}", 1400, 300, false, true, 0);
            // Starts the clock and every flag from zero.
            Restart();
        }

        private void Restart() {
            _time = 0f;
            _broken = false;
            _seedsStarted = false;
            _combineStarted = false;
            _revealed = false;
            _nextPulseAt = ShakeAt;
            _pulseGap = FirstPulseGap;
            _pulseCount = 0;
            _shards.Clear();
        }

        private void Close() {
            if (Scene is Level level) {
                level.Frozen = _prevFrozen;
                level.PauseLock = _prevPauseLock;
            }
            _onClose?.Invoke();
            // When reached through the fade-out, the entity lingers for a short hand-over instead
            // of leaving at once.
            if (outro >= 0f) handOverFrames = 2;
            else RemoveSelf();
        }

        public override void Update() {
            base.Update();
            // Raw delta time, so the sequence runs at real speed whatever the level's time rate.
            float deltaTime = Engine.RawDeltaTime;
            if (handOverFrames >= 0) {
                // Post-decrement: starting from 2, the entity survives two updates and is removed
                // on the third, showing only the backdrop and dim meanwhile.
                if (handOverFrames-- == 0) RemoveSelf();
                return;
            }
            // During the outro the main clock stops; only the fade advances until Close.
            if (outro >= 0f) {
                outro += deltaTime;
                if (outro >= OutroFadeTime) Close();
                return;
            }
            float preTime = _time;
            _time += deltaTime;
            // The crossing test makes the rumble fire only on the update where _time passes
            // ShakeAt.
            if (preTime < ShakeAt && _time >= ShakeAt)
                Input.Rumble(RumbleStrength.Light, RumbleLength.Long);
            // At most one pulse fires per update even if several are due; any others follow on
            // later frames.
            if (!_broken && _time >= _nextPulseAt) {
                Audio.Play(PulseSound, "count", Math.Min(_pulseCount, MaxPulseCount));
                _pulseCount++;
                _nextPulseAt += _pulseGap;
                _pulseGap = Math.Max(MinPulseGap, _pulseGap * PulseGapShrink);
            }
            // Happens once; _broken also stops the pulses and hides the old icon.
            if (!_broken && _time >= BreakAt) {
                _broken = true;
                Shatter();
                Audio.Play(ShatterSound);
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
            }
            if (!_seedsStarted && _time >= SeedsAt) {
                _seedsStarted = true;
                Audio.Play(SeedsSound);
            }
            if (!_combineStarted && _time >= _combineAt) {
                _combineStarted = true;
                Audio.Play(BerrySound);
                Input.Rumble(RumbleStrength.Light, RumbleLength.Long);
            }
            if (!_revealed && _time >= RevealAt) {
                _revealed = true;
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            }
            // Shards move at constant velocity. Shard is a struct, so each updated copy is written
            // back into the list.
            for (int i = 0; i < _shards.Count; i++) {
                var shard = _shards[i];
                shard.Position += shard.Velocity * deltaTime;
                _shards[i] = shard;
            }
            // The press is consumed so nothing beneath the screen also reacts to it.
            if (_time >= DoneAt && Input.MenuConfirm.Pressed) {
                Input.MenuConfirm.ConsumePress();
                outro = 0f;
            }
        }

        private void Shatter() {
            // Shards take the old rank's body colours; duplicate entries in that array weight the
            // random pick.
            var (tier, subTier) = PreviousRank;
            var colors = RankIcon.BodyColors(tier, subTier);
            var blob = GFX.Game["particles/blob"];
            // The spawn area's half-extents: 40×28 scaled by 14 and then 0.4, giving 224 by 156.8
            // pixels around the centre.
            var half = new Vector2(RankIcon.BoxWidth, RankIcon.BoxHeight) * IconScale * 0.4f;
            // 28 evenly spaced directions, each jittered by up to 0.15 radians.
            float spread = MathHelper.TwoPi / ShardCount;
            for (int i = 0; i < ShardCount; i++) {
                var direction = Calc.AngleToVector(spread * i + Calc.Range(Calc.Random, -0.15f, 0.15f), 1f);
                // A 32 to 70 pixel target size divided by the blob's width gives a scale factor;
                // the x scale is then multiplied by LabelScale.
                float size = Calc.Range(Calc.Random, 32f, 70f) / blob.Width;
                _shards.Add(new Shard {
                    Position = IconCenter + direction * half * Calc.Range(Calc.Random, 0.2f, 1f),
                    Velocity = direction * Calc.Range(Calc.Random, EntryRadius, 2300f),
                    Scale = new Vector2(size * LabelScale, size),
                    Color = Calc.Choose(Calc.Random, colors),
                });
            }
        }

        private Vector2 ShakeOffset() {
            if (_time < ShakeAt) return Vector2.Zero;
            // The shake grows with a cubic ease-in up to 20 px at the break; halfway, at 3.5 s, it
            // is 20 × 0.125 = 2.5 px.
            float amount = MaxShake * Ease.CubeIn(
                Math.Min(1f, (_time - ShakeAt) / (BreakAt - ShakeAt)));
            // Unequal rates on the two axes make the offset wander rather than move along a line;
            // the vertical shake is 60% of the horizontal.
            return new Vector2(
                MathF.Sin(_time * 55f),
                MathF.Cos(_time * 47f) * 0.6f) * amount;
        }

        private Vector2 SeedPosition(int i) {
            // Each seed starts on its own spoke, spins in from off-screen, then spirals into the centre.
            float theta = MathHelper.PiOver2 - MathHelper.PiOver4 * i;
            if (_time < _combineAt) {
                // Before SpinAt, t stays 0, so seeds that appear at 5.5 s wait at the 1300 px
                // entry radius, off-screen.
                float t = Math.Max(0f, _time - SpinAt);
                float angle = MathHelper.PiOver2 + theta
                    - MathHelper.Lerp(0f, SpinTurns, Ease.CubeInOut(t / SpinTime));
                // The radius closes from 1300 to 200 px within the first 55% of the spin, then
                // holds.
                float radius = MathHelper.Lerp(EntryRadius, SpinRadius,
                    Ease.SineInOut(Math.Min(1f, t / (SpinTime * EntryPortion))));
                return IconCenter + Calc.AngleToVector(angle, radius);
            }
            // combine runs from 0 to 1 over CombineTime after _combineAt.
            float combine = Math.Min(1f, (_time - _combineAt) / CombineTime);
            // Because CubeInOut(1) is 1, end is exactly where the spin left the seed, so the
            // combine starts without a jump.
            float end = MathHelper.PiOver2 + theta - SpinTurns;
            // One more full turn while the radius falls to zero.
            float current = MathHelper.Lerp(end, end - MathHelper.TwoPi,
                Ease.CubeIn(combine));
            return IconCenter + Calc.AngleToVector(current,
                MathHelper.Lerp(SpinRadius, 0f, Ease.BigBackIn(combine)));
        }

        /// <summary>
        /// The seed sprite follows the new rank's tier, so a Gold rank uses ranks/seed_gold.
        /// </summary>
        private MTexture Seed() =>
            GFX.Gui["ranks/seed_" + RankIcon.Ladder[_rank].tier.ToLowerInvariant()];

        public override void Render() {
            // With a backdrop key, the chapter backdrop is drawn first and dimmed by a constant
            // 0.85; without one, the black cover fades from 0 to 0.9 over 1.2 s.
            if (_backdropKey != null) {
                ChapterBackdrop.EnsureFor(_backdropKey);
                ChapterBackdrop.Render();
            }
            Draw.Rect(-EdgeBleed, -EdgeBleed,
                ScreenWidth + EdgeBleed * 2, ScreenHeight + EdgeBleed * 2,
                Color.Black * (_backdropKey != null ? BackdropDim
                    : 0.9f * Math.Min(1f, _time / IntroFadeTime)));
            // Icons, shards and seeds go through MatchHud.HiresPointSampleIdk; the flash and text
            // after it are drawn outside it.
            MatchHud.HiresPointSampleIdk(RenderPixelArt);
            if (_revealed) RenderReveal(_time - RevealAt);
            // The black fade-in overlay applies only over a backdrop, and is skipped once the
            // outro or hand-over begins.
            if (_backdropKey == null || outro >= 0f || handOverFrames >= 0) return;
            // Over a backdrop, the screen fades in from black.
            float intro = 1f - Ease.CubeOut(Math.Min(1f, _time / IntroFadeTime));
            if (intro > 0f) Draw.Rect(-EdgeBleed, -EdgeBleed,
                ScreenWidth + EdgeBleed * 2, ScreenHeight + EdgeBleed * 2,
                Color.Black * intro);
        }

        private void RenderPixelArt() {
            // The old icon fades in over IntroFadeTime and animates on the screen's own clock
            // until it breaks.
            if (!_broken) {
                var (tier, subTier) = PreviousRank;
                RankIcon.Render(tier, subTier, IconCenter + ShakeOffset(), IconScale,
                    Math.Min(1f, _time / IntroFadeTime), _time);
            }
            RenderShards();
            if (_seedsStarted && !_revealed) {
                var seed = Seed();
                for (int i = 0; i < SeedCount; i++)
                    seed.DrawCentered(Round(SeedPosition(i)), Color.White, SeedScale);
            }
            if (_revealed) {
                float reveal = _time - RevealAt;
                // BackOut overshoots past full size before settling, over 0.45 s.
                float popScale = IconScale * Ease.BackOut(Math.Min(1f, reveal / PopTime));
                var (tier, subTier) = RankIcon.Ladder[_rank];
                // The reveal time drives the new icon's animation, so it starts from frame zero.
                RankIcon.Render(tier, subTier, IconCenter, popScale, ContentAlpha, reveal);
            }
        }

        private void RenderShards() {
            // Shards are drawn for 1.5 s after the break; after that they are skipped but stay in
            // the list.
            if (!_broken || _time - BreakAt >= ShardLife) return;
            var blob = GFX.Game["particles/blob"];
            foreach (var shard in _shards)
                blob.DrawCentered(shard.Position, shard.Color, shard.Scale, Calc.Angle(shard.Velocity));
        }

        private void RenderReveal(float reveal) {
            // A half-strength white flash that fades linearly over 0.3 s; once the value goes
            // negative, nothing is drawn.
            float flash = 1f - reveal / FlashTime;
            if (flash > 0f) Draw.Rect(-EdgeBleed, -EdgeBleed,
                ScreenWidth + EdgeBleed * 2, ScreenHeight + EdgeBleed * 2,
                Color.White * 0.5f * flash);
            // The text waits 0.35 s, fades in over 0.3 s, and is also scaled by ContentAlpha for
            // the outro.
            float text = Calc.Clamp((reveal - TextDelay) / TextFadeTime, 0f, 1f) * ContentAlpha;
            if (text <= 0f) return;
            var (tier, subTier) = RankIcon.Ladder[_rank];
            // The caption sits TextGap below the new icon's scaled art bottom, matching the stack
            // measured in IconCenter.
            float top = IconCenter.Y + RankIcon.ArtBottom(tier, subTier) * IconScale + TextGap;
            ActiveFont.DrawOutline("Rank Up!",
                new Vector2(IconCenter.X, top),
                new Vector2(0.5f, 0f), Vector2.One * TitleScale,
                Color.White * text, 2f, Color.Black * text);
            string label = RankIcon.Label(tier, subTier);
            // The label starts 0.8 of a title line below the title's top.
            var labelAt = new Vector2(IconCenter.X, top + ActiveFont.LineHeight * TitleScale * 0.8f);
            ActiveFont.DrawOutline(label, labelAt,
                new Vector2(0.5f, 0f), Vector2.One * LabelScale,
                RankIcon.TextColor(tier) * text, 2f, Color.Black * text);
            // The label is centre-anchored, so its left edge lies half its scaled measured width
            // left of centre; the glimmer starts from that edge.
            float left = labelAt.X - ActiveFont.Measure(label).X * LabelScale / 2f;
            // Glimmer time starts when the text begins to appear.
            DrawGlimmer(label, new Vector2(left, labelAt.Y), text, reveal - TextDelay);
        }

        // A white band sweeping the caption left to right once every GlimmerPeriod seconds.
        private static void DrawGlimmer(string text, Vector2 topLeft, float alpha, float time) {
            // progress runs from 0 to 1 during the first 0.9 s of each 2.5 s cycle and exceeds 1
            // for the rest, when nothing is drawn. At time 3.0, 3.0 % 2.5 = 0.5, so progress is
            // about 0.56.
            float progress = time % GlimmerPeriod / GlimmerSweepTime;
            if (progress > 1f) return;
            float width = ActiveFont.Measure(text).X * LabelScale;
            // The band centre travels from 90 px before the text to 90 px past it, so the band
            // enters and leaves fully.
            float sweep = topLeft.X - GlimmerBand + (width + GlimmerBand * 2) * Ease.SineInOut(progress);
            for (int i = 0; i < text.Length; i++) {
                if (char.IsWhiteSpace(text[i])) continue;
                // Each glyph's x is the measured width of the text before it, so spacing matches
                // the label drawn underneath.
                float glyphX = topLeft.X + ActiveFont.Measure(text[..i]).X * LabelScale;
                float glyph = ActiveFont.Measure(text[i].ToString()).X * LabelScale;
                // Strength falls linearly from 1 at the band centre to 0 at 90 px away, and is
                // squared when drawn; a glyph 45 px away gets 0.5, drawn at 0.25 × 0.75 of alpha.
                float strength = 1f - Math.Min(1f, Math.Abs(glyphX + glyph / 2f - sweep) / GlimmerBand);
                if (strength <= 0f) continue;
                // The white glyph is drawn over the coloured label without an outline, brightening
                // it.
                ActiveFont.Draw(text[i].ToString(), new Vector2(glyphX, topLeft.Y),
                    Vector2.Zero, Vector2.One * LabelScale,
                    Color.White * (strength * strength * GlimmerStrength * alpha));
            }
        }

        private VirtualRenderTarget _labelFill;
        private const float LabelFillPad = 16f;
        private const int LabelPatchWidth = 8, LabelPatchHeight = 5;
        private const int LabelPatchDrop = 2;

        public override void Removed(Scene scene) {
            base.Removed(scene);
            DisposeLabelFill();
        }

        public override void SceneEnd(Scene scene) {
            base.SceneEnd(scene);
            DisposeLabelFill();
        }

        /// <summary>
        /// Called from both Removed and SceneEnd; nulling the field makes a second call do nothing.
        /// </summary>
        private void DisposeLabelFill() {
            _labelFill?.Dispose();
            _labelFill = null;
        }

        /// <summary>
        /// Seeds are drawn at rounded positions so the scaled pixel art stays sharp.
        /// </summary>
        private static Vector2 Round(Vector2 v) => new(MathF.Round(v.X), MathF.Round(v.Y));
        private struct Shard {
            public Vector2 Position, Velocity, Scale;
            public Color Color;
        }
    }
}
