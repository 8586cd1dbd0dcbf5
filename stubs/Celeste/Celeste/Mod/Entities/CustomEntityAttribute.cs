// Stand-in for Everest's Celeste.Mod.Entities.CustomEntityAttribute and the loader's lookup of custom entities by map name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class CustomEntityAttribute : Attribute {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod {
    public static partial class Everest {
        public static partial class Loader {
            /// <summary>Makes the [CustomEntity] entity of the registered modules' assemblies named data.Name
            /// (constructor (EntityData, Vector2, EntityID), (EntityData, Vector2) or (Vector2)); false when none is named so.</summary>
            public static bool TryCreateCustomEntity(EntityData data, Vector2 offset, EntityID id, out Entity entity) {
                entity = null;
                Type type = Modules.Select(m => m.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => t.GetCustomAttribute<Entities.CustomEntityAttribute>()?.IDs.Any(i => i.Split('=')[0].Trim() == data.Name) == true);
                if (type == null)
                    return false;
                foreach (object[] args in new List<object[]> { new object[] { data, offset, id }, new object[] { data, offset }, new object[] { offset + data.Position } }) {
                    ConstructorInfo ctor = type.GetConstructor(args.Select(a => a.GetType()).ToArray());
                    if (ctor != null) {
                        entity = (Entity)ctor.Invoke(args);
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
