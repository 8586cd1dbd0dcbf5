// Stand-in for MonoMod.Utils: DynData/DynamicData (members by name, plus extra values kept per object), DynamicMethodDefinition (a method's IL read with Mono.Cecil) and GetStateMachineTarget.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Cecil;

namespace MonoMod.Utils {
    public partial class DynamicData {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> extra = new ConditionalWeakTable<object, Dictionary<string, object>>();

        public object Target;
        private readonly Type type;

        public DynamicData(Type type, object target) {
            this.type = type;
            Target = target;
        }

        public DynamicData(object target) : this(target.GetType(), target) { }

        public static DynamicData For(object target) => new DynamicData(target);

        private Dictionary<string, object> Extra => extra.GetValue(Target, _ => new Dictionary<string, object>());

        public object Get(string name) {
            for (Type t = type; t != null; t = t.BaseType) {
                if (t.GetField(name, All | BindingFlags.DeclaredOnly) is FieldInfo field)
                    return field.GetValue(Target);
                if (t.GetProperty(name, All | BindingFlags.DeclaredOnly) is PropertyInfo property)
                    return property.GetValue(Target);
            }
            return Extra.TryGetValue(name, out object value) ? value : null;
        }

        public T Get<T>(string name) => Get(name) is T value ? value : default;

        public void Set(string name, object value) {
            for (Type t = type; t != null; t = t.BaseType) {
                if (t.GetField(name, All | BindingFlags.DeclaredOnly) is FieldInfo field) {
                    field.SetValue(Target, value);
                    return;
                }
                if (t.GetProperty(name, All | BindingFlags.DeclaredOnly) is PropertyInfo property && property.CanWrite) {
                    property.SetValue(Target, value);
                    return;
                }
            }
            Extra[name] = value;
        }

        public object Invoke(string name, params object[] args) {
            MethodInfo method = type.GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(type.FullName, name);
            return method.Invoke(Target, args);
        }
    }

    public partial class DynData<TTarget> where TTarget : class {
        private readonly DynamicData data;

        public DynData(TTarget obj) {
            data = new DynamicData(typeof(TTarget), obj);
        }

        public T Get<T>(string name) => data.Get<T>(name);
        public void Set<T>(string name, T value) => data.Set(name, value);
    }

    public partial class DynamicMethodDefinition : IDisposable {
        public MethodDefinition Definition;
        private readonly ModuleDefinition module;

        /// <summary>
        /// Only reads the method's IL from the module file; MonoMod's DynamicMethodDefinition can
        /// also generate a callable method from the edited IL.
        /// </summary>
        public DynamicMethodDefinition(MethodBase method) {
            module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName);
            Definition = (MethodDefinition)module.LookupToken(method.MetadataToken);
        }

        public void Dispose() => module.Dispose();
    }

    public static partial class Extensions {
        // The MoveNext of an iterator/async method's generated class; null for a plain method.
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method?.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType
                .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}
