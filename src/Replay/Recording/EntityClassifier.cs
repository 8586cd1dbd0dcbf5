/*
 * Decides which level entities a replay records and packs their state into compact values: a flags
 * byte and one extra float. ShouldRecord runs the checks that depend on the instance first
 * (player, trigger setting, HUD or Global tags, plain Entity). After that it falls back to a type
 * blacklist, matched with IsAssignableFrom and cached per concrete type. GetFlags and GetExtra
 * read fields that exist only on certain game types, so an entity that matches none of those cases
 * gets neutral values. Both HideOnPlayback and SkippedTypes cover ReflectionTentacles, once for
 * playback and once for recording.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteRanked.Replay.Playback;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Recording
{
    /// <summary>
    /// Decides which entities get recorded and what state each one carries.
    /// </summary>
    public static class EntityClassifier
    {
        /// <summary>
        /// Entities never drawn in a replay.
        /// </summary>
        public static bool HideOnPlayback(Entity e) => e is ReflectionTentacles;

        /// <summary>
        /// Matched with IsAssignableFrom, so a subclass of any listed type is skipped as well.
        /// </summary>
        private static readonly HashSet<Type> SkippedTypes = new()
        {
            typeof(SolidTiles),
            typeof(BackgroundTiles),
            typeof(FloatingDebris),
            typeof(CrystalStaticSpinner),
            typeof(DustStaticSpinner),
            typeof(Decal),
            typeof(ParticleSystem),
            typeof(SoundSource),
            typeof(Wire),
            typeof(Lamp),
            typeof(HangingLamp),
            typeof(CutsceneEntity),
            typeof(TrailManager),
            typeof(TrailManager.Snapshot),
            typeof(PlayerPuppet),
            typeof(SlashFx),
            typeof(SpeedRing),
            typeof(ReflectionTentacles),
            typeof(CrystalStaticSpinner.Border),
        };

        /// <summary>
        /// Holds the blacklist verdict per concrete runtime type; only the type-based part is
        /// cached, which is why the instance checks run before this lookup.
        /// </summary>
        private static readonly Dictionary<Type, bool> _typeVerdicts = new();

        /// <summary>
        /// Read on every call and never cached, so changing it takes effect at once for all
        /// triggers.
        /// </summary>
        public static bool RecordTriggers = true;

        public static bool ShouldRecord(Entity e)
        {
            if (e is Player) return false;
            if (e is Trigger) return RecordTriggers;
            // Entities on the HUD or Global tag are excluded before any type check.
            if (e.TagCheck((int)Tags.HUD) || e.TagCheck((int)Tags.Global)) return false;

            var type = e.GetType();
            // An entity whose runtime type is exactly Entity is rejected, while its subclasses go
            // on to the blacklist.
            if (type == typeof(Entity)) return false;

            if (_typeVerdicts.TryGetValue(type, out bool cached)) return cached;

            // Default is to record; the loop flips the verdict to false on the first blacklisted
            // base type found.
            cached = true;
            foreach (var skip in SkippedTypes)
                if (skip.IsAssignableFrom(type)) { cached = false; break; }

            // The result is stored even when it is true, so each type walks SkippedTypes once and
            // then costs one dictionary lookup.
            _typeVerdicts[type] = cached;
            return cached;
        }

        /// <summary>
        /// Returns the entity's Sprite component, or null when it has none.
        /// </summary>
        public static Sprite GetSprite(Entity e) => e.Get<Sprite>();

        /// <summary>
        /// Packs the entity's active, hidden, collidable and open/lit state into one byte.
        /// </summary>
        public static byte GetFlags(Entity e)
        {
            // Bit 1 is always set, bit 8 marks an invisible entity and bit 16 a collidable one.
            // For example, a hidden collidable entity gives 1 | 8 | 16 = 25.
            byte f = 1;
            if (!e.Visible) f |= 8;
            if (e.Collidable) f |= 16;

            switch (e)
            {
                // Bit 2 means triggered, open, pressed or lit depending on the type; only the
                // first matching case applies.
                case Trigger t when t.Triggered:
                    f |= 2; break;
                case FallingBlock fb when fb.Triggered:
                    f |= 2; break;
                case DreamBlock db when db.playerHasDreamDash:
                    f |= 2; break;
                // A TouchSwitch with a null Switch does not get bit 2.
                case TouchSwitch ts when ts.Switch?.Activated == true:
                    f |= 2; break;
                case DashSwitch ds when ds.pressed:
                    f |= 2; break;
                case TempleGate tg when tg.open:
                    f |= 2; break;
                case Torch t when t.lit:
                    f |= 2; break;
            }
            return f;
        }

        public static bool IsSelfDriven(Entity e, bool substituted)
            => e is FinalBossBeam;

        /// <summary>
        /// The single scalar each of these entities carries.
        /// </summary>
        public static float GetExtra(Entity e) => e switch
        {
            FinalBossBeam beam  => beam.angle,
            MoveBlock block     => PackColor(block.fillColor),
            BounceBlock blockB  => blockB.shaking ? 1f : 0f,
            PlayerDeadBody body => (int)body.facing * body.scale,

            _ => 0f,
        };

        /// <summary>
        /// 0xRRGGBB in the low 24 bits of a float's mantissa. Exactly representable, nowhere near NaN.
        /// </summary>
        private static float PackColor(Microsoft.Xna.Framework.Color c)
            => BitConverter.Int32BitsToSingle((c.R << 16) | (c.G << 8) | c.B);
    }
}
