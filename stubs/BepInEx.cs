// Stands in for BepInEx and its MonoMod HookGen, which detours through Harmony the only kind of
// method that the plugin hooks: an instance method with no arguments and no result.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string Name;

        public BepInPlugin(string guid, string name, string version) => Name = name;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set when the hooks call the original method, whose prefix then lets its body run.
        [ThreadStatic]
        private static MethodBase runOriginal;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            methodHooks.Add(hook);
        }

        // Delegates of one method are Equal, so a new one removes the hook.
        public static void Remove(MethodBase method, Delegate hook) => hooks[method].Remove(hook);

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (runOriginal == __originalMethod)
            {
                runOriginal = null;
                return true;
            }
            CallHook(__originalMethod, hooks[__originalMethod].Count - 1, __instance);
            return false;
        }

        // The newest hook runs first; its orig, an Action<object> serving as Action<T>, calls the next.
        private static void CallHook(MethodBase method, int index, object self)
        {
            if (index < 0)
            {
                runOriginal = method;
                method.Invoke(self, null);
                return;
            }
            hooks[method][index].DynamicInvoke((Action<object>)(next => CallHook(method, index - 1, next)), self);
        }
    }
}
