// Stand-in for UnityEngine (engine stand-in): object lifetime, messages, Invoke timers and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class World
    {
        internal sealed class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public float Next;
            public float Rate;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        private static readonly HashSet<GameObject> s_gameObjects = new HashSet<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object Obj, float Due)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static bool s_behavioursDirty;

        internal static void Register(GameObject go) => s_gameObjects.Add(go);

        internal static GameObject[] AllGameObjects()
        {
            var all = new GameObject[s_gameObjects.Count];
            s_gameObjects.CopyTo(all);
            return all;
        }

        internal static bool ComputeLive(GameObject go) => !go.m_destroyed && go.activeInHierarchy && !Object.IsPrefab(go);

        internal static bool IsLive(GameObject go) => go != null && go.m_live;

        // Brings the cached live state of a subtree up to date, running Awake/OnEnable or OnDisable.
        internal static void UpdateLive(GameObject go)
        {
            bool live = ComputeLive(go);
            if (live != go.m_live)
            {
                go.m_live = live;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_destroyed && go.m_live == live)
                    {
                        if (live)
                        {
                            Activate(mb);
                        }
                        else if (mb.m_enabled && mb.m_awoken)
                        {
                            Send(mb, "OnDisable");
                        }
                    }
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.m_parent == go.transform)
                {
                    UpdateLive(child.gameObject);
                }
            }
        }

        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                var order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
                mb.m_order = order != null ? order.order : 0;
                s_behaviours.Add(mb);
                s_behavioursDirty = true;
                Send(mb, "Awake");
            }
            if (mb.m_enabled && !mb.m_destroyed && mb.m_gameObject.m_live)
            {
                Send(mb, "OnEnable");
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                }
            }
            s_methods[(type, name)] = found;
            return found;
        }

        internal static void Send(MonoBehaviour mb, string message, object arg = null)
        {
            MethodInfo m = FindMethod(mb.GetType(), message);
            if (m == null)
            {
                return;
            }
            object[] args = m.GetParameters().Length == 1 ? new[] { arg } : null;
            try
            {
                m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                FrameLoop.Report(e);
            }
        }

        internal static List<MonoBehaviour> Behaviours()
        {
            if (s_behavioursDirty)
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                var indexed = new List<(MonoBehaviour Mb, int Index)>();
                for (int i = 0; i < s_behaviours.Count; i++)
                {
                    indexed.Add((s_behaviours[i], i));
                }
                // Behaviours with the same execution order keep their registration order, which
                // gives a fixed sequence; Unity makes no such promise for scripts that share an
                // order.
                indexed.Sort((a, b) => a.Mb.m_order != b.Mb.m_order ? a.Mb.m_order.CompareTo(b.Mb.m_order) : a.Index.CompareTo(b.Index));
                s_behaviours.Clear();
                indexed.ForEach(p => s_behaviours.Add(p.Mb));
                s_behavioursDirty = false;
            }
            return new List<MonoBehaviour>(s_behaviours);
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float rate)
        {
            s_invokes.Add(new InvokeEntry { Target = target, Method = method, Next = Time.time + Math.Max(0f, time), Rate = rate });
        }

        internal static void RunInvokes()
        {
            float now = Time.time;
            foreach (InvokeEntry entry in s_invokes.ToArray())
            {
                if (entry.Target.m_destroyed)
                {
                    s_invokes.Remove(entry);
                    continue;
                }
                if (entry.Next > now + 1e-5f || !s_invokes.Contains(entry))
                {
                    continue;
                }
                if (entry.Rate > 0f)
                {
                    entry.Next += entry.Rate;
                }
                else
                {
                    s_invokes.Remove(entry);
                }
                MethodInfo m = FindMethod(entry.Target.GetType(), entry.Method);
                if (m == null || m.GetParameters().Length != 0)
                {
                    FrameLoop.Report(new MissingMethodException(entry.Target.GetType().Name, entry.Method));
                    continue;
                }
                Send(entry.Target, entry.Method);
            }
        }

        internal static void ScheduleDestroy(Object obj, float due)
        {
            s_pendingDestroy.Add((obj, due));
        }

        internal static void RunPendingDestroys()
        {
            float now = Time.time;
            foreach ((Object Obj, float Due) p in s_pendingDestroy.ToArray())
            {
                if (p.Due <= now + 1e-5f)
                {
                    s_pendingDestroy.Remove(p);
                    if (!p.Obj.m_destroyed)
                    {
                        DestroyNow(p.Obj);
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_gameObject?.m_components.Remove(c);
                    break;
                default:
                    // Other objects are only flagged as destroyed and nothing is released, unlike
                    // Unity, which frees the destroyed asset.
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed)
            {
                return;
            }
            foreach (Component c in go.m_components.ToArray())
            {
                DestroyComponent(c);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }
            go.m_destroyed = true;
            go.m_live = false;
            s_gameObjects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb && mb.m_awoken)
            {
                if (mb.m_enabled && mb.m_gameObject.m_live)
                {
                    Send(mb, "OnDisable");
                }
                Send(mb, "OnDestroy");
                s_behavioursDirty = true;
            }
            c.m_destroyed = true;
            if (c is Collider col)
            {
                s_colliders.Remove(col);
            }
        }
    }
}
