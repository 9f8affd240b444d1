// Working replacement for MonoMod's HookEndpointManager (MonoMod is not served here): hooks on instance methods that
// return void, with the detouring itself handed to Lib.Harmony, whose prefix runs the hooks in place of the method.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        private static readonly MethodInfo prefix = typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo call = typeof(HookEndpointManager).GetMethod(nameof(Call), BindingFlags.Static | BindingFlags.NonPublic);
        [ThreadStatic] private static bool runningOriginal;

        /// <summary>
        /// Only parameterless void instance methods can be hooked here; MonoMod's Add takes any
        /// method.
        /// </summary>
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(prefix));
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out List<Delegate> methodHooks) && methodHooks.Remove(hookDelegate) && methodHooks.Count == 0)
            {
                hooks.Remove(method);
                harmony.Unpatch(method, prefix);
            }
        }

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (runningOriginal)
            {
                runningOriginal = false;
                return true;
            }
            Call(__originalMethod, hooks[__originalMethod].Count - 1, __instance);
            return false;
        }

        // Runs the hook at the index with an orig that runs the one added before it, or, below the first, the method's own body.
        private static void Call(MethodBase method, int index, object instance)
        {
            if (index < 0)
            {
                runningOriginal = true;
                method.Invoke(instance, null);
                return;
            }
            Delegate hook = hooks[method][index];
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            ParameterExpression self = Expression.Parameter(origType.GetMethod("Invoke").GetParameters()[0].ParameterType);
            Delegate orig = Expression.Lambda(origType, Expression.Call(call, Expression.Constant(method), Expression.Constant(index - 1), self), self).Compile();
            hook.DynamicInvoke(orig, instance);
        }
    }
}
