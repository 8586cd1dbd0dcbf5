// Stand-in for the game's Celeste.PlayerCollider: an entity's player hit area and callback (the stand-in runs no collision itself).
using System;
using Monocle;

namespace Celeste {
    public partial class PlayerCollider : Component {
        public Action<Player> OnCollide;
        public Collider Collider, FeatherCollider;

        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : base(false, false) {
            OnCollide = onCollide;
            Collider = collider;
            FeatherCollider = featherCollider;
        }
    }
}
