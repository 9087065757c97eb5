// Stand-in for Jotunn.Managers (library): PrefabManager, which keeps custom prefabs and registers them with ZNetScene.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject container;
        private readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Clones and empty prefabs sit under this inactive prefab object, so they get no messages until instantiated.
        private static Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("PrefabContainer");
                    container.SetActive(false);
                    Object.MarkAsPrefab(container);
                }
                return container.transform;
            }
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            string name = customPrefab.Prefab.name;
            if (!prefabs.TryAdd(name, customPrefab))
            {
                Logger.LogWarning($"Prefab {name} already added, skipped.");
                return;
            }
            if (ZNetScene.instance)
            {
                Register(ZNetScene.instance, customPrefab.Prefab);
            }
        }

        public GameObject GetPrefab(string name)
        {
            return prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab ? custom.Prefab : Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseGameObject)
        {
            GameObject clone = Object.Instantiate(baseGameObject, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>();
            }
            return prefab;
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (CustomPrefab custom in prefabs.Values)
            {
                Register(scene, custom.Prefab);
            }
        }

        internal static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Delegate handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Logger.LogError($"Exception in OnVanillaPrefabsAvailable handler {handler.Method.Name}: {e}");
                }
            }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject known))
            {
                if (known != prefab)
                {
                    Logger.LogWarning($"ZNetScene already has a prefab named {prefab.name}, the custom one is not registered.");
                }
                return;
            }
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs.Add(hash, prefab);
        }

        public static class Cache
        {
            // Looks in the game's prefabs, then its items, then the custom prefabs.
            public static T GetPrefab<T>(string name) where T : Object
            {
                // Only these three places are searched; Jotunn's cache covers every loaded object
                // of type T.
                GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (!found && ObjectDB.instance)
                {
                    found = ObjectDB.instance.GetItemPrefab(name);
                }
                if (!found && Instance.prefabs.TryGetValue(name, out CustomPrefab custom))
                {
                    found = custom.Prefab;
                }
                if (!found)
                {
                    return null;
                }
                return found as T ?? (typeof(Component).IsAssignableFrom(typeof(T)) ? found.GetComponent(typeof(T)) as T : null);
            }
        }
    }
}
