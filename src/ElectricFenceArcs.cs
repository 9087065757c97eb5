using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CorewoodFortified;

/// <summary>
/// The Corewood Fence's "laser_beam" meshes drawn as electrical arcs: several bolts wander across
/// each beam and are redrawn many times per second, while every bolt now and then blinks away,
/// like flickering electricity. Only while the fence is live.
/// </summary>
internal sealed class ElectricFenceArcs : MonoBehaviour
{
	private const string BeamsName = "laser_beam";
	private const int BoltsPerBeam = 2;
	private const int Subdivisions = 5;
	private const float Jaggedness = 0.05f;		// bolt wander, as a fraction of its length
	private const float JaggedFalloff = 0.55f;	// each subdivision shrinks the wander by this much
	private const float RedrawInterval = 0.05f;
	private const float FlickerChance = 0.2f;	// the chance one redraw is missed, blinking the bolt
	private const float GlowWidth = 0.1f;
	private const float CoreWidth = 0.018f;
	private const float ClusterTolerance = 0.1f;	// crosswise, as a fraction of the beam length
	private static readonly Color GlowColor = new Color(0.15f, 1f, 0.25f, 0.55f);
	private static readonly Color CoreColor = new Color(0.8f, 1f, 0.8f, 1f);
	private static readonly string[] ShaderNames = {
		"Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Sprites/Default" };
	private static Material s_material;

	private sealed class Bolt
	{
		public LineRenderer m_glow;
		public LineRenderer m_core;
		public Vector3 m_start;
		public Vector3 m_end;
		public Vector3 m_side;
		public Vector3 m_up;
		public float m_length;
	}

	private List<Bolt> m_bolts;
	private Vector3[] m_points;
	private GameObject m_hitArea;
	private float m_nextRedraw;
	private bool m_shown;

