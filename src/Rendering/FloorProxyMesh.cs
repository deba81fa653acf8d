/*
 * Turns a tile's triangle sub-mesh into a thin slab that blocks sight, or returns null when the
 * shape is not a plausible floor. Build checks the mesh bounds and samples the top surface at a 7
 * by 7 grid of probe points over the two horizontal axes. It rejects small, thick, sparsely
 * covered or uneven shapes. BuildMesh then copies the mesh, lowering and clamping each sub-mesh
 * vertex under a cap just below the top. Heights are multiplied by the sign of up, so a downward
 * up axis is handled the same way.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TSDynamicFoV.Rendering
{
    internal static class FloorProxyMesh
    {
        const int ProbeGrid = 7;
        const float MaximumRelief = .18f, SurfaceInset = .08f;

        public static Mesh Build(Mesh mesh, int submesh, int up, float scale)
        {
            if (mesh == null || !mesh.isReadable || submesh < 0 || submesh >= mesh.subMeshCount || mesh.GetTopology(submesh) != MeshTopology.Triangles) return null;
            int axis = Mathf.Abs(up) - 1, a = (axis + 1) % 3, b = (axis + 2) % 3, sign = up > 0 ? 1 : -1;
            var bounds = mesh.bounds;
            float thickness = bounds.size[axis] * scale, width = Mathf.Min(bounds.size[a], bounds.size[b]) * scale;
            // Scale turns local sizes into world units; the mesh is rejected when narrower than
            // 0.45, thicker than 0.85, or taller locally than 0.78 of its smaller side.
            if (width < .45f || thickness > .85f || bounds.size[axis] > .78f * Mathf.Min(bounds.size[a], bounds.size[b])) return null;
            var vertices = new List<Vector3>(mesh.vertexCount); mesh.GetVertices(vertices);
            var indices = mesh.GetIndices(submesh);
            var heights = new float[ProbeGrid * ProbeGrid];
            for (int i = 0; i < heights.Length; i++) heights[i] = float.NegativeInfinity;
            float topCap = float.NegativeInfinity, lowest = float.PositiveInfinity; var min = bounds.min; var size = bounds.size;
            var cell = new Vector2(size[a], size[b]) / ProbeGrid;
            var origin = new Vector2(min[a], min[b]) + cell * .5f;
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                var p0 = vertices[indices[t]]; var p1 = vertices[indices[t + 1]]; var p2 = vertices[indices[t + 2]];
                float t0 = sign * p0[axis], t1 = sign * p1[axis], t2 = sign * p2[axis];
                topCap = Mathf.Max(topCap, Mathf.Max(t0, Mathf.Max(t1, t2)));
                lowest = Mathf.Min(lowest, Mathf.Min(t0, Mathf.Min(t1, t2)));
                var e1 = new Vector2(p1[a] - p0[a], p1[b] - p0[b]); var e2 = new Vector2(p2[a] - p0[a], p2[b] - p0[b]);
                // Triangles seen edge-on from above still count toward topCap and lowest but
                // cannot be probed.
                float denominator = e1.x * e2.y - e1.y * e2.x; if (Mathf.Abs(denominator) < 1e-9f) continue;
                // Only probes whose centres lie inside the triangle's projected bounding box are
                // tested, with 0.0001 slack so that probes lying on an edge are kept.
                int minX = Mathf.Max(0, Mathf.CeilToInt((Mathf.Min(p0[a], Mathf.Min(p1[a], p2[a])) - origin.x) / cell.x - .0001f));
                int maxX = Mathf.Min(ProbeGrid - 1, Mathf.FloorToInt((Mathf.Max(p0[a], Mathf.Max(p1[a], p2[a])) - origin.x) / cell.x + .0001f));
                int minY = Mathf.Max(0, Mathf.CeilToInt((Mathf.Min(p0[b], Mathf.Min(p1[b], p2[b])) - origin.y) / cell.y - .0001f));
                int maxY = Mathf.Min(ProbeGrid - 1, Mathf.FloorToInt((Mathf.Max(p0[b], Mathf.Max(p1[b], p2[b])) - origin.y) / cell.y + .0001f));
                for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                {
                    var pr = origin + new Vector2(x * cell.x - p0[a], y * cell.y - p0[b]);
                    float w1 = (pr.x * e2.y - pr.y * e2.x) / denominator, w2 = (e1.x * pr.y - e1.y * pr.x) / denominator;
                    if (w1 < -.0001f || w2 < -.0001f || w1 + w2 > 1.0001f) continue;
                    int cellIndex = y * ProbeGrid + x;
                    // Taking the maximum leaves each probe with the highest surface above it.
                    heights[cellIndex] = Mathf.Max(heights[cellIndex], sign * (p0[axis] + w1 * (p1[axis] - p0[axis]) + w2 * (p2[axis] - p0[axis])));
                }
            }
            int covered = 0; float coherentTop = topCap;
            foreach (float height in heights) if (!float.IsNegativeInfinity(height)) { coherentTop = Mathf.Min(coherentTop, height); covered++; }
            // At least 16 of the 49 probes must be hit, and the lowest probed top may sit at most
            // 0.18 world units below the highest vertex.
            if (covered < 16 || (topCap - coherentTop) * scale > MaximumRelief) return null;
            float cap = coherentTop - SurfaceInset / scale;
            // At scale 1 with lowest 0 and top 0.05: cap is -0.03, the margin is min(0.01, 0.015)
            // = 0.01, shift is -0.04, and the slab spans -0.04 to -0.03; when the cap sits well
            // above lowest, shift is 0 and only the clamp thins it.
            float shift = Mathf.Min(lowest, cap - Mathf.Min((topCap - lowest) * .2f, .015f / scale)) - lowest;
            return BuildMesh(mesh, vertices, indices, axis, sign, cap, shift);
        }

        static Mesh BuildMesh(Mesh mesh, List<Vector3> vertices, int[] indices, int axis, int sign, float cap, float shift)
        {
            var touched = new bool[vertices.Count];
            // Each vertex used by the sub-mesh moves once; vertices used only by other sub-meshes
            // keep their place in the copy.
            foreach (int index in indices) if (!touched[index])
            {
                touched[index] = true; var point = vertices[index];
                point[axis] = sign * Mathf.Min(sign * point[axis] + shift, cap); vertices[index] = point;
            }
            Mesh result = Object.Instantiate(mesh);
            result.name = mesh.name + "_FoVFloor";
            // The copy is hidden and unsaved, so its owner must destroy it, and
            // UploadMeshData(true) drops its CPU-side data.
            result.hideFlags = HideFlags.HideAndDontSave;
            result.SetVertices(vertices); result.RecalculateBounds(); result.UploadMeshData(true);
            return result;
        }
    }
}
