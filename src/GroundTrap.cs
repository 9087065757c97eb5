using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// The ground trap piece.
///
/// It digs a hole under its cover and hides the cover while its <see cref="TrapEnabler"/>
/// is running, so characters standing on it fall in.
/// </summary>
internal sealed class GroundTrap : MonoBehaviour, ITrapTargets
{
    public const string PrefabName = "mm_corewood_ground_trap";

    public float m_halfSize = 1.6f;
    public float m_digDepth = 0.9f;

    public GameObject m_cover;
    public float m_frameHalfSize;
    public Transform m_frame;
    public float m_coverTop;
    public float m_frameTop;

    private ZNetView m_nview;
    private TrapEnabler m_trap;
    private TerrainModifier m_modifier;
    private float m_digHalf;

    // So those names can change:
    private const string CoverName = "ground_trap_ground";
    private const string DigLevelName = "dig_level";
    private const string FrameName = "ground_trap_top";
    private const string HitAreaName = "HIT AREA";
    private const string EnabledName = "_enabled";

    private const float TerrainStep = 1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_trap = GetComponent<TrapEnabler>();

        if (m_nview && m_nview.IsValid())
        {
            Dig();
        }
    }

    public bool Springs(Character character)
    {
        if (MainConfig.groundTrapIgnoresPlayers.Value && character is Player)
        {
            return false;
        }

        Vector3 local = transform.InverseTransformPoint(character.transform.position);

        // The lower bound allows half a metre below the floor so a character that already fell in
        // still counts.
        return Mathf.Abs(local.x) <= m_halfSize
            && Mathf.Abs(local.z) <= m_halfSize
            && local.y >= -m_digDepth - SpringBelow
            && local.y <= SpringAbove;
    }

    private void OnDestroy()
    {
        // Only a trap that registered itself pokes the heightmaps again, so they are rebuilt
        // without its hole.
        if (s_digging.Remove(this))
        {
            PokeHeightmaps();
        }
    }

    // The smallest half size the hole is dug to:
    private const float SmallestDig = 0.5f;

    private const float SpringBelow = 0.5f;
    private const float SpringAbove = 2.5f;

    // The traps whose hole is dug into every heightmap that applies its modifiers near them:
    private static readonly List<GroundTrap> s_digging = new List<GroundTrap>();

    [HarmonyLib.HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
    private static class Heightmap_ApplyModifiers
    {
        private static void Postfix(Heightmap __instance)
        {
            // Runs after every patch rebuild, so a dug hole survives the game recomputing heights
            // from its own modifiers.
            foreach (GroundTrap trap in s_digging)
            {
                // A destroyed trap or a disabled modifier leaves the heights as the game computed
                // them.
                if (trap && trap.m_modifier && trap.m_modifier.enabled
                    && __instance.IsPointInside(trap.transform.position, trap.DigReach))
                {
                    trap.DigInto(__instance);
                }
            }
        }
    }

    /// <summary>
    /// How far the hole reaches from the trap's centre: the corner of the (rotatable) dig
    /// plus a vertex of spare for the heightmap to round out to.
    /// </summary>
    private float DigReach => m_digHalf * 1.415f + TerrainStep;

    /// <summary>
    /// Pokes the patches the hole is in, so they are rebuilt with it, or without it once
    /// the trap is gone.
    /// </summary>
    private void PokeHeightmaps()
    {
        // Poked rather than edited directly, so the next ApplyModifiers pass redoes the dig
        // through the patch.
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
        {
            if (heightmap && heightmap.IsPointInside(transform.position, DigReach))
            {
                heightmap.Poke(2, false);
            }
        }
    }

    /// <summary>
    /// Hides the cover while the trap is running and shows it again once it stops.
    /// </summary>
    private void Update()
    {
        if (!m_cover || !m_trap || !m_nview || !m_nview.IsValid())
        {
            return;
        }

        // The cover shows while the trap is idle and hides while it runs, so anyone standing on it
        // drops into the hole.
        bool open = !m_trap.IsRunning;

        if (m_cover.activeSelf != open)
        {
            m_cover.SetActive(open);
        }
    }

    private void Dig()
    {
        // The hole is dug one terrain step inside the frame, or the cover if there is none:
        float coverHalf = m_frameHalfSize > 0f ? m_frameHalfSize : m_halfSize;
        // The hole never shrinks below half a metre; a 1.6 half size with no frame gives a 0.6 dig
        // half.
        m_digHalf = Mathf.Max(SmallestDig, coverHalf - TerrainStep);

        // Registered before the modifier, so the patch re-dig also catches the heightmaps
        // the modifier pokes right away.
        s_digging.Add(this);

        // The modifier only paints dirt and does not level or smooth; the depth comes from
        // DigInto.
        m_modifier = gameObject.AddComponent<TerrainModifier>();

        m_modifier.m_useTerrainCompiler = false;
        m_modifier.m_playerModifiction = false;
        m_modifier.m_level = false;
        m_modifier.m_smooth = false;
        m_modifier.m_paintCleared = true;
        m_modifier.m_paintType = TerrainModifier.PaintType.Dirt;
        m_modifier.m_paintRadius = m_halfSize;
        m_modifier.m_paintStrength = 1f;

        m_modifier.PokeHeightmaps(false);

        // And the patches around it, so the hole also shows where the modifier does not reach:
        PokeHeightmaps();
    }

    private void DigInto(Heightmap heightmap)
    {
        Transform patch = heightmap.transform;
        float scale = heightmap.m_scale;
        // A patch has one more vertex per row than cells, so a width of 64 gives 65 vertices and
        // index z * 65 + x.
        int width = heightmap.m_width + 1;
        int half = heightmap.m_width / 2;
        // The floor is relative to the patch, because the heights array is stored relative to its
        // origin.
        float floor = transform.position.y - m_digDepth - patch.position.y;

        heightmap.WorldToVertex(transform.position, out int cx, out int cz);

        // The 1.415 factor covers the corner of a rotated square; one extra vertex guards against
        // rounding.
        int range = Mathf.CeilToInt(m_digHalf * 1.415f / scale) + 1;

        // Clamped to the patch, so a hole that crosses a patch edge is dug piece by piece by each
        // patch.
        for (int z = Mathf.Max(0, cz - range); z <= Mathf.Min(width - 1, cz + range); z++)
        {
            for (int x = Mathf.Max(0, cx - range); x <= Mathf.Min(width - 1, cx + range); x++)
            {
                Vector3 world = patch.position + new Vector3((x - half) * scale, 0f, (z - half) * scale);

                // InverseTransformPoint already accounts for the trap's rotation, the cover
                // does not have to be axis aligned.
                Vector3 local = transform.InverseTransformPoint(world);

                if (Mathf.Abs(local.x) > m_digHalf || Mathf.Abs(local.z) > m_digHalf)
                {
                    continue;
                }

                int i = z * width + x;

                // Heights are only lowered, never raised, so terrain already below the floor stays
                // as it is.
                if (heightmap.m_heights[i] > floor)
                {
                    heightmap.m_heights[i] = floor;
                }
            }
        }
    }

    /// <summary>
    /// Adds the ground trap to its piece and sets it up from the piece's named parts.
    /// </summary>
    public static void Setup(GameObject piece)
    {
        Transform root = piece.transform;

        // Without a cover there is nothing to open and no size to dig to, so no component is
        // added.
        Transform cover = Find(root, CoverName);

        if (!cover)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{CoverName}', " +
                                     $"it will not open or dig.");
            return;
        }

        GroundTrap instance = piece.AddComponent<GroundTrap>();

        instance.m_cover = cover.gameObject;

        Bounds bounds = OrganCannon.MeshBounds(root, cover);

        // The larger horizontal extent keeps the square covering a cover that is not square.
        instance.m_halfSize = Mathf.Max(bounds.extents.x, bounds.extents.z);
        instance.m_coverTop = bounds.max.y;

        // The frame around the cover, if it has a mesh:
        Transform frame = Find(root, FrameName);

        if (frame && frame.GetComponent<MeshFilter>())
        {
            Bounds frameBounds = OrganCannon.MeshBounds(root, frame);

            instance.m_frame = frame;
            instance.m_frameHalfSize = Mathf.Max(frameBounds.extents.x, frameBounds.extents.z);
            instance.m_frameTop = frameBounds.max.y;
        }

        piece.AddComponent<GroundTrapGrass>();

        Transform digLevel = Find(root, DigLevelName);

        if (digLevel)
        {
            // The marker's depth below the root becomes the dig depth, and the marker is hidden so
            // it is never drawn.
            instance.m_digDepth = -root.InverseTransformPoint(digLevel.position).y;
            digLevel.gameObject.SetActive(false);
        }
        else
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{DigLevelName}', " +
                                     $"it digs {instance.m_digDepth}m down.");
        }

        // The hit area goes under an '_enabled' object of its own, so the trap turns it on and off:
        Transform hitArea = Find(root, HitAreaName);

        // Done only when the piece has no _enabled object yet, so a prefab that already wraps its
        // hit area keeps its own.
        if (hitArea && !TrapEnabler.FindEnabledObject(root))
        {
            GameObject enabledObject = new GameObject(EnabledName);
            enabledObject.transform.SetParent(hitArea.parent, false);
            enabledObject.SetActive(false);
            // The wrapper starts inactive, so the hit area only deals damage while the trap is
            // running.
            hitArea.SetParent(enabledObject.transform, true);
        }
    }

    private static Transform Find(Transform root, string name)
    {
        // Includes inactive children, and the first match wins where a name repeats.
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == name)
            {
                return child;
            }
        }

        return null;
    }
}
