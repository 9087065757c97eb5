// Stand-in for UnityEngine (engine stand-in): AssetBundle, reading the plain text bundle format below.
//
// Text bundle format (one line each; blank lines and lines starting with '#' are skipped):
//   asset NAME                      starts an asset: a root GameObject named NAME (a prefab)
//     PATH                          ensures the child object at PATH ('/'-separated from the root; '.' is the root)
//     PATH : Type k=v k=v ...       adds component Type to that object and sets fields or properties by name;
//                                   for Type Transform or GameObject it sets values on the existing one
// Type is a Component type's simple name from any loaded assembly. Values follow the member's type:
//   string (a token, or "double quoted"); int, float, bool; enum by name; LayerMask by layer names (a,b);
//   Vector2/3/4 and Color as x,y[,z[,w]]; Quaternion as euler x,y,z; GameObject/Transform/Component as
//   @PATH (this asset) or asset:NAME[/PATH] (another asset of the bundle), a Component being the one of that
//   type on the object; Mesh as box:x,y,z (a readable box of that size centred on the origin); other engine
//   objects (AudioClip, Sprite, Material, Texture...) as a name (a blank object, one per type and name);
//   arrays and List<T> as [v1|v2|v3]; a nested class or struct as {field=v;field=v}; null as null.
// GameObject keys: active=false, layer=NAME. Transform keys: localPosition, localEulerAngles, localScale.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly List<GameObject> m_assets = new List<GameObject>();
        private readonly Dictionary<(Type, string), Object> m_blanks = new Dictionary<(Type, string), Object>();
        private Dictionary<string, Type> m_types;
        private int m_line;

        /// <summary>
        /// Unity's own LoadFromStream returns null when the stream is not a valid bundle, but any
        /// line this parser cannot read ends in an InvalidDataException naming the line, so a bad
        /// bundle throws instead of giving null.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var bundle = new AssetBundle { name = "bundle" };
            bundle.Parse(reader.ReadToEnd());
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        /// <summary>
        /// Unity also finds a bundled asset by its full project path; here only the root object's
        /// name is compared, ignoring case, so a path such as one under "Assets/" finds nothing and
        /// gives null.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            GameObject go = m_assets.Find(a => !a.m_destroyed && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
            if (go == null)
            {
                return null;
            }
            return type.IsAssignableFrom(typeof(GameObject)) ? go : go.GetComponent(type);
        }

        public T[] LoadAllAssets<T>() where T : Object =>
            m_assets.Where(a => !a.m_destroyed).Select(a => LoadAsset(a.name, typeof(T)) as T).Where(a => a != null).ToArray();

        private void Parse(string text)
        {
            m_types = new Dictionary<string, Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type t in types.Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    if (!m_types.ContainsKey(t.Name) || t.Namespace == null)
                    {
                        m_types[t.Name] = t;
                    }
                }
            }
            var pending = new List<(int Line, GameObject Root, object Target, List<string> Pairs)>();
            GameObject root = null;
            string[] lines = text.Replace("\r", "").Split('\n');
            for (m_line = 1; m_line <= lines.Length; m_line++)
            {
                string line = lines[m_line - 1];
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                {
                    continue;
                }
                if (!char.IsWhiteSpace(line[0]))
                {
                    List<string> head = Tokens(trimmed, ' ');
                    if (head.Count != 2 || head[0] != "asset")
                    {
                        throw Error("expected 'asset NAME'");
                    }
                    root = new GameObject(Unquote(head[1]));
                    MarkAsPrefab(root);
                    m_assets.Add(root);
                    continue;
                }
                if (root == null)
                {
                    throw Error("a path before any 'asset' line");
                }
                int colon = trimmed.IndexOf(" : ", StringComparison.Ordinal);
                GameObject go = Ensure(root, colon < 0 ? trimmed : trimmed.Substring(0, colon).Trim());
                if (colon < 0)
                {
                    continue;
                }
                List<string> parts = Tokens(trimmed.Substring(colon + 3).Trim(), ' ');
                string typeName = parts[0];
                object target = typeName switch
                {
                    "GameObject" => go,
                    "Transform" => go.transform,
                    _ => m_types.TryGetValue(typeName, out Type type) ? go.AddComponent(type) : throw Error($"unknown component type '{typeName}'"),
                };
                pending.Add((m_line, root, target, parts.Skip(1).ToList()));
            }
            foreach (var p in pending)
            {
                m_line = p.Line;
                foreach (string pair in p.Pairs)
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0)
                    {
                        throw Error($"expected key=value, got '{pair}'");
                    }
                    SetMember(p.Target, pair.Substring(0, eq), pair.Substring(eq + 1), p.Root);
                }
            }
        }

        private static GameObject Ensure(GameObject root, string path)
        {
            Transform t = root.transform;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0 || part == ".")
                {
                    continue;
                }
                Transform child = t.Find(part);
                if (child == null)
                {
                    child = new GameObject(part).transform;
                    child.SetParent(t, false);
                }
                t = child;
            }
            return t.gameObject;
        }

        private void SetMember(object target, string key, string value, GameObject root)
        {
            if (target is GameObject go && key == "active")
            {
                go.SetActive(bool.Parse(value));
                return;
            }
            if (target is GameObject g && key == "layer")
            {
                g.layer = int.TryParse(value, out int n) ? n : LayerMask.NameToLayer(value);
                return;
            }
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(key, Members | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, Convert(value, field.FieldType, root));
                    return;
                }
                PropertyInfo prop = t.GetProperty(key, Members | BindingFlags.DeclaredOnly);
                if (prop != null && prop.GetSetMethod(true) != null)
                {
                    prop.SetValue(target, Convert(value, prop.PropertyType, root));
                    return;
                }
            }
            throw Error($"{target.GetType().Name} has no settable member '{key}'");
        }

        private object Convert(string s, Type type, GameObject root)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            if (s == "null" && !type.IsValueType)
            {
                return null;
            }
            if (type == typeof(string))
            {
                return Unquote(s);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, s.Replace('|', ','), true);
            }
            if (type == typeof(LayerMask))
            {
                return (LayerMask)(int.TryParse(s, out int mask) ? mask : LayerMask.GetMask(s.Split(',')));
            }
            if (type.IsPrimitive)
            {
                return System.Convert.ChangeType(s, type, c);
            }
            if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Color) || type == typeof(Quaternion))
            {
                float[] f = s.Split(',').Select(x => float.Parse(x, c)).ToArray();
                float At(int i, float d) => i < f.Length ? f[i] : d;
                if (type == typeof(Vector2))
                {
                    return new Vector2(At(0, 0f), At(1, 0f));
                }
                if (type == typeof(Vector3))
                {
                    return new Vector3(At(0, 0f), At(1, 0f), At(2, 0f));
                }
                if (type == typeof(Vector4))
                {
                    return new Vector4(At(0, 0f), At(1, 0f), At(2, 0f), At(3, 0f));
                }
                return type == typeof(Color) ? new Color(At(0, 0f), At(1, 0f), At(2, 0f), At(3, 1f)) : Quaternion.Euler(At(0, 0f), At(1, 0f), At(2, 0f));
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (!s.StartsWith("[") || !s.EndsWith("]"))
                {
                    throw Error($"expected [v1|v2] for {type.Name}");
                }
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                List<string> items = s.Length > 2 ? Tokens(s.Substring(1, s.Length - 2), '|') : new List<string>();
                IList list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                {
                    object item = Convert(items[i].Trim(), element, root);
                    if (type.IsArray)
                    {
                        list[i] = item;
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
                return list;
            }
            if (s.StartsWith("{") && s.EndsWith("}"))
            {
                object nested = type.IsValueType || type.GetConstructor(Members, null, Type.EmptyTypes, null) == null
                    ? System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type)
                    : Activator.CreateInstance(type, true);
                foreach (string pair in Tokens(s.Substring(1, s.Length - 2), ';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0)
                    {
                        throw Error($"expected field=value, got '{pair}'");
                    }
                    SetMember(nested, pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim(), root);
                }
                return nested;
            }
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject go = Reference(s, root);
                if (type == typeof(GameObject))
                {
                    return go;
                }
                return go.GetComponent(type) ?? throw Error($"{go.name} has no {type.Name}");
            }
            if (type == typeof(Mesh))
            {
                return s.StartsWith("box:") ? BoxMesh(s.Substring(4)) : Blank(type, Unquote(s));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return Blank(type, Unquote(s));
            }
            throw Error($"cannot read '{s}' as {type.Name}");
        }

        private GameObject Reference(string s, GameObject root)
        {
            if (s.StartsWith("@"))
            {
                return Find(root, s.Substring(1), s);
            }
            if (s.StartsWith("asset:"))
            {
                string rest = s.Substring(6);
                int slash = rest.IndexOf('/');
                string assetName = slash < 0 ? rest : rest.Substring(0, slash);
                GameObject other = m_assets.Find(a => a.name == assetName) ?? throw Error($"no asset '{assetName}'");
                return slash < 0 ? other : Find(other, rest.Substring(slash + 1), s);
            }
            throw Error($"expected @PATH or asset:NAME, got '{s}'");
        }

        private GameObject Find(GameObject root, string path, string s)
        {
            Transform t = path == "." || path.Length == 0 ? root.transform : root.transform.Find(path);
            return t != null ? t.gameObject : throw Error($"no object at '{s}'");
        }

        private Object Blank(Type type, string name)
        {
            if (!m_blanks.TryGetValue((type, name), out Object blank))
            {
                if (type == typeof(Material))
                {
                    blank = new Material(Shader.Find("Standard"));
                }
                else if (type == typeof(Texture2D) || type == typeof(Texture))
                {
                    blank = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                }
                else if (type == typeof(Sprite))
                {
                    blank = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
                }
                else
                {
                    blank = (Object)Activator.CreateInstance(type, true);
                }
                blank.name = name;
                m_blanks[(type, name)] = blank;
            }
            return blank;
        }

        private Mesh BoxMesh(string size)
        {
            var s = (Vector3)Convert(size, typeof(Vector3), null) * 0.5f;
            var mesh = new Mesh { name = "box" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                v[i] = new Vector3((i & 1) == 0 ? -s.x : s.x, (i & 2) == 0 ? -s.y : s.y, (i & 4) == 0 ? -s.z : s.z);
            }
            mesh.vertices = v;
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
            };
            mesh.RecalculateNormals();
            return mesh;
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // Splits on the separator outside quotes, [ ] and { }.
        private static List<string> Tokens(string s, char separator)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (char ch in s)
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (ch == '[' || ch == '{'))
                {
                    depth++;
                }
                else if (!quoted && (ch == ']' || ch == '}'))
                {
                    depth--;
                }
                if (ch == separator && !quoted && depth == 0)
                {
                    if (current.ToString().Trim().Length > 0)
                    {
                        tokens.Add(current.ToString().Trim());
                    }
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
            if (current.ToString().Trim().Length > 0)
            {
                tokens.Add(current.ToString().Trim());
            }
            return tokens;
        }

        private InvalidDataException Error(string message) => new InvalidDataException($"text bundle, line {m_line}: {message}");
    }
}
