// Stand-in for the MonoMod hook runtime behind MMHOOK_Celeste: runs an orig delegate through the subscribed hooks.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace On {
    public static class HookChain {
        private static readonly ConditionalWeakTable<Delegate, Func<Delegate, Delegate>> chains = new ConditionalWeakTable<Delegate, Func<Delegate, Delegate>>();

        /// <summary>Calls orig through hooks (a multicast hook_Y): last-added outermost, each hook gets an orig_Y calling the next inner one.
        /// ref/out values are written back into args.</summary>
        public static object Invoke(Delegate hooks, Delegate orig, params object[] args) {
            Delegate target = hooks == null ? orig : chains.GetValue(hooks, h => Build(h, orig.GetType()))(orig);
            try {
                return target.DynamicInvoke(args);
            } catch (TargetInvocationException e) when (e.InnerException != null) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Compiles orig => chain: each hook wrapped in a delegate of the orig type that calls it with the next inner delegate.
        private static Func<Delegate, Delegate> Build(Delegate hooks, Type origType) {
            ParameterExpression origParam = Expression.Parameter(typeof(Delegate), "orig");
            Expression next = Expression.Convert(origParam, origType);
            foreach (Delegate hook in hooks.GetInvocationList()) {
                ParameterExpression[] parms = origType.GetMethod("Invoke").GetParameters()
                    .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                Expression call = Expression.Invoke(Expression.Constant(hook), new[] { next }.Concat(parms));
                next = Expression.Lambda(origType, call, parms);
            }
            return Expression.Lambda<Func<Delegate, Delegate>>(next, origParam).Compile();
        }
    }
}
