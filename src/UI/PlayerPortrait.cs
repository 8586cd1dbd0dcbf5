/*
 * Plays a short blink animation as a player portrait and draws it over an optional background
 * tile. The frames come from the skin's portrait sprite, from vanilla Madeline portrait textures,
 * or from custom avatar textures looked up by hash. Load resets all state. LoadCustom first shows
 * vanilla "normal" frames, and each Update retries TryFinishCustom until every hashed texture
 * exists, then swaps them in. Update counts _untilBlink down. CurrentFrame holds frame 0 while the
 * count is positive and steps through the frames once it goes negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// The leaderboard's little animated face: skin blink, else blinking Madeline.
internal sealed class PlayerPortrait
{
    /// <summary>
    /// Blink order as frame indices, used both as vanilla texture numbers and as positions into the
    /// custom texture list.
    /// </summary>
    private static readonly int[] VanillaBlinkFrames = { 0, 1, 2, 2, 3 };

    private const string PortraitSpriteId = "portrait_madeline";
    private const string TilePath = "ranked_avatar_bg_thingy";
    private const float TilePad = 0.06f;

    private const float MinBlinkGap = 2.5f, MaxBlinkGap = 6f;

    private MTexture[] _frames = Array.Empty<MTexture>();
    /// <summary>
    /// _untilBlink is seconds until the next blink. It runs negative for the blink's length.
    /// </summary>
    private float _frameDelay = 0.1f, _untilBlink;
    private string _expression = "deadpan";
    private string[] _customHashes;
    private bool _customReady;

    public void Load(bool useOwnSkin, string expression = "deadpan")
    {
        _expression = expression;
        _customHashes = null;
        _customReady = false;
        // A null skin result falls back to vanilla. An empty vanilla array leaves the portrait
        // drawing only its tile.
        _frames = (useOwnSkin ? FramesFromSkin() : null) ?? VanillaFrames();
        _untilBlink = Calc.Range(Calc.Random, MinBlinkGap, MaxBlinkGap);
    }

    /// Hashes may not be cached yet; poll until their textures land.
    public void LoadCustom(IReadOnlyList<string> hashes)
    {
        Load(false, "normal");
        _customHashes = hashes.ToArray();
        TryFinishCustom();
    }

    private void TryFinishCustom()
    {
        if (_customHashes == null)
            return;
        // A broken hash before the frames are ready drops the custom load for good, so the vanilla
        // frames stay.
        if (!_customReady && _customHashes.Any(AvatarFrames.IsBroken))
        {
            _customHashes = null;
            return;
        }
        var textures = _customHashes.Select(AvatarFrames.Get).ToArray();
        // While any texture is still null this returns, and the next Update tries again. After
        // success, later calls change nothing.
        if (_customReady || textures.Any(t => t == null))
            return;
        // With three textures, indices 0,1,2,2 survive and 3 is dropped, giving four frames.
        _frames = VanillaBlinkFrames
            .Where(i => i < textures.Length).Select(i => textures[i]).ToArray();
        _frameDelay = 0.1f;
        _customReady = true;
    }

    private MTexture[] FramesFromSkin()
    {
        try
        {
            if (!GFX.PortraitsSpriteBank.Has(PortraitSpriteId))
                return null;
            var sprite = GFX.PortraitsSpriteBank.Create(PortraitSpriteId);
            if (!sprite.animations.TryGetValue("idle_" + _expression + "_blink", out var anim)
                || anim.Frames.Length == 0)
                return null;
            _frameDelay = anim.Delay;
            return anim.Frames;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", "[Portrait] Skin portrait lookup failed: " + e.Message);
            return null;
        }
    }

    private MTexture[] VanillaFrames()
    {
        _frameDelay = 0.1f;
        var frames = new MTexture[VanillaBlinkFrames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            // For example, "deadpan" and index 2 give "madeline/deadpan02". One missing frame
            // empties the whole set.
            var path = $"madeline/{_expression}{VanillaBlinkFrames[i]:00}";
            if (!GFX.Portraits.Has(path))
                return Array.Empty<MTexture>();
            frames[i] = GFX.Portraits[path];
        }
        return frames;
    }

    public void Update()
    {
        TryFinishCustom();
        if (_frames.Length == 0)
            return;
        _untilBlink -= Engine.DeltaTime;
        // The blink ends once the countdown passes the full sequence time. Five frames at 0.1 s
        // reset at -0.5.
        if (_untilBlink <= -_frames.Length * _frameDelay)
            _untilBlink = Calc.Range(Calc.Random, MinBlinkGap, MaxBlinkGap);
    }

    private MTexture CurrentFrame
    {
        get
        {
            if (_frames.Length == 0)
                return null;
            if (_untilBlink > 0)
                return _frames[0];
            // At _untilBlink -0.25 with a 0.1 delay, i is 2, the third frame. The clamp holds the
            // last frame until the reset.
            int i = (int)(-_untilBlink / _frameDelay);
            return _frames[Math.Min(i, _frames.Length - 1)];
        }
    }

    public void Render(float x, float y, float size, Color tileColor, float a)
    {
        if (GFX.Gui.Has(TilePath))
        {
            var bg = GFX.Gui[TilePath];
            bg.Draw(new Vector2(x, y), Vector2.Zero, tileColor * a, Vector2.One * (size / bg.Width));
        }
        var f = CurrentFrame;
        if (f == null)
            return;
        // `size` is the tile's outer edge, so fit the face inside the tile's padding.
        float scale = size * 0.88f / Math.Max(f.Width, f.Height);
        f.DrawCentered(new Vector2(x + size / 2f, y + size / 2f), Color.White * a, scale);
    }
}
