/*
 * Shows an end-of-match screen in a level, either by taking over the poem of a heart collection
 * already in progress or by fading in its own poem over the formation backdrop. ForHeart attaches
 * it to a collected heart, while Show finds or creates the one instance and supplies the result
 * line and the completion callback. Update walks through phases: waiting for the heart's poem,
 * fading in, holding until confirm or timeout, fading to black, then a short handover before
 * removal. The level's pause lock is held throughout and restored in Finish.
 */
using System;
using System.Linq;
using Celeste.Mod.CelesteRanked.Match;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Note this doesn't extends IOverlay, but it despite effectively dims the screen
/// </summary>
internal class MatchOverScreen : Entity
{
    internal const string Title = "Match is over!";
    private const float FadeTime = 1.0f;
    private const float AutoContinueAfter = 10.0f;
    private const float HeartOutroTime = 3.25f;
    private const float OverlayOutroTime = 1.5f;
    private const float ResultOffsetY = 170;
    private const float PoemShownAlpha = 0.99f;
    private const int HandOverFrames = 2;
    private const float HeartWaitTimeout = 6f;

    private HeartGem _heart;
    private float _heartWait;
    private Poem _poem;

    private string _resultLine;
    private Action _onDone;

    private float _fadeIn;
    /// <summary>
    /// A value of -1 means the phase has not started yet.
    /// </summary>
    private float _shownFor = -1;
    private float _outro = -1;
    private float _outroTime;
    /// <summary>
    /// A value of -1 means no handover is running; otherwise it holds the frames left before
    /// Finish.
    /// </summary>
    private int _handOverFrames = -1;
    private bool _prevPauseLock;

    private MatchOverScreen(HeartGem heart)
    {
        _heart = heart;
        // FrozenUpdate and PauseUpdate keep it updating while the level is frozen by the heart
        // collect or paused.
        Tag = Tags.HUD | Tags.FrozenUpdate | Tags.PauseUpdate | Tags.Global;
        Depth = -1;
    }

    public static void ForHeart(Level level, HeartGem heart) => level.Add(new MatchOverScreen(heart));

    public static void Show(Level level, string resultLine, Action onDone)
    {
        // Also searches ToAdd, because an entity added this frame is not yet in the list, so a
        // ForHeart call in the same frame does not lead to a second screen.
        var active = level.Entities.FindFirst<MatchOverScreen>()
                     ?? level.Entities.ToAdd.OfType<MatchOverScreen>().FirstOrDefault();
        if (active is null) level.Add(active = new MatchOverScreen(null));
        active._resultLine = resultLine;
        active._onDone = onDone;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        if (scene is not Level level) return;
        // Saved so that Finish can restore the previous pause lock.
        _prevPauseLock = level.PauseLock;
        level.PauseLock = true;

        if (_heart is null)
            ShowOverlay(level);
        else
            _outroTime = HeartOutroTime;
    }

    private void ShowOverlay(Level level)
    {
        level.Add(_poem = new MatchPoem(Title, 0) { Alpha = 0 });
        level.FormationBackdrop.Display = true;
        _outroTime = OverlayOutroTime;
    }

    private bool HeartStuck(float dt)
    {
        _heartWait += dt;
        // The heart counts as stuck if it has left the scene, if 6 seconds of waiting have added
        // up, or if the level is frozen before the heart's slowdown has passed.
        return _heart.Scene is null || _heartWait >= HeartWaitTimeout
                                    || (Scene is Level { Frozen: true } && !HeartCollectAbrort.PastSlowdown(_heart));
    }

    private void TakeOverStuckHeart(Level level)
    {
        Logger.Log(LogLevel.Warn, "CelesteRanked", "[Match] Heart collect was cut off by match ending, showing justt overlay instead");
        HeartCollectAbrort.Abort(level, false);
        // Nulling the ref we drive off, pointing instead at an overlay for now
        _heart = null;
        ShowOverlay(level);
    }

