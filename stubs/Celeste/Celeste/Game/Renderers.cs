// Stand-in for the game's hi-res renderers: HiresRenderer (draws the HUD-tagged entities in a screen-space batch; Render is hooked), HudRenderer, HiresSnow and CompleteRenderer.ImageLayer.
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste {
    public partial class HiresRenderer : Renderer {
        /// <summary>True when drawing goes into the hi-res buffer (never here: the batch draws straight to the screen).</summary>
        public static bool DrawToBuffer => false;

        public static void BeginRender(BlendState blend = null, SamplerState sampler = null) =>
            Draw.SpriteBatch?.Begin(SpriteSortMode.Deferred, blend ?? BlendState.AlphaBlend, sampler ?? SamplerState.LinearClamp,
                DepthStencilState.Default, RasterizerState.CullNone, null, Engine.ScreenMatrix);

        public static void EndRender() => Draw.SpriteBatch?.End();

        public override void Render(Scene scene) =>
            On.HookChain.Invoke(On.Celeste.HiresRenderer._Render, (On.Celeste.HiresRenderer.orig_Render)((self, s) => self.orig_Render(s)), this, scene);

        public virtual void orig_Render(Scene scene) {
            BeginRender();
            RenderContent(scene);
            EndRender();
        }

        public virtual void RenderContent(Scene scene) => scene.Entities.RenderOnly(Tags.HUD);
    }

    /// <summary>The level's HUD layer; BackgroundFade darkens the level behind pause menus.</summary>
    public partial class HudRenderer : HiresRenderer {
        public float BackgroundFade;

        public override void RenderContent(Scene scene) {
            if (BackgroundFade > 0f)
                Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * BackgroundFade * 0.7f);
            base.RenderContent(scene);
        }
    }

    /// <summary>The menu snow (nothing drawn).</summary>
    public partial class HiresSnow : Renderer {
        public float Alpha = 1f;
    }

    public partial class CompleteRenderer {
        /// <summary>One image layer of a complete screen: its frames from the atlas, drawn at its position plus the scroll.</summary>
        public partial class ImageLayer {
            public Vector2 Position, Offset;
            public List<MTexture> Images = new List<MTexture>();
            public float Alpha = 1f;

            public ImageLayer(Vector2 offset, Atlas atlas, XmlElement xml) {
                Offset = offset;
                Position = xml.Position();
                foreach (string image in xml.Attr("img", "").Split(','))
                    if (image.Length > 0)
                        Images.Add(atlas[image]);
            }

            public void Render(Vector2 scroll) {
                if (Images.Count > 0)
                    Images[0].Draw(Position + Offset - scroll, Vector2.Zero, Color.White * Alpha);
            }
        }
    }
}
