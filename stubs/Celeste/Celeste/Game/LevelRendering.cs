// Stand-in for the game's level render layers: GameplayRenderer (the level's non-HUD entities through the camera), Backdrop/BackdropRenderer (Level.Background/Foreground), FormationBackdrop, LightingRenderer, BloomRenderer, VertexLight — plain values, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste {
    /// <summary>Draws the level's entities other than HUD ones, through the camera (6× to the 1920-wide screen).</summary>
    public partial class GameplayRenderer : Renderer {
        public override void Render(Scene scene) {
            Vector2 camera = (scene as Level)?.Camera.Position ?? Vector2.Zero;
            Draw.SpriteBatch?.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, null,
                Matrix.CreateTranslation(-camera.X, -camera.Y, 0f) * Matrix.CreateScale(6f) * Engine.ScreenMatrix);
            foreach (Entity entity in scene.Entities.ToArray())
                if (entity.Visible && !entity.TagCheck(Tags.HUD))
                    entity.Render();
            Draw.SpriteBatch?.End();
        }
    }

    public partial class Backdrop {
        public bool Visible = true;
        public virtual bool IsVisible(Level level) => true;
    }

    public partial class BackdropRenderer : Renderer {
        public List<Backdrop> Backdrops = new List<Backdrop>();
    }

    /// <summary>The dark backdrop behind a heart's poem (shown while Display).</summary>
    public partial class FormationBackdrop : Entity {
        public bool Display;
        public float Alpha = 0.7f;

        public FormationBackdrop() {
            Tag = Tags.Global | Tags.FrozenUpdate | Tags.PauseUpdate;
        }
    }

    public partial class LightingRenderer : Renderer {
        public float Alpha = 0.1f;
    }

    public partial class BloomRenderer : Renderer {
        public float Base;
    }

    public partial class VertexLight : Component {
        public Vector2 Position;
        public Color Color;
        public float Alpha;
        public int StartRadius, EndRadius;

        public VertexLight(Vector2 position, Color color, float alpha, int startFade, int endFade) : base(true, false) {
            Position = position;
            Color = color;
            Alpha = alpha;
            StartRadius = startFade;
            EndRadius = endFade;
        }
    }
}