    public override void Update()
    {
        base.Update();
        var dt = Engine.RawDeltaTime;

        if (_handOverFrames >= 0)
        {
            // Starting from 2, the checks see 2 and then 1, so Finish runs on the third update
            // after the callback.
            if (_handOverFrames-- == 0) Finish();
            return;
        }

        // Without a callback, the screen closes itself once the match leaves the Finishing and
        // Results states.
        if (_onDone is null && CelesteRankedModule.Match.State is not (MatchState.Finishing or MatchState.Results))
        {
            Finish();
            return;
        }

        if (_heart is not null && _poem is null)
        {
            if (HeartStuck(dt) && Scene is Level level)
            {
                TakeOverStuckHeart(level);
            }
            else if (!TakeOverHeartPoem())
                return;
        }

        if (_shownFor < 0)
        {
            ShowStep(dt);
            return;
        }

        if (_outro < 0)
        {
            _shownFor += dt;
            // Continuing needs a callback from Show; otherwise the screen just holds.
            if (_onDone != null && (Input.MenuConfirm.Pressed || _shownFor >= AutoContinueAfter))
            {
                // Consumed so that the same press does not also reach whatever the callback opens.
                Input.MenuConfirm.ConsumePress();
                _outro = 0;
                _heart?.sfx?.Source.Param("end", 1);
            }

            return;
        }

        _outro += dt;
        if (_outro < _outroTime) return;
        _handOverFrames = HandOverFrames;
        _onDone?.Invoke();
    }

    private void ShowStep(float dt)
    {
        // Heart collection tracks its own process elsewhere
        if (_heart is null)
        {
            _fadeIn += dt;
            // For example, 0.5 s into the 1 s fade gives CubeOut(0.5) = 0.875.
            _poem.Alpha = Ease.CubeOut(Math.Min(1, _fadeIn / FadeTime));
            if (_fadeIn >= FadeTime) _shownFor = 0;
        }
        else if (_poem.Alpha >= PoemShownAlpha)
        {
            _shownFor = 0;
        }
    }

    private bool TakeOverHeartPoem()
    {
        var poem = Scene.Entities.FindFirst<Poem>();
        if (poem is null || poem is MatchPoem || poem.Alpha < PoemShownAlpha) return false;

        _poem = poem;
        poem.AddTag(Tags.Global);

        // Removing the heart's coroutines stops its own collect sequence from going on; ToList
        // copies first because removal changes the collection.
        foreach (var wait in _heart.Components.GetAll<Coroutine>().ToList())
            wait.RemoveSelf();

        return true;
    }

    private void Finish()
    {
        if (Scene is Level level)
        {
            // The backdrop was only turned on by ShowOverlay, which runs only when no heart is
            // being driven.
            if (_heart is null) level.FormationBackdrop.Display = false;
            level.PauseLock = _prevPauseLock;
        }

        _poem?.RemoveSelf();
        RemoveSelf();
    }

    public override void Render()
    {
        if (_poem is { } poem && !string.IsNullOrEmpty(_resultLine))
        {
            var alpha = poem.Alpha;
            ActiveFont.DrawOutline(_resultLine, new Vector2(960f, 540f + ResultOffsetY),
                new Vector2(0.5f, 0.5f), Vector2.One * 1.1f,
                Color.White * alpha, 2f, Color.Black * alpha);
        }

        if (_outro > 0 || _handOverFrames >= 0)
        {
            // During the outro, halfway through gives CubeIn(0.5) = 0.125 opacity; during the
            // handover the screen stays fully black.
            var a = _handOverFrames >= 0 ? 1f : Ease.CubeIn(Math.Min(1, _outro / _outroTime));
            // Padded by 8 px on each side so the rectangle covers the whole 1920x1080 HUD.
            Draw.Rect(-8, -8, 1920 + 8 * 2, 1080 + 8 * 2, Color.Black * a);
        }
    }

    internal sealed class MatchPoem : Poem
    {
        public MatchPoem(string text, float heartAlpha) : base(text, 0, heartAlpha)
        {
            AddTag(Tags.Global);
        }
    }
}
