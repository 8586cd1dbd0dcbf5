// Stand-in for MonoMod.RuntimeDetour (Hook, ILHook): the stand-in cannot patch methods; a Hook is kept per method until disposed, and the stand-in runs a hooked method through Hook.Invoke.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour {
    public partial class Hook : IDisposable {
        private static readonly Dictionary<MethodBase, List<Hook>> hooks = new Dictionary<MethodBase, List<Hook>>();

        public MethodBase Method;
        public MethodInfo Target;
        public Delegate TargetDelegate;

        public Hook(MethodBase from, Delegate to) : this(from, to.Method) {
            TargetDelegate = to;
        }

        public Hook(MethodBase from, MethodInfo to) {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            Target = to;
            if (!hooks.TryGetValue(from, out List<Hook> list))
                hooks[from] = list = new List<Hook>();
            list.Add(this);
        }

        public void Dispose() {
            if (Method != null && hooks.TryGetValue(Method, out List<Hook> list))
                list.Remove(this);
            Method = null;
        }

        // Runs orig (a delegate over the method's arguments, instance first) through the hooks on the method, last-added outermost;
        // each hook gets a delegate of its first parameter's type that calls the next inner one.
        public static object Invoke(MethodBase method, Delegate orig, params object[] args) {
            Func<object[], object> call = a => orig.DynamicInvoke(a);
            if (hooks.TryGetValue(method, out List<Hook> list))
                foreach (Hook hook in list.ToArray()) {
                    Func<object[], object> inner = call;
                    call = a => hook.Run(inner, a);
                }
            try {
                return call(args);
            } catch (TargetInvocationException e) when (e.InnerException != null) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private object Run(Func<object[], object> inner, object[] args) {
            ParameterInfo[] parameters = TargetDelegate?.Method.GetParameters() ?? Target.GetParameters();
            Type origType = parameters[0].ParameterType;
            MethodInfo invoke = origType.GetMethod("Invoke");
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(inner), Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
                body = Expression.Convert(body, invoke.ReturnType);
            Delegate next = Expression.Lambda(origType, body, ps).Compile();
            object[] all = new object[] { next }.Concat(args).ToArray();
            return TargetDelegate != null ? TargetDelegate.DynamicInvoke(all) : Target.Invoke(null, all);
        }
    }

    public partial class ILHook : IDisposable {
        public MethodBase Method;
        public ILContext.Manipulator Manipulator;

        public ILHook(MethodBase from, ILContext.Manipulator manipulator) {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            Manipulator = manipulator;
        }

        public void Dispose() => Method = null;
    }
}

namespace MonoMod.RuntimeDetour.HookGen {
    // The mod names this namespace only; hook events live in the generated On.*/IL.* classes.
    public static partial class HookEndpointManager { }
}
