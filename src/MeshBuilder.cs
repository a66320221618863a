/*
 * Accumulates vertex, triangle, colour and UV lists that one or more extrusions append to, then
 * copies them into a Unity mesh. Each Extrude call sweeps a 2D profile along a path, adding one
 * ring of profile vertices per path point and quads between consecutive rings. Indices are offset
 * from the current vertex count, so several sweeps share one buffer. The colour overload adds one
 * colour per vertex it created. ToMesh or Fill then uploads everything and recomputes normals and
 * bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// Builds meshes around a polyline spine: each cross-section station extrudes
    /// copies of a profile polygon across the path, joined into one mesh.
    ///
    /// Profile space convention: +x = right of travel, +y = up. The builder is
    /// axis-agnostic; the caller decides what its spine points mean.
    /// </summary>
    public class MeshBuilder
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<int> triangles = new List<int>();
        public readonly List<Color> colors = new List<Color>();
        public readonly List<Vector2> uvs = new List<Vector2>();

        /// <summary>
        /// Extrude a profile along a 3D polyline with a per-spine-point colour
        /// along every ring.
        /// </summary>
        public void Extrude(List<Vector3> path, Vector2[] profile, IList<Color> pointColours)
        {
            int baseIndex = vertices.Count;
            Extrude(path, profile);
            // Zero when the path has fewer than two points, so no colours are added. A 5-point
            // path with a 4-point profile adds 20 vertices, giving 5 rings.
            int ringCount = (vertices.Count - baseIndex) / profile.Length;
            for (int i = 0; i < ringCount; i++)
            {
                // With fewer colours than rings, the last colour repeats; an empty colour list
                // makes the index -1 and throws.
                Color c = pointColours[Mathf.Min(i, pointColours.Count - 1)];
                for (int j = 0; j < profile.Length; j++) colors.Add(c);
            }
        }

        /// <summary>
        /// Extrude a profile along a 3D polyline. At each spine point the frame is
        /// right = horizontal normal of the path tangent, up = world Y, and interior
        /// spine points use a miter (averaged bisector normal scaled by
        /// 1/dot(m, n), clamped at 3) so the corridor keeps its width through
        /// corners and consecutive sections share identical endpoints.
        /// </summary>
        public void Extrude(List<Vector3> path, Vector2[] profile)
        {
            if (path.Count < 2) return;
            int baseIndex = vertices.Count;
            int profileCount = profile.Length;

            for (int i = 0; i < path.Count; i++)
            {
                Vector3 prev = path[i == 0 ? 0 : i - 1];
                // Endpoints use a one-sided difference; interior points use the chord from the
                // previous to the next point.
                Vector3 next = path[i == path.Count - 1 ? i : i + 1];
                Vector3 dir = (next - prev);
                // Flattened so rings stay upright on slopes.
                dir.y = 0f;
                // Coincident neighbours fall back to +z to avoid normalizing a zero vector.
                if (dir.sqrMagnitude < 1e-12f) dir = Vector3.forward;
                // Cross(up, dir) points right of travel in Unity's left-handed axes: dir = +z
                // gives right = +x.
                Vector3 right = Vector3.Cross(Vector3.up, dir.normalized);

                if (i > 0 && i < path.Count - 1)
                {
                    Vector3 d1 = path[i] - path[i - 1];
                    Vector3 d2 = path[i + 1] - path[i];
                    d1.y = 0f;
                    d2.y = 0f;
                    if (d1.sqrMagnitude > 1e-12f && d2.sqrMagnitude > 1e-12f)
                    {
                        Vector3 nL = Vector3.Cross(Vector3.up, d1.normalized);
                        Vector3 nR = Vector3.Cross(Vector3.up, d2.normalized);
                        Vector3 mSum = nL + nR;
                        // Opposite segments (a full U-turn) cancel to zero, and the chord-based
                        // right is kept.
                        if (mSum.sqrMagnitude > 1e-12f)
                        {
                            Vector3 m = mSum.normalized;
                            // Dividing by the cosine of half the turn keeps the profile's offset
                            // from each adjoining segment unchanged. A 90° turn gives a dot of
                            // about 0.707, so right grows to about 1.414. The 1/3 floor caps the
                            // stretch at 3x for sharp turns.
                            right = m / Mathf.Max(Vector3.Dot(m, nL), 1f / 3f);
                        }
                    }
                }

                Vector3 up = Vector3.up;
                for (int j = 0; j < profileCount; j++)
                    vertices.Add(path[i] + right * profile[j].x + up * profile[j].y);
            }

            for (int i = 0; i < path.Count - 1; i++)
                for (int j = 0; j < profileCount - 1; j++)
                {
                    // Vertex j of ring i sits at baseIndex + i*profileCount + j; c and d are the
                    // same profile points on the next ring. The profile is an open strip, so its
                    // last point is never joined back to its first.
                    int a = baseIndex + i * profileCount + j;
                    int b = a + 1;
                    int c = a + profileCount;
                    int d = c + 1;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
        }

        /// <summary>
        /// 32-bit indices on purpose, so meshes above 65,535 vertices still render.
        /// </summary>
        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            Fill(mesh);
            return mesh;
        }

        public void Fill(Mesh m)
        {
            // Clear drops the mesh's old data so it can be refilled. The builder's own lists are
            // kept, so later Extrude calls keep adding to them.
            m.Clear();
            m.SetVertices(vertices);
            m.SetTriangles(triangles, 0);
            if (colors.Count == vertices.Count && colors.Count > 0) m.SetColors(colors);
            if (uvs.Count == vertices.Count && uvs.Count > 0) m.SetUVs(0, uvs);
            // Normals are averaged over shared vertices, so shading blends smoothly across each
            // ring.
            m.RecalculateNormals();
            m.RecalculateBounds();
        }
    }
}
