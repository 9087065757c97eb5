// Stand-in for BepInEx (loader): the chainloader that creates plug-ins after their dependencies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host entry: loads the given plug-in types, each after the plug-ins among them it depends on.
        public static void Start(params Type[] pluginTypes)
        {
            Dictionary<string, Type> byGuid = new Dictionary<string, Type>();
            foreach (Type type in pluginTypes)
            {
                // BepInEx finds plug-ins by scanning the assemblies in its plugins folder; this
                // stub looks only at the types passed in.
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    System.Console.WriteLine($"[Chainloader] {type.FullName} is not a plug-in, skipped.");
                    continue;
                }
                byGuid.TryAdd(metadata.GUID, type);
            }

            List<Type> order = new List<Type>();
            HashSet<Type> visited = new HashSet<Type>();
            void Visit(Type type)
            {
                if (!visited.Add(type))
                {
                    return;
                }
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type other))
                    {
                        Visit(other);
                    }
                }
                order.Add(type);
            }
            foreach (Type type in byGuid.Values)
            {
                Visit(type);
            }
            foreach (Type type in order)
            {
                Load(type);
            }
        }

        private static void Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                System.Console.WriteLine($"[Chainloader] {metadata.GUID} is already loaded, skipped.");
                return;
            }
            // Only the presence of a hard dependency is checked here; BepInEx also rejects one
            // that is older than the minimum version required.
            BepInDependency missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null)
            {
                System.Console.WriteLine($"[Chainloader] {metadata.Name} skipped: it needs {missing.DependencyGUID}, which is not loaded.");
                return;
            }
            System.Console.WriteLine($"[Chainloader] Loading [{metadata.Name} {metadata.Version}]");
            PluginInfos[metadata.GUID] = new PluginInfo(metadata);
            try
            {
                new GameObject(metadata.Name).AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                System.Console.WriteLine($"[Chainloader] {metadata.Name} failed to load: {e}");
            }
        }
    }
}
