using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

/// <summary>
/// The doorway trap's spike bars spinning and closing while it runs. Setup parents each bar
/// under an empty pivot at the center of its mesh; while running they spin up on their pivots
/// and then close together across the doorway, and when it stops they spin down and open again.
/// </summary>
internal sealed class EntranceTrap : MonoBehaviour
{
	public const string PrefabName = "mm_corewood_fortified_entrance_trap";
	private const string PivotName = "_spikes_pivot";
	private static readonly string[] SpikeNames = { "fortified_trap_doorway_spikes_01", "fortified_trap_doorway_spikes_02" };
	private const float SpinSpeed = 540f;				// degrees per second at full speed
	private const float SpinUpTime = 0.6f;				// seconds to get to full speed when starting
	private const float SpinDownTime = 1f;				// seconds, from full speed to stopped
	private const float CloseTime = 1.2f;				// seconds, start to closed together
	private const float OpenTime = 1.5f;				// seconds, closed together to opened
	private const float Gap = 0.05f;					// meters, left between the bars when closed

	public List<Transform> m_pivots = new();
	public List<Vector3> m_openPositions = new();
	public List<Vector3> m_closedPositions = new();

	private ZNetView m_nview;
	private TrapEnabler m_trap;
	private float m_spin;
	private float m_closed;
	private float m_angle;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_trap = GetComponent<TrapEnabler>();
	}

	private void Update()
	{
		if (!m_trap || !m_nview || !m_nview.IsValid())
		{
			return;
		}
		float delta = Time.deltaTime;
		if (m_trap.IsRunning)
		{
			// Closing starts only once the spin is at full speed.
			m_spin = Mathf.MoveTowards(m_spin, 1f, delta / SpinUpTime);
			if (m_spin >= 1f)
			{
				m_closed = Mathf.MoveTowards(m_closed, 1f, delta / CloseTime);
			}
		}
		else if (m_spin > 0f || m_closed > 0f)
		{
			m_spin = Mathf.MoveTowards(m_spin, 0f, delta / SpinDownTime);
			m_closed = Mathf.MoveTowards(m_closed, 0f, delta / OpenTime);
		}
		else
		{
			return;
		}
		// Wrapping keeps the angle from growing without bound during long runs.
		m_angle = Mathf.Repeat(m_angle + SpinSpeed * m_spin * delta, 360f);
		// eased, slowest at the start and end of the movement
		float shown = Mathf.SmoothStep(0f, 1f, m_closed);
		for (int i = 0; i < m_pivots.Count; ++i)
		{
			if (m_pivots[i])
			{
				// Odd bars spin the opposite way to even ones.
				float angle = i % 2 == 0 ? m_angle : -m_angle;
				m_pivots[i].localPosition = Vector3.Lerp(m_openPositions[i], m_closedPositions[i], shown);
				m_pivots[i].localRotation = Quaternion.AngleAxis(angle, Vector3.up);
			}
		}
	}

	public static void Setup(GameObject piece)
	{
		List<Transform> spikes = new();
		// Both bars are needed; if either is missing the component is not added and nothing moves.
		foreach (string spikeName in SpikeNames)
		{
			Transform spike = FindChild(piece.transform, spikeName);
			if (!spike || !spike.GetComponent<MeshFilter>())
			{
				Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{spikeName}' mesh, its spikes will not move.");
				return;
			}
			spikes.Add(spike);
		}
		EntranceTrap trap = piece.AddComponent<EntranceTrap>();
		List<Bounds> bounds = new();
		foreach (Transform spike in spikes)
		{
			Transform parent = spike.parent;
			Bounds mesh = OrganCannon.MeshBounds(parent, spike);
			// parented under a pivot at the middle of the bar, so it spins around itself
			Transform pivot = new GameObject(PivotName).transform;
			pivot.SetParent(parent, false);
			pivot.localPosition = mesh.center;
			pivot.localRotation = Quaternion.identity;
			pivot.localScale = Vector3.one;
			// Keeping world position leaves the bar where it was while its parent changes to the
			// pivot.
			spike.SetParent(pivot, true);
			bounds.Add(mesh);
			trap.m_pivots.Add(pivot);
			trap.m_openPositions.Add(pivot.localPosition);
		}
		// each pivot moves toward the other by half the free space between the bars, less the gap
		for (int i = 0; i < spikes.Count; ++i)
		{
			// Indexes 1 - i, so this pairs exactly two bars.
			Vector3 between = bounds[1 - i].center - bounds[i].center;
			between.y = 0f;
			float centersDistance = between.magnitude;
			float reach = Radius(bounds[0]) + Radius(bounds[1]);
			// With centers 1 m apart, radii 0.2 m each and a 0.05 m gap, each moves 0.275 m,
			// leaving 0.05 m between them; overlapping bars never move.
			float travel = Mathf.Max(0f, (centersDistance - reach - Gap) / 2f);
			Vector3 direction = centersDistance > 0f ? between / centersDistance : Vector3.zero;
			trap.m_closedPositions.Add(trap.m_openPositions[i] + direction * travel);
		}
	}

	private static float Radius(Bounds bounds)
	{
		// The larger horizontal extent is taken as the bar's reach toward the other.
		return Mathf.Max(bounds.extents.x, bounds.extents.z);
	}

	private static Transform FindChild(Transform root, string name)
	{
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
