// Stand-in for Monocle's drawn components (GraphicsComponent, Image, Sprite) and SpriteBank/SpriteData: animations are frame lists stepped by time; Play goes through its On hook.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public abstract partial class GraphicsComponent : Component {
        public Vector2 Position, Origin, Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;
        public SpriteEffects Effects;

        public GraphicsComponent(bool active) : base(active, true) { }

        public Vector2 RenderPosition {
            get => (Entity == null ? Vector2.Zero : Entity.Position) + Position;
            set => Position = value - (Entity == null ? Vector2.Zero : Entity.Position);
        }
    }

    public partial class Image : GraphicsComponent {
        public MTexture Texture;

        public Image(MTexture texture) : base(false) {
            Texture = texture;
        }

        public Image(MTexture texture, bool active) : base(active) {
            Texture = texture;
        }

        /// <summary>
        /// A missing texture gives a size of 0 in this stub; in Monocle it throws.
        /// </summary>
        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;

        public Image CenterOrigin() {
            Origin = new Vector2(Width / 2f, Height / 2f);
            return this;
        }

        public override void Render() => Texture?.Draw(RenderPosition, Origin, Color, Scale, Rotation, Effects);
    }

    public partial class Sprite : Image {
        public class Animation {
            public float Delay;
            public MTexture[] Frames;
        }

        public float Rate = 1f;
        private bool Animating;
        public string CurrentAnimationID = "";
        public int CurrentAnimationFrame;
        public Dictionary<string, Animation> animations = new Dictionary<string, Animation>();
        public Atlas atlas;
        public string Path;
        private Animation currentAnimation;
        private float animationTimer;

        public Sprite(Atlas atlas, string path) : base(null, true) {
            this.atlas = atlas;
            Path = path;
        }

        public Sprite() : this(null, "") { }

        public Dictionary<string, Animation> Animations => animations;
        public int CurrentAnimationTotalFrames => currentAnimation?.Frames.Length ?? 0;

        public bool Has(string id) => id != null && animations.ContainsKey(id);

        /// <summary>
        /// A sprite without an atlas falls back to a new Atlas in this stub; in Monocle a null
        /// atlas throws.
        /// </summary>
        public void AddLoop(string id, string path, float delay) =>
            animations[id] = new Animation { Delay = delay, Frames = (atlas ?? new Atlas()).GetAtlasSubtextures(Path + path).ToArray() };

        public void Play(string id, bool restart = false, bool randomizeFrame = false) =>
            On.HookChain.Invoke(On.Monocle.Sprite._Play, (On.Monocle.Sprite.orig_Play)((s, i, r, f) => s.orig_Play(i, r, f)), this, id, restart, randomizeFrame);

        // An ID without an animation still becomes the current ID (there is no art to show).
        public void orig_Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (CurrentAnimationID == id && !restart)
                return;
            CurrentAnimationID = id;
            animations.TryGetValue(id ?? "", out currentAnimation);
            Animating = currentAnimation != null && currentAnimation.Delay > 0f;
            animationTimer = 0f;
            SetAnimationFrame(randomizeFrame && CurrentAnimationTotalFrames > 0 ? Calc.Random.Next(CurrentAnimationTotalFrames) : 0);
        }

        public void SetAnimationFrame(int frame) {
            CurrentAnimationFrame = frame;
            if (currentAnimation != null && frame >= 0 && frame < currentAnimation.Frames.Length)
                Texture = currentAnimation.Frames[frame];
        }

        public void Stop() {
            Animating = false;
            currentAnimation = null;
            CurrentAnimationID = "";
        }

        public override void Update() {
            if (!Animating)
                return;
            animationTimer += Engine.DeltaTime * Rate;
            while (Animating && animationTimer >= currentAnimation.Delay) {
                animationTimer -= currentAnimation.Delay;
                // Every animation here wraps to frame 0 and fires no callbacks; Monocle's
                // animations can instead stop or go to another animation when they end.
                SetAnimationFrame((CurrentAnimationFrame + 1) % currentAnimation.Frames.Length);
            }
        }

        public Sprite CreateClone() => CloneInto(new Sprite());

        public Sprite CloneInto(Sprite target) {
            target.atlas = atlas;
            target.Path = Path;
            target.Position = Position;
            target.Origin = Origin;
            target.Scale = Scale;
            target.Rotation = Rotation;
            target.Color = Color;
            target.animations = new Dictionary<string, Animation>(animations);
            return target;
        }
    }

    // Stand-in for Monocle.SpriteData: a sprite definition of a SpriteBank and the XML it came from.
    public partial class SpriteData {
        public class Source {
            public XmlElement XML;
            public string Path;
        }

        public Atlas Atlas;
        public Sprite Sprite;
        public List<Source> Sources = new List<Source>();
    }

    // Stand-in for Monocle.SpriteBank: sprite definitions read from a sprites XML (<Sprites><name path=".."><Loop id path delay/>…); none when the file is absent.
    public partial class SpriteBank {
        public Atlas Atlas;
        public Dictionary<string, SpriteData> SpriteData = new Dictionary<string, SpriteData>();

        public SpriteBank(Atlas atlas, string xmlPath) {
            Atlas = atlas;
            // Monocle's loader fails on a missing file instead.
            if (!File.Exists(xmlPath))
                return;
            XmlDocument xml = new XmlDocument();
            xml.Load(xmlPath);
            foreach (XmlElement element in xml.DocumentElement.ChildNodes.OfType<XmlElement>()) {
                Sprite sprite = new Sprite(atlas, element.GetAttribute("path"));
                // This stub reads every child element as a looping animation, whatever its name;
                // Monocle's SpriteData also reads non-looping Anim elements and origin and justify
                // settings.
                foreach (XmlElement anim in element.ChildNodes.OfType<XmlElement>())
                    sprite.AddLoop(anim.GetAttribute("id"), anim.GetAttribute("path"), float.TryParse(anim.GetAttribute("delay"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float delay) ? delay : 0f);
                SpriteData data = new SpriteData { Atlas = atlas, Sprite = sprite };
                data.Sources.Add(new SpriteData.Source { XML = element, Path = element.GetAttribute("path") });
                SpriteData[element.Name] = data;
            }
        }

        public bool Has(string id) => SpriteData.ContainsKey(id);

        public Sprite Create(string id) => SpriteData[id].Sprite.CreateClone();

        public Sprite CreateOn(Sprite sprite, string id) => SpriteData[id].Sprite.CloneInto(sprite);
    }
}
