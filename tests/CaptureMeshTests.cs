/*
 * Builds closed box meshes from corner pairs and checks the proxy builders against them:
 * FloorProxyMesh.Build turns a floor mesh into a thin slab or null, RoofProxyMesh.IsCandidate
 * filters mesh names, and RoofProxyMesh.Build turns a roof mesh into a box or null. Boxes and Box
 * are internal so other test classes reuse them for occluder and source meshes. In each theory
 * row, NaN marks a case that must yield null.
 */
using System.Collections.Generic;
using TSDynamicFoV.Rendering;
using UnityEngine;
using Xunit;

namespace TSDynamicFoV.Tests
{
    public class CaptureMeshTests : PluginHost
    {
        /// <summary>A mesh of closed boxes, each given by its min and max corner.</summary>
        internal static Mesh Boxes(string name, params (Vector3 Min, Vector3 Max)[] boxes)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Six faces, each four corner indices in the bit numbering below; for example 0, 2, 6,
            // 4 is the face at min x, and 2, 3, 7, 6 the face at max y.
            int[] quads = { 0, 2, 6, 4, 1, 5, 7, 3, 0, 4, 5, 1, 2, 3, 7, 6, 0, 1, 3, 2, 4, 6, 7, 5 };
            foreach (var (min, max) in boxes)
            {
                // Indices are offset by the vertices already added, so several boxes share one
                // vertex and index list without overlapping.
                int start = vertices.Count;
                // Corner i takes max on x if bit 0 is set, on y if bit 1, on z if bit 2; corner 5
                // is (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                    vertices.Add(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z));
                // Each quad splits into triangles 0-1-2 and 0-2-3, so every box adds 8 vertices
                // and 36 indices.
                for (int q = 0; q < quads.Length; q += 4)
                    foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) triangles.Add(start + quads[q + k]);
            }
            return new Mesh { name = name, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }

        internal static Mesh Box(string name, Vector3 min, Vector3 max) => Boxes(name, (min, max));

