// Stand-in for the game's own types (game stand-in): zones, flat heightmap ground, terrain modifiers and grass.
using System;
using System.Collections.Generic;
using UnityEngine;

// The world is flat ground at height 0, one heightmap patch per zone within m_activeArea of the
// origin, with the water far below it.
public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex
    {
        public int Sector;
    }

    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = -100f;
    public int m_activeArea = 2;
    private readonly Dictionary<Vector2i, Heightmap> m_zones = new Dictionary<Vector2i, Heightmap>();

    private void Awake()
    {
        instance = this;
        for (int z = -m_activeArea; z <= m_activeArea; z++)
        {
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                SpawnZone(new Vector2i(x, z));
            }
        }
    }

    private void SpawnZone(Vector2i zone)
    {
        GameObject ground = new GameObject("Terrain " + zone);
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.SetParent(transform, false);
        ground.transform.position = GetZonePos(zone);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(ZoneSize, 1f, ZoneSize);
        m_zones[zone] = ground.AddComponent<Heightmap>();
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public static SectorIndex SectorToIndex(Vector2i zone) => new SectorIndex { Sector = ZDOMan.SectorToIndex(zone) };

    public bool IsZoneLoaded(Vector3 point) => m_zones.ContainsKey(GetZone(point));

    // The ground's height; off the ground, the flat level it would have.
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float height) ? height : 0f;

    // The top of whatever solid (ground or built) lies below p + heightMargin.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        Vector3 top = p + Vector3.up * heightMargin;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, 2000f, mask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = GetGroundHeight(p);
        return false;
    }
}

// A square ground patch of m_width cells of m_scale metres centred on its position; m_heights
// holds (m_width + 1)^2 vertex heights relative to it, row by row along z.
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public float m_vegetation = 1f;
    public List<float> m_heights = new List<float>();
    public Action m_clearConnectedWearNTearCache;
    private bool m_dirty;

    private void Awake()
    {
        s_heightmaps.Add(this);
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    private void Update()
    {
        if (m_dirty)
        {
            m_dirty = false;
            Regenerate();
        }
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = FindHeightmap(worldPos);
        height = heightmap ? heightmap.GetWorldHeight(worldPos) : 0f;
        return heightmap;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale / 2f + radius;
        Vector3 local = point - transform.position;
        return Mathf.Abs(local.x) <= half && Mathf.Abs(local.z) <= half;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = (worldPos - transform.position) / m_scale;
        x = Mathf.RoundToInt(local.x) + m_width / 2;
        y = Mathf.RoundToInt(local.z) + m_width / 2;
    }

    private float GetWorldHeight(Vector3 worldPos)
    {
        Vector3 local = (worldPos - transform.position) / m_scale;
        float fx = Mathf.Clamp(local.x + m_width / 2f, 0f, m_width);
        float fz = Mathf.Clamp(local.z + m_width / 2f, 0f, m_width);
        int x = Mathf.Min(m_width - 1, Mathf.FloorToInt(fx));
        int z = Mathf.Min(m_width - 1, Mathf.FloorToInt(fz));
        float tx = fx - x;
        float tz = fz - z;
        int row = m_width + 1;
        float a = Mathf.Lerp(m_heights[z * row + x], m_heights[z * row + x + 1], tx);
        float b = Mathf.Lerp(m_heights[(z + 1) * row + x], m_heights[(z + 1) * row + x + 1], tx);
        return transform.position.y + Mathf.Lerp(a, b, tz);
    }

    public float GetVegetationMask(Vector3 worldPos) => m_vegetation;

    // Asks for a rebuild of the heights: at once, or on the next update when delayed.
    public void Poke(int delayed, bool paintOnly)
    {
        if (delayed > 0)
        {
            m_dirty = true;
        }
        else
        {
            Regenerate();
        }
    }

    private void Regenerate()
    {
        m_heights.Clear();
        for (int i = 0; i < (m_width + 1) * (m_width + 1); i++)
        {
            m_heights.Add(0f);
        }
        ApplyModifiers();
        m_clearConnectedWearNTearCache?.Invoke();
    }

    // Applies the terrain modifiers over the patch. The stand-in keeps no paint, and the
    // add-on's modifiers only paint, so the heights stay flat here.
    public void ApplyModifiers()
    {
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
    }

    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_level;
    public bool m_smooth;
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;

    private void OnDestroy() => PokeHeightmaps(true);

    public void PokeHeightmaps(bool forcedDelete)
    {
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
        {
            if (heightmap.IsPointInside(transform.position, m_paintRadius))
            {
                heightmap.Poke(forcedDelete ? 0 : 1, !m_level);
            }
        }
    }
}

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public float m_minAlt;
        public float m_maxAlt = 1000f;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
        public float m_minVegetation;
        public float m_maxVegetation;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_waterLevel = -100f;
    public float m_distance = 40f;
    public float m_grassPatchSize = 8f;

    private void Awake()
    {
        instance = this;
    }
}

public static class WorldGenerator
{
    // How wooded the land is at a point, 0 to 1, from slow fractal noise.
    public static float GetForestFactor(Vector3 pos) => Utils.Fbm(pos * 0.01f, 3, 1.6f, 0.7f);
}

// Draws many copies of its mesh; the stand-in keeps the list of placed copies.
public class InstanceRenderer : MonoBehaviour
{
    public float m_lodMaxDistance = 30f;
    public readonly List<(Vector3 Position, Quaternion Rotation)> m_instances = new List<(Vector3, Quaternion)>();

    public void AddInstance(Vector3 pos, Quaternion rot) => m_instances.Add((pos, rot));
    public void Clear() => m_instances.Clear();
}
