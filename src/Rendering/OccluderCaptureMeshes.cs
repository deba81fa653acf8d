/*
 * Redirects the occluder-mesh lookup inside BoardPresentation's occluder-to-cubemap render for the
 * camera stored in CaptureCamera only. For that camera, each renderer draws a roof proxy built
 * once per source mesh, else a floor proxy from FloorCaptureMeshes, else its own occluder mesh. A
 * Harmony transpiler inserts the Resolve call, and GetCaptureArgs memoizes the chosen mesh with
 * indirect-draw arguments per renderer until the floor proxy revision changes. Clear destroys
 * built proxies; Shutdown also removes the patches.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Bouncyrock.Rendering;

namespace TSDynamicFoV.Rendering
{
    /// <summary>
    /// Swaps occluder meshes for capture meshes while BoardPresentation renders occluders to the
    /// native cubemap for CaptureCamera. Every other camera still sees the vanilla occluder meshes.
    /// </summary>
    internal static class OccluderCaptureMeshes
    {
        private static Harmony _harmony;
        /// <summary>
        /// Keyed by source mesh. A null value records that the mesh gets no roof proxy, so
        /// IsCandidate and Build run once per mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Cache = new Dictionary<Mesh, Mesh>();

        // Memoized capture mesh and indirect-draw args per renderer; the memo is dropped whenever
        // the floor proxy revision changes.
        internal readonly struct CachedCaptureArgs
        {
            public readonly Mesh Mesh;
            public readonly int SubMeshIndex;
            public readonly IndirectInstancingArgs Args;

            public CachedCaptureArgs(Mesh mesh, int subMeshIndex, IndirectInstancingArgs args)
            {
                Mesh = mesh;
                SubMeshIndex = subMeshIndex;
                Args = args;
            }
        }

        private static readonly Dictionary<AssetMeshRenderer, CachedCaptureArgs> ArgsCache =
            new Dictionary<AssetMeshRenderer, CachedCaptureArgs>();
        private static int _argsCacheFloorRevision = -1;

        /// <summary>
        /// Resolve compares against this by reference; every other camera gets the vanilla meshes.
        /// </summary>
        public static Camera CaptureCamera;

        /// <summary>
        /// A patching exception is logged as a warning and vanilla meshes stay in use. _harmony is
        /// assigned before Patch runs, so the floor patches still initialize when only this
        /// transpiler failed.
        /// </summary>
        public static void Initialize(ManualLogSource log)
        {
            try
            {
                _harmony = new Harmony("com.dalritra.talespire.dynamicfov.occluders");
                _harmony.Patch(
                    AccessTools.Method(typeof(BoardPresentation), "CullAndRenderOccludersToCubemap"),
                    transpiler: new HarmonyMethod(typeof(OccluderCaptureMeshes), nameof(UseCaptureMesh)));
            }
            catch (System.Exception ex)
            {
                log.LogWarning("FoV native capture mesh patch unavailable: " + ex.Message);
            }

            if (_harmony != null)
                FloorCaptureMeshes.Initialize(_harmony, log);
        }

        // Replaces each `renderer.OccluderMesh` load with `Resolve(renderer, camera)`.
        private static IEnumerable<CodeInstruction> UseCaptureMesh(IEnumerable<CodeInstruction> original)
        {
            var field = AccessTools.Field(typeof(AssetMeshRenderer), nameof(AssetMeshRenderer.OccluderMesh));
            bool found = false;
            foreach (var code in original)
            {
                // The renderer is already on the stack here. Replacing the field load with ldarg_1
                // pushes argument 1 instead, and the inserted call takes both as Resolve(renderer,
                // camera), leaving a Mesh where the field value was. Every match is replaced.
                if (code.opcode == OpCodes.Ldfld && Equals(code.operand, field))
                {
                    code.opcode = OpCodes.Ldarg_1;
                    code.operand = null;
                    yield return code;
                    yield return CodeInstruction.Call(typeof(OccluderCaptureMeshes), nameof(Resolve));
                    found = true;
                }
                else
                {
                    yield return code;
                }
            }
            // Throwing makes the patch fail, which Initialize catches and logs.
            if (!found)
                throw new System.InvalidOperationException("Native cubemap mesh access changed.");
        }

        private static Mesh Resolve(AssetMeshRenderer renderer, Camera camera)
        {
            if (!ReferenceEquals(camera, CaptureCamera))
                return renderer.OccluderMesh;

            return CaptureMesh(renderer, out _);
        }

        /// <summary>
        /// A renderer without a source mesh keeps its occluder mesh. proxyIndexCount is 36 only for
        /// roof proxies and 0 otherwise.
        /// </summary>
        internal static Mesh CaptureMesh(AssetMeshRenderer renderer, out uint proxyIndexCount)
        {
            proxyIndexCount = 0;
            Mesh source = renderer.Mesh;
            if (source == null) return renderer.OccluderMesh;
            if (!Cache.TryGetValue(source, out Mesh mesh))
            {
                mesh = RoofProxyMesh.IsCandidate(source.name) ? RoofProxyMesh.Build(source) : null;
                Cache.Add(source, mesh);
            }
            if (mesh != null)
            {
                proxyIndexCount = RoofProxyMesh.ProxyIndexCount;
                return mesh;
            }
            return FloorCaptureMeshes.Get(renderer) ?? renderer.OccluderMesh;
        }

        // Memoized indirect-draw args for a renderer's current capture mesh, reset whenever the
        // floor proxy revision changes.
        internal static CachedCaptureArgs GetCaptureArgs(AssetMeshRenderer renderer)
        {
            // Any change in the floor revision drops every memoized entry.
            int floorRevision = FloorCaptureMeshes.Revision;
            if (_argsCacheFloorRevision != floorRevision)
            {
                ArgsCache.Clear();
                _argsCacheFloorRevision = floorRevision;
            }

            if (ArgsCache.TryGetValue(renderer, out CachedCaptureArgs cached))
                return cached;

            Mesh mesh = CaptureMesh(renderer, out uint proxyIndexCount);
            // A null result is memoized too, as a default entry whose Mesh is null.
            if (mesh == null)
            {
                cached = default;
                ArgsCache[renderer] = cached;
                return cached;
            }

            // Args come from the renderer's own mesh when present, with the submesh index clamped to
            // its range; roof proxies override the index count.
            Mesh argsMesh = renderer.Mesh != null ? renderer.Mesh : mesh;
            // SubMeshIndex 3 on a mesh with 2 submeshes becomes 1; a mesh reporting 0 submeshes
            // gives 0.
            int subMeshIndex = Mathf.Clamp(renderer.SubMeshIndex, 0, System.Math.Max(0, argsMesh.subMeshCount - 1));
            var args = new IndirectInstancingArgs(argsMesh, subMeshIndex);
            // Roof proxies replace the index count taken from the source mesh.
            if (proxyIndexCount != 0)
                args.IndexCountPerInstance = proxyIndexCount;
            cached = new CachedCaptureArgs(mesh, subMeshIndex, args);
            ArgsCache[renderer] = cached;
            return cached;
        }

        /// <summary>
        /// Destroys only the roof proxies built here; floor proxies are cleared through
        /// FloorCaptureMeshes. Resetting the revision to -1 forces the next GetCaptureArgs call to
        /// start fresh.
        /// </summary>
        public static void Clear()
        {
            CaptureCamera = null;
            foreach (var m in Cache.Values)
                if (m != null) Object.Destroy(m);
            Cache.Clear();
            ArgsCache.Clear();
            _argsCacheFloorRevision = -1;
            FloorCaptureMeshes.ClearProxies();
        }

        /// <summary>
        /// Clear runs before unpatching, and the floor capture code shuts down last.
        /// </summary>
        public static void Shutdown()
        {
            Clear();
            _harmony?.UnpatchSelf();
            _harmony = null;
            FloorCaptureMeshes.Shutdown();
        }
    }
}