        static (Vector3, Vector3) B(float x0, float y0, float z0, float x1, float y1, float z1) => (new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));

        static Mesh FloorShape(string shape) => shape switch
        {
            "slab" => Boxes(shape, B(-.5f, -.1f, -.5f, .5f, .1f, .5f)),
            "thin" => Boxes(shape, B(-.5f, 0f, -.5f, .5f, .05f, .5f)),
            "thick" => Boxes(shape, B(-.5f, -.45f, -.5f, .5f, .45f, .5f)),
            "tall" => Boxes(shape, B(-.3f, 0f, -.3f, .3f, .5f, .3f)),
            "step" => Boxes(shape, B(-.5f, -.1f, -.5f, 0f, .1f, .5f), B(0f, -.1f, -.5f, .5f, .4f, .5f)),
            _ => Boxes(shape, B(-.5f, -.1f, -.5f, -.4f, .1f, -.4f), B(.4f, -.1f, .4f, .5f, .1f, .5f)),
        };

        /// <summary>
        /// The slab spans y -0.1 to 0.1; with up 2 the proxy runs -0.1 to 0.02, negating up mirrors
        /// that to -0.02 to 0.1, and scale 2 lifts the top to 0.06. Scale 0.4, the thick and tall
        /// boxes, the two-height step and the sparse default of two small corner boxes expect null.
        /// </summary>
        [Theory]
        [InlineData("slab", 2, 1f, -.1f, .02f)]
        [InlineData("slab", -2, 1f, -.02f, .1f)]
        [InlineData("slab", 2, 2f, -.1f, .06f)]
        [InlineData("thin", 2, 1f, -.04f, -.03f)]
        [InlineData("slab", 2, .4f, float.NaN, 0f)]
        [InlineData("thick", 2, 1f, float.NaN, 0f)]
        [InlineData("tall", 2, 1f, float.NaN, 0f)]
        [InlineData("step", 2, 1f, float.NaN, 0f)]
        [InlineData("sparse", 2, 1f, float.NaN, 0f)]
        public void FloorProxyIsAThinSlabUnderTheTopOrNothing(string shape, int up, float scale, float bottom, float top)
        {
            Mesh proxy = FloorProxyMesh.Build(FloorShape(shape), 0, up, scale);

            if (float.IsNaN(bottom)) { Assert.Null(proxy); return; }
            Assert.Equal(shape + "_FoVFloor", proxy.name);
            Assert.Equal(bottom, proxy.bounds.min.y, 3);
            Assert.Equal(top, proxy.bounds.max.y, 3);
            Assert.Equal(1f, proxy.bounds.size.x, 3);
        }

        /// <summary>
        /// Accepted names begin with mesh_ or new_mesh_ in any case; roof01_mesh and names ending
        /// in a detail part such as chimney, window, corner, chicken or weaving are rejected.
        /// </summary>
        [Theory]
        [InlineData("mesh_roof01_a", true)]
        [InlineData("MESH_Tavern_Roof_Flat_2", true)]
        [InlineData("new_mesh_thatchedroof_b", true)]
        [InlineData("mesh_thatchedroof_flat_c", true)]
        [InlineData("roof01_mesh", false)]
        [InlineData("mesh_roof01_chimney", false)]
        [InlineData("mesh_roof01_window_a", false)]
        [InlineData("mesh_tavern_roof_flat_corner", false)]
        [InlineData("mesh_thatchedroof_flat_chicken", false)]
        [InlineData("new_mesh_thatchedroof_weaving", false)]
        public void RoofCandidatesAreNamedRoofMeshesWithoutDetails(string name, bool candidate) =>
            Assert.Equal(candidate, RoofProxyMesh.IsCandidate(name));

        /// <summary>
        /// The flat roof spans z -0.15 to 0.15 and its proxy 0.125 to -0.135, 0.025 under the top
        /// and 0.015 over the bottom; the deep roof keeps those insets, while the thatched one
        /// expects a bottom 0.26 under its top. Narrow, holed and uneven roofs expect null.
        /// </summary>
        [Theory]
        [InlineData("mesh_roof01_a", "flat", .125f, -.135f)]
        [InlineData("mesh_roof01_a", "deep", .475f, -.485f)]
        [InlineData("new_mesh_ThatchedRoof_a", "deep", .475f, .215f)]
        [InlineData("mesh_roof01_a", "narrow", float.NaN, 0f)]
        [InlineData("mesh_roof01_a", "hole", float.NaN, 0f)]
        [InlineData("mesh_roof01_a", "bumpy", float.NaN, 0f)]
        public void RoofProxyIsABoxUnderTheRoofOrNothing(string name, string shape, float top, float bottom)
        {
            Mesh source = shape switch
            {
                "flat" => Boxes(name, B(-1f, -1f, -.15f, 1f, 1f, .15f)),
                "deep" => Boxes(name, B(-1f, -1f, -.5f, 1f, 1f, .5f)),
                "narrow" => Boxes(name, B(-.25f, -1f, -.15f, .25f, 1f, .15f)),
                "hole" => Boxes(name, B(-1f, -1f, -.15f, -.2f, 1f, .15f), B(.2f, -1f, -.15f, 1f, 1f, .15f)),
                _ => Boxes(name, B(-1f, -1f, -.15f, 0f, 1f, .15f), B(0f, -1f, -.15f, 1f, 1f, .8f)),
            };

            Mesh proxy = RoofProxyMesh.Build(source);

            if (float.IsNaN(top)) { Assert.Null(proxy); return; }
            Assert.Equal(name + "_FoV", proxy.name);
            Assert.Equal(top, proxy.bounds.max.z, 3);
            Assert.Equal(bottom, proxy.bounds.min.z, 3);
            Assert.Equal(source.bounds.size.x, proxy.bounds.size.x, 3);
            // Every accepted proxy has the same fixed index count.
            Assert.Equal(RoofProxyMesh.ProxyIndexCount, (int)proxy.GetIndexCount(0));
        }
    }
}
