// Stand-in for the CelesteTAS types the replay info HUD and hitbox overlay name (TAS.*): settings with their defaults, lifecycle attributes, and a monospace text measure.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace TAS.Module {
    public static class TasSettings {
        public static bool ShowHitboxes;
        public static int InfoTextSize = 10, InfoOpacity = 6, InfoMaskedOpacity = 4;
        public static Vector2 InfoPosition;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class InitializeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class UnloadAttribute : Attribute { }
}

namespace TAS.Utils {
    // Marks a method hooked onto a method of another mod (found through TAS.ModInterop.ModUtils).
    [AttributeUsage(AttributeTargets.Method)]
    public class ModOnHook : Attribute {
        public string ModName, TypeName, MethodName;

        public ModOnHook(string modName, string typeName, string methodName) {
            ModName = modName;
            TypeName = typeName;
            MethodName = methodName;
        }
    }
}

namespace TAS.ModInterop {
    public static class ModUtils {
        // The method of a type in the loaded assembly named after the mod; null when it isn't loaded.
        public static MethodInfo GetMethod(string modName, string typeName, string methodName, Type[] parameterTypes) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == modName)?.GetType(typeName)
                ?.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, parameterTypes, null);
    }
}

namespace TAS.EverestInterop.InfoHUD {
    // No font is loaded: text is measured as monospace cells and not drawn.
    public static class JetBrainsMonoFont {
        public const float CharWidth = 30f, LineHeight = 62f;

        public static Vector2 Measure(string text) {
            string[] lines = text.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Length * LineHeight);
        }

        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) { }
    }
}

namespace TAS.Gameplay {
    // The sub-pixel indicator is off, so it adds no size and draws nothing.
    public static class InfoSubPixelIndicator {
        public static Vector2 TryExpandSize(Vector2 size, float padding) => size;

        public static void DrawIndicator(float y, float padding, float alpha) { }
    }
}
