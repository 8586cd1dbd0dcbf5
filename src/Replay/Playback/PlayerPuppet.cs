using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.Replay.Recording;
using Microsoft.Xna.Framework;
using Monocle;
using MonocleEngine = Monocle.Engine;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Minimal player puppet for remote ghost playback. Deliberately NOT a Player entity:
/// no collider, no state machine, no gravity.
/// </summary>
public sealed class PlayerPuppet : Entity
{
    public readonly PlayerSprite Sprite;
    public readonly PlayerHair Hair;
    public readonly PlayerSpriteMode Mode;
    public readonly int DefaultHairCount;
    public Color[]? HairColors;
    public int Dashes;
    private string _currentAnim = "";
    private readonly VertexLight _light;
    private bool _respawning;
    private float _introEase;
    private Vector2 _deadOffset;
    private readonly Color? _tintOverride;
    private bool _retired;
    // Scene passed to AddTo whose Added callback hasn't run yet — Entity.Scene is
    // only assigned once the scene's entity list is flushed.
    private Scene? _pendingScene;
    public float DeadbodyScale;
    public int DeadBodyFacing = 1;

    /// <summary>
    /// Null is ignored. Clearing _pendingScene makes IsIn false at once. The puppet stays in
    /// _retiring so ReapRetired can repeat the removal, and _retired makes Added remove it if its
    /// deferred add flushes later.
    /// </summary>
    public static void Retire(PlayerPuppet? puppet)
    {
        if (puppet == null)
            return;
        puppet._retired = true;
        puppet._pendingScene = null;
        puppet.RemoveSelf();
        _retiring.Add(puppet);
    }

    /// <summary>
    /// Finishes the removal of retired puppets: those still in the current engine scene
    /// are removed again, the rest are dropped from the list.
    /// </summary>
    public static void ReapRetired()
    {
        for (var i = _retiring.Count - 1; i >= 0; i--)
        {
            var p = _retiring[i];
            // A puppet whose scene is gone, or is no longer the engine's scene, is dropped;
            // otherwise RemoveSelf is repeated until it leaves. Iterating backwards keeps RemoveAt
            // from skipping entries.
            if (p.Scene == null || p.Scene != MonocleEngine.Scene)
                _retiring.RemoveAt(i);
            else
                p.RemoveSelf();
        }
    }
    private static readonly List<PlayerPuppet> _retiring = new();

    /// <summary>
    /// Visual state transfer from another puppet, e.g. when rebuilding in a different
    /// sprite mode. Each field is set directly.
    /// Hair nodes are copied by value so the two puppets stay decoupled after the swap.
    /// </summary>
    public void CopyPoseFrom(PlayerPuppet old)
    {
        Hair.Nodes.Clear();
        Hair.Nodes.AddRange(old.Hair.Nodes);
        Hair.Facing = old.Hair.Facing;
        Hair.Color = old.Hair.Color;
        HairColors = old.HairColors;
        // Runs after the node copy, so it only adds nodes when the old hair had fewer nodes than
        // its count.
        SetHairCount(old.Sprite.HairCount);
        Sprite.Scale = old.Sprite.Scale;
        Sprite.Rotation = old.Sprite.Rotation;
        Sprite.Color = old.Sprite.Color;
        // Continue the old puppet's animation if the new sprite mode has it.
        var anim = old.Sprite.CurrentAnimationID;
        if (!string.IsNullOrEmpty(anim) && Sprite.Has(anim))
        {
            Sprite.Play(anim, restart: false);
            _currentAnim = anim;
            // The old frame index is kept only if it exists in the new animation; otherwise the
            // frame set by Play stands.
            if (old.Sprite.CurrentAnimationFrame < Sprite.CurrentAnimationTotalFrames)
                Sprite.SetAnimationFrame(old.Sprite.CurrentAnimationFrame);
        }
    }

    // IsIn covers the window between AddTo and the frame Entity.Scene actually
    // gets assigned.
    public bool IsIn(Scene scene) => Scene == scene || _pendingScene == scene;

