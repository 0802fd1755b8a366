// Stand-in for MonoMod.RuntimeDetour, which is not served: its hooks, handed to Lib.Harmony for the detour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    // Detours a void instance method with no arguments to a hook delegate (orig, self). Hooks on one
    // method stack: the newest runs first and its orig goes to the one below, down to the original body.
    public class Hook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Hook>> stacks = new Dictionary<MethodBase, List<Hook>>();
        [ThreadStatic] private static bool runOriginal;

        public Hook(MethodBase from, Delegate to)
        {
            Method = from;
            Target = to;
            if (!stacks.TryGetValue(from, out var stack))
            {
                stacks[from] = stack = new List<Hook>();
                harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            stack.Add(this);
        }

        public MethodBase Method { get; }

        public Delegate Target { get; }

        public void Dispose() => stacks[Method].Remove(this);

        // Runs the hooks in place of the body, unless an orig asked for the body itself.
        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            if (runOriginal)
            {
                runOriginal = false;
                return true;
            }
            new Orig { method = __originalMethod, below = stacks[__originalMethod].ToArray() }.Invoke(__instance);
            return false;
        }

        private class Orig
        {
            public MethodBase method;
            public Hook[] below;

            public void Invoke(object self)
            {
                if (below.Length == 0)
                {
                    runOriginal = true;
                    method.Invoke(self, null);
                    return;
                }
                var hook = below[below.Length - 1].Target;
                var orig = new Orig { method = method, below = below.Take(below.Length - 1).ToArray() };
                hook.DynamicInvoke(Delegate.CreateDelegate(hook.GetType().GetGenericArguments()[0], orig, typeof(Orig).GetMethod(nameof(Invoke))), self);
            }
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly List<Hook> hooks = new List<Hook>();

        public static void Add(MethodBase method, Delegate hookDelegate) => hooks.Add(new Hook(method, hookDelegate));

        // Takes off the newest hook of that method whose delegate equals the given one.
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            var hook = hooks.LastOrDefault(h => h.Method == method && h.Target.Equals(hookDelegate));
            if (hook != null)
            {
                hooks.Remove(hook);
                hook.Dispose();
            }
        }
    }
}
