// Stand-in for the game's own types (game stand-in): localisation, utilities and material overrides.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Localization
{
    public static Localization instance;

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Each $word with a translation is replaced by it; other words stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            if (end > i + 1 && m_translations.TryGetValue(text.Substring(i + 1, end - i - 1), out string word))
            {
                result.Append(word);
            }
            else
            {
                result.Append(text, i, end - i);
            }
            i = end;
        }
        return result.ToString();
    }

    // As Localize, then $1..$n become the words, localised too.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int n = words.Length; n >= 1; n--)
        {
            result = result.Replace("$" + n, Localize(words[n - 1]));
        }
        return result;
    }
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    // A copy's name less the "(Clone)" the engine appends.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    // The first descendant with that name; the parent itself is not looked at.
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        List<Transform> open = new List<Transform>();
        foreach (Transform child in aParent)
        {
            open.Add(child);
        }
        while (open.Count > 0)
        {
            Transform t = open[0];
            open.RemoveAt(0);
            if (t.name == aName)
            {
                return t;
            }
            int at = searchType == IterativeSearchType.DepthFirst ? 0 : open.Count;
            foreach (Transform child in t)
            {
                open.Insert(at++, child);
            }
        }
        return null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;

    // Turns at up to maxDegreesDelta a step: it speeds up from the last step's turn by the
    // acceleration and slows down near the goal by the deacceleration, never below minDegreesDelta.
    public static Quaternion RotateTorwardsSmooth(Quaternion from, Quaternion to, Quaternion last, float maxDegreesDelta, float acceleration, float deacceleration, float minDegreesDelta)
    {
        // Measured on the facing, which keeps steps under Quaternion.Angle's 0.16 degree resolution.
        float lastStep = Vector3.Angle(last * Vector3.forward, from * Vector3.forward);
        float left = Quaternion.Angle(from, to);
        float step = Mathf.Min(maxDegreesDelta, lastStep + maxDegreesDelta * acceleration * Time.fixedDeltaTime);
        step = Mathf.Min(step, left * deacceleration * Time.fixedDeltaTime);
        return Quaternion.RotateTowards(from, to, Mathf.Max(step, minDegreesDelta));
    }

    // Fractal value noise over x and z, in 0..1.
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f;
        float amplitude = 1f;
        float total = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += ValueNoise(p.x, p.z) * amplitude;
            total += amplitude;
            p *= lacunarity;
            amplitude *= gain;
        }
        return total > 0f ? sum / total : 0f;
    }

    private static float ValueNoise(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x);
        int z0 = Mathf.FloorToInt(z);
        float tx = Mathf.SmoothStep(0f, 1f, x - x0);
        float tz = Mathf.SmoothStep(0f, 1f, z - z0);
        float a = Mathf.Lerp(Lattice(x0, z0), Lattice(x0 + 1, z0), tx);
        float b = Mathf.Lerp(Lattice(x0, z0 + 1), Lattice(x0 + 1, z0 + 1), tx);
        return Mathf.Lerp(a, b, tz);
    }

    private static float Lattice(int x, int z)
    {
        uint h = (uint)(x * 374761393 + z * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        return (h ^ (h >> 16)) / (float)uint.MaxValue;
    }
}

// Per-object material property overrides, kept by object and property id.
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    private void Awake()
    {
        instance = this;
    }

    public void SetValue(GameObject go, int nameID, Color value, bool force)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values = new Dictionary<int, Color>();
            m_values[go] = values;
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values.Remove(nameID);
        }
    }
}
