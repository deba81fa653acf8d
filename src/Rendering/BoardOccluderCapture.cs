/*
 * Gathers the board objects whose zones overlap a cube of half-size range around the eye, counts
 * their instances per mesh renderer, and renders them into a cube target through indirect draws.
 * Capture sums the per-mesh counts and re-records the draw layout only when the counts, the mesh
 * count, the floor revision or the shared buffers have changed. It then resets the indirect
 * arguments from a template, runs the cull kernel once per visible zone and renders.
 * SharedTransformBuffer owns the transform buffer, the argument buffer and the kernel instance.
 * Its generation counters tell each capture that buffers bound in its recorded draws have been
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bouncyrock.Rendering;
using Bounce.ManagedCollections;
using Unity.Collections;
using UnityEngine;

namespace TSDynamicFoV.Rendering
{
    internal sealed class SharedTransformBuffer : IDisposable
    {
        public ComputeBuffer Buffer { get; private set; }
        public int Generation { get; private set; }
        public GraphicsBuffer Args { get; private set; }
        public int ArgsCapacity { get; private set; }
        public int ArgsGeneration { get; private set; }
        public ComputeShader Cull { get; private set; }
        public int Kernel { get; private set; }

        /// <summary>
        /// Instantiates a copy of the prototype, so the buffers and values each capture binds never
        /// land on the prototype itself. The kernel index is read from the prototype and used with
        /// the copy.
        /// </summary>
        public void EnsureCull(ComputeShader prototype)
        {
            if (Cull != null) return;
            Kernel = prototype.FindKernel("TS_Zone_CullToFace");
            Cull = UnityEngine.Object.Instantiate(prototype);
        }

        public void EnsureCapacity(int required)
        {
            // Grows only. The size is rounded up to a multiple of 1024 elements of 64 bytes each;
            // for example, 2500 becomes 3523 / 1024 * 1024 = 3072. Every reallocation bumps
            // Generation so that draws recorded against the old buffer get cleared.
            if (Buffer is not null && required <= Buffer.count) return;
            Buffer?.Release();
            int capacity = checked((required + 1023) / 1024 * 1024);
            Buffer = new ComputeBuffer(capacity, 16 * 4, ComputeBufferType.Structured);
            Generation++;
        }

        /// <summary>
        /// Holds six argument records per mesh, one for each cube face, at index 6 * mesh + face.
        /// Each record is five uints, 20 bytes. A capture whose local arrays follow ArgsCapacity
        /// must match this layout.
        /// </summary>
        public void EnsureArgsCapacity(int catalogCapacity)
        {
            if (Args is not null && catalogCapacity <= ArgsCapacity) return;
            Args?.Dispose();
            const int argsStride = 4 * sizeof(uint) + sizeof(uint);
            Args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.CopyDestination, catalogCapacity * 6, argsStride);
            ArgsCapacity = catalogCapacity;
            ArgsGeneration++;
        }

        public void Dispose()
        {
            if (Buffer is not null) { Buffer.Release(); Buffer = null; Generation++; }
            if (Args is not null) { Args.Dispose(); Args = null; ArgsCapacity = 0; ArgsGeneration++; }
            if (Cull != null) { UnityEngine.Object.Destroy(Cull); Cull = null; Kernel = 0; }
        }
    }

    internal sealed class BoardOccluderCapture : IDisposable
    {
        private readonly BList<ZonePresentation> _zones;
        private readonly CubemapFaceCommands _draw;
        private readonly SharedTransformBuffer _sharedTransforms;

        private int[] _offsets;
        private IndirectInstancingArgs[] _initialArgs;
        private ComputeBuffer _offsetBuffer;
        private GraphicsBuffer _template;
        private int _floorRevision;
        private readonly List<ZoneGpuState> _visible = new List<ZoneGpuState>();
        private int[] _counts = Array.Empty<int>();
        private int[] _lastCounts = Array.Empty<int>();
        private int _transformsGeneration = -1;
        private int _argsGeneration = -1;
        private bool _layoutDirty = true;
        private int _recordedMeshCount = -1;

        private static readonly int MasterTransforms = Shader.PropertyToID("TS_Zone_MasterTransformBuffer");
        private static readonly int DrawArgs = Shader.PropertyToID("TS_Zone_Draw_IndirectArgsBuffer");
        private static readonly int Offsets = Shader.PropertyToID("TS_Zone_AssetMeshRendererOffsetBuffer");
        private static readonly int ShaderState = Shader.PropertyToID("TS_Zone_ShaderStateBuffer");
        private static readonly int FaceStride = Shader.PropertyToID("TS_Zone_CubeCullSectionSize");
        private static readonly int EyePosition = Shader.PropertyToID("TS_Zone_CameraPosition");

        public BoardOccluderCapture(BoardPresentation board, ComputeShader prototype, SharedTransformBuffer sharedTransforms)
        {
            // Reads the board's private zone wrapper by reflection and then its List field. If
            // either lookup fails, the constructor throws rather than leaving _zones null.
            object zonesWrapper = typeof(BoardPresentation).GetField("_zonePresentations", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(board);
            _zones = zonesWrapper?.GetType().GetField("List")?.GetValue(zonesWrapper) as BList<ZonePresentation>
                ?? throw new NotSupportedException("Board zone list unavailable.");
            _sharedTransforms = sharedTransforms ?? throw new ArgumentNullException(nameof(sharedTransforms));
            _sharedTransforms.EnsureCull(prototype);
            _draw = new CubemapFaceCommands();
        }

        public bool UsesCamera => _draw.UsesCamera;

        public void Capture(BoardPresentation board, Camera camera, Vector3 eye, float range, RenderTexture target, Material occluder, Mesh floor, Material floorMaterial)
        {
            int meshCount = PlaceableManager.AssetMeshRendererCount;
            // Takes the larger of the mesh count and the shared capacity, because another capture
            // may already have grown the shared argument buffer. The local arrays must then grow
            // to that same size.
            int catalogCapacity = Math.Max(meshCount, _sharedTransforms.ArgsCapacity);
            if (catalogCapacity > _counts.Length || _sharedTransforms.Args is null) ResizeCatalog(catalogCapacity);
            Array.Clear(_counts, 0, meshCount);
            _visible.Clear();

            // The box has sides of 2 * range, so a zone counts when its overlap bounds come within
            // range of the eye on each axis.
            var eyeBounds = new Bounds(eye, Vector3.one * (2f * range));
            ZonePresentation[] zones = _zones.GetBufferUnsafe(out int count);
            int faceStride = 0;
            for (int zi = 0; zi < count; zi++)
            {
                ZonePresentation zone = zones[zi];
                if (!eyeBounds.Intersects(zone.ZoneBoundsWithOverlap)) continue;
                NativeList<DataModel.TsBatchInfo> batches = zone.TsBatches;
                for (int bi = 0; bi < batches.Length; bi++)
                {
                    DataModel.TsBatchInfo batch = batches[bi];
                    // Batches from every intersecting zone feed the counts. Only zones whose last
                    // total instance count was positive are culled below.
                    _counts[batch.MeshRendererIndex.AsInt] += batch.InstanceCount;
                    faceStride += batch.InstanceCount;
                }
                if (zone.ZoneGpuState.MostRecentTotalInstanceCount > 0) _visible.Add(zone.ZoneGpuState);
            }

            // With nothing nearby, the target is still rendered. No layout is recorded, no cull
            // runs and no floor mesh is passed.
            if (faceStride == 0) { _draw.Render(camera, eye, range, target, null, floorMaterial); return; }

            // checked makes the size throw on overflow instead of wrapping to a small buffer.
            _sharedTransforms.EnsureCapacity(checked(12 * faceStride));
            // Recorded draws bind the shared buffers directly. When either one has been
            // reallocated, by this capture or by another sharing it, they are dropped and
            // re-recorded.
            if (_transformsGeneration != _sharedTransforms.Generation || _argsGeneration != _sharedTransforms.ArgsGeneration)
            {
                _draw.Clear();
                _transformsGeneration = _sharedTransforms.Generation;
                _argsGeneration = _sharedTransforms.ArgsGeneration;
                _layoutDirty = true;
            }
            if (_layoutDirty || _recordedMeshCount != meshCount || _floorRevision != FloorCaptureMeshes.Revision || CountsChanged(meshCount))
                RecordLayout(meshCount, faceStride, occluder);

            ComputeShader cull = _sharedTransforms.Cull;
            int kernel = _sharedTransforms.Kernel;
            GraphicsBuffer args = _sharedTransforms.Args;
            // Restores every face's arguments to the recorded initial values before the cull
            // kernel, which has this buffer bound, runs. Each capture therefore starts from the
            // template rather than from the last capture's results.
            Graphics.CopyBuffer(_template, args);
            ComputeBuffer shaderState = null;
            board.ShaderStateManager.GetGpuStateInternals(ref shaderState);
            cull.SetBuffer(kernel, MasterTransforms, _sharedTransforms.Buffer);
            cull.SetBuffer(kernel, DrawArgs, args);
            cull.SetBuffer(kernel, Offsets, _offsetBuffer);
            cull.SetBuffer(kernel, ShaderState, shaderState);
            cull.SetVector(EyePosition, new Vector4(eye.x, eye.y, eye.z, 1f));
            // The section size is the total nearby instance count, matching the faceStride handed
            // to each recorded draw.
            cull.SetInt(FaceStride, faceStride);
            // Only zones with visible instances.
            foreach (ZoneGpuState state in _visible) state.Cull(kernel, cull, null);

            _draw.Render(camera, eye, range, target, floor, floorMaterial);
        }

        /// <summary>
        /// Compares only the first meshCount entries. Entries beyond that are neither cleared nor
        /// recorded.
        /// </summary>
        private bool CountsChanged(int meshCount)
        {
            for (int i = 0; i < meshCount; i++) if (_counts[i] != _lastCounts[i]) return true;
            return false;
        }

        private void ResizeCatalog(int count)
        {
            _draw.Clear();
            _offsetBuffer?.Release();
            _template?.Dispose();
            // Rounds up to a multiple of 64 with a floor of 64; for example, 100 becomes 128. The
            // shared buffer may already be larger, so the arrays then adopt its actual
            // ArgsCapacity.
            int capacity = Math.Max(64, ((count + 63) / 64) * 64);
            _sharedTransforms.EnsureArgsCapacity(capacity);
            capacity = _sharedTransforms.ArgsCapacity;
            _counts = new int[capacity];
            _lastCounts = new int[capacity];
            _offsets = new int[capacity];
            _initialArgs = new IndirectInstancingArgs[capacity * 6];
            const int argsStride = 20;
            // Uses the same size and stride as the shared argument buffer, so that the whole
            // template can be copied into it.
            _template = new GraphicsBuffer(GraphicsBuffer.Target.CopySource, capacity * 6, argsStride);
            _offsetBuffer = new ComputeBuffer(capacity, sizeof(uint), ComputeBufferType.Structured);
            // This generation is already accounted for here. The layout is marked dirty directly
            // instead.
            _argsGeneration = _sharedTransforms.ArgsGeneration;
            _layoutDirty = true;
        }

        /// <summary>
        /// Assigns each mesh a running start offset: counts [3, 0, 5] give offsets [0, 3, 3]. A
        /// mesh with no instances still gets its offset written but no draw.
        /// </summary>
        private void RecordLayout(int meshCount, int faceStride, Material material)
        {
            _draw.Clear();
            int instanceOffset = 0;
            for (int mi = 0; mi < meshCount; mi++)
            {
                _offsets[mi] = instanceOffset;
                if (_counts[mi] == 0) continue;
                var entry = OccluderCaptureMeshes.GetCaptureArgs(PlaceableManager.GetAssetMeshRendererByGlobalIndex(mi));
                if (entry.Mesh != null)
                {
                    // The same initial arguments are copied to all six faces of the mesh.
                    for (int face = 0; face < 6; face++) _initialArgs[6 * mi + face] = entry.Args;
                    _draw.AddMesh(entry.Mesh, entry.SubMeshIndex, material, mi, instanceOffset, faceStride, _sharedTransforms.Buffer, _sharedTransforms.Args);
                }
                else
                {
                    // Meshes without a capture mesh get zeroed arguments and no draw.
                    for (int face = 0; face < 6; face++) _initialArgs[6 * mi + face] = default;
                }
                instanceOffset += _counts[mi];
            }
            if (meshCount > 0)
            {
                // Only the first meshCount entries are uploaded. The counts are saved so that
                // CountsChanged can detect the next difference.
                _template.SetData(_initialArgs, 0, 0, meshCount * 6);
                _offsetBuffer.SetData(_offsets, 0, 0, meshCount);
                Array.Copy(_counts, _lastCounts, meshCount);
            }
            _floorRevision = FloorCaptureMeshes.Revision;
            _recordedMeshCount = meshCount;
            _layoutDirty = false;
        }

        /// <summary>
        /// Releases only the capture's own buffers and draws. The shared buffer and the kernel
        /// instance stay with their owner.
        /// </summary>
        public void Dispose()
        {
            _draw.Dispose();
            _offsetBuffer?.Release();
            _template?.Dispose();
        }
    }
}
