// Stand-in of the game's RoR2 assembly: SystemInitializerAttribute and the startup that runs the initializers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Marks a static method that the game runs once at startup, after every initializer of each
    /// type it depends on. A method returning IEnumerator is stepped once a frame to its end
    /// before its dependents start.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies ?? Type.EmptyTypes; }

        static readonly Dictionary<Type, HashSet<Type>> injected = new Dictionary<Type, HashSet<Type>>();

        /// <summary>Makes every initializer of target wait for every initializer of dependency.</summary>
        public static void InjectDependency(Type target, Type dependency)
        {
            if (target == null || dependency == null) throw new ArgumentNullException(target == null ? nameof(target) : nameof(dependency));
            if (!injected.TryGetValue(target, out var set)) injected[target] = set = new HashSet<Type>();
            set.Add(dependency);
        }

        sealed class Initializer
        {
            public MethodInfo method;
            public Type[] dependencies;
            public string Label => method.DeclaringType.FullName + "." + method.Name;
        }

        /// <summary>
        /// Runs every [SystemInitializer] static method of the loaded assemblies in dependency order,
        /// ticking the frame loop between the steps of those that return an IEnumerator. A failing
        /// initializer is logged and the others still run.
        /// </summary>
        public static void Execute()
        {
            var self = typeof(SystemInitializerAttribute).Assembly;
            var pending = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == self || a.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name)))
                .SelectMany(LoadableTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<SystemInitializerAttribute>()))
                .Where(x => x.attribute != null)
                .Select(x => new Initializer { method = x.method, dependencies = x.attribute.dependencies })
                .ToList();
            foreach (var bad in pending.Where(i => !i.method.IsStatic || i.method.GetParameters().Length > 0).ToArray())
            {
                Debug.LogError("SystemInitializer " + bad.Label + " is not a static method without parameters; skipped.");
                pending.Remove(bad);
            }
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(i => !Dependencies(i).Any(d => pending.Any(p => p != i && p.method.DeclaringType == d)));
                if (next == null)
                {
                    Debug.LogError("SystemInitializer dependency cycle; not run: " + string.Join(", ", pending.Select(i => i.Label)));
                    return;
                }
                pending.Remove(next);
                Run(next);
            }
        }

        static IEnumerable<Type> Dependencies(Initializer i)
        {
            injected.TryGetValue(i.method.DeclaringType, out var extra);
            return i.dependencies.Concat(extra ?? Enumerable.Empty<Type>()).Where(t => t != null && t != i.method.DeclaringType);
        }

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static void Run(Initializer initializer)
        {
            object result;
            try { result = initializer.method.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogError("SystemInitializer " + initializer.Label + " failed: " + e.InnerException); return; }
            if (!(result is IEnumerator routine)) return;
            // A yielded IEnumerator runs inline, as in a coroutine; anything else waits one frame.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogError("SystemInitializer " + initializer.Label + " failed: " + e);
                    while (stack.Count > 0)
                        try { (stack.Pop() as IDisposable)?.Dispose(); }
                        catch (Exception inner) { Debug.LogError("SystemInitializer " + initializer.Label + " failed while stopping: " + inner); }
                    return;
                }
                if (!moved) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else FrameLoop.Tick();
            }
        }
    }
}
