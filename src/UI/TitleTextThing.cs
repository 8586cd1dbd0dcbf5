/*
 * Shows an optional tilted yellow caption on the title logo, with its text fetched from a remote
 * config. Refresh starts a background fetch unless one is already in flight. It stores the text,
 * or null when the caption is disabled or blank, in a shared volatile field. Render reads that
 * field each frame and draws nothing while it is null.
 */
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI
{
    internal static class TitleTextThing
    {
        private static readonly Color Yellow = new Color(255, 255, 0);

        /// <summary>
        /// In radians, about -20 degrees.
        /// </summary>
        private const float Tilt = -0.34906587f;
        private const float BaseScale = 0.9f;
        private const float MaxWidth = 520f;
        private static readonly Vector2 AnchorOffset = new Vector2(460f, 359f);

        private static volatile string _text;
        private static volatile bool _fetching;

        public static void Refresh()
        {
            if (_fetching) return;
            _fetching = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var cfg = await RankedConfigClient.FetchTitleTextThingAsync();
                    // A null config leaves the current text unchanged.
                    if (cfg != null)
                    {
                        var fetched = cfg.Enabled && !string.IsNullOrWhiteSpace(cfg.Text)
                            ? cfg.Text
                            : null;
                        _text = fetched;
                    }
                }
                finally
                {
                    _fetching = false;
                }
            });
        }

        public static void Render(float logoScale, float alpha)
        {
            var text = _text;
            if (alpha <= 0f || text == null) return;

            var pos = new Vector2(860f, 600f) + AnchorOffset * logoScale;
            // Text shrinks only when it would be wider than MaxWidth. Example: text 800 wide at
            // 0.9 scale is 720, so fit is 520/720 ≈ 0.722, while narrower text keeps a fit of 1.
            float fit = Math.Min(1f, MaxWidth / (ActiveFont.Measure(text).X * BaseScale));
            float scale = BaseScale * fit * logoScale;

            // Rotates about pos: move it to the origin, rotate, then move it back.
            var transform =
                Matrix.CreateTranslation(-pos.X, -pos.Y, 0f)
                * Matrix.CreateRotationZ(Tilt)
                * Matrix.CreateTranslation(pos.X, pos.Y, 0f);

            // When drawing into the hires buffer no screen scaling is added; otherwise the
            // engine's screen matrix is applied after the tilt.
            var composite = (HiresRenderer.DrawToBuffer
                ? Matrix.Identity
                : Engine.ScreenMatrix);

            // The hires batch is ended so a new one can begin with the rotation matrix, then
            // restarted so later hires drawing carries on as before.
            HiresRenderer.EndRender();
            Draw.SpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                SamplerState.LinearClamp,
                DepthStencilState.None,
                RasterizerState.CullNone,
                null,
                transform * composite);
            ActiveFont.DrawOutline(
                text, pos, new Vector2(0.5f, 0.5f), Vector2.One * scale,
                Yellow * alpha, 2f, Color.Black * alpha);
            Draw.SpriteBatch.End();
            HiresRenderer.BeginRender();
        }
    }
}
