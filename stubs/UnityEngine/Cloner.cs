// Stand-in for UnityEngine (engine stand-in): Instantiate, deep-cloning hierarchies and copying component fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original switch
            {
                GameObject go => go,
                Component c => c.gameObject,
                _ => null,
            };
            if (source == null)
            {
                var copy = (Object)Create(original.GetType());
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                }
            }
            Transform t = clone.transform;
            if (parent != null)
            {
                if (position.HasValue || !worldPositionStays)
                {
                    t.SetParentRaw(parent);
                }
                else
                {
                    t.m_localPosition = source.transform.position;
                    t.m_localRotation = source.transform.rotation;
                    t.m_localScale = source.transform.lossyScale;
                    t.SetParent(parent, true);
                }
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            World.UpdateLive(clone);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            Transform st = source.transform;
            var clone = new GameObject(source.name, (Transform)Create(st.GetType()));
            clone.m_activeSelf = source.m_activeSelf;
            clone.layer = source.layer;
            Transform ct = clone.transform;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            {
                cr.anchorMin = sr.anchorMin;
                cr.anchorMax = sr.anchorMax;
                cr.pivot = sr.pivot;
                cr.sizeDelta = sr.sizeDelta;
                cr.anchoredPosition = sr.anchoredPosition;
            }
            map[source] = clone;
            map[st] = ct;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                var copy = (Component)Create(c.GetType());
                clone.Attach(copy);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).m_enabled = b.m_enabled;
                }
                map[c] = copy;
            }
            foreach (Transform child in st.m_children)
            {
                if (!child.gameObject.m_destroyed)
                {
                    CloneTree(child.gameObject, map).transform.SetParentRaw(ct);
                }
            }
            return clone;
        }

        private static object Create(Type type)
        {
            return type.GetConstructor(Flags & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static List<FieldInfo> Fields(Type type)
        {
            if (!s_fields.TryGetValue(type, out List<FieldInfo> fields))
            {
                fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    // Every instance field declared on these types is taken, private and readonly
                    // ones included, with no SerializeField check. Unity's Instantiate copies only
                    // public or SerializeField fields that are not readonly, so there the other
                    // private state of a clone starts from its defaults.
                    foreach (FieldInfo f in t.GetFields(Flags))
                    {
                        if (!f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsLiteral)
                        {
                            fields.Add(f);
                        }
                    }
                }
                s_fields[type] = fields;
            }
            return fields;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                object value = f.GetValue(from);
                if (Copies(f.FieldType, value))
                {
                    f.SetValue(to, CopyValue(value, map));
                }
            }
        }

        // What the engine would serialize: values, strings, engine objects, serializable classes and
        // arrays or lists of those. Other fields keep what the new object's constructor gave them.
        private static bool Copies(Type declared, object value) => Serializable(value?.GetType() ?? declared, true);

        private static bool Serializable(Type type, bool container)
        {
            if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray)
            {
                return container && Serializable(type.GetElementType(), false);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return container && Serializable(type.GetGenericArguments()[0], false);
            }
            return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)
                && type.Assembly != typeof(object).Assembly && type.Namespace?.StartsWith("System") != true;
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                case string:
                    return value;
                case Object o:
                    return map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            Type type = value.GetType();
            if (type.IsValueType)
            {
                return value;
            }
            // A plain serializable object reached twice through the fields becomes one shared
            // copy, and cycles stop here. Unity's ordinary field serialization stores each
            // reference inline, so a clone there gets separate copies and no shared reference.
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }
                return copy;
            }
            // The copy is built from the value's runtime type, so a field declared as a base class
            // keeps its derived instance. Unity's plain field serialization would store only the
            // declared type.
            object nested = Create(type);
            map[value] = nested;
            CopyFields(value, nested, map);
            return nested;
        }
    }
}
