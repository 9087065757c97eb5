using UnityEngine.Rendering;

namespace CorewoodFortified;

// A tube mesh drawn along a rope's points.
internal sealed class RopeTube
{
  private const int Sides = 8;
  // U covers half the texture around the rope.
  private const float WrapU = 0.5f;

  private readonly GameObject m_object;
  private readonly Mesh m_mesh;
  private Vector3[] m_vertices;
  private Vector3[] m_normals;
  private Vector2[] m_uvs;
  private int m_rings;

  public RopeTube(string name, Transform parent)
  {
    m_object = new GameObject(name);
    m_object.transform.SetParent(parent, false);
    m_mesh = new Mesh { name = name };
    m_mesh.MarkDynamic();
    m_object.AddComponent<MeshFilter>().sharedMesh = m_mesh;
    MeshRenderer renderer = m_object.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = ZiplineVisuals.RopeMaterial;
    renderer.shadowCastingMode = ShadowCastingMode.On;
    renderer.receiveShadows = true;
  }

  public bool Visible
  {
    get => m_object.activeSelf;
    set
    {
      if (m_object.activeSelf != value)
        m_object.SetActive(value);
    }
  }

  // Points are in world space, one ring each; the mesh is built in the tube's local space.
  public void Build(Vector3[] points, float thickness)
  {
    int count = points.Length;
    if (count < 2)
    {
      Visible = false;
      return;
    }
    if (count != m_rings)
      Allocate(count);

    Transform parent = m_object.transform;
    float radius = Mathf.Max(0.001f, thickness * 0.5f);
    // One trip around the rope spans WrapU of the texture, so V advances by the same amount per
    // circumference. With a 0.1 m radius that is 0.5 / 0.628, about 0.8 per metre.
    float vPerMetre = WrapU / (2 * Mathf.PI * radius); // keeps the fibres square along the rope
    float length = 0;
    Vector3 side = Vector3.zero;
    for (int i = 0; i < count; ++i)
    {
      // A central difference, falling back to one-sided at the two ends.
      Vector3 tangent = (points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
      if (i > 0)
        length += Vector3.Distance(points[i - 1], points[i]);

      // Carry the previous side direction along, so the mesh does not twist as the rope bends.
      side = i == 0 ? FirstSide(tangent) : Vector3.ProjectOnPlane(side, tangent).normalized;
      // If the carried side becomes almost parallel to the tangent, projecting leaves near zero,
      // so a fresh side is chosen.
      if (side.sqrMagnitude < 0.5f)
        side = FirstSide(tangent);
      Vector3 up = Vector3.Cross(tangent, side);

      Vector3 center = parent.InverseTransformPoint(points[i]);
      // Sides + 1 vertices per ring, so the seam has two vertices: one at U 0 and one at U WrapU.
      for (int j = 0; j <= Sides; ++j)
      {
        float angle = j / (float)Sides * 2 * Mathf.PI;
        Vector3 worldNormal = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
        Vector3 normal = parent.InverseTransformDirection(worldNormal);
        // Rings are laid out one after another, Sides + 1 vertices each; Allocate's triangles use
        // the same layout.
        int vertex = i * (Sides + 1) + j;
        m_vertices[vertex] = center + normal * radius;
        m_normals[vertex] = normal;
        m_uvs[vertex] = new Vector2(j / (float)Sides * WrapU, length * vPerMetre);
      }
    }

    m_mesh.vertices = m_vertices;
    m_mesh.normals = m_normals;
    m_mesh.uv = m_uvs;
    m_mesh.RecalculateBounds();
    // Needs the UVs and normals set above.
    m_mesh.RecalculateTangents();
    Visible = true;
  }

  public void Destroy()
  {
    if (m_object != null) UnityEngine.Object.Destroy(m_object);
    if (m_mesh != null) UnityEngine.Object.Destroy(m_mesh);
  }

  // Buffers and triangles only change when the ring count does.
  private void Allocate(int rings)
  {
    m_rings = rings;
    // For example, 10 rings give 90 vertices and 9 * 8 * 2 = 144 triangles.
    int count = rings * (Sides + 1);
    m_vertices = new Vector3[count];
    m_normals = new Vector3[count];
    m_uvs = new Vector2[count];
    int[] triangles = new int[(rings - 1) * Sides * 6];
    int t = 0;
    for (int i = 0; i < rings - 1; ++i)
      for (int j = 0; j < Sides; ++j)
      {
        int a = i * (Sides + 1) + j;
        int b = a + Sides + 1;
        triangles[t++] = a;
        triangles[t++] = a + 1;
        triangles[t++] = b;
        triangles[t++] = b;
        triangles[t++] = a + 1;
        triangles[t++] = b + 1;
      }
    // Clear first, so the old triangles never index past the new vertex count.
    m_mesh.Clear();
    m_mesh.vertices = m_vertices;
    m_mesh.triangles = triangles;
  }

  // A side direction across the tangent, with a fallback for vertical ropes.
  private static Vector3 FirstSide(Vector3 tangent)
  {
    Vector3 side = Vector3.Cross(Vector3.up, tangent);
    if (side.sqrMagnitude < 1e-4f)
      side = Vector3.Cross(Vector3.right, tangent);
    return side.normalized;
  }
}
