/*
 * Captures the transform of the local player's sprite at render time so the recorder can read it
 * later. The Render hook copies scale, rotation and mode only from sprites owned by a Player
 * entity, before the original draws. Until a value has been captured or seeded, the getters return
 * the identity scale, zero rotation and mode 0. Reset returns to that unseen state, and Seed fills
 * the values straight from a given sprite without waiting for a frame to render.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// Remembers the scale, rotation and mode the local player's sprite was last rendered with.
    /// </summary>
    public static class PlayerRenderProbe
    {
        /// <summary>
        /// Gated on _seen, so stale fields never leak out after Reset.
        /// </summary>
        public static Vector2 Scale => _seen ? _scale : Vector2.One;
        public static float Rotation => _seen ? _rotation : 0f;
        public static int Mode => _seen ? _mode : 0;

        /// <summary>
        /// A new segment starts fresh
        /// </summary>
        public static void Reset()
        {
            _seen = false;
            _scale = Vector2.One;
            _rotation = 0f;
            _mode = 0;
        }

        public static void Seed(PlayerSprite sprite)
        {
            // Seed sets _seen last, after all three values have been copied from the sprite.
            _scale = sprite.Scale;
            _rotation = sprite.Rotation;
            _mode = (int)sprite.Mode;
            _seen = true;
        }

        public static void Load()
        {
            On.Celeste.PlayerSprite.Render += OnRender;
        }

        public static void Unload()
        {
            On.Celeste.PlayerSprite.Render -= OnRender;
        }

        private static Vector2 _scale = Vector2.One;

        private static float _rotation;
        private static int _mode;
        private static bool _seen;

        private static void OnRender(On.Celeste.PlayerSprite.orig_Render orig, PlayerSprite self)
        {
            // Sprites whose entity is not a Player are ignored and leave the stored values as they
            // were.
            if (self.Entity is Player)
            {
                _scale = self.Scale;
                _rotation = self.Rotation;
                _mode = (int)self.Mode;
                _seen = true;
            }
            // Values are captured before orig draws, so they are those this render call starts
            // with.
            orig(self);
        }
    }
}
