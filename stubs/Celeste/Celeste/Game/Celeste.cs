// Stand-in for the game class Celeste.Celeste: the Engine that starts on the title screen and updates the auto-splitter info each frame.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Celeste : Engine {
        public new static Celeste Instance;
        public AutoSplitterInfo AutoSplitterInfo = new AutoSplitterInfo();

        public Celeste() : base(320, 180, 1920, 1080, "Celeste", false, false) {
            Instance = this;
        }

        protected override void Initialize() {
            base.Initialize();
            Scene ??= new OverworldLoader(Overworld.StartMode.Titlescreen);
        }

        protected override void Update(GameTime gameTime) {
            base.Update(gameTime);
            AutoSplitterInfo.Update();
        }
    }
}
