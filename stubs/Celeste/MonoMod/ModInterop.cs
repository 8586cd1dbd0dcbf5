// Stand-in for MonoMod.ModInterop: a type with [ModExportName] registers its public static methods; a type with [ModImportName] gets its static delegate fields filled from those exports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MonoMod.ModInterop {
    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportNameAttribute : Attribute {
        public string Name;

        public ModExportNameAttribute(string name) {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class ModImportNameAttribute : Attribute {
        public string Name;

        public ModImportNameAttribute(string name) {
            Name = name;
        }
    }

    public static partial class ModInteropManager {
        // "ExportName.MethodName" → the exported methods of that name.
        public static Dictionary<string, List<MethodInfo>> Methods = new Dictionary<string, List<MethodInfo>>();

        public static void ModInterop(this Type type) {
            if (type.GetCustomAttribute<ModExportNameAttribute>() is ModExportNameAttribute export)
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                    string key = export.Name + "." + method.Name;
                    if (!Methods.TryGetValue(key, out List<MethodInfo> list))
                        Methods[key] = list = new List<MethodInfo>();
                    if (!list.Contains(method))
                        list.Add(method);
                }
            // Imports are filled only from exports registered before this call; MonoMod's
            // ModInterop also remembers import fields and fills them when a matching export
            // registers later.
            if (type.GetCustomAttribute<ModImportNameAttribute>() is ModImportNameAttribute import)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                    if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    Type[] parameters = field.FieldType.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
                    string name = field.GetCustomAttribute<ModImportNameAttribute>()?.Name ?? field.Name;
                    MethodInfo method = Methods.TryGetValue(import.Name + "." + name, out List<MethodInfo> list)
                        ? list.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters))
                        : null;
                    if (method != null)
                        field.SetValue(null, method.CreateDelegate(field.FieldType));
                }
        }
    }
}
