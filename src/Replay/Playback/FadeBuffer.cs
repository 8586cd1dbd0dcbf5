/*
 * Renders a drawing callback into its own offscreen target before the scene renders, then draws
 * that target back as one sprite tinted by Alpha, so the whole shape fades as a single layer.
 * Added hooks Capture onto the owning entity as a BeforeRenderHook, and Render only composites
 * whatever Capture last produced. The target is created lazily and released when the component or
 * its entity leaves or the scene ends.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

// Draws a shape into its own render target before rendering, then composites
// that target at a floored position with the given alpha.
public sealed class FadeBuffer : Component
{
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;
    private readonly Action _draw;

    private VirtualRenderTarget _target;
    private BeforeRenderHook _hook;

    // Floored both when capturing and when drawing the composite.
    public Vector2 Origin;

    public float Alpha = 1f;

    /// <summary>
    /// base(false, true) makes the component inactive but visible, so Monocle calls Render but not
    /// Update.
    /// </summary>
    public FadeBuffer(string name, int width, int height, Action draw) : base(false, true)
    {
        _name = name;
        _width = width;
        _height = height;
        _draw = draw;
    }

    public override void Added(Entity entity)
    {
        base.Added(entity);
        entity.Add(_hook = new BeforeRenderHook(Capture));
    }

    public override void Removed(Entity entity)
    {
        _hook?.RemoveSelf();
        _hook = null;
        Dispose();
        base.Removed(entity);
    }

    public override void EntityRemoved(Scene scene)
    {
        base.EntityRemoved(scene);
        Dispose();
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        Dispose();
    }

    /// <summary>
    /// Nulling the field lets a later Capture recreate the target, and it makes repeated calls from
    /// Removed, EntityRemoved and SceneEnd harmless.
    /// </summary>
    private void Dispose()
    {
        _target?.Dispose();
        _target = null;
    }

    private void Capture()
    {
        if (!Visible || !Entity.Visible)
            return;
        if (_target == null)
            _target = VirtualContent.CreateRenderTarget(_name, _width, _height, false, true);
        // With Origin (10.7, 5.2) floored to (10, 5), a pixel the callback draws at (12, 7) lands
        // at (2, 2) in the target, and Render puts it back at (12, 7).
        var origin = Calc.Floor(Origin);

        var gd = Engine.Graphics.GraphicsDevice;
        gd.SetRenderTarget(_target);
        gd.Clear(Color.Transparent);
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
            SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone,
            null, Matrix.CreateTranslation(-origin.X, -origin.Y, 0f));
        _draw();
        Draw.SpriteBatch.End();
        // Leaves the target set; the caller restores its own.
    }

    public override void Render()
    {
        if (_target == null)
            return;
        Draw.SpriteBatch.Draw(_target, Calc.Floor(Origin), Color.White * Alpha);
    }
}
