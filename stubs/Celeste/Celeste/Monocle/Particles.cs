// Stand-in for small Monocle types: particles (ParticleType, ParticleSystem; emitting goes through its On hook and draws nothing), Pooler, BitTag, TextInput.
using Microsoft.Xna.Framework;

namespace Monocle {
    public partial class ParticleType {
        public Color Color = Color.White, Color2 = Color.White;
    }

    public partial class ParticleSystem : Entity {
        public ParticleSystem(int depth, int maxParticles) {
            Depth = depth;
        }

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) =>
            On.HookChain.Invoke(On.Monocle.ParticleSystem._Emit_ParticleType_int_Vector2_Vector2_float,
                (On.Monocle.ParticleSystem.orig_Emit_ParticleType_int_Vector2_Vector2_float)((s, t, a, p, r, d) => s.orig_Emit(t, a, p, r, d)),
                this, type, amount, position, positionRange, direction);

        public void orig_Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) { }

        public void Emit(ParticleType type, Vector2 position, float direction) { }
    }

    // Entities made through the pooler are plain new instances.
    public partial class Pooler {
        public T Create<T>() where T : Entity, new() => new T();
    }

    // Stand-in for Monocle.BitTag: a named bit for Entity.Tag.
    public partial class BitTag {
        internal static int TotalTags;
        public int ID, Value;
        public string Name;

        public BitTag(string name) {
            ID = TotalTags++;
            Value = 1 << ID;
            Name = name;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }

    // Stand-in for Monocle.TextInput: characters typed into the game window.
    public static partial class TextInput {
        public static event System.Action<char> OnInput;

        internal static void Raise(char c) => OnInput?.Invoke(c);
    }
}
