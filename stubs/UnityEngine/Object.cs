// Stand-in for UnityEngine (engine stand-in): Object, ScriptableObject, attributes and object lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object
    {
        private static int s_nextId;
        private static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();
        private static int s_pruneAt = 1024;

        private readonly int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextId;
            s_all.Add(new WeakReference<Object>(this));
            if (s_all.Count >= s_pruneAt)
            {
                s_all.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                s_pruneAt = Math.Max(1024, s_all.Count * 2);
            }
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                World.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored, so any live object is destroyed at once. Unity
            // refuses with an error to destroy an asset unless that flag is true.
            if (!IsNull(obj))
            {
                World.DestroyNow(obj);
            }
        }

        /// <summary>
        /// The body is empty, so the target is left where it is. Unity moves it into a scene that
        /// survives loading a new level.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in World.AllGameObjects())
            {
                if (World.IsLive(go))
                {
                    if (typeof(T) == typeof(GameObject))
                    {
                        found.Add(go as T);
                        continue;
                    }
                    foreach (Component c in go.m_components)
                    {
                        if (c is T t)
                        {
                            found.Add(t);
                        }
                    }
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        // Host API: marks a GameObject as a prefab. It and everything under it get no messages and
        // are not seen by the frame loop, physics or FindObjectsByType until instantiated. A clone
        // instantiated under a prefab parent is on the prefab side too.
        public static GameObject MarkAsPrefab(GameObject gameObject)
        {
            gameObject.m_isPrefab = true;
            World.UpdateLive(gameObject);
            return gameObject;
        }

        // Host API: true when the GameObject or one of its parents is marked as a prefab.
        public static bool IsPrefab(GameObject gameObject)
        {
            for (Transform t = gameObject.transform; t != null; t = t.m_parent)
            {
                if (t.gameObject.m_isPrefab)
                {
                    return true;
                }
            }
            return false;
        }

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (WeakReference<Object> w in s_all.ToArray())
            {
                if (w.TryGetTarget(out Object o) && !o.m_destroyed)
                {
                    yield return o;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor. Unity also sends Awake and OnEnable to a
        /// ScriptableObject it creates this way.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.AllObjects())
            {
                if (o is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
