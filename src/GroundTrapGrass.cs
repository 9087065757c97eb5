using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// Grass on the trap's cover and frame, toggled from <see cref="MainConfig.groundTrapGrass"/>.
/// </summary>
internal sealed class GroundTrapGrass : MonoBehaviour
{
    private GroundTrap m_trap;
    private ZNetView m_nview;
    private bool m_built;
    private readonly List<GameObject> m_grass = new List<GameObject>();

    private void Start()
    {
        m_trap = GetComponent<GroundTrap>();
        m_nview = GetComponent<ZNetView>();

        // Without a trap or a live network view, such as on the placement ghost, no grass is built
        // or subscribed to.
        if (!m_trap || !m_nview || !m_nview.IsValid())
        {
            enabled = false;
            return;
        }

        // Unsubscribed in OnDestroy, so a destroyed trap is never called from the setting.
        MainConfig.groundTrapGrass.SettingChanged += OnSettingChanged;

        Apply();
    }

    private void OnDestroy()
    {
        MainConfig.groundTrapGrass.SettingChanged -= OnSettingChanged;
    }

    private void OnSettingChanged(object sender, System.EventArgs e)
    {
        Apply();
    }

    private void Apply()
    {
        bool show = MainConfig.groundTrapGrass.Value;

        // Built on first need only; a failed build returns false and is tried again next time the
        // setting turns on.
        if (show && !m_built)
        {
            m_built = Build();
        }

        foreach (GameObject grass in m_grass)
        {
            if (grass)
            {
                grass.SetActive(show);
            }
        }
    }

    // The distance between two grass points on the cover:
    private const float GrassSpacing = 0.5f;

    /// <summary>
    /// Adds the grass of every clutter type that grows on the cover and frame, sampled over their
    /// square: on the cover at its top, under the cover so it hides with it; on the frame ring
    /// round it at the frame top, under the frame so it stays while the trap runs. Returns whether
    /// anything was built.
    /// </summary>
    private bool Build()
    {
        ClutterSystem clutter = ClutterSystem.instance;
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);

        // Without the clutter system or ground under the trap there is nothing to grow from.
        if (!clutter || !heightmap)
        {
            return false;
        }

        // The grass covers the frame too, where there is one:
        float half = m_trap.m_frameHalfSize > 0f ? m_trap.m_frameHalfSize : m_trap.m_halfSize;
        int steps = Mathf.Max(1, Mathf.CeilToInt(half * 2f / GrassSpacing));
        bool built = false;

        foreach (ClutterSystem.Clutter kind in clutter.m_clutter)
        {
            if (!kind.m_enabled || !kind.m_prefab)
            {
                continue;
            }

            List<Vector3> coverPoints = new List<Vector3>();
            List<Vector3> framePoints = new List<Vector3>();

            for (int z = 0; z <= steps; z++)
            {
                for (int x = 0; x <= steps; x++)
                {
                    float localX = -half + (x * 2f * half / steps);
                    float localZ = -half + (z * 2f * half / steps);
                    // Without a frame every point is on the cover.
                    bool onCover = !m_trap.m_frame
                        || (Mathf.Abs(localX) <= m_trap.m_halfSize && Mathf.Abs(localZ) <= m_trap.m_halfSize);
                    Vector3 point = transform.TransformPoint(new Vector3(localX,
                        onCover ? m_trap.m_coverTop : m_trap.m_frameTop, localZ));

                    if (Grows(clutter, kind, point, heightmap))
                    {
                        (onCover ? coverPoints : framePoints).Add(point);
                    }
                }
            }

            built |= Plant(clutter, kind, coverPoints, m_trap.m_cover.transform);
            built |= Plant(clutter, kind, framePoints, m_trap.m_frame);
        }

        return built;
    }

    /// <summary>
    /// Puts one clutter type's points into a renderer under the given part. Returns whether any
    /// were planted.
    /// </summary>
    private bool Plant(ClutterSystem clutter, ClutterSystem.Clutter kind, List<Vector3> points, Transform parent)
    {
        // A renderer is only made for a type that grows somewhere on the part.
        InstanceRenderer instances = points.Count > 0 ? AddRenderer(clutter, kind, parent) : null;

        if (!instances)
        {
            return false;
        }

        foreach (Vector3 point in points)
        {
            instances.AddInstance(point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }

        return true;
    }

    /// <summary>
    /// Whether one clutter type grows at the given point, by the same checks
    /// <see cref="ClutterSystem"/> makes.
    /// </summary>
    private static bool Grows(ClutterSystem clutter, ClutterSystem.Clutter kind, Vector3 point, Heightmap heightmap)
    {
        // Altitude counts from the water level, as the clutter limits do.
        float alt = point.y - clutter.m_waterLevel;

        if (alt < kind.m_minAlt || alt > kind.m_maxAlt)
        {
            return false;
        }

        if (kind.m_inForest)
        {
            float forest = WorldGenerator.GetForestFactor(point);

            if (forest < kind.m_forestTresholdMin || forest > kind.m_forestTresholdMax)
            {
                return false;
            }
        }

        if (kind.m_fractalScale > 0f)
        {
            float fractal = Utils.Fbm(
                (point * 0.01f * kind.m_fractalScale) + new Vector3(kind.m_fractalOffset, 0f, 0f), 3, 1.6f, 0.7f);

            if (fractal < kind.m_fractalTresholdMin || fractal > kind.m_fractalTresholdMax)
            {
                return false;
            }
        }

        // Equal limits mean the clutter ignores the vegetation mask, so it is not sampled.
        if (kind.m_minVegetation != kind.m_maxVegetation)
        {
            float vegetation = heightmap.GetVegetationMask(point);

            if (vegetation > kind.m_maxVegetation || vegetation < kind.m_minVegetation)
            {
                return false;
            }
        }

        return true;
    }

    private InstanceRenderer AddRenderer(ClutterSystem clutter, ClutterSystem.Clutter kind, Transform parent)
    {
        GameObject renderer = Instantiate(kind.m_prefab, transform.position, Quaternion.identity, parent);

        renderer.name = "cwf_grass_" + kind.m_name;

        InstanceRenderer instances = renderer.GetComponent<InstanceRenderer>();

        if (!instances)
        {
            Destroy(renderer);
            return null;
        }

        // The renderer may carry instances from its prefab, only the expected ones may be here:
        instances.Clear();

        // Not drawn farther than the clutter system's own near range:
        float near = clutter.m_distance - (clutter.m_grassPatchSize / 2f);

        if (instances.m_lodMaxDistance > near)
        {
            instances.m_lodMaxDistance = near;
        }

        m_grass.Add(renderer);

        return instances;
    }
}
