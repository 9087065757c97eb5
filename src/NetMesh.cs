using System.Collections.Generic;
using UnityEngine;

namespace CorewoodFortified;

// Builds the net mesh from a grid of resting points, skinned to two bones per point: one set for
// the vertical runs and one for the horizontal runs.
internal static class NetMesh
{
    // Wire spacing the mesh is cut at, in metres.
    private const float NetPitch = 0.26f;
    /// <summary>
    /// Top and bottom rows use the wider spacing and heavier links.
    /// </summary>
    private const float HeavyPitch = 0.38f;

    public static Mesh Build(Vector3[] rest, int columns, int rows, out int links)
    {
        MeshBuilder builder = new MeshBuilder { UvPerMetre = 1f };
        List<BoneWeight> weights = new List<BoneWeight>();
        links = 0;

        // First pass only counts links at column spacing, to choose the detail for the whole mesh
        // before anything is built.
        int estimate = 0;
        for (int c = 0; c < columns; c++)
        {
            for (int r = 0; r + 1 < rows; r++)
            {
                estimate += Mathf.RoundToInt(Vector3.Distance(rest[c * rows + r], rest[c * rows + r + 1]) / NetPitch);
            }
        }

        // Above this count the links are built with fewer sides.
        bool coarse = estimate > 1600;
        // Columns bind to bones 0 to n-1 and rows to n to 2n-1, so each point has two bones that
        // can move on their own.
        for (int c = 0; c < columns; c++)
        {
            for (int r = 0; r + 1 < rows; r++)
            {
                links += Segment(builder, weights, rest, c * rows + r, c * rows + r + 1, 0, false, coarse);
            }
        }

        // Bone index of the first row bone, one past the last column bone.
        int rowBones = rest.Length;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c + 1 < columns; c++)
            {
                links += Segment(builder, weights, rest, c * rows + r, (c + 1) * rows + r, rowBones, r == 0 || r == rows - 1, coarse);
            }
        }

        Mesh mesh = builder.ToMesh("CWChain_net");
        mesh.boneWeights = weights.ToArray();
        Matrix4x4[] bindposes = new Matrix4x4[rowBones * 2];
        for (int v = 0; v < rowBones; v++)
        {
            // Both bones of a point share a bind pose that moves it from its rest position to the
            // origin.
            bindposes[v] = bindposes[rowBones + v] = Matrix4x4.Translate(-rest[v]);
        }

        mesh.bindposes = bindposes;
        return mesh;
    }

    // A far version of the net: plain bars between the grid points instead of links, thicker along the top and bottom rows.
    public static Mesh BuildFar(Vector3[] rest, int columns, int rows, float width)
    {
        MeshBuilder builder = new MeshBuilder { UvPerMetre = 1f };
        List<BoneWeight> weights = new List<BoneWeight>();
        int rowBones = rest.Length;
        for (int c = 0; c < columns; c++)
        {
            for (int r = 0; r + 1 < rows; r++)
            {
                Bar(builder, weights, rest, c * rows + r, c * rows + r + 1, 0, width);
            }
        }

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c + 1 < columns; c++)
            {
                Bar(builder, weights, rest, c * rows + r, (c + 1) * rows + r, rowBones, r == 0 || r == rows - 1 ? width * 1.6f : width);
            }
        }

        Mesh mesh = builder.ToMesh("CWChain_netfar");
        mesh.boneWeights = weights.ToArray();
        Matrix4x4[] bindposes = new Matrix4x4[rowBones * 2];
        for (int v = 0; v < rowBones; v++)
        {
            bindposes[v] = bindposes[rowBones + v] = Matrix4x4.Translate(-rest[v]);
        }

        mesh.bindposes = bindposes;
        return mesh;
    }

    // A four-sided bar between two grid points, each vertex bound rigidly to the bone of its own end.
    private static void Bar(MeshBuilder builder, List<BoneWeight> weights, Vector3[] rest, int a, int b, int boneSet, float width)
    {
        Vector3 pa = rest[a];
        Vector3 pb = rest[b];
        if (Vector3.Distance(pa, pb) < 0.05f)
        {
            return;
        }

        int start = builder.Count;
        // Open ends and only four sides keep the far version cheap.
        builder.Cylinder(pa, pb, width * 0.5f, 4, false);
        for (int v = start; v < builder.Count; v++)
        {
            // The cylinder's vertices alternate between its two ends.
            bool near = (v - start) % 2 == 0;
            weights.Add(new BoneWeight { boneIndex0 = boneSet + (near ? a : b), weight0 = 1f });
            builder.Uvs[v] = new Vector2(0.4f + builder.Uvs[v].x * 0.08f, 0.4f + builder.Uvs[v].y * 0.08f);
        }
    }

    private static int Segment(MeshBuilder builder, List<BoneWeight> weights, Vector3[] rest, int a, int b, int boneSet, bool heavy, bool coarse)
    {
        Vector3 pa = rest[a];
        Vector3 pb = rest[b];
        float length = Vector3.Distance(pa, pb);
        // Points closer than 5 cm get no links and no vertices.
        if (length < 0.05f)
        {
            return 0;
        }

        Vector3 along = (pb - pa) / length;
        Vector3 across = Vector3.forward;
        Vector3 normal = Vector3.Cross(along, across);
        // A run along world forward would give a zero cross product, so up is used instead.
        if (normal.sqrMagnitude < 1e-6f)
        {
            normal = Vector3.Cross(along, Vector3.up);
        }

        normal.Normalize();
        float pitch = heavy ? HeavyPitch : NetPitch;
        // The link count is rounded to the pitch, with at least one, and the spacing is stretched
        // so links fill the run exactly. 1 m at pitch 0.26 gives 4 links of 0.25 m.
        int count = Mathf.Max(1, Mathf.RoundToInt(length / pitch));
        float spacing = length / count;
        int path = heavy ? 10 : (coarse ? 6 : 8);
        int sides = heavy ? 5 : (coarse ? 3 : 4);
        for (int i = 0; i < count; i++)
        {
            Vector3 center = pa + along * ((i + 0.5f) * spacing);
            // Links lie alternately in two perpendicular planes, so neighbours interlock.
            Vector3 tilt = i % 2 == 0 ? across : normal;
            // Each link is 1.55 times the spacing, so neighbours overlap.
            float linkLength = spacing * 1.55f;
            float linkWidth = linkLength * (heavy ? 0.64f : 0.6f);
            float linkWire = linkLength * (heavy ? 0.2f : 0.17f);
            for (int v = builder.Link(center, along, tilt, linkLength, linkWidth, linkWire, path, sides); v < builder.Count; v++)
            {
                // Each vertex is blended between the bones of both ends by where it lies along the segment.
                float t = Mathf.Clamp01(Vector3.Dot(builder.Vertices[v] - pa, along) / length);
                weights.Add(t < 0.5f
                    ? new BoneWeight { boneIndex0 = boneSet + a, weight0 = 1f - t, boneIndex1 = boneSet + b, weight1 = t }
                    : new BoneWeight { boneIndex0 = boneSet + b, weight0 = t, boneIndex1 = boneSet + a, weight1 = 1f - t });
                // Squeeze the uvs into a small patch of the texture.
                builder.Uvs[v] = new Vector2(0.4f + builder.Uvs[v].x * 0.08f, 0.4f + builder.Uvs[v].y * 0.08f);
            }
        }

        return count;
    }
}
