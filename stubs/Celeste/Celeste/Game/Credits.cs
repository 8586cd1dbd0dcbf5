// Stand-in for the game's Celeste.Credits: a list of credit nodes (built by the hooked CreateCredits) scrolled upward.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Credits {
        /// <summary>
        /// Empty here, while the game lists its remixers.
        /// </summary>
        public static readonly string[] Remixers = new string[0];
        public static readonly Color BorderColor = Color.Black;
        public static PixelFont Font = new PixelFont();
        public static float FontSize = 64f;
        public static float LineHeight => ActiveFont.LineHeight;

        public List<CreditNode> Nodes;
        public float Alignment, Scale, Scroll, BottomTimer;

        public Credits(float alignment = 0.5f, float scale = 1f, bool haveTitle = true, bool havePolaroids = false) {
            Alignment = alignment;
            Scale = scale;
            Nodes = (List<CreditNode>)On.HookChain.Invoke(On.Celeste.Credits._CreateCredits,
                (On.Celeste.Credits.orig_CreateCredits)((t, p) => orig_CreateCredits(t, p)), haveTitle, havePolaroids);
        }

        /// <summary>
        /// Builds at most four nodes (an optional title image, one role, a break and one thanks
        /// entry), where the game builds its full credits list.
        /// </summary>
        public static object orig_CreateCredits(bool title, bool polaroids) {
            var nodes = new List<CreditNode>();
            if (title)
                nodes.Add(new Image("title", 320f));
            nodes.Add(new Role("Maddy Thorson", "Director", "Designer", "Writer"));
            nodes.Add(new Break());
            nodes.Add(new Thanks("Special Thanks", "Everest Team"));
            return nodes;
        }

        public void Update() {
            Scroll += 100f * Engine.DeltaTime;
            if (Scroll > Nodes.Sum(n => n.Height(Scale)) + 1080f)
                BottomTimer += Engine.DeltaTime;
        }

        public void Render(Vector2 position) {
            Vector2 pos = position + new Vector2(0f, 1080f - Scroll);
            foreach (CreditNode node in Nodes) {
                float h = node.Height(Scale);
                if (pos.Y + h > 0f && pos.Y < 1080f)
                    node.Render(pos, Alignment, Scale);
                pos.Y += h;
            }
        }

        public abstract class CreditNode {
            public abstract void Render(Vector2 position, float alignment = 0.5f, float scale = 1f);
            public abstract float Height(float scale = 1f);
        }

        private class Role : CreditNode {
            public string Name;
            public string[] Roles;
            public Role(string name, params string[] roles) { Name = name; Roles = roles; }
            public override void Render(Vector2 position, float alignment = 0.5f, float scale = 1f) {
                ActiveFont.DrawOutline(Name, position, new Vector2(alignment, 0f), Vector2.One * scale, Color.White, 2f, BorderColor);
                for (int i = 0; i < Roles.Length; i++)
                    ActiveFont.DrawOutline(Roles[i], position + new Vector2(0f, LineHeight * scale * (i + 1)), new Vector2(alignment, 0f), Vector2.One * 0.8f * scale, Color.Gray, 2f, BorderColor);
            }
            public override float Height(float scale = 1f) => LineHeight * scale * (Roles.Length + 2);
        }

        private class Thanks : CreditNode {
            public string Title;
            public string[] Names;
            public Thanks(string title, params string[] names) { Title = title; Names = names; }
            public override void Render(Vector2 position, float alignment = 0.5f, float scale = 1f) {
                ActiveFont.DrawOutline(Title, position, new Vector2(alignment, 0f), Vector2.One * scale, Color.Gray, 2f, BorderColor);
                for (int i = 0; i < Names.Length; i++)
                    ActiveFont.DrawOutline(Names[i], position + new Vector2(0f, LineHeight * scale * (i + 1)), new Vector2(alignment, 0f), Vector2.One * scale, Color.White, 2f, BorderColor);
            }
            public override float Height(float scale = 1f) => LineHeight * scale * (Names.Length + 2);
        }

        private class Image : CreditNode {
            public string Path;
            public float BottomPadding;
            public Image(string path, float bottomPadding = 0f) { Path = path; BottomPadding = bottomPadding; }
            private MTexture Texture => GFX.Gui.Has(Path) ? GFX.Gui[Path] : null;
            public override void Render(Vector2 position, float alignment = 0.5f, float scale = 1f) =>
                Texture?.DrawJustified(position, new Vector2(alignment, 0f), Color.White, scale);
            public override float Height(float scale = 1f) => ((Texture?.Height ?? 0) + BottomPadding) * scale;
        }

        private class Break : CreditNode {
            public float Size;
            public Break(float size = 64f) { Size = size; }
            public override void Render(Vector2 position, float alignment = 0.5f, float scale = 1f) { }
            public override float Height(float scale = 1f) => Size * scale;
        }
    }
}
