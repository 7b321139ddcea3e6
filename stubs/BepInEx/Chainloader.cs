// Stand-in for the BepInEx loader (BepInEx.Bootstrap): finds plug-ins, orders them by dependency and starts them.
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
        /// <summary>Loaded plug-ins by GUID; each is added just before its component is created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every *.dll under the folder (default Paths.PluginPath), then starts the plug-ins found in them.</summary>
        public static void LoadFromFolder(string pluginFolder = null)
        {
            pluginFolder ??= Paths.PluginPath;
            if (!Directory.Exists(pluginFolder)) { Log.LogWarning("Plugin folder not found: " + pluginFolder); return; }
            var files = Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            var assemblies = new List<Assembly>();
            foreach (string file in files)
            {
                try
                {
                    // A library the host already has is reused, so types keep one identity.
                    string name = AssemblyName.GetAssemblyName(file).Name;
                    Assembly asm = loaded.FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
                    if (asm.GetReferencedAssemblies().Any(r => r.Name == typeof(Chainloader).Assembly.GetName().Name))
                        assemblies.Add(asm);
                }
                catch (Exception e) { Log.LogDebug("Skipping " + file + ": " + e.Message); }
            }
            LoadPlugins(assemblies);
        }

        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            // Discovery, keeping the first plug-in seen for each GUID.
            var found = new Dictionary<string, PluginInfo>();
            var list = new List<PluginInfo>();
            foreach (Assembly asm in assemblies.Distinct())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    if (!t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    PluginInfo info = PluginInfo.For(t);
                    if (info == null) { Log.LogWarning("Skipping type " + t.FullName + ": no BepInPlugin attribute."); continue; }
                    // BepInEx keeps the plug-in with the highest version when GUIDs collide, but
                    // this stub keeps the first one found, in ordinal file path order.
                    if (found.ContainsKey(info.Metadata.GUID) || PluginInfos.ContainsKey(info.Metadata.GUID))
                    {
                        Log.LogWarning($"Skipping [{info}] because a plugin with the GUID {info.Metadata.GUID} is already loaded.");
                        continue;
                    }
                    found[info.Metadata.GUID] = info;
                    list.Add(info);
                }
            }

            // Depth-first topological sort: dependencies among the found plug-ins come first.
            var order = new List<PluginInfo>();
            var state = new Dictionary<PluginInfo, bool>(); // false = in progress, true = done
            void Visit(PluginInfo p)
            {
                if (state.TryGetValue(p, out bool done))
                {
                    if (!done) Log.LogWarning($"Dependency cycle through [{p}]; load order is arbitrary there.");
                    return;
                }
                state[p] = false;
                foreach (var dep in p.Dependencies)
                    if (found.TryGetValue(dep.DependencyGUID, out var d)) Visit(d);
                state[p] = true;
                order.Add(p);
            }
            foreach (var p in list) Visit(p);

            Log.LogInfo($"{order.Count} plugin{(order.Count == 1 ? "" : "s")} to load");
            foreach (PluginInfo info in order)
            {
                // A failed or missing hard dependency is absent from PluginInfos here.
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    // BepInEx adds every plug-in component to one shared manager object and stores
                    // it in PluginInfo.Instance; this stub creates one object per plug-in and
                    // records no instance.
                    var go = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // The engine catches and records exceptions thrown by Awake; report those here too.
                    int errors = EngineLoop.Errors.Count;
                    go.AddComponent(info.Type);
                    for (int i = errors; i < EngineLoop.Errors.Count; i++)
                        Log.LogError($"Error in Awake of [{info}]: {EngineLoop.Errors[i]}");
                }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e.Message}\n{e.StackTrace}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
