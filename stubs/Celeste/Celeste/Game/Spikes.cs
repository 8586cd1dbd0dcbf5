// Stand-in for the game's Celeste.Spikes and Celeste.TriggerSpikes: direction, segments and colour as data; hooked methods run through On.Celeste.*.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public partial class Spikes : Entity {
        public enum Directions { Up, Down, Left, Right }

        public Directions Direction;
        public Color spikeColor = Color.White;
        public Vector2 shakeOffset;
        private string spikeType;

        /// <summary>
        /// No PlayerCollider is added, so these spikes never kill the player, unlike the game's
        /// Spikes.
        /// </summary>
        public Spikes(Vector2 position, int size, Directions direction, string type) : base(position) {
            Direction = direction;
            spikeType = type;
            Collider = direction is Directions.Up or Directions.Down ? new Hitbox(size, 3f, 0f, direction == Directions.Up ? -3f : 0f) : new Hitbox(3f, size, direction == Directions.Left ? -3f : 0f, 0f);
        }

        public void SetSpikeColor(Color color) => spikeColor = color;

        private void OnShake(Vector2 amount) => shakeOffset = amount;

        public override void Render() =>
            On.HookChain.Invoke(On.Celeste.Spikes._Render, (On.Celeste.Spikes.orig_Render)(s => s.orig_Render()), this);

        public void orig_Render() => base.Render();
    }

    public partial class TriggerSpikes : Entity {
        public enum Directions { Up, Down, Left, Right }

        // Private in the game; the mod reads it both directly and by NonPublic reflection: internal here (visible to the mod).
        internal struct SpikeInfo {
            public TriggerSpikes Parent;
            public int Index;
            public Vector2 Position;
            public bool Triggered;
            public float Lerp, TextureRotation;
        }

        public Directions direction;
        internal SpikeInfo[] spikes;

        /// <summary>
        /// Nothing here triggers a segment or advances its Lerp. In the game, touched segments rise
        /// over time and then kill, but here Triggered and Lerp change only when something sets
        /// them directly.
        /// </summary>
        public TriggerSpikes(Vector2 position, int size, Directions direction) : base(position) {
            this.direction = direction;
            bool horizontal = direction is Directions.Up or Directions.Down;
            Collider = horizontal ? new Hitbox(size, 3f, 0f, direction == Directions.Up ? -3f : 0f) : new Hitbox(3f, size, direction == Directions.Left ? -3f : 0f, 0f);
            spikes = new SpikeInfo[size / 4];
            for (int i = 0; i < spikes.Length; i++)
                spikes[i] = new SpikeInfo { Parent = this, Index = i, Position = horizontal ? new Vector2(2f + i * 4f, 0f) : new Vector2(0f, 2f + i * 4f) };
        }

        /// <summary>Whether the player overlaps the given segment (a 4 px cell along the spikes).</summary>
        private bool PlayerCheck(int spikeIndex) {
            Player player = Scene?.Tracker.GetEntity<Player>();
            if (player == null || !player.Collidable || spikeIndex < 0 || spikeIndex >= spikes.Length) return false;
            Vector2 at = Position + spikes[spikeIndex].Position;
            return player.Collider != null && player.Collider.Collide(new Rectangle((int)at.X - 2, (int)at.Y - 2, 4, 4));
        }

        public void GetPlayerCollideIndex(Player player, out int minIndex, out int maxIndex) {
            object[] args = { this, player, 0, 0 };
            On.HookChain.Invoke(On.Celeste.TriggerSpikes._GetPlayerCollideIndex, (On.Celeste.TriggerSpikes.orig_GetPlayerCollideIndex)((TriggerSpikes s, Player p, out int min, out int max) => s.orig_GetPlayerCollideIndex(p, out min, out max)), args);
            minIndex = (int)args[2];
            maxIndex = (int)args[3];
        }

        public void orig_GetPlayerCollideIndex(Player player, out int minIndex, out int maxIndex) {
            bool horizontal = direction is Directions.Up or Directions.Down;
            minIndex = (int)((horizontal ? player.Left - Left : player.Top - Top) / 4f);
            maxIndex = (int)((horizontal ? player.Right - Left : player.Bottom - Top) / 4f);
        }

        public bool UpSafeBlockCheck(Player player) =>
            (bool)On.HookChain.Invoke(On.Celeste.TriggerSpikes._UpSafeBlockCheck, (On.Celeste.TriggerSpikes.orig_UpSafeBlockCheck)((s, p) => s.orig_UpSafeBlockCheck(p)), this, player);

        public bool orig_UpSafeBlockCheck(Player player) {
            int first = (int)((player.Left - Left) / 4f), last = (int)((player.Right - Left) / 4f);
            for (int i = System.Math.Max(first, 0); i <= last && i < spikes.Length; i++)
                if (spikes[i].Lerp >= 1f) return true;
            return false;
        }
    }
}
