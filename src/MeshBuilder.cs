/*
 * Builds meshes by hand from parallel lists of positions, normals and uvs plus a triangle index
 * list. Each shape method appends its own vertices through Vertex, which returns the new index,
 * and then joins them with Triangle, so shapes never share vertices and indices stay valid as more
 * shapes are added. UvPerMetre sets how texture coordinates grow with surface distance. ToMesh
 * copies everything into a Unity mesh once the shapes are added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

// Collects vertices, normals, uvs and triangles and turns them into a mesh.
internal sealed class MeshBuilder
{
    /// <summary>
    /// The three vertex lists must stay the same length; Vertex is what keeps them aligned.
    /// </summary>
    public readonly List<Vector3> Vertices = new List<Vector3>();
    public readonly List<Vector3> Normals = new List<Vector3>();
    public readonly List<Vector2> Uvs = new List<Vector2>();
    public readonly List<int> Triangles = new List<int>();

    // Texture coordinates per metre of surface.
    public float UvPerMetre = 0.5f;

    public int Count => Vertices.Count;

    public int Vertex(Vector3 position, Vector3 normal, Vector2 uv)
    {
        Vertices.Add(position);
        Normals.Add(normal);
        Uvs.Add(uv);
        // The new vertex is last in the list, so its index is the count minus one.
        return Vertices.Count - 1;
    }

    public void Triangle(int a, int b, int c)
    {
        Triangles.Add(a);
        Triangles.Add(b);
        Triangles.Add(c);
    }

    // A quad spanned by four points in order, with a flat normal.
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uvOffset = default)
    {
        // The normal comes from the two edges out of a, so the points' order sets which side the
        // face shows on.
        Vector3 normal = Vector3.Cross(b - a, d - a).normalized;
        // Uvs grow with edge length: with UvPerMetre at 0.5, a quad 2 m wide and 1 m long gets
        // corner uvs from (0, 0) to (1, 0.5).
        float width = Vector3.Distance(a, b) * UvPerMetre;
        float length = Vector3.Distance(a, d) * UvPerMetre;
        // Four fresh vertices per quad, so adjacent faces keep separate normals and stay flat
        // shaded.
        int first = Vertex(a, normal, uvOffset);
        Vertex(b, normal, uvOffset + new Vector2(width, 0f));
        Vertex(c, normal, uvOffset + new Vector2(width, length));
        Vertex(d, normal, uvOffset + new Vector2(0f, length));
        Triangle(first, first + 1, first + 2);
        Triangle(first, first + 2, first + 3);
    }

    // An axis-aligned box, scaled and turned into place.
    public void Box(Vector3 center, Vector3 size, Quaternion rotation, Vector2 uvOffset = default)
    {
        Vector3 h = size * 0.5f;
        Vector3 P(float x, float y, float z)
        {
            // Maps a corner of a unit cube, each coordinate -1 or 1, out to half the size, then
            // turns it and moves it to the center.
            return center + rotation * new Vector3(x * h.x, y * h.y, z * h.z);
        }

        Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), uvOffset);
        Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), uvOffset);
        Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), uvOffset);
        Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), uvOffset);
        Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), uvOffset);
        Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), uvOffset);
    }

    public void Box(Vector3 center, Vector3 size)
    {
        Box(center, size, Quaternion.identity, new Vector2());
    }

    // A cylinder between two points, with flat triangles fanned over each end unless caps is off.
    public void Cylinder(Vector3 a, Vector3 b, float radius, int sides, bool caps = true)
    {
        Vector3 axis = (b - a).normalized;
        // Uses up to build the ring's basis unless the axis is nearly vertical, where that cross
        // product would shrink toward zero; right is used then.
        Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(axis, u);
        float length = Vector3.Distance(a, b) * UvPerMetre;
        float circumference = 2f * Mathf.PI * radius * UvPerMetre;
        int start = Count;
        // Runs sides + 1 times, so the first and last pairs sit at the same place but carry uvs 0
        // and the full circumference, letting the texture wrap without a jump.
        for (int i = 0; i <= sides; i++)
        {
            float angle = i * 2f * Mathf.PI / sides;
            Vector3 normal = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
            // Vertices alternate between the two ends, even offsets at a and odd at b, so the
            // index j below steps by two.
            Vertex(a + normal * radius, normal, new Vector2(circumference * i / sides, 0f));
            Vertex(b + normal * radius, normal, new Vector2(circumference * i / sides, length));
        }

        for (int i = 0; i < sides; i++)
        {
            int j = start + i * 2;
            // Each side face joins two neighbouring pairs: with sides at 4 that is 10 ring
            // vertices and 8 triangles.
            Triangle(j, j + 3, j + 1);
            Triangle(j, j + 2, j + 3);
        }

        if (!caps)
        {
            return;
        }

        foreach ((Vector3 centerPoint, Vector3 normal) in new[] { (a, -axis), (b, axis) })
        {
            // Each cap has its own center and rim vertices facing along the axis, apart from the
            // side walls' outward normals.
            int center = Vertex(centerPoint, normal, new Vector2(0.5f, 0.5f));
            int ring = Count;
            for (int i = 0; i < sides; i++)
            {
                float angle = i * 2f * Mathf.PI / sides;
                Vector3 rim = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                Vertex(centerPoint + rim * radius, normal, new Vector2(0.5f + 0.5f * Mathf.Cos(angle), 0.5f + 0.5f * Mathf.Sin(angle)));
            }

            for (int i = 0; i < sides; i++)
            {
                int j = ring + i;
                int k = ring + ((i + 1) % sides);
                // The cap at b faces along the axis and the cap at a against it, so the winding is
                // flipped to keep both facing out.
                if (normal == axis)
                {
                    Triangle(center, j, k);
                }
                else
                {
                    Triangle(center, k, j);
                }
            }
        }
    }

    // An oval chain link of round wire lying in the plane of two unit axes. Returns the index of its first vertex.
    public int Link(Vector3 center, Vector3 along, Vector3 across, float length, float width, float wire, int pathPoints, int wireSides)
    {
        Vector3 radial = Vector3.Cross(along, across).normalized;
        // span is the radius of the wire's centre line across the link, so the wire's outer edge
        // reaches the full width.
        float span = (width - wire) * 0.5f;
        // Straight runs added to each end make the oval as long as asked: length 0.4, width 0.24
        // and wire 0.068 give span 0.086 and stretch 0.08.
        float stretch = Mathf.Max(0f, (length - wire) * 0.5f - span);
        int start = Count;
        for (int i = 0; i < pathPoints; i++)
        {
            // The half step keeps the path points off the exact ends of the oval's axes.
            float step = (i + 0.5f) * 2f * Mathf.PI / pathPoints;
            float cosine = Mathf.Cos(step);
            float sine = Mathf.Sin(step);
            // The sign of the cosine pushes each half of the ring out by stretch, opening straight
            // runs between the two halves.
            Vector3 pathPoint = along * (cosine * span + Mathf.Sign(cosine) * stretch) + across * (sine * span);
            Vector3 push = (along * cosine + across * sine).normalized;
            for (int j = 0; j < wireSides; j++)
            {
                float angle = j * 2f * Mathf.PI / wireSides;
                Vector3 direction = push * Mathf.Cos(angle) + radial * Mathf.Sin(angle);
                // Each path point gets a ring of wireSides vertices, so vertex (i, j) sits at
                // start + i * wireSides + j.
                Vertex(center + pathPoint + direction * (wire * 0.5f), direction, new Vector2((float)i / pathPoints, (float)j / wireSides));
            }
        }

        for (int i = 0; i < pathPoints; i++)
        {
            // Both indices wrap, so the tube closes around the link and around the wire without
            // duplicated seam vertices.
            int next = (i + 1) % pathPoints;
            for (int j = 0; j < wireSides; j++)
            {
                int k = (j + 1) % wireSides;
                int a = start + i * wireSides + j;
                int b = start + next * wireSides + j;
                int c = start + next * wireSides + k;
                int d = start + i * wireSides + k;
                Triangle(a, b, c);
                Triangle(a, c, d);
            }
        }

        return start;
    }

    public Mesh ToMesh(string name)
    {
        Mesh mesh = new Mesh
        {
            name = name
        };
        // Above this count the default 16-bit indices could not reach every vertex, so 32-bit
        // indices are used.
        if (Vertices.Count > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        mesh.SetVertices(Vertices);
        mesh.SetNormals(Normals);
        mesh.SetUVs(0, Uvs);
        mesh.SetTriangles(Triangles, 0);
        mesh.RecalculateBounds();
        // Tangents are worked out from the positions, normals and uvs, so they come after all
        // three are set.
        mesh.RecalculateTangents();
        return mesh;
    }
}