    public void AddTo(Scene scene)
    {
        _pendingScene = scene;
        scene.Add(this);
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        _pendingScene = null;
        // Retired before its deferred Add ever flushed — remove it now instead of
        // leaving a dead puppet in the scene.
        if (_retired)
            RemoveSelf();
    }

    public PlayerPuppet(
        Vector2 position,
        PlayerSpriteMode mode = PlayerSpriteMode.Madeline,
        Color? tint = null,
        string? generalSkin = null) : base(position)
    {
        Depth = 0;
        // Inactive, so the scene never updates it. Sprite and hair only advance through
        // ApplyFrame, SnapHair and StepDeadBody.
        Active = false;
        _tintOverride = tint;
        Mode = mode;
        // The sprite is built with no general skin pushed; a failing sprite mode
        // falls back to the default Madeline sprite.
        try
        {
            using (SkinModHelperImport.PushGeneralSkin(null))
                Sprite = new PlayerSprite(SkinModHelperImport.AsRemoteMode(mode));
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[PlayerPuppet] Sprite mode {(int)mode} threw, falling back to madline: {e.Message}");
            Sprite = new PlayerSprite(PlayerSpriteMode.Madeline);
        }
        if (generalSkin != null)
            SkinModHelperImport.ApplyGeneralSkin(Sprite, generalSkin);
        // Read after the general skin is applied. ApplyHairStyle falls back to it when no hair
        // colors are given.
        DefaultHairCount = Sprite.HairCount;
        Hair = new PlayerHair(Sprite);
        // Hair is added before the sprite so it renders behind it.
        Add(Hair);
        Add(Sprite);
        Add(_light = new VertexLight(new Vector2(0f, -8f), Color.White, 1f, 32, 64));
        try
        {
            Sprite.Play("idle");
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Debug, "CelesteRanked", $"[PlayerPuppet] Failed to play 'idle': {e.Message}");
        }
    }

    public void ApplyHairStyle(in HairStyleEvent style)
    {
        HairColors = style.HairColors;
        Dashes = style.Dashes;
        // Null or empty colors restore the default count; three colors give three segments.
        SetHairCount(style.HairColors is { Length: > 0 } colors ? colors.Length : DefaultHairCount);
    }

    /// <summary>
    /// Sets the sprite's hair count and makes sure the hair has at least that many nodes.
    /// </summary>
    public void SetHairCount(int count)
    {
        Sprite.HairCount = count;
        // New nodes start at the last existing node, or at the puppet's position.
        while (Hair.Nodes.Count < count)
            Hair.Nodes.Add(Hair.Nodes.Count > 0 ? Hair.Nodes[^1] : Position);
    }

    /// <summary>
    /// Snaps every hair node onto the puppet's current position. PlayerHair.Start()
    /// flattens them; AfterUpdate() settles the hair.
    /// </summary>
    public void SnapHair()
    {
        Hair.Start();
        Hair.AfterUpdate();
    }

    /// <summary>
    /// Shows or hides the puppet as a dead body. The sprite faces by DeadbodyScale
    /// when set, otherwise by DeadBodyFacing, and the hair follows that facing.
    /// </summary>
    public void StepDeadBody(bool showing)
    {
        Visible = showing;
        if (!showing)
            return;
        // A zero DeadbodyScale counts as unset. Example: -1.2 gives scale (-1.2, 1.2) and
        // left-facing hair.
        var face = DeadbodyScale != 0f ? DeadbodyScale : DeadBodyFacing;
        Sprite.Scale = new Vector2(face, Math.Abs(face));
        Hair.Facing = face < 0f ? Facings.Left : Facings.Right;
        Hair.Update();
        Hair.AfterUpdate();
    }

    public void ApplyFrame(in PlayerFrame f, string animName, bool animate, int? dashes = null, ScreenFrame fx = default)
    {
        Position = new Vector2(f.X, f.Y);
        Visible = f.Visible != 0;
        Dashes = dashes ?? f.Dashes;
        // Lower depth draws in front, so a dream-dashing puppet renders over depth-0 entities.
        Depth = f.StateMachineState == Player.StDreamDash ? -12000 : 0;
        var facing = f.Facing != 0 ? Facings.Right : Facings.Left;
        // A non-positive X scale or a zero Y scale falls back to 1, and the sign of X comes from
        // facing. Example: 0.8 facing left gives -0.8.
        var scaleX = f.SpriteScaleX > 0f ? f.SpriteScaleX : 1f;
        var scaleY = f.SpriteScaleY != 0f ? f.SpriteScaleY : 1f;
        Sprite.Scale = new Vector2(scaleX * (int)facing, scaleY);
        Hair.Facing = facing;
        // Take the recorded hair color as-is unless a tint overrides it.
        Hair.Color = _tintOverride ?? new Color((int)f.HairR, (int)f.HairG, (int)f.HairB);
        _light.Position = f.Ducking != 0 ? new Vector2(0f, -3f) : new Vector2(0f, -8f);

        // Flag bits as used here: 1 respawn, 2 hair motion simulation, 4 red hit flash, 8 freeze
        // frame.
        var respawn = (fx.FxFlags & 1) != 0;
        var frozen = (fx.FxFlags & 8) != 0;
        // Playback-mode puppets take the tint; untinted puppets flash red like the
        // live player (hit flag while respawning, low stamina otherwise).
        if (Mode == PlayerSpriteMode.Playback && _tintOverride is { } tint)
            Sprite.Color = tint;
        else if (_tintOverride is null)
        {
            var red = respawn
                ? (fx.FxFlags & 4) != 0
                : f.Stamina < 20f && f.SessionTimeMs / 50 % 2u == 0;
            Sprite.Color = red ? Color.Red : Color.White;
        }

        // An empty name keeps the current animation. _currentAnim is updated before Play, so a
        // name missing from this sprite mode is tried and logged once, not every frame.
        if (animName.Length > 0 && animName != _currentAnim)
        {
            _currentAnim = animName;
            try
            {
                Sprite.Play(animName, restart: false);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "CelesteRanked", $"[PlayerPuppet] Anim '{animName}' missing in this sprite mode: {e.Message}");
            }
        }

        // While respawning, the animation frame and hair settings come from the recording.
        if (respawn)
        {
            if (fx.AnimFrame < Sprite.CurrentAnimationTotalFrames)
                Sprite.SetAnimationFrame((int)fx.AnimFrame);
            Hair.StepPerSegment = new Vector2(fx.HairStepX, fx.HairStepY);
            Hair.StepInFacingPerSegment = fx.HairStepInFacing;
            Hair.StepApproach = fx.HairStepApproach;
            Hair.StepYSinePerSegment = fx.HairStepYSine;
            Hair.SimulateMotion = (fx.FxFlags & 2) != 0;
        }

        // Render switches to the death effect only in the intro respawn state, not on every
        // respawn-flagged frame.
        _respawning = respawn && f.StateMachineState == Player.StIntroRespawn;
        _introEase = fx.IntroEase;
        _deadOffset = new Vector2(fx.DeadOffsetX, fx.DeadOffsetY);

        // In a freeze frame every sprite/hair advance is skipped.
        if (frozen)
            return;

        // While respawning the sprite frame is set from the recording above, so only
        // the hair is advanced.
        if (animate && Visible)
        {
            if (!respawn)
                Sprite.Update();
            Hair.Update();
        }

        // Runs whenever the frame isn't frozen, even when animate is false or the puppet is
        // hidden.
        Hair.AfterUpdate();
    }

    // During the intro respawn the death effect is drawn instead of the sprite.
    public override void Render()
    {
        if (_respawning)
        {
            DeathEffect.Draw(Position + new Vector2(0f, -5.5f) + _deadOffset, Hair.Color, _introEase);
            return;
        }
        base.Render();
    }
}
