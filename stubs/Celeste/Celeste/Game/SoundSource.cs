// Stand-in for the game's Celeste.SoundSource (an entity's sound) and Celeste.SoundEmitter (an entity holding one): play/param/stop through Audio; hooked methods run through On.Celeste.SoundSource.
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class SoundSource : Component {
        public EventInstance instance;
        public string EventName;
        public bool Playing;

        /// <summary>
        /// There is no Update override, so an instance stays where it started, while the game's
        /// SoundSource moves it with its entity each frame.
        /// </summary>
        public SoundSource() : base(true, false) { }

        public SoundSource Play(string path, string param = null, float value = 0f) =>
            (SoundSource)On.HookChain.Invoke(On.Celeste.SoundSource._Play, (On.Celeste.SoundSource.orig_Play)((s, p, n, v) => s.orig_Play(p, n, v)), this, path, param, value);

        public SoundSource orig_Play(string path, string param, float value) {
            Stop();
            EventName = path;
            instance = Audio.CreateInstance(path, Entity?.Position);
            if (instance != null && param != null) Audio.SetParameter(instance, param, value);
            Playing = instance != null;
            return this;
        }

        public SoundSource Param(string param, float value) =>
            (SoundSource)On.HookChain.Invoke(On.Celeste.SoundSource._Param, (On.Celeste.SoundSource.orig_Param)((s, n, v) => s.orig_Param(n, v)), this, param, value);

        public SoundSource orig_Param(string param, float value) {
            if (instance != null) Audio.SetParameter(instance, param, value);
            return this;
        }

        public SoundSource Stop(bool allowFadeout = true) {
            if (instance != null) Audio.Stop(instance, allowFadeout);
            instance = null;
            Playing = false;
            return this;
        }

        public override void Removed(Entity entity) {
            Stop();
            base.Removed(entity);
        }
    }

    public partial class SoundEmitter : Entity {
        public SoundSource Source;

        /// <summary>
        /// The game's emitter removes itself once its sound stops playing; this one stays in the
        /// scene.
        /// </summary>
        public SoundEmitter(string sfx, Vector2 position) : base(position) {
            Add(Source = new SoundSource());
            Source.Play(sfx);
        }
    }
}
