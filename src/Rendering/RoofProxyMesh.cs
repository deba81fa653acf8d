using System;
using UnityEngine;

namespace TSDynamicFoV.Rendering
{
    internal static class RoofProxyMesh
    {
        /// <summary>
        /// Twelve box triangles times three indices; this is also the fewest indices a source mesh
        /// may have.
        /// </summary>
        internal const int ProxyIndexCount = 36;
        /// <summary>
        /// The match ignores case: the name must start with one of the four prefixes and contain
        /// none of the excluded words.
        /// </summary>
        public static bool IsCandidate(string name)
        {
            string lower = name.ToLowerInvariant();
            return (lower.StartsWith("new_mesh_thatchedroof_") || lower.StartsWith("mesh_thatchedroof_flat_")
                    || lower.StartsWith("mesh_roof01_") || lower.StartsWith("mesh_tavern_roof_flat_"))
                   && !lower.Contains("chimney") && !lower.Contains("window")
                   && !lower.Contains("corner") && !lower.Contains("chicken")
                   && !lower.Contains("weaving");
        }

        public static Mesh Build(Mesh mesh)
        {
            // Only a readable mesh with a single triangle submesh, index start 0 and base vertex 0
            // is accepted, because the loop below reads mesh.triangles as one flat list into
            // mesh.vertices.
            if (mesh == null || !mesh.isReadable || mesh.subMeshCount != 1 ||
                mesh.GetTopology(0) != MeshTopology.Triangles || mesh.GetIndexStart(0) != 0 ||
                mesh.GetBaseVertex(0) != 0 || mesh.GetIndexCount(0) < ProxyIndexCount) return null;
            Bounds bounds = mesh.bounds;
            // Height runs along local z and the footprint is x by y; a footprint under 0.55 in
            // either direction is rejected.
            if (Mathf.Min(bounds.size.x, bounds.size.y) < 0.55f) return null;
            var vertices = mesh.vertices; var triangles = mesh.triangles;
            float[] maxima = new float[25], minima = new float[25];
            Vector3 plane = Vector3.zero, lowerPlane = Vector3.zero;
            for (int sampleIndex = 0; sampleIndex < 25; sampleIndex++)
            {
                // sx and sy run from -2 to 2; for example, sample 7 is sx 0, sy -1. Neighbouring
                // samples are 0.17 of the footprint apart, so the grid spans 68% of it.
                int sx = sampleIndex % 5 - 2, sy = sampleIndex / 5 - 2;
                Vector2 point = new Vector2(bounds.center.x + sx * bounds.size.x * 0.17f,
                    bounds.center.y + sy * bounds.size.y * 0.17f);
                float surface = float.NegativeInfinity, lower = float.PositiveInfinity;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Vector3 a = vertices[triangles[i]], edge1 = vertices[triangles[i + 1]] - a,
                        edge2 = vertices[triangles[i + 2]] - a;
                    // This is the triangle's doubled area projected onto x-y. Triangles seen
                    // edge-on from above give nearly zero and are skipped.
                    float denominator = edge1.x * edge2.y - edge2.x * edge1.y;
                    if (Mathf.Abs(denominator) < 0.00000001f) continue;
                    Vector2 offset = point - (Vector2)a;
                    // u and v are barycentric weights solved by Cramer's rule; the small
                    // tolerances keep points on shared edges from falling between triangles.
                    float u = (offset.x * edge2.y - offset.y * edge2.x) / denominator;
                    float v = (edge1.x * offset.y - edge1.y * offset.x) / denominator;
                    if (u < -0.0001f || v < -0.0001f || u + v > 1.0001f) continue;
                    float height = a.z + u * edge1.z + v * edge2.z;
                    surface = Mathf.Max(surface, height); lower = Mathf.Min(lower, height);
                }
                // If a sample point hits no triangle, the footprint has a hole and no proxy is
                // built.
                if (float.IsInfinity(surface)) return null;
                maxima[sampleIndex] = surface; minima[sampleIndex] = lower;
                // This is a least-squares fit on a regular grid. The sum of sx² over the 25
                // samples is 50 and the count is 25, so the weights sx/50, sy/50 and 1/25
                // accumulate the x slope, y slope and centre height per grid step.
                Vector3 basis = new Vector3(sx / 50f, sy / 50f, 0.04f);
                plane += basis * surface; lowerPlane += basis * lower;
            }
            bool upstreamProxy = mesh.name.StartsWith("new_mesh_ThatchedRoof_",
                StringComparison.OrdinalIgnoreCase);
            float clearance = 0.025f;
            for (int sampleIndex = 0; sampleIndex < 25; sampleIndex++)
            {
                var coordinate = new Vector3(sampleIndex % 5 - 2, sampleIndex / 5 - 2, 1f);
                float residual = Vector3.Dot(coordinate, plane) - maxima[sampleIndex];
                float lowerResidual = Mathf.Abs(Vector3.Dot(coordinate, lowerPlane) - minima[sampleIndex]);
                if (Mathf.Abs(residual) > 0.22f || (!upstreamProxy && lowerResidual > 0.25f)) return null;
                // The top face is lowered by the largest overshoot plus 0.015, and by at least
                // 0.025. Before clamping, it therefore stays at least 0.015 below the sampled top
                // at every sample.
                clearance = Mathf.Max(clearance, residual + 0.015f);
            }
            var points = new Vector3[8];
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners are ordered 0 (-x,-y), 1 (+x,-y), 2 (+x,+y), 3 (-x,+y); 0.5/0.17 ≈ 2.94
                // converts the footprint edge into grid steps.
                float xSign = corner == 1 || corner == 2 ? 0.5f : -0.5f,
                    ySign = corner >= 2 ? 0.5f : -0.5f;
                var basis = new Vector3(xSign / 0.17f, ySign / 0.17f, 1f);
                float top = Mathf.Clamp(Vector3.Dot(basis, plane) - clearance,
                    bounds.min.z + 0.025f, bounds.max.z);
                // The bottom sits at least 0.02 below the top; upstream meshes are also capped at
                // 0.26 thick.
                float bottom = Mathf.Clamp(Vector3.Dot(basis, lowerPlane) + 0.015f,
                    bounds.min.z, top - 0.02f);
                if (upstreamProxy) bottom = Mathf.Max(bottom, top - 0.26f);
                points[corner] = new Vector3(bounds.center.x + xSign * bounds.size.x,
                    bounds.center.y + ySign * bounds.size.y, top);
                points[corner + 4] = new Vector3(points[corner].x, points[corner].y, bottom);
            }
            // The indices form the top face, the bottom face with reversed winding, then the four
            // sides, using corners 0-3 (top) and 4-7 (bottom).
            var proxyTriangles = new[] { 0,1,2, 0,2,3, 4,6,5, 4,7,6, 0,4,5, 0,5,1, 1,5,6,
                1,6,2, 2,6,7, 2,7,3, 3,7,4, 3,4,0 };
            var proxyIndices = new int[triangles.Length];
            Array.Copy(proxyTriangles, proxyIndices, proxyTriangles.Length);
            var result = new Mesh();
            result.name = mesh.name + "_FoV"; result.hideFlags = HideFlags.HideAndDontSave;
            result.vertices = points; result.triangles = proxyIndices;
            // UploadMeshData(true) frees the CPU copy, so the returned mesh is no longer readable.
            result.RecalculateBounds(); result.UploadMeshData(true);
            return result;
        }
    }
}
