/*
 * Routes CelesteRanked's labels through offscreen render targets so they can be pasted into the
 * HUD pass as whole layers. A label owner draws between BeginCanvas and EndCanvas into its own
 * back-buffer-sized canvas, and it is marked ready only if it completes. HudHost pastes ready
 * canvases either from its HUD entity Render or, when the hires renderer draws to a buffer, from a
 * hook just before the HUD renderer runs. Inside a canvas, Begin and the Group it returns divert a
 * run of draws into a shared layer and composite it back at one alpha. Any graphics exception
 * turns layering off.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Match;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste;
using Player = Celeste.Player;

namespace Celeste.Mod.CelesteRanked.UI {
    /// <summary>
    /// Global HUD entity that pastes the owned label canvases during vanilla's HUD pass.
    /// </summary>
    internal sealed class HudHost : Entity {
        private const int HudDepth = 100;
        /// <summary>
        /// Owners pasted by HudHost.Render; the hires hook also pastes "replay".
        /// </summary>
        internal static readonly string[] Owners = ["match", "lobby"];
        private static readonly string[] HiresOwners = ["match", "lobby", "replay"];

        private static HudHost _current;

        private HudHost() {
            Tag = Tags.HUD | Tags.Global;
            Depth = HudDepth;
        }

        public static void Load() {
            Everest.Events.Level.OnLoadLevel += OnLoadLevel;
            On.Celeste.HiresRenderer.Render += OnHiresRender;
        }

        public static void Unload() {
            Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
            On.Celeste.HiresRenderer.Render -= OnHiresRender;
        }

        private static void OnHiresRender(On.Celeste.HiresRenderer.orig_Render orig, HiresRenderer self, Scene scene) {
            // Only the HUD renderer in a Level, and only in buffered mode, gets the canvases
            // pasted before it renders; otherwise HudHost.Render does it.
            if (self is HudRenderer && scene is Level && HiresRenderer.DrawToBuffer) {
                HudLayer.PasteBeforeHiresBuffer(HiresOwners);
            }

            orig(self, scene);
        }

        private static void OnLoadLevel(Level level, Player.IntroTypes intro, bool isFromLoader) {
            // Mount one label entity per level.
            if (_current != null && _current.Scene == level) {
                return;
            }

            _current = new HudHost();
            level.Add(_current);
        }

        public override void Render() {
            base.Render();

            foreach (string owner in Owners) {
                HudLayer.DrawCanvasInBatch(owner);
            }
        }
    }

    /// <summary>Routes owned labels through offscreen canvases and into vanilla's HUD pass.</summary>
    internal static class HudLayer {
        private sealed class Canvas {
            public RenderTarget2D Target;
        }

        private static readonly Dictionary<string, Canvas> _canvases = [];
        /// <summary>
        /// Owners whose canvas completed since their last BeginCanvas and may be pasted.
        /// </summary>
        private static readonly HashSet<string> _ready = [];
        private static Canvas _current;
        private static Viewport _currentViewport;
        private static Matrix _currentMatrix;
        /// <summary>
        /// Shared offscreen target for the active Group; only one group is active at a time.
        /// </summary>
        private static RenderTarget2D _layer;
        private static bool _layerActive;
        private static bool _failed;

        /// <summary>
        /// True only between <see cref="BeginCanvas"/> and <see cref="EndCanvas"/>.
        /// </summary>
        internal static bool InStandardBatch;

        /// <summary>
        /// Starts composing <paramref name="owner"/>'s labels. Returns false once layering has been
        /// disabled or the canvas could not be prepared.
        /// </summary>
        public static bool BeginCanvas(string owner) {
            // Un-marking first means a canvas that fails or ends incomplete is never pasted with
            // stale pixels.
            _ready.Remove(owner);
            if (_failed) {
                return false;
            }

            GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
            try {
                if (!_canvases.TryGetValue(owner, out Canvas canvas)) {
                    _canvases[owner] = canvas = new Canvas();
                }

                PresentationParameters pp = gd.PresentationParameters;
                // The canvas matches the back buffer and preserves contents, because a Group
                // switches away to the layer and back mid-canvas and the labels already drawn must
                // survive that.
                canvas.Target = EnsureTarget(gd, canvas.Target, pp.BackBufferWidth, pp.BackBufferHeight,
                    RenderTargetUsage.PreserveContents);
                // Viewport and matrix are captured so Group transitions can restore the same batch
                // state.
                _currentViewport = Engine.Viewport;
                _currentMatrix = Engine.ScreenMatrix;
                gd.SetRenderTarget(canvas.Target);
                gd.Viewport = _currentViewport;
                gd.Clear(Color.Transparent);
                BeginStandard();
                _current = canvas;
                InStandardBatch = true;
                return true;
            } catch (Exception ex) {
                Disable(ex);
                gd.SetRenderTarget(null);
                return false;
            }
        }

        /// <summary>Finishes a canvas. A false completion discards only this owner's pixels.</summary>
        public static void EndCanvas(string owner, bool completed) {
            // Must pair with a successful BeginCanvas: it ends the batch that call started and
            // returns drawing to the back buffer.
            InStandardBatch = false;
            _current = null;
            Draw.SpriteBatch.End();
            Engine.Graphics.GraphicsDevice.SetRenderTarget(null);
            if (completed) {
                _ready.Add(owner);
            }
        }

        public static bool IsReady(string owner) {
            return _ready.Contains(owner);
        }

        public static void ClearReady(string owner) {
            _ready.Remove(owner);
        }

        public static void DrawCanvasInBatch(string owner) {
            if (HiresRenderer.DrawToBuffer) {
                // Pasted by PasteBeforeHiresBuffer instead.
                return;
            }

            PasteCanvas(owner);
        }

        public static void PasteBeforeHiresBuffer(IEnumerable<string> owners) {
            bool opened = false;
            foreach (string owner in owners) {
                if (!_ready.Contains(owner)) {
                    continue;
                }

                if (!opened) {
                    Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                        null, RasterizerState.CullNone, null, Engine.ScreenMatrix);
                    opened = true;
                }

                PasteCanvas(owner);
            }

            if (opened) {
                Draw.SpriteBatch.End();
            }
        }

        private static void PasteCanvas(string owner) {
            if (!_ready.Contains(owner) || !_canvases.TryGetValue(owner, out Canvas canvas)
                || canvas.Target == null) {
                return;
            }

            // The canvas is back-buffer-sized but labels were drawn inside Engine.Viewport, so
            // that rectangle is cut out and stretched to 1920x1080 UI space; e.g. a 1920x1200
            // buffer with a viewport at (0, 60, 1920, 1080) copies that band 1:1.
            Viewport viewport = Engine.Viewport;
            Draw.SpriteBatch.Draw(canvas.Target,
                new Rectangle(0, 0, 1920, 1080),
                new Rectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height), Color.White);
        }

        /// <summary>
        /// Starts an offscreen group. If targets cannot be allocated or switched, the caller
        /// falls back to drawing in place with the given alpha.
        /// </summary>
        public static Group Begin(float alpha, out float drawAlpha) {
            // A group inside a group is not layered again: its draws go at full alpha into the
            // outer layer, which the outer group fades once.
            if (_layerActive) {
                drawAlpha = 1f;
                return default;
            }

            drawAlpha = alpha;
            // Outside a canvas, after a failure, or at alpha near 1 or at 0, no layer is used and
            // the caller draws in place at drawAlpha, which equals alpha.
            if (!InStandardBatch || _current?.Target == null || _failed || alpha >= 0.999f || alpha <= 0f) {
                return default;
            }

            GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
            RenderTarget2D visible = _current.Target;
            try {
                _layer = EnsureTarget(gd, _layer, visible.Width, visible.Height, RenderTargetUsage.DiscardContents);
                // The canvas batch must end before switching targets; BeginStandard then restarts
                // it on the layer with the same matrix.
                Draw.SpriteBatch.End();
                gd.SetRenderTarget(_layer);
                gd.Viewport = _currentViewport;
                gd.Clear(Color.Transparent);
                BeginStandard();
            } catch (Exception ex) {
                Disable(ex);
                // On failure the canvas is rebound and its batch restarted, so the caller keeps
                // drawing in place.
                gd.SetRenderTarget(visible);
                gd.Viewport = _currentViewport;
                BeginStandard();
                return default;
            }

            // Draws now go to the layer at full opacity, so overlapping parts don't stack
            // transparency; the Group applies alpha once on Dispose.
            _layerActive = true;
            drawAlpha = 1f;
            return new Group(alpha);
        }

        private static void EndGroup(float alpha) {
            GraphicsDevice gd = Engine.Graphics.GraphicsDevice;
            _layerActive = false;
            Draw.SpriteBatch.End();

            RenderTarget2D visible = _current.Target;
            gd.SetRenderTarget(visible);
            // The layer matches the canvas size, so a full-target viewport and an identity matrix
            // copy it pixel for pixel before the saved viewport is restored.
            gd.Viewport = new Viewport(0, 0, visible.Width, visible.Height);

            // Composite the group once at the requested alpha; point sampling keeps the raster 1:1.
            DrawTarget(_layer, alpha);
            gd.Viewport = _currentViewport;
            BeginStandard();
        }

        private static void DrawTarget(RenderTarget2D target, float alpha) {
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
                null, RasterizerState.CullNone, null, Matrix.Identity);
            Draw.SpriteBatch.Draw(target, Vector2.Zero, Color.White * alpha);
            Draw.SpriteBatch.End();
        }

        private static void BeginStandard() {
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null,
                null, null, _currentMatrix);
        }

        private static RenderTarget2D EnsureTarget(GraphicsDevice gd, RenderTarget2D existing, int w, int h,
            RenderTargetUsage usage) {
            // Reused while the size matches and it is not disposed; a resize disposes the old
            // target and allocates a new one.
            if (existing != null && !existing.IsDisposed && existing.Width == w && existing.Height == h) {
                return existing;
            }

            existing?.Dispose();
            return new RenderTarget2D(gd, w, h, false, SurfaceFormat.Color, DepthFormat.None, 0, usage);
        }

        private static void Disable(Exception ex) {
            // From now on BeginCanvas and Begin refuse to layer; InStandardBatch is cleared so
            // Begin also stops at its canvas check.
            _failed = true;
            InStandardBatch = false;
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[HudLayer] Layering disabled for this session: {ex.Message}");
        }

        public static void Unload() {
            // Disposes every canvas and the layer and forgets ready marks; canvases are recreated
            // on the next BeginCanvas.
            foreach (Canvas canvas in _canvases.Values) {
                canvas.Target?.Dispose();
            }

            _canvases.Clear();
            _ready.Clear();
            _layer?.Dispose();
            _layer = null;
        }

        /// <summary>Restores the owned standard batch on every group exit path.</summary>
        internal readonly struct Group(float alpha) : IDisposable {
            private readonly float _alpha = alpha;
            /// <summary>
            /// Only the primary constructor sets this; default(Group), which Begin returns when it
            /// does not layer, leaves it false, so Dispose does nothing.
            /// </summary>
            private readonly bool _layered = true;

            public void Dispose() {
                if (_layered) {
                    EndGroup(_alpha);
                }
            }
        }
    }
}
