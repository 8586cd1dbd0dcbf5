// Stand-in for Everest's LevelEndingHook component: OnEnd is called when the level ends.
using System;
using Monocle;

namespace Celeste.Mod {
    [Tracked]
    public partial class LevelEndingHook : Component {
        public Action OnEnd;
        public LevelEndingHook(Action onEnd) : base(false, false) { OnEnd = onEnd; }
    }
}
