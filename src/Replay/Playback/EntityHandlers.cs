/*
 * Applies recorded per-frame replay data to live entities during playback, driving their visuals:
 * block states, particles, colors, sprites, hair and lights. Get and GetExtra pick a handler for
 * an entity type from two tables. Main handlers take a flag byte plus the puppet's position and
 * visibility. Extra handlers take a single float word. Bounce block visuals and Badeline positions
 * persist between calls in two entity-keyed dictionaries, which Reset clears so that entries for
 * old entities do not carry over. A bounce block's shake state arrives through its extra handler
 * and is read back by its main handler.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

public static class EntityHandlers
{
    /// <summary>
    /// One 60 fps frame. It is subtracted from the reform timer on each handler call, independent
    /// of Engine.DeltaTime.
    /// </summary>
    private const float ReplayFrame = 1f / 60f;
    /// <summary>
    /// Shared by the reform timer delay and the respawn debris duration, so the debris and the
    /// reform finish together.
    /// </summary>
    private const float ReformTime = 0.35f;

    /// <summary>
    /// Per-block playback state. Seen stays false until the first handled frame, so the initial
    /// state is applied without effects. Broken is the last applied state, and ShakeFrames counts
    /// calls while shaking.
    /// </summary>
    private sealed class BounceVisual
    {
        public bool Seen;
        public bool Broken;
        public bool Shaking;
        public float ReformTimer;
        public int ShakeFrames;
    }

    private static readonly Dictionary<Entity, BounceVisual> _bounceVisuals = new();

    /// <summary>
    /// Creates the entry on first use, so every caller gets a non-null record.
    /// </summary>
    private static BounceVisual VisualFor(Entity entity)
    {
        if (!_bounceVisuals.TryGetValue(entity, out var v)) _bounceVisuals[entity] = v = new BounceVisual();
        return v;
    }

    private static void BounceBlockShakeHandler(Entity entity, float extra)
    {
        // Any nonzero extra word counts as shaking; exactly 0 stops it.
        VisualFor(entity).Shaking = extra != 0f;
    }

    private static void BounceBlockHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        // Frames with bit 1 clear leave the block and its stored state untouched.
        if (entity is not BounceBlock block || (flags & 1) == 0) return;

        var visual = VisualFor(entity);
        // Bit 16 clear means broken.
        var broken = (flags & 16) == 0;
        // Effects are skipped on the first frame and while seeking, so the state snaps without
        // debris, particles or a reform delay.
        var effects = visual.Seen && !ReplayPlayer.Seeking;

        // Only transitions act; a repeated state changes nothing here.
        if (broken && !visual.Broken)
        {
            block.state = BounceBlock.States.Broken;
            if (effects) BreakEffects(block);
        }
        else if (!broken && visual.Broken)
        {
            block.state = BounceBlock.States.Waiting;
            // Without effects, reformed is left as is and no timer starts, so the block counts as
            // reformed at once.
            if (effects) { block.reformed = false; visual.ReformTimer = ReformTime; RespawnEffects(block); }
        }
        visual.Broken = broken;
        visual.Seen = true;

        // Counts down once per call: 0.35 s at 1/60 per call fires after roughly 21 calls. It then
        // sets the flash and reform particles.
        if (visual.ReformTimer > 0f && (visual.ReformTimer -= ReplayFrame) <= 0f)
        { block.reformed = true; block.reappearFlash = 0.6f; block.ReformParticles(); }
        // The flash decays 0.1333 per call, so the 0.6 set above reaches 0 after 5 calls.
        block.reappearFlash = Calc.Approach(block.reappearFlash, 0f, 0.13333334f);

        // Mode changes are checked only once the block is waiting and no reform is pending.
        if (block.state == BounceBlock.States.Waiting && visual.ReformTimer <= 0f) block.CheckModeChange();

        if (visual.Shaking && !broken)
        {
            // A new random shake vector is picked on every other call and held in between. It is
            // zeroed when not shaking or when broken.
            if (visual.ShakeFrames++ % 2 == 0) block.shakeAmount = Calc.ShakeVector(Calc.Random);
        }
        else block.shakeAmount = Vector2.Zero;
    }

    /// Mirrors BounceBlock.Break's debris + particle bursts.
    private static void BreakEffects(BounceBlock block)
    {
        // Outside a Level nothing is spawned.
        if (block.Scene is not Level level) return;
        // The direction is the block's displacement from its start. It is zero if the block has
        // not moved, in which case fire debris falls back to UnitY.
        var from = Calc.SafeNormalize(block.Position - block.startPos);
        var center = block.Center;
        // One debris piece per 8×8 cell, centered at +4: a 24×16 block gives 3×2 = 6 pieces.
        for (var x = 0; x < block.Width; x += 8)
            for (var y = 0; y < block.Height; y += 8)
            {
                var pos = new Vector2(block.X + x + 4f, block.Y + y + 4f);
                // Ice debris flies radially from the center. Fire debris all share one direction.
                var dir = block.iceMode ? Calc.SafeNormalize(pos - center) : from == Vector2.Zero ? Vector2.UnitY : from;
                level.Add(Engine.Pooler.Create<BounceBlock.BreakDebris>().Init(pos, dir, block.iceMode));
            }

        // Particles are emitted per 4×4 cell with ±1 px jitter. Ice particles point away from the
        // center; fire particles use the displacement angle.
        var angle = Calc.Angle(from);
        for (var x = 0; x < block.Width; x += 4)
            for (var y = 0; y < block.Height; y += 4)
            {
                var pos = block.Position + new Vector2(2 + x, 2 + y) + Calc.Range(Calc.Random, -Vector2.One, Vector2.One);
                level.Particles.Emit(block.iceMode ? BounceBlock.P_IceBreak : BounceBlock.P_FireBreak, pos,
                    block.iceMode ? Calc.Angle(pos - center) : angle);
            }
    }

    /// Mirrors BounceBlock.Respawn's reform debris.
    private static void RespawnEffects(BounceBlock block)
    {
        // Outside a Level no debris is spawned.
        if (block.Scene is not Level level) return;
        for (var x = 0; x < block.Width; x += 8)
            for (var y = 0; y < block.Height; y += 8)
            {
                var origin = new Vector2(block.X + x + 4f, block.Y + y + 4f);
                // Each piece starts 12 px out from the block center along its cell's direction and
                // travels to the cell center over ReformTime.
                level.Add(Engine.Pooler.Create<BounceBlock.RespawnDebris>().Init(origin + Calc.SafeNormalize(origin - block.Center) * 12f, origin, block.iceMode, ReformTime));
            }
    }

    /// <summary>
    /// Clears both per-entity caches.
    /// </summary>
    public static void Reset() { _lastPositions.Clear(); _bounceVisuals.Clear(); }

    // Both drive lerp (0 fire .. 1 ice) and let their LavaRects run.
    private static void RisingLavaHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not RisingLava lava) return;
        // Moves toward 1 in ice mode and 0 in fire mode at 4 per second, so a full swap takes 0.25
        // s of DeltaTime.
        lava.lerp = Calc.Approach(lava.lerp, lava.iceMode ? 1f : 0f, Engine.DeltaTime * 4f);
        ColorLava(lava.bottomRect, lava.lerp, lava.iceMode);
        lava.bottomRect.Update();
    }

    /// <summary>
    /// Same as rising lava, but colors and updates both the top and bottom rects.
    /// </summary>
    private static void SandwichLavaHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not SandwichLava lava) return;
        lava.lerp = Calc.Approach(lava.lerp, lava.iceMode ? 1f : 0f, Engine.DeltaTime * 4f);
        ColorLava(lava.bottomRect, lava.lerp, lava.iceMode);
        ColorLava(lava.topRect, lava.lerp, lava.iceMode);
        lava.bottomRect.Update();
        lava.topRect.Update();
    }

    private static void ColorLava(LavaRect rect, float lerp, bool iceMode)
    {
        // Hot and Cold entries 0, 1 and 2 feed surface, edge and center. At lerp 0.5, Spikey is
        // 2.5 and UpdateMultiplier is 1.
        rect.SurfaceColor = Color.Lerp(RisingLava.Hot[0], RisingLava.Cold[0], lerp);
        rect.EdgeColor = Color.Lerp(RisingLava.Hot[1], RisingLava.Cold[1], lerp);
        rect.CenterColor = Color.Lerp(RisingLava.Hot[2], RisingLava.Cold[2], lerp);
        rect.Spikey = lerp * 5f;
        rect.UpdateMultiplier = (1f - lerp) * 2f;
        rect.Fade = iceMode ? 128 : 32;
    }

    /// <summary>
    /// Last seen position per Badeline entity, used to infer facing from horizontal motion.
    /// </summary>
    private static readonly Dictionary<Entity, Vector2> _lastPositions = new();

    private static void BadelineOldsiteHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not BadelineOldsite old || old.Sprite == null || old.Hair == null) return;
        // On the first call there is no previous position, so the existing facing is kept.
        if (_lastPositions.TryGetValue(entity, out var last))
        {
            var dx = entity.X - last.X;
            // Flips only on horizontal moves over 0.01 px, keeping the scale's magnitude. A
            // stationary entity keeps its facing.
            if (Math.Abs(dx) > 0.01f) old.Sprite.Scale.X = Math.Abs(old.Sprite.Scale.X) * Math.Sign(dx);
        }
        _lastPositions[entity] = entity.Position;
        // Hair facing follows the sprite's sign, then the hair is advanced one step.
        old.Hair.Facing = old.Sprite.Scale.X < 0f ? Facings.Left : Facings.Right;
        old.Hair.Update();
        old.Hair.AfterUpdate();
    }

    private static void TorchHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not Torch torch) return;
        // Bit 2 toggles the light and the bloom together.
        var on = (flags & 2) != 0;
        torch.light.Visible = on;
        torch.bloom.Visible = on;
    }

    // Vanilla tints the '>' icon light blue while waiting.
    private static readonly Color TouchSwitchInactive = Calc.HexToColor("5fcde4");

    private static void TouchSwitchHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not TouchSwitch sw) return;
        var on = (flags & 2) != 0;
        // With bit 2 set, the icon is white and animates at rate 4; otherwise it is tinted and
        // animates at rate 1.
        sw.icon.Color = on ? Color.White : TouchSwitchInactive;
        sw.icon.Rate = on ? 4f : 1f;
    }

    private static void BoosterHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        // Resolves the sprite through EntityClassifier rather than a type check.
        var sprite = EntityClassifier.GetSprite(entity);
        if (sprite == null) return;
        // While holding, place the sprite right next to the puppet; otherwise return it
        // to its origin.
        var anim = sprite.CurrentAnimationID ?? "";
        // A null animation ID counts as neither, so the sprite is reset. While holding, the sprite
        // sits 7.5 px above the puppet.
        if (anim is "inside" or "spin")
            sprite.RenderPosition = puppetPos + new Vector2(0f, -7.5f);
        else
            sprite.Position = Vector2.Zero;
    }

    private static void TempleGateHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not TempleGate gate) return;
        // With bit 2 set the target is 4. Otherwise it is the entity height, floored at 4.
        var target = (flags & 2) != 0 ? 4f : Math.Max(4f, entity.Height);
        // Eases at 200 px per second: a gate going from 4 to 48 takes 0.22 s.
        gate.drawHeight = Calc.Approach(gate.drawHeight, target, 200f * Engine.DeltaTime);
    }

    private static void FinalBossHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not FinalBoss boss) return;
        // Hair is advanced only when normalHair is non-null.
        switch (boss.normalHair)
        {
            case { } hair:
                hair.Update();
                hair.AfterUpdate();
                break;
        }
    }

    private static void CassetteBlockHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not CassetteBlock block) return;
        // Bit 16 picks between solid and pressed images, a block height of 3 or 2, and a depth of
        // -10 or 8990.
        var activated = (flags & 16) != 0;
        foreach (var image in block.solid) image.Visible = activated;
        foreach (var image in block.pressed) image.Visible = !activated;
        block.blockHeight = activated ? 3 : 2;
        entity.Depth = activated ? -10 : 8990;
    }

    private static void LightningHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        // Bit 1 clear removes the entity. The Scene check skips entities already out of a scene,
        // and nothing here re-adds them.
        if ((flags & 1) == 0 && entity.Scene != null) entity.RemoveSelf();
    }

    public delegate void Handler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible);

    /// <summary>
    /// Each handler still type-checks its entity.
    /// </summary>
    private static readonly Dictionary<Type, Handler> _handlers = new()
    {
        [typeof(Puffer)] = PufferHandler,
        [typeof(TouchSwitch)] = TouchSwitchHandler,
        [typeof(Booster)] = BoosterHandler,
        [typeof(TempleGate)] = TempleGateHandler,
        [typeof(FinalBoss)] = FinalBossHandler,
        [typeof(Lightning)] = LightningHandler,
        [typeof(CassetteBlock)] = CassetteBlockHandler,
        [typeof(Torch)] = TorchHandler,
        [typeof(BadelineOldsite)] = BadelineOldsiteHandler,
        [typeof(RisingLava)] = RisingLavaHandler,
        [typeof(SandwichLava)] = SandwichLavaHandler,
        [typeof(BounceBlock)] = BounceBlockHandler,
    };

    /// <summary>
    /// A linear scan where a registered base type also matches subclasses. Returns null when
    /// nothing matches.
    /// </summary>
    public static Handler Get(Type type)
    {
        foreach (var (t, h) in _handlers)
            if (t.IsAssignableFrom(type)) return h;
        return null;
    }

    /// <summary>
    /// Same lookup over the extra-word table.
    /// </summary>
    public static Action<Entity, float> GetExtra(Type type)
    {
        foreach (var (t, h) in _extraHandlers)
            if (t.IsAssignableFrom(type)) return h;
        return null;
    }

    /// <summary>
    /// The extra word is a beam angle, a packed color or a shake value, depending on the type.
    /// </summary>
    private static readonly Dictionary<Type, Action<Entity, float>> _extraHandlers = new()
    {
        [typeof(FinalBossBeam)] = FinalBossBeamExtraHandler,
        [typeof(MoveBlock)] = MoveBlockExtraHandler,
        [typeof(BounceBlock)] = BounceBlockShakeHandler,
    };

    private static Color UnpackColor(float extra)
    {
        // Reinterprets the float's bits. Bits 16–23 are red, 8–15 green and 0–7 blue; the top byte
        // is ignored. For example, 0x00FF8000 gives (255, 128, 0).
        var bits = BitConverter.SingleToInt32Bits(extra);
        return new Color((bits >> 16) & 0xff, (bits >> 8) & 0xff, bits & 0xff);
    }

    // The extra word carries the beam's angle.
    private static void FinalBossBeamExtraHandler(Entity entity, float extra)
    {
        if (entity is FinalBossBeam beam) beam.angle = extra;
    }

    private static void MoveBlockExtraHandler(Entity entity, float extra)
    {
        // The fill and all three button image lists get the same color.
        if (entity is not MoveBlock move) return;
        var color = UnpackColor(extra);
        move.fillColor = color;
        TintImages(move.topButton, color);
        TintImages(move.leftButton, color);
        TintImages(move.rightButton, color);
    }

    private static void TintImages(List<Image> images, Color color)
    {
        foreach (var image in images) image.Color = color;
    }

    private static void PufferHandler(Entity entity, byte flags, Vector2 puppetPos, bool puppetVisible)
    {
        if (entity is not Puffer puffer) return;
        // Puffers see the player only while the puppet is visible. A hidden puppet leaves
        // lastPlayerPos at its previous value.
        puffer.playerAliveFade = puppetVisible ? 1f : 0f;
        if (puppetVisible) puffer.lastPlayerPos = puppetPos;
    }
}
