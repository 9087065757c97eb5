/*
 * Makes the cannon's wheels roll as its neck yaws. Setup puts a pivot at the centre of each wheel
 * mesh that is big enough to measure, and records for that wheel an axle along the neck's right
 * and a ratio of its sideways offset to its radius. Each LateUpdate takes the neck's yaw change
 * since the last frame and turns every wheel by that change times its ratio. The three lists are
 * indexed in step, and m_angles is sized from m_pivots in Awake, so the lists must be filled
 * before Awake runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

// Rolls each wheel in proportion to how far the gun has swung. Each wheel mesh is
// parented to an empty pivot at the middle of its mesh; the gun neck is what yaws.
internal sealed class CannonWheels : MonoBehaviour
{
    public List<Transform> m_pivots = new();
    public List<Vector3> m_axles = new();
    public List<float> m_ratios = new();
    public Transform? m_neck;

    /// <summary>
    /// Accumulated roll per wheel in degrees, kept in [0, 360).
    /// </summary>
    private float[] m_angles = System.Array.Empty<float>();
    private float m_lastYaw;

    private void Awake()
    {
        m_angles = new float[m_pivots.Count];
        if (m_neck)
        {
            m_lastYaw = m_neck.localEulerAngles.y;
        }
    }

    private void LateUpdate()
    {
        if (!m_neck)
        {
            return;
        }

        float yaw = m_neck.localEulerAngles.y;
        // DeltaAngle takes the shortest signed difference, so a yaw going from 359 to 1 gives +2,
        // not -358.
        float delta = Mathf.DeltaAngle(m_lastYaw, yaw);
        m_lastYaw = yaw;
        if (Mathf.Abs(delta) < 0.0001f)
        {
            return;
        }

        for (int i = 0; i < m_pivots.Count; ++i)
        {
            if (!m_pivots[i])
            {
                continue;
            }

            // For a wheel 0.6 right of the neck with radius 0.3, the ratio is -2, so a 5° yaw
            // rolls it by -10°.
            m_angles[i] = Mathf.Repeat(m_angles[i] + delta * m_ratios[i], 360f);
            // The rotation is set outright, not added, from the pivot's identity start.
            m_pivots[i].localRotation = Quaternion.AngleAxis(m_angles[i], m_axles[i]);
        }
    }

    public static void Setup(GameObject piece, Transform neck, List<Transform> wheels)
    {
        if (wheels.Count == 0)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no wheel meshes, its wheels will not roll.");
            return;
        }

        CannonWheels comp = piece.AddComponent<CannonWheels>();
        comp.m_neck = neck;
        foreach (Transform wheel in wheels)
        {
            Bounds bounds = OrganCannon.MeshBounds(neck, wheel);
            // The axle lies along x in neck space, so only the y and z extents measure the radius.
            float radius = Mathf.Max(bounds.extents.y, bounds.extents.z);
            if (radius < 0.01f)
            {
                continue; // A wheel mesh too small to measure is left as it is.
            }

            Transform pivot = new GameObject("_wheel_pivot").transform;
            pivot.SetParent(wheel.parent, false);
            pivot.localPosition = OrganCannon.MeshBounds(wheel.parent, wheel).center;
            pivot.localRotation = Quaternion.identity;
            pivot.localScale = Vector3.one;
            // Keeping the world pose leaves the wheel where it was while it becomes the pivot's
            // child.
            wheel.SetParent(pivot, true);

            comp.m_pivots.Add(pivot);
            comp.m_axles.Add(pivot.InverseTransformDirection(neck.right).normalized);
            // The neck sits at the wheels' average centre, so wheels on opposite sides of it get
            // ratios of opposite sign.
            comp.m_ratios.Add(-bounds.center.x / radius);
        }
    }
}