	private void Start()
	{
		ZNetView nview = GetComponent<ZNetView>();
		List<MeshFilter> meshes = FindBeamMeshes(transform);
		if (meshes.Count == 0 || !nview || !nview.IsValid())
		{
			enabled = false;
			return;
		}
		Aoe aoe = GetComponentInChildren<Aoe>(true);
		m_hitArea = aoe ? aoe.gameObject : null;
		Material material = GetMaterial();
		// Midpoint subdivision needs a power-of-two segment count: 5 subdivisions give 32
		// segments, so 33 points, the ends included.
		m_points = new Vector3[(1 << Subdivisions) + 1];
		m_bolts = new List<Bolt>();
		List<(Vector3, Vector3)> beams = new List<(Vector3, Vector3)>();
		foreach (MeshFilter meshFilter in meshes)
		{
			beams.AddRange(FindBeams(meshFilter.sharedMesh, transform.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix));
		}
		foreach ((Vector3 start, Vector3 end) in beams)
		{
			Vector3 length = end - start;
			Vector3 normalized = length.normalized;
			// Crossing with up fails when the beam itself is near vertical, so such beams cross
			// with forward instead; either way the side axis is perpendicular to the beam.
			Vector3 side = Vector3.Cross(normalized,
				Mathf.Abs(normalized.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
			// Every bolt on a beam shares its endpoints and axes, and only the random wander tells
			// them apart.
			for (int i = 0; i < BoltsPerBeam; ++i)
			{
				m_bolts.Add(new Bolt
				{
					m_glow = CreateLine("electric_glow", material, GlowWidth, GlowColor),
					m_core = CreateLine("electric_core", material, CoreWidth, CoreColor),
					m_start = start,
					m_end = end,
					m_side = side,
					m_up = Vector3.Cross(side, normalized),
					m_length = Vector3.Distance(start, end)
				});
			}
		}
		// Lines start hidden so the first Update compares against a known state and shows them
		// only once the hit area is active.
		Show(false);
	}

	private void Update()
	{
		// The arcs follow the Aoe child being active, so they show only while the fence is live;
		// with no Aoe they always show.
		bool visible = !m_hitArea || m_hitArea.activeInHierarchy;
		if (visible != m_shown)
		{
			Show(visible);
		}
		// Redraws are throttled to about 20 a second regardless of frame rate.
		if (!visible || Time.time < m_nextRedraw)
		{
			return;
		}
		m_nextRedraw = Time.time + RedrawInterval;
		foreach (Bolt bolt in m_bolts)
		{
			// the bolt blinks away for this redraw, like flickering electricity
			bool lit = Random.value >= FlickerChance;
			bolt.m_glow.enabled = lit;
			bolt.m_core.enabled = lit;
			if (lit)
			{
				Redraw(bolt);
			}
		}
	}

	private void Show(bool show)
	{
		m_shown = show;
		foreach (Bolt bolt in m_bolts)
		{
			bolt.m_glow.enabled = show;
			bolt.m_core.enabled = show;
		}
	}

	/// <summary>
	/// Midpoint displacement: each subdivision pushes the points perpendicular to the bolt,
	/// the displacement shrinking as it gets smaller.
	/// </summary>
	private void Redraw(Bolt bolt)
	{
		// Step starts as the whole span, 32, and halves each pass (32, 16, 8, 4, 2), filling the
		// midpoint of every span of that size.
		int step = m_points.Length - 1;
		m_points[0] = bolt.m_start;
		m_points[step] = bolt.m_end;
		// A 2 m bolt starts with 0.1 m of wander, then 0.055 m, 0.030 m and so on as the falloff
		// applies each pass.
		float jaggedness = bolt.m_length * Jaggedness;
		while (step > 1)
		{
			int half = step / 2;
			// Both ends of each span are already set by an earlier pass or the initial endpoints,
			// so the midpoint is always computed from placed points.
			for (int i = 0; i < m_points.Length - 1; i += step)
			{
				Vector2 wander = Random.insideUnitCircle * jaggedness;
				m_points[i + half] = (m_points[i] + m_points[i + step]) * 0.5f +
					bolt.m_side * wander.x + bolt.m_up * wander.y;
			}
			step = half;
			jaggedness *= JaggedFalloff;
		}
		// Both lines take the same points, so the thin core always sits inside its glow.
		bolt.m_glow.SetPositions(m_points);
		bolt.m_core.SetPositions(m_points);
	}

	private LineRenderer CreateLine(string name, Material material, float width, Color color)
	{
		GameObject line = new GameObject(name);
		line.transform.SetParent(transform, false);
		LineRenderer renderer = line.AddComponent<LineRenderer>();
		// Local space keeps the bolts attached to the piece when it moves or rotates.
		renderer.useWorldSpace = false;
		renderer.sharedMaterial = material;
		renderer.positionCount = m_points.Length;
		renderer.widthMultiplier = width;
		renderer.startColor = color;
		renderer.endColor = color;
		renderer.textureMode = LineTextureMode.Stretch;
		// View alignment keeps the flat strips facing the camera from any angle.
		renderer.alignment = LineAlignment.View;
		renderer.numCapVertices = 2;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		return renderer;
	}

	/// <summary>
	/// The prefab's "laser_beam..." meshes, searched by name.
	/// </summary>
	private static List<MeshFilter> FindBeamMeshes(Transform root)
	{
		List<MeshFilter> found = new List<MeshFilter>();
		foreach (MeshFilter meshFilter in root.GetComponentsInChildren<MeshFilter>(true))
		{
			if (!meshFilter.sharedMesh)
			{
				continue;
			}
			// The walk stops at the root, so only names below the piece count, and a mesh under
			// any "laser_beam..." ancestor is found.
			for (Transform t = meshFilter.transform; t && t != root; t = t.parent)
			{
				if (t.name.StartsWith(BeamsName))
				{
					found.Add(meshFilter);
					break;
				}
			}
		}
		return found;
	}

	/// <summary>
	/// The two ends of each beam in the mesh when the mesh is readable, the center line
	/// along its longest side when it only has bounds.
	/// </summary>
	private static List<(Vector3, Vector3)> FindBeams(Mesh mesh, Matrix4x4 toLocal)
	{
		List<(Vector3, Vector3)> beams = new List<(Vector3, Vector3)>();
		// Reading vertices from a mesh that is not readable is not allowed, so such meshes fall
		// back to their bounds.
		Vector3[] vertices = mesh.isReadable ? mesh.vertices : null;
		if (vertices == null || vertices.Length == 0)
		{
			Bounds bounds = mesh.bounds;
			Vector3 extents = bounds.extents;
			// Picks the longest extent as the beam axis; ties go to x, then y.
			int axis = extents.x >= extents.y && extents.x >= extents.z ? 0 : extents.y >= extents.z ? 1 : 2;
			Vector3 offset = Vector3.zero;
			offset[axis] = extents[axis];
			// The bounds are in mesh space and are mapped into the piece's space before use.
			beams.Add((toLocal.MultiplyPoint3x4(bounds.center - offset), toLocal.MultiplyPoint3x4(bounds.center + offset)));
			return beams;
		}
		Vector3 min = Vector3.positiveInfinity;
		Vector3 max = Vector3.negativeInfinity;
		for (int i = 0; i < vertices.Length; ++i)
		{
			// Vertices are moved into the piece's space first, so all meshes share one frame for
			// axes and clustering.
			vertices[i] = toLocal.MultiplyPoint3x4(vertices[i]);
			min = Vector3.Min(min, vertices[i]);
			max = Vector3.Max(max, vertices[i]);
		}
		Vector3 size = max - min;
		int length = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
		// Cluster tolerance is 10% of the beam length, so with 3 m beams, vertices within 0.3 m
		// crosswise belong to the same beam.
		float tolerance = size[length] * ClusterTolerance;
		// the beams all run along the same axis, find the separate ones by clustering
		// the crosswise positions
		List<(Vector3 sum, int count, float min, float max)> centers = new List<(Vector3, int, float, float)>();
		foreach (Vector3 vertex in vertices)
		{
			Vector3 plane = vertex;
			plane[length] = 0f;
			int cluster = -1;
			for (int i = 0; i < centers.Count; ++i)
			{
				// Compared against the running mean of the cluster, so membership depends on
				// vertex order; a vertex joins the first cluster near enough.
				if (Vector3.Distance(centers[i].sum / centers[i].count, plane) < tolerance)
				{
					cluster = i;
					break;
				}
			}
			if (cluster < 0)
			{
				centers.Add((plane, 1, vertex[length], vertex[length]));
			}
			else
			{
				(Vector3 sum, int count, float low, float high) = centers[cluster];
				centers[cluster] = (sum + plane, count + 1, Mathf.Min(low, vertex[length]), Mathf.Max(high, vertex[length]));
			}
		}
		foreach ((Vector3 sum, int count, float low, float high) in centers)
		{
			// Each beam runs along the shared axis at its cluster's mean crosswise position, from
			// the lowest to the highest vertex on that axis.
			Vector3 start = sum / count;
			Vector3 end = start;
			start[length] = low;
			end[length] = high;
			beams.Add((start, end));
		}
		return beams;
	}

	private static Material GetMaterial()
	{
		// One material and strip texture are shared by every fence for the whole session.
		if (s_material)
		{
			return s_material;
		}
		Shader shader = null;
		// Shader names are tried in order and the first found is used.
		foreach (string name in ShaderNames)
		{
			shader = Shader.Find(name);
			if (shader)
			{
				break;
			}
		}
		Texture2D texture = new Texture2D(4, 32, TextureFormat.RGBA32, false);
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.name = "cwf_electric_strip";
		for (int y = 0; y < texture.height; ++y)
		{
			// Maps rows to -1..1 across the strip; a Gaussian falloff makes the center bright and
			// the edges near transparent, so the line looks soft.
			float across = (y + 0.5f) / texture.height * 2f - 1f;
			float bright = Mathf.Exp(-across * across * 4f);
			Color color = new Color(bright, bright, bright, bright);
			for (int x = 0; x < texture.width; ++x)
			{
				texture.SetPixel(x, y, color);
			}
		}
		texture.Apply();
		s_material = new Material(shader);
		s_material.name = "cwf_electric";
		s_material.mainTexture = texture;
		// Additive particle shaders tint by _TintColor; the mid grey leaves the texture and line
		// colors unchanged.
		if (s_material.HasProperty("_TintColor"))
		{
			s_material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
		}
		return s_material;
	}

	/// <summary>
	/// Adds the arc lines to an electric fence piece, if it has beam meshes.
	/// </summary>
	public static void AddTo(GameObject piece)
	{
		// A piece with no beam meshes gets no component at all, instead of one that would disable
		// itself on Start.
		if (FindBeamMeshes(piece.transform).Count == 0)
		{
			Jotunn.Logger.LogWarning($"[CorewoodFortified] {piece.name} has no '{BeamsName}...' meshes, it will have no lightning.");
			return;
		}
		piece.AddComponent<ElectricFenceArcs>();
	}
}
