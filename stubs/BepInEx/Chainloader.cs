// Stand-in of the BepInEx plugin loader: the Chainloader that finds, checks, orders and starts the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The started plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static string searchDirectory;

        sealed class Candidate
        {
            public Type type;
            public BepInPlugin metadata;
            public string path;
            public BepInDependency[] dependencies;
            public string[] incompatibilities;
            public override string ToString() => metadata.Name + " " + metadata.Version;
        }

        /// <summary>
        /// Loads every DLL under pluginsDirectory, keeps the newest version of each plugin GUID,
        /// drops plugins whose hard dependencies are missing or that are incompatible with a
        /// present plugin, and starts the rest, dependencies first, each on its own GameObject.
        /// </summary>
        public static void Start(string pluginsDirectory)
        {
            searchDirectory = Path.GetFullPath(pluginsDirectory);
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            var found = new List<Candidate>();
            var seen = new HashSet<Assembly>();
            // Every DLL is loaded and reflected over here. BepInEx reads plugin attributes with
            // Mono.Cecil first, and loads an assembly only when it starts a plugin from it.
            foreach (var path in Directory.GetFiles(searchDirectory, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(path); }
                catch (Exception e) { log.LogWarning("Skipping " + path + ": it is no loadable assembly (" + e.Message + ")"); continue; }
                if (!seen.Add(assembly)) continue;
                foreach (var type in Types(assembly).Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    // Unlike BepInEx, no BepInProcess filter is checked, so a plugin is a
                    // candidate whatever process is running.
                    if (metadata == null || string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                    {
                        log.LogWarning("Skipping type " + type.FullName + ": it has no valid BepInPlugin attribute");
                        continue;
                    }
                    found.Add(new Candidate
                    {
                        type = type, metadata = metadata, path = path,
                        dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                        incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().Select(i => i.IncompatibilityGUID).ToArray()
                    });
                }
            }

            var kept = new List<Candidate>();
            foreach (var group in found.GroupBy(c => c.metadata.GUID))
            {
                var newest = group.OrderByDescending(c => c.metadata.Version).First();
                kept.Add(newest);
                foreach (var other in group.Where(c => c != newest))
                    log.LogWarning("Skipping [" + other + "] because a newer version exists (" + newest + ")");
            }
            kept = found.Where(kept.Contains).ToList();

            // Those whose hard dependencies can all load; an incompatibility counts only against these.
            var ordered = DependenciesFirst(kept).ToList();
            var loadable = new HashSet<string>();
            foreach (var plugin in ordered)
                if (Missing(plugin, loadable).Length == 0) loadable.Add(plugin.metadata.GUID);

            foreach (var plugin in ordered)
            {
                var missing = Missing(plugin, new HashSet<string>(PluginInfos.Keys));
                if (missing.Length > 0)
                {
                    log.LogError("Could not load [" + plugin + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                var incompatible = plugin.incompatibilities.Where(g => loadable.Contains(g) || PluginInfos.ContainsKey(g)).ToArray();
                if (incompatible.Length > 0)
                {
                    log.LogError("Could not load [" + plugin + "] because it is incompatible with: " + string.Join(", ", incompatible));
                    continue;
                }
                var info = new PluginInfo { Metadata = plugin.metadata, Location = plugin.path };
                PluginInfos[plugin.metadata.GUID] = info;
                log.LogInfo("Loading [" + plugin + "]");
                // Each plugin gets a GameObject of its own, named after it. BepInEx adds every
                // plugin as a component of one shared manager GameObject.
                try { info.Instance = (BaseUnityPlugin)new GameObject(plugin.metadata.Name).AddComponent(plugin.type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(plugin.metadata.GUID);
                    log.LogError("Error loading [" + plugin + "]: " + e);
                }
            }
            log.LogMessage("Chainloader startup complete: " + PluginInfos.Count + " plugins loaded");
        }

        /// <summary>
        /// Only the presence of the GUID counts. BepInEx also rejects a dependency older than the
        /// attribute's minimum version, which this BepInDependency cannot hold.
        /// </summary>
        static string[] Missing(Candidate plugin, HashSet<string> present) => plugin.dependencies
            .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !present.Contains(d.DependencyGUID))
            .Select(d => d.DependencyGUID).ToArray();

        // Discovery order, except that a plugin comes after every present plugin it depends on.
        static IEnumerable<Candidate> DependenciesFirst(List<Candidate> plugins)
        {
            var pending = plugins.ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => !p.dependencies.Any(d => pending.Any(o => o != p && o.metadata.GUID == d.DependencyGUID)));
                if (next == null)
                {
                    log.LogError("Could not load [" + string.Join("], [", pending) + "] because their dependencies form a cycle");
                    yield break;
                }
                pending.Remove(next);
                yield return next;
            }
        }

        // An assembly already loaded under the same name is used instead of a second copy.
        static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return Loaded(name) ?? Assembly.LoadFrom(path);
        }

        static Assembly Loaded(string name) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);

        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = Loaded(name);
            if (loaded != null || searchDirectory == null || !Directory.Exists(searchDirectory)) return loaded;
            var file = Directory.GetFiles(searchDirectory, name + ".dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault();
            return file == null ? null : Assembly.LoadFrom(file);
        }

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                log.LogWarning("Some types of " + assembly.GetName().Name + " could not be loaded: " + e.LoaderExceptions.FirstOrDefault()?.Message);
                return e.Types.Where(t => t != null);
            }
        }
    }
}
