// Stand-in for Everest's Celeste.Mod.Entities.FlagTrigger (everest/flagTrigger): sets a session flag when the player enters it (mode OnPlayerEnter) or leaves it (OnPlayerLeave).
using Microsoft.Xna.Framework;

namespace Celeste.Mod.Entities {
    [CustomEntity("everest/flagTrigger")]
    public class FlagTrigger : Trigger {
        private readonly string flag;
        private readonly bool state, onLeave;

        public FlagTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            flag = data.Attr("flag");
            state = data.Bool("state", true);
            onLeave = data.Attr("mode") == "OnPlayerLeave";
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            if (!onLeave) SceneAs<Level>().Session.SetFlag(flag, state);
        }

        public override void OnLeave(Player player) {
            base.OnLeave(player);
            if (onLeave) SceneAs<Level>().Session.SetFlag(flag, state);
        }
    }
}
