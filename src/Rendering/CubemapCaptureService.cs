/*
 * Keeps up to twelve per-token depth cubemaps for field of view and decides each frame which of
 * them to render again. UpdateCaptures is the per-frame entry point. It makes sure the camera,
 * materials and textures exist, binds each source to a stable slot, and queues dirty and moving
 * sources within a per-frame budget. Each chosen source is rendered into a scratch cube, copied
 * into its slot's layers of a cube array, and used to build low and coarse helper cubes. The
 * results are packed into parallel arrays. SetShader must supply the shader before any helper cube
 * can be built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bounce.Singletons;
using TSDynamicFoV.Core;
using TSDynamicFoV.Config;
using TSDynamicFoV.TaleSpire;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;
using Unity.Mathematics;
using UnityEngine.Experimental.Rendering;

namespace TSDynamicFoV.Rendering
{
    /// <summary>
    /// Owns every GPU object it creates and frees them in Dispose. Slot bookkeeping lives in
    /// _slots, and the texture data for slot i sits at layers i*6 to i*6+5 of each cube array.
    /// </summary>
    public sealed class CubemapCaptureService : IDisposable
    {
        /// <summary>
        /// Hard cap on tracked sources. Every per-slot array is sized by it, and QuantizeCapacity
        /// never returns more.
        /// </summary>
        public const int MaxSlots = 12;
        /// <summary>
        /// The only render layer the capture camera draws, and the layer handed to the board's
        /// native cubemap routine.
        /// </summary>
        public const int OccluderLayerId = 7;
        /// <summary>
        /// Counted in frames, not seconds. A per-slot capture object unused this long is disposed,
        /// and capacity shrinks only after this many consecutive frames of lower demand.
        /// </summary>
        private const int IdleCaptureReleaseFrames = 300;
        /// <summary>
        /// Shader pass indices used to draw the coarse and low helper faces with the FoV material.
        /// </summary>
        private const int CoarsePass = 5, LowPass = 9;
        /// <summary>
        /// Reflected private static flag. It is null if the field is absent, and then
        /// CaptureWithCamera leaves batch shadows untouched.
        /// </summary>
        private static readonly FieldInfo BatchShadows =
            typeof(SharedBatchRenderer).GetField("_shadowRenderingEnabled",
                BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly int ScratchCubeId = Shader.PropertyToID("_FoVScratchCube");
        private static readonly int CubeSizeId = Shader.PropertyToID("_FoVCubeSize");
        private static readonly int LowSizeId = Shader.PropertyToID("_FoVLowSize");
        private static readonly int CoarseSizeId = Shader.PropertyToID("_FoVCoarseSize");
        private static readonly int CoarseFaceNormalId =
            Shader.PropertyToID("_FoVCoarseFaceNormal");
        private static readonly int CoarseFaceUId = Shader.PropertyToID("_FoVCoarseFaceU");
        private static readonly int CoarseFaceVId = Shader.PropertyToID("_FoVCoarseFaceV");
        /// <summary>
        /// With an identity view matrix, maps the 0..1 xy coordinates of the quad from
        /// CreateFullscreenQuadMesh onto the whole render target.
        /// </summary>
        private static readonly Matrix4x4 OrthoZeroToOne = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f);

        /// <summary>
        /// True only when helper cubes were requested this frame and every packed slot has them; it
        /// gates LowResolution and CoarseResolution.
        /// </summary>
        private bool _auxReady;
        /// <summary>
        /// Earliest time EnsureAuxTextures may try to allocate again; zero means at once.
        /// </summary>
        private double _nextAuxAttempt;
        /// <summary>
        /// The presentation the cached snapshots belong to; a different instance resets all
        /// per-board state.
        /// </summary>
        private BoardPresentation _captureBoard;
        private bool _loggedCaptureMode;
        /// <summary>
        /// Once set, every capture on the current board uses the board's own cubemap routine; only
        /// ResetBoardCache clears it.
        /// </summary>
        private bool _useNativeFallback;
        private Camera _captureCamera;
        private GameObject _captureCameraObj;
        private GameObject _dummyCubeObj;
        private Mesh _dummyFloorMesh;
        private Mesh _quadMesh;
        private CommandBuffer _auxCmd;
        private Material _tilePropOccluderMaterial;
        private Material _standardOccluderMaterial;
        private RenderTexture _scratchCubemap;
        private RenderTexture _cubeArray;
        private RenderTexture _lowScratchCubemap;
        private RenderTexture _lowCubeArray;
        private RenderTexture _coarseScratchCubemap;
        private RenderTexture _coarseCubeArray;
        private Material _coarseMaterial;
        private GraphicsFormat _depthFormat;
        private GraphicsFormat _coarseFormat;
        /// <summary>
        /// The requested resolution is what the caller asked for. The actual resolution is what
        /// allocation achieved after halving, and is zero while no textures exist.
        /// </summary>
        private int _requestedResolution;
        private int _actualResolution;
        private int _requestedCapacity;
        /// <summary>
        /// Throttles reallocation of an unchanged, failed request to once per second.
        /// </summary>
        private double _nextAllocationAttempt;
        /// <summary>
        /// Number of slots backed by texture layers: 0, 1, 2, 4, 8 or 12. With 1 there is no cube
        /// array, and the scratch cube itself stores slot 0.
        /// </summary>
        private int _slotCapacity;
        private int _lowResolution;
        private int _coarseResolution;
        private int _frameCounter;
        /// <summary>
        /// Consecutive frames in which fewer slots were needed than are allocated.
        /// </summary>
        private int _shrinkEligibleFrames;
        private DragUpdateMode _lastDragMode;
        private bool _resourcesInitialized;

        /// <summary>
        /// Slot records are created once in the constructor and swapped in place during resizes.
        /// Index i always matches layer block i in the cube arrays.
        /// </summary>
        private readonly SlotState[] _slots = new SlotState[MaxSlots];
        /// <summary>
        /// Per-slot board capture helpers. CaptureSlot creates them on first use; they are disposed
        /// when idle, on a board change, or when the native fallback takes over.
        /// </summary>
        private readonly BoardOccluderCapture[] _slotCaptures = new BoardOccluderCapture[MaxSlots];
        private readonly SharedTransformBuffer _sharedTransforms = new SharedTransformBuffer();
        // Allocation-free capture-time scratch lists (cleared, never
        // reallocated, each update).
        private readonly int[] _sourceToSlot = new int[MaxSlots];
        /// <summary>
        /// Marks slots bound to a source this frame. It keeps two sources off one slot and keeps
        /// claimed slots from being pruned or evicted.
        /// </summary>
        private readonly bool[] _slotClaimed = new bool[MaxSlots];
        /// <summary>
        /// Holds source indices, not slot indices. The dirty list later also receives the moving
        /// sources that fit the budget.
        /// </summary>
        private readonly List<int> _dirtyCaptureOrder = new List<int>(MaxSlots);
        private readonly List<int> _movingCaptureOrder = new List<int>(MaxSlots);
        /// <summary>
        /// During a resize, entry d names the old slot whose contents move to new slot d.
        /// </summary>
        private readonly int[] _resizeFrom = new int[MaxSlots];
        /// <summary>
        /// Holds slot indices whose exact cube is current but whose helper cubes are missing.
        /// </summary>
        private readonly List<int> _auxQueue = new List<int>(MaxSlots);
        /// <summary>
        /// Geometry range per source index, computed in the scheduling pass and reused when the
        /// capture runs.
        /// </summary>
        private readonly float[] _captureRanges = new float[MaxSlots];
        /// <summary>
        /// One property block per cube face. U and V are fixed at construction; the normal and its
        /// w term are rewritten by each helper rebuild.
        /// </summary>
        private readonly MaterialPropertyBlock[] _faceBlocks = new MaterialPropertyBlock[6];
        /// <summary>
        /// Parallel outputs indexed by packed position 0 to ValidSourceCount-1, not by slot.
        /// PackedPosRange holds the captured eye and the usable range; PackedParams holds slot
        /// index, fade width, self-reveal radius and 1; PackedLivePos holds the current eye.
        /// Entries past ValidSourceCount keep old values.
        /// </summary>
        public Vector4[] PackedPosRange { get; } = new Vector4[MaxSlots];
        public Vector4[] PackedParams { get; } = new Vector4[MaxSlots];
        public Vector4[] PackedLivePos { get; } = new Vector4[MaxSlots];
        public string[] PackedSourceIds { get; } = new string[MaxSlots];
        /// <summary>
        /// CoarseUs and CoarseVs are static, so they are initialised before any instance
        /// constructor runs, even though they are declared below.
        /// </summary>
        public CubemapCaptureService()
        {
            for (int i = 0; i < MaxSlots; i++) _slots[i] = new SlotState();
            // Per-face constants written once.
            for (int f = 0; f < 6; f++)
            {
                var pb = new MaterialPropertyBlock();
                pb.SetVector(CoarseFaceUId, CoarseUs[f]);
                pb.SetVector(CoarseFaceVId, CoarseVs[f]);
                _faceBlocks[f] = pb;
            }
        }
        /// <summary>
        /// Per-face basis in CubemapFace order (+X, -X, +Y, -Y, +Z, -Z). UpdateCoarseCubemap relies
        /// on this order when it casts a face index to CubemapFace for a plain cube target.
        /// </summary>
        private static readonly Vector3[] CoarseNormals =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down,
            Vector3.forward, Vector3.back
        };
        private static readonly Vector3[] CoarseUs =
        {
            Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left
        };
        private static readonly Vector3[] CoarseVs =
        {
            Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down
        };

        /// <summary>
        /// With a single slot no array exists, so consumers read the scratch cube; the helper cube
        /// properties fall back the same way.
        /// </summary>
        public RenderTexture DepthCube => _cubeArray != null ? _cubeArray : _scratchCubemap;
        public RenderTexture LowDepthCube => _lowCubeArray != null ? _lowCubeArray : _lowScratchCubemap;
        /// <summary>
        /// Reports zero until _auxReady is set, so helper cubes are not advertised while any packed
        /// slot lacks them.
        /// </summary>
        public int LowResolution => _auxReady ? _lowResolution : 0;
        public RenderTexture CoarseDepthCube => _coarseCubeArray != null ? _coarseCubeArray : _coarseScratchCubemap;
        public int CoarseResolution => _auxReady ? _coarseResolution : 0;
        public int ValidSourceCount { get; private set; }

        /// <summary>
        /// Replaces the material used to build helper cubes. A null or unsupported shader leaves
        /// none, and then UpdateCoarseCubemap and EnsureAuxTextures do nothing.
        /// </summary>
        public void SetShader(Shader fovShader)
        {
            if (_coarseMaterial != null) { UnityEngine.Object.Destroy(_coarseMaterial); _coarseMaterial = null; }
            if (fovShader != null && fovShader.isSupported)
            {
                _coarseMaterial = new Material(fovShader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        // Dispose graphics captured from one concrete board.
        public void ReleaseGpuCache()
        {
            DisposeSlotCaptures();
            ReleaseRenderTextures();
            // Zeroing the requested sizes makes the next EnsureResources treat any request as new,
            // so it allocates at once without the one-second retry throttle.
            _requestedResolution = 0;
            _actualResolution = 0;
            _requestedCapacity = 0;
            _shrinkEligibleFrames = 0;
            ResetSlots();
        }

        /// <summary>
        /// Sends every slot, claimed or not, to the dirty queue on its next scheduling pass.
        /// IsValid is untouched, so cached cubes stay packed until they are recaptured.
        /// </summary>
        public void MarkAllDirty()
        {
            for (int i = 0; i < MaxSlots; i++) _slots[i].Dirty = true;
        }

        /// <summary>
        /// Mark only the slots whose captured snapshot intersects the given
        /// zone-bounds as dirty. Used when a zone settles on a new
        /// location, so that off-zone tokens keep their cached FoV instead
        /// of paying for a needless recapture.
        /// </summary>
        public bool MarkDirtyIntersecting(in Bounds zoneBounds)
        {
            bool any = false;
            for (int i = 0; i < MaxSlots; i++)
            {
                var s = _slots[i];
                // A slot without a valid snapshot has nothing to invalidate;
                // it will be captured on its next pass regardless.
                if (!s.IsValid) { s.Dirty = true; continue; }
                // A snapshot covers a cube of side 2r centred on the eye it was taken from, with r
                // clamped to at least 1. Example: range 12 at the origin spans -12 to 12 on each
                // axis.
                float r = Math.Max(1f, s.CapturedRange);
                Bounds slotBounds = new Bounds(s.CapturedEyePos, Vector3.one * (2f * r));
                if (slotBounds.Intersects(zoneBounds))
                {
                    s.Dirty = true;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Drops everything tied to one board without freeing the cube textures, so the next board
        /// reuses the same allocation. All slots become empty and dirty.
        /// </summary>
        public void ResetBoardCache()
        {
            DisposeSlotCaptures();
            _captureBoard = null;
            _loggedCaptureMode = false;
            _useNativeFallback = false;
            ResetSlots();
        }

        private void DisposeSlotCaptures()
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                _slotCaptures[i]?.Dispose();
                _slotCaptures[i] = null;
            }
            // The shared transform buffer goes with the per-slot captures that were built on it.
            _sharedTransforms.Dispose();
        }

        /// <summary>
        /// Runs after slot assignment, so _slotClaimed reflects this frame. Example: at frame 1000,
        /// an unclaimed slot last used at frame 650 has idled 350 frames, more than 300, and loses
        /// its capture object. Its cube data and IsValid flag are kept.
        /// </summary>
        private void PruneIdleSlotCaptures()
        {
            bool remaining = false;
            for (int i = 0; i < MaxSlots; i++)
            {
                if (_slotCaptures[i] != null && !_slotClaimed[i] &&
                    _frameCounter - _slots[i].LastUsedFrame > IdleCaptureReleaseFrames)
                {
                    _slotCaptures[i].Dispose();
                    _slotCaptures[i] = null;
                }

                if (_slotCaptures[i] != null) remaining = true;
            }

            // Once no per-slot capture remains, the shared buffer is released as well; CaptureSlot
            // builds new ones on demand.
            if (!remaining) _sharedTransforms.Dispose();
        }

        private void ResetSlots()
        {
            for (int i = 0; i < MaxSlots; i++)
                ClearSlotState(_slots[i]);
            ValidSourceCount = 0;
        }

        /// <summary>
        /// Clears identity and validity only. Position, range and timing fields keep their old
        /// values; because CreatureId becomes null, AssignStableSlots always treats the slot as new
        /// and resets its timing before use.
        /// </summary>
        private static void ClearSlotState(SlotState slot)
        {
            slot.CreatureId = null;
            slot.IsValid = false;
            slot.HasLow = false;
            slot.HasCoarse = false;
            slot.Dirty = true;
            slot.CapturedInteractiveTrigger = 0;
            slot.LastUsedFrame = 0;
        }

        /// <summary>
        /// Rounds the source count up to an allocation size, so small changes in token count do not
        /// reallocate. Example: 3 gives 4, 5 gives 8, 9 to 12 give MaxSlots, and 0 gives 1.
        /// </summary>
        private static int QuantizeCapacity(int sourceCount)
        {
            if (sourceCount <= 1) return 1;
            if (sourceCount <= 2) return 2;
            if (sourceCount <= 4) return 4;
            if (sourceCount <= 8) return 8;
            return MaxSlots;
        }

        /// <summary>
        /// Must run once per frame, because _frameCounter drives idle pruning and LRU eviction.
        /// Returns early without packing when there are no sources, no board or no textures,
        /// leaving ValidSourceCount at zero so no earlier output is read as current.
        /// </summary>
        public void UpdateCaptures(
            IReadOnlyList<ResolvedVisionSource> activeSources,
            BoardPresentation boardPresentation,
            int boardCounter,
            float captureRange,
            float rangeFadeTiles,
            float selfRevealRadius,
            int resolution,
            int maxCapturesPerFrame,
            DragUpdateMode dragMode,
            bool needCoarseCube,
            ManualLogSource logger)
        {
            _frameCounter++;
            ValidSourceCount = 0;
            // Unscaled time, so pausing or scaling game time does not stall captures or retries.
            double now = Time.unscaledTimeAsDouble;

            // Detect the rising edge of a zone settling on a new location.
            // Only the slots whose captured range actually reaches the
            // settled zone are invalidated.
            InteractiveZoneTracker.Update(now, out bool zoneJustSettled);
            if (zoneJustSettled)
            {
                // Only slots within the current capacity can hold data. Invalid slots are skipped
                // because they are captured anyway.
                for (int i = 0; i < _slotCapacity; i++)
                {
                    var s = _slots[i];
                    if (!s.IsValid) continue;
                    Bounds slotBounds = new Bounds(
                        s.CapturedEyePos, Vector3.one * (2f * s.CapturedRange));
                    if (InteractiveZoneTracker.IntersectsSettledZone(slotBounds))
                        s.Dirty = true;
                }
            }

            if (activeSources == null || activeSources.Count == 0 || boardPresentation == null)
                return;

            // A reference comparison: any new presentation object discards the per-board capture
            // objects and the cached slots.
            if (!ReferenceEquals(_captureBoard, boardPresentation))
            {
                ResetBoardCache();
                _captureBoard = boardPresentation;
            }

            // Sources beyond MaxSlots are ignored for this frame.
            int sourceCount = Math.Min(activeSources.Count, MaxSlots);
            if (!EnsureResources(resolution, sourceCount, needCoarseCube, logger)) return;

            // Re-capture the FoV caches once pending floor capture meshes
            // have resolved.
            if (FloorCaptureMeshes.ResolvePending()) MarkAllDirty();

            // Order matters. Slots must be assigned before a shrink, because a shrink relocates
            // claimed slots and rewrites _sourceToSlot, and pruning reads the claims made here.
            AssignStableSlots(activeSources, sourceCount);
            TryShrinkIdleCapacity(sourceCount);
            PruneIdleSlotCaptures();

            double movementInterval = FoVLogic.GetMovementCaptureInterval(dragMode);
            // A non-positive interval counts as 1/30 s for the in-zone cadence test, so that test
            // always has a finite period.
            double effectiveMovementInterval = movementInterval > 0.0 ? movementInterval : 1.0 / 30.0;
            bool smoothCadence = dragMode == DragUpdateMode.Smooth60Hz;
            if (_lastDragMode != dragMode)
            {
                // A cadence switch brings each source's retained deadline
                // into the new clock. Switching never creates an instant
                // update for a source whose cadence already elapsed.
                foreach (var s in _slots)
                    s.NextMovementCaptureTime = s.LastAttemptTime + movementInterval;
                _lastDragMode = dragMode;
            }

            _dirtyCaptureOrder.Clear();
            _movingCaptureOrder.Clear();
            _auxQueue.Clear();
            for (int i = 0; i < sourceCount; i++)
            {
                int slotIdx = _sourceToSlot[i];
                var slot = _slots[slotIdx];
                var source = activeSources[i];
                // Throttled up front (before its motion is computed): a
                // recently failed slot is skipped without paying motion work.
                if (now < slot.RetryAt) continue;

                // LastMotionTime marks the last frame in which the eye moved more than 0.001 units
                // (the square root of 0.000001). So now minus LastMotionTime is how long the token
                // has been still.
                var eyePos = new Vector3(source.EyeX, source.EyeY, source.EyeZ);
                // An invalid slot must not accumulate stale motion from
                // before its snapshot was invalidated.
                if (!slot.IsValid ||
                    (slot.LastLiveEyePos - eyePos).sqrMagnitude > 0.000001f)
                {
                    slot.LastMotionTime = now;
                    slot.LastLiveEyePos = eyePos;
                }

                float livePerceptionRange = FoVLogic.ComputeEffectiveCaptureRange(
                    captureRange, source.EffectiveRangeTiles);
                // Geometry is captured a little beyond the perception range: rounded up to a
                // multiple of 8 but never past captureRange. A modest range increase then stays
                // covered and does not trip the recapture test below. Example: perception 10 with
                // captureRange 30 gives max(10, min(30, 16)) = 16; perception 30 gives max(30,
                // min(30, 32)) = 30.
                float captureGeometryRange = Mathf.Max(
                    livePerceptionRange,
                    Mathf.Min(captureRange, Mathf.Ceil(livePerceptionRange / 8f) * 8f));
                _captureRanges[i] = captureGeometryRange;
                Bounds liveRange = new Bounds(
                    eyePos, Vector3.one * (2f * livePerceptionRange));
                // Uses the live perception box, not the captured one. A trigger higher than the
                // one recorded marks the slot dirty, and recording it at once stops the same
                // trigger from repeating.
                bool wasInZone = InteractiveZoneTracker.IntersectsActiveZone(
                    liveRange, out int zoneTrigger);
                if (wasInZone && zoneTrigger > slot.CapturedInteractiveTrigger)
                {
                    slot.CapturedInteractiveTrigger = zoneTrigger;
                    slot.Dirty = true;
                }

                // Event-driven: only capture when the board changed or the
                // creature moved past the threshold (or our slot is stale).
                if (!slot.IsValid || slot.Dirty ||
                    slot.CapturedBoardCounter != boardCounter ||
                    livePerceptionRange > slot.CapturedRange + 0.01f)
                {
                    // Dirty sources skip the movement test and are placed ahead of every moving
                    // source.
                    _dirtyCaptureOrder.Add(i);
                    continue;
                }

                // Otherwise capture for movement, or at the drag cadence
                // while the source is inside an active zone.
                double deadline = smoothCadence
                    ? slot.NextMovementCaptureTime
                    : slot.LastAttemptTime + movementInterval;
                // In Smooth60Hz mode the deadline is the slot's scheduled next capture, advanced
                // only when a capture runs; other modes use a fixed interval after the last
                // attempt. FoVLogic decides from the distance moved since capture, the time spent
                // still and the time left until that deadline.
                bool movementReady = FoVLogic.ShouldCaptureMovement(
                    dragMode,
                    (slot.CapturedEyePos - eyePos).sqrMagnitude,
                    now - slot.LastMotionTime,
                    deadline - now);
                // Inside an active zone a source also recaptures at the drag cadence without
                // moving. The 0.0005 s slack lets a frame that arrives a fraction of a millisecond
                // early still count.
                bool cadenceReady = wasInZone &&
                    (dragMode == DragUpdateMode.Immediate ||
                     now - slot.LastAttemptTime >= effectiveMovementInterval - 0.0005);
                // A source that gets no capture may still queue a helper-cube rebuild, which
                // reuses its cached exact cube instead of rendering the board.
                if (movementReady || cadenceReady)
                    _movingCaptureOrder.Add(i);
                else if (needCoarseCube && MissingAux(slot))
                    _auxQueue.Add(slotIdx);
            }

            // Both queues put never-captured slots first, then those attempted longest ago, so
            // deferred work rotates across frames.
            SortByPriority(_dirtyCaptureOrder);
            SortByPriority(_movingCaptureOrder);

            // Keep the per-frame cap as authoritative stage-change work.
            // Moving tokens consume only otherwise-free capacity, so
            // additional tokens reduce each token's cadence instead of
            // multiplying capture work.
            int captureLimit = Math.Max(1, maxCapturesPerFrame);
            // Example: a limit of 3 with 1 dirty and 4 moving sources appends the two moving
            // sources attempted longest ago. When dirty sources alone exceed the limit, no moving
            // source is added and the excess waits for a later frame.
            for (int i = 0;
                 i < _movingCaptureOrder.Count && _dirtyCaptureOrder.Count < captureLimit;
                 i++)
                _dirtyCaptureOrder.Add(_movingCaptureOrder[i]);

            int processed = Math.Min(captureLimit, _dirtyCaptureOrder.Count);
            for (int n = 0; n < processed; n++)
            {
                int i = _dirtyCaptureOrder[n];
                int slotIdx = _sourceToSlot[i];
                var source = activeSources[i];
                var slot = _slots[slotIdx];
                // The attempt is stamped before capturing, even if the capture fails, which sends
                // this source to the back of both priority orders next frame.
                slot.LastAttemptTime = now;
                if (smoothCadence)
                {
                    slot.NextMovementCaptureTime = FoVLogic.AdvanceMovementCaptureDeadline(
                        slot.NextMovementCaptureTime,
                        now,
                        movementInterval);
                }
                float captureGeometryRange = _captureRanges[i];
                CaptureSlot(slotIdx, source, boardPresentation,
                            boardCounter, captureGeometryRange,
                            needCoarseCube, logger);
            }

            // Auxiliary rebuilds only use the capacity left over by the
            // exact captures this frame.
            for (int n = 0; n < _auxQueue.Count && n < captureLimit - processed; n++)
            {
                int slotIdx = _auxQueue[n];
                // Uses the slot's own captured range, so the helper cubes match the exact cube
                // they are built from.
                RebuildAuxFromExistingSlot(slotIdx, _slots[slotIdx].CapturedRange);
            }

            // Starts as the request flag and is cleared if any packed slot lacks a required helper
            // cube.
            _auxReady = needCoarseCube;
            int packed = 0;
            for (int i = 0; i < sourceCount; i++)
            {
                int slotIdx = _sourceToSlot[i];
                var slot = _slots[slotIdx];
                if (!slot.IsValid) continue;
                if (MissingAux(slot)) _auxReady = false;
                var source = activeSources[i];
                // The packed range is capped by the captured range, so the reported range never
                // exceeds what the cached cube covers.
                PackedPosRange[packed] = new Vector4(
                    slot.CapturedEyePos.x, slot.CapturedEyePos.y, slot.CapturedEyePos.z,
                    Mathf.Min(source.EffectiveRangeTiles, slot.CapturedRange));
                // The slot index in x points to this source's six layers, which start at slotIdx*6
                // in the cube arrays.
                PackedParams[packed] = new Vector4(slotIdx, rangeFadeTiles, selfRevealRadius, 1f);
                PackedLivePos[packed] = new Vector4(source.EyeX, source.EyeY, source.EyeZ, 1f);
                PackedSourceIds[packed] = source.Id;
                packed++;
            }
            ValidSourceCount = packed;
        }

        /// <summary>
        /// Rebuilds only the low and coarse cubes from an existing exact cube. UpdateCoarseCubemap
        /// always reads the scratch cube, so with an array the slot's six layers are first copied
        /// back into it. With one slot the scratch cube already is that slot's storage.
        /// </summary>
        private void RebuildAuxFromExistingSlot(int slotIdx, float captureRange)
        {
            if (_scratchCubemap == null) return;

            if (_cubeArray != null)
                for (int f = 0; f < 6; f++)
                    Graphics.CopyTexture(_cubeArray, slotIdx * 6 + f, 0, _scratchCubemap, f, 0);

            UpdateCoarseCubemap(slotIdx, captureRange);
            var slot = _slots[slotIdx];
            slot.HasLow = _lowResolution > 0;
            slot.HasCoarse = _coarseResolution > 0;
        }

        /// <summary>
        /// A helper cube counts as missing only if it exists at service level, so a zero resolution
        /// never marks a slot as lacking it.
        /// </summary>
        private bool MissingAux(SlotState slot)
        {
            return (_coarseResolution > 0 && !slot.HasCoarse) ||
                   (_lowResolution > 0 && !slot.HasLow);
        }

        /// <summary>
        /// Stable insertion sort in place. With at most twelve entries it needs no allocation and
        /// no comparer delegate.
        /// </summary>
        private void SortByPriority(List<int> indices)
        {
            for (int i = 1; i < indices.Count; i++)
            {
                int value = indices[i];
                int j = i;
                for (; j > 0 && CompareCapturePriority(value, indices[j - 1]) < 0; j--)
                    indices[j] = indices[j - 1];
                indices[j] = value;
            }
        }

        /// <summary>
        /// Invalid slots come before valid ones, because false compares below true; ties go to the
        /// earlier LastAttemptTime. A newly assigned slot has negative infinity there and so leads.
        /// </summary>
        private int CompareCapturePriority(int left, int right)
        {
            SlotState a = _slots[_sourceToSlot[left]];
            SlotState b = _slots[_sourceToSlot[right]];
            int validCompare = a.IsValid.CompareTo(b.IsValid);
            return validCompare == 0 ? a.LastAttemptTime.CompareTo(b.LastAttemptTime) : validCompare;
        }

        /// <summary>
        /// Stable assignment scoped to the current slot capacity. A token
        /// keeps its cached cube while it remains present; a newly added
        /// token replaces the least recently used slot once all slots are
        /// occupied, limiting normal churn to one cubemap rebuild.
        /// </summary>
        private void AssignStableSlots(
            IReadOnlyList<ResolvedVisionSource> activeSources,
            int sourceCount)
        {
            for (int s = 0; s < MaxSlots; s++) _slotClaimed[s] = false;

            // First pass: existing bindings are kept by case-insensitive id, within the current
            // capacity only. A slot matched once is claimed, so a duplicate id ends up in a
            // different slot.
            for (int i = 0; i < sourceCount; i++)
            {
                _sourceToSlot[i] = -1;
                string id = activeSources[i].Id;
                for (int s = 0; s < _slotCapacity; s++)
                {
                    if (!_slotClaimed[s] &&
                        string.Equals(_slots[s].CreatureId, id, StringComparison.OrdinalIgnoreCase))
                    {
                        _sourceToSlot[i] = s;
                        _slotClaimed[s] = true;
                        _slots[s].LastUsedFrame = _frameCounter;
                        break;
                    }
                }
            }

            // Unmatched sources are handled only after all matches, so that no existing binding is
            // evicted for a newcomer.
            for (int i = 0; i < sourceCount; i++)
            {
                if (_sourceToSlot[i] >= 0) continue;

                int slotIdx = FindFreeOrLruSlot();
                _sourceToSlot[i] = slotIdx;
                _slotClaimed[slotIdx] = true;

                var slot = _slots[slotIdx];
                slot.CreatureId = activeSources[i].Id;
                slot.IsValid = false;
                slot.HasLow = false;
                slot.HasCoarse = false;
                slot.Dirty = true;
                slot.CapturedInteractiveTrigger = 0;
                slot.LastUsedFrame = _frameCounter;

                // The first exact geometry pass captures the source immediately.
                slot.RetryAt = 0.0;
                // Negative infinity sorts the new slot ahead of all others and makes every
                // elapsed-time test pass at once.
                slot.LastAttemptTime = double.NegativeInfinity;
                slot.NextMovementCaptureTime = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// Prefers a never-used slot, then any unclaimed slot without a valid cube, then the
        /// unclaimed slot used longest ago. EnsureResources leaves at least as many slots as
        /// sources, so an unclaimed slot is always available here.
        /// </summary>
        private int FindFreeOrLruSlot()
        {
            for (int i = 0; i < _slotCapacity; i++)
                if (!_slotClaimed[i] && String.IsNullOrEmpty(_slots[i].CreatureId))
                    return i;

            int chosen = 0;
            int oldestFrame = Int32.MaxValue;
            for (int i = 0; i < _slotCapacity; i++)
            {
                if (_slotClaimed[i]) continue;
                if (!_slots[i].IsValid) return i;
                if (_slots[i].LastUsedFrame < oldestFrame)
                {
                    oldestFrame = _slots[i].LastUsedFrame;
                    chosen = i;
                }
            }
            return chosen;
        }

        /// <summary>
        /// Renders one source into the scratch cube and publishes it to the slot. Any failure
        /// leaves the slot invalid and blocks it for one second through RetryAt, while other
        /// sources continue.
        /// </summary>
        private void CaptureSlot(
            int slotIdx,
            ResolvedVisionSource source,
            BoardPresentation boardPresentation,
            int boardCounter,
            float captureRange,
            bool needCoarseCube,
            ManualLogSource logger)
        {
            try
            {
                // The far plane limits the capture to the geometry range, and the background value
                // written where nothing is drawn is derived from the same range.
                _captureCamera.farClipPlane = captureRange;
                _captureCamera.backgroundColor = new Color(
                    FoVLogic.ComputeClearColorChannel(captureRange), 0f, 0f, 0f);

                float3 eye = new float3(source.EyeX, source.EyeY, source.EyeZ);
                if (!_useNativeFallback)
                {
                    try
                    {
                        BoardOccluderCapture slotCapture = _slotCaptures[slotIdx];
                        // Capture objects are created on first use per slot and kept across
                        // frames. The line logging which path is used is written once per board.
                        if (slotCapture == null)
                        {
                            slotCapture = new BoardOccluderCapture(
                                boardPresentation,
                                CameraController.Instance.CullingComputeShader,
                                _sharedTransforms);
                            _slotCaptures[slotIdx] = slotCapture;
                            if (!_loggedCaptureMode)
                            {
                                _loggedCaptureMode = true;
                                logger?.LogInfo(slotCapture.UsesCamera
                                    ? "FoV capture uses the cubemap camera."
                                    : "FoV capture renders directly into cubemap faces.");
                            }
                        }

                        if (slotCapture.UsesCamera)
                            CaptureWithCamera(
                                boardPresentation, slotCapture, eye, captureRange);
                        else
                            DrawBoardCubemap(
                                boardPresentation, slotCapture, eye, captureRange);
                    }
                    catch (Exception ex)
                    {
                        // A failure in the per-slot path switches this whole board to the native
                        // routine and discards all per-slot captures. The flag is checked again
                        // just below, so this source is still captured in the same call.
                        _useNativeFallback = true;
                        DisposeSlotCaptures();
                        logger?.LogWarning(
                            "FoV capture using native fallback on this board: " +
                            ex.Message);
                    }
                }
                if (_useNativeFallback)
                    CaptureWithCamera(
                        boardPresentation, null, eye, captureRange);

                // Atomically publish the new near/far cube into its slot.
                if (_cubeArray != null)
                    for (int f = 0; f < 6; f++)
                        Graphics.CopyTexture(_scratchCubemap, f, 0, _cubeArray, slotIdx * 6 + f, 0);

                // Without helper cubes requested, HasLow and HasCoarse end up false, so MissingAux
                // queues a rebuild once they are needed again.
                if (needCoarseCube)
                    UpdateCoarseCubemap(slotIdx, captureRange);

                var cachedSlot = _slots[slotIdx];
                cachedSlot.CreatureId = source.Id;
                cachedSlot.CapturedEyePos = new Vector3(source.EyeX, source.EyeY, source.EyeZ);
                cachedSlot.CapturedBoardCounter = boardCounter;
                cachedSlot.CapturedRange = captureRange;
                cachedSlot.IsValid = true;
                cachedSlot.HasLow = needCoarseCube && _lowResolution > 0;
                cachedSlot.HasCoarse = needCoarseCube && _coarseResolution > 0;
                cachedSlot.Dirty = false;
                cachedSlot.LastUsedFrame = _frameCounter;
            }
            catch (Exception ex)
            {
                _slots[slotIdx].IsValid = false;
                _slots[slotIdx].RetryAt = Time.unscaledTimeAsDouble + 1.0;
                string name = String.IsNullOrEmpty(source.Name) ? source.Id : source.Name;
                logger?.LogWarning("FoV cubemap capture failed for '" + name + "': " + ex.Message);
            }
        }

        // One command buffer renders the low and coarse auxiliary cubes
        // from the full-resolution scratch cubemap.
        private void UpdateCoarseCubemap(int slotIdx, float captureRange)
        {
            if (_coarseMaterial == null || _scratchCubemap == null ||
                _auxCmd == null || _quadMesh == null) return;
            // Packed into the w component of each face's normal vector. Example: a range of 16
            // gives 3*256+0.5 = 768.5.
            float discK = 3f * captureRange * captureRange + 0.5f;
            _coarseMaterial.SetTexture(ScratchCubeId, _scratchCubemap);
            _coarseMaterial.SetFloat(CubeSizeId, _scratchCubemap.width);
            _coarseMaterial.SetFloat(LowSizeId, _lowResolution);
            _coarseMaterial.SetFloat(CoarseSizeId, _coarseResolution);
            for (int f = 0; f < 6; f++)
            {
                var n = CoarseNormals[f];
                _faceBlocks[f].SetVector(CoarseFaceNormalId, new Vector4(n.x, n.y, n.z, discK));
            }
            // Targets follow the same rule as the public properties: the array when there are
            // several slots, otherwise the single cube.
            RenderTexture lowTarget = _lowCubeArray != null ? _lowCubeArray : _lowScratchCubemap;
            RenderTexture coarseTarget = _coarseCubeArray != null ? _coarseCubeArray : _coarseScratchCubemap;
            if ((lowTarget == null || _lowResolution <= 0) &&
                (coarseTarget == null || _coarseResolution <= 0)) return;
            _auxCmd.Clear();
            _auxCmd.SetViewProjectionMatrices(Matrix4x4.identity, OrthoZeroToOne);
            if (lowTarget != null && _lowResolution > 0)
            {
                // Array layers are addressed as slotIdx*6+face with CubemapFace.Unknown. A plain
                // cube is addressed through the face enum, which is why the face tables follow its
                // order.
                bool lowArray = lowTarget.dimension == TextureDimension.CubeArray;
                for (int f = 0; f < 6; f++)
                {
                    if (lowArray) _auxCmd.SetRenderTarget(lowTarget, 0, CubemapFace.Unknown, slotIdx * 6 + f);
                    else _auxCmd.SetRenderTarget(lowTarget, 0, (CubemapFace)f);
                    _auxCmd.DrawMesh(_quadMesh, Matrix4x4.identity, _coarseMaterial, 0, LowPass, _faceBlocks[f]);
                }
            }
            if (coarseTarget != null && _coarseResolution > 0)
            {
                bool coarseArray = coarseTarget.dimension == TextureDimension.CubeArray;
                for (int f = 0; f < 6; f++)
                {
                    if (coarseArray) _auxCmd.SetRenderTarget(coarseTarget, 0, CubemapFace.Unknown, slotIdx * 6 + f);
                    else _auxCmd.SetRenderTarget(coarseTarget, 0, (CubemapFace)f);
                    _auxCmd.DrawMesh(_quadMesh, Matrix4x4.identity, _coarseMaterial, 0, CoarsePass, _faceBlocks[f]);
                }
            }
            // Restores the active render texture even if execution throws, so the targets set in
            // the buffer do not leak into later rendering.
            var previousRenderTexture = RenderTexture.active;
            try { Graphics.ExecuteCommandBuffer(_auxCmd); }
            finally { RenderTexture.active = previousRenderTexture; }
        }

        /// <summary>
        /// One wrapper, so the camera path and the direct path pass the same camera, materials and
        /// floor mesh to the slot capture.
        /// </summary>
        private void DrawBoardCubemap(BoardPresentation board, BoardOccluderCapture slotCapture,
                                      float3 eye, float range)
        {
            slotCapture.Capture(
                board, _captureCamera, eye, range, _scratchCubemap,
                _tilePropOccluderMaterial, _dummyFloorMesh,
                _standardOccluderMaterial);
        }
        private void CaptureWithCamera(
            BoardPresentation board,
            BoardOccluderCapture slotCapture,
            float3 eye,
            float range)
        {
            // Disable batch shadows and the shadow distance during the
            // capture and restore both afterwards.
            float shadowDistance = QualitySettings.shadowDistance;
            bool shadowsWereEnabled;
            // If the reflected field is missing or is not a bool, shadowsWereEnabled stays false,
            // and batch shadows are neither turned off nor back on.
            object shadowValue = BatchShadows?.GetValue(null);
            shadowsWereEnabled = shadowValue is bool value && value;
            try
            {
                if (shadowsWereEnabled)
                    SharedBatchRenderer.SetBatchShadowRenderingState(false);
                QualitySettings.shadowDistance = 0f;

                // Returning here still runs the finally block, so shadow settings are restored on
                // both paths.
                if (slotCapture != null)
                {
                    DrawBoardCubemap(board, slotCapture, eye, range);
                    return;
                }

                // The static camera reference is set only for the native draw and is always
                // cleared in finally.
                OccluderCaptureMeshes.CaptureCamera = _captureCamera;
                board.CullAndRenderOccludersToCubemap(
                    _captureCamera,
                    eye,
                    range,
                    _scratchCubemap,
                    _tilePropOccluderMaterial,
                    _dummyFloorMesh,
                    _standardOccluderMaterial,
                    OccluderLayerId);
            }
            finally
            {
                OccluderCaptureMeshes.CaptureCamera = null;
                QualitySettings.shadowDistance = shadowDistance;
                if (shadowsWereEnabled)
                    SharedBatchRenderer.SetBatchShadowRenderingState(true);
            }
        }

        /// <summary>
        /// Returns false until the capture camera, materials and a cube allocation exist, and
        /// UpdateCaptures then skips the frame. One-time setup waits for ViewPointManager and both
        /// of its occluder shaders, so early calls simply try again on the next frame.
        /// </summary>
        private bool EnsureResources(
            int resolution,
            int sourceCount,
            bool needCoarseCube,
            ManualLogSource logger)
        {
            if (!_resourcesInitialized)
            {
                if (!SimpleSingletonBehaviour<ViewPointManager>.HasInstance) return false;
                var vpm = ViewPointManager.Instance;
                if (vpm == null || vpm.StandardOccluderShader == null || vpm.TilePropOccluderShader == null) return false;

                _captureCameraObj = new GameObject("TSDynamicFoV_CaptureCamera") {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Kept inactive so Unity never renders this camera on its own; only the capture
                // code uses it.
                _captureCameraObj.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_captureCameraObj);
                _captureCamera = _captureCameraObj.AddComponent<Camera>();
                _captureCamera.nearClipPlane = 0.1f;
                _captureCamera.farClipPlane = 30f;
                _captureCamera.aspect = 1f;
                // A square 90-degree frustum is the shape of one cube face.
                _captureCamera.fieldOfView = 90f;
                _captureCamera.renderingPath = RenderingPath.Forward;
                _captureCamera.depthTextureMode = DepthTextureMode.None;
                _captureCamera.clearFlags = CameraClearFlags.SolidColor;
                _captureCamera.backgroundColor = new Color(FoVLogic.ComputeClearColorChannel(
                    _captureCamera.farClipPlane), 0f, 0f, 0f);
                _captureCamera.allowHDR = true;
                _captureCamera.cullingMask = 1 << OccluderLayerId;

                _dummyCubeObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _dummyCubeObj.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_dummyCubeObj);
                _dummyCubeObj.hideFlags = HideFlags.HideAndDontSave;
                // Only the primitive's mesh is used, as the floor mesh handed to every capture;
                // the collider is removed from the hidden object.
                var col = _dummyCubeObj.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                _dummyFloorMesh = _dummyCubeObj.GetComponent<MeshFilter>().sharedMesh;

                _quadMesh = CreateFullscreenQuadMesh();
                _auxCmd = new CommandBuffer { name = "TSDynamicFoV_AuxCubeDownsample" };
                _standardOccluderMaterial = new Material(vpm.StandardOccluderShader) { hideFlags = HideFlags.HideAndDontSave };
                _tilePropOccluderMaterial = new Material(vpm.TilePropOccluderShader) { enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
                _resourcesInitialized = true;
                logger?.LogInfo("Initialized TSDynamicFoV occluder capture camera and materials.");
            }

            int requestedCapacity = QuantizeCapacity(sourceCount);
            // With one slot no array is expected, so only the scratch cube must still exist
            // natively.
            bool textureReady = _scratchCubemap != null && _scratchCubemap.IsCreated() &&
                                (_slotCapacity == 1 || (_cubeArray != null && _cubeArray.IsCreated()));
            if (resolution == _requestedResolution &&
                textureReady)
            {
                CheckAuxTextures();

                // Already enough slots. Shrinking is left to TryShrinkIdleCapacity, so it happens
                // only after sustained lower demand.
                if (requestedCapacity <= _slotCapacity)
                {
                    SyncAuxTextures(needCoarseCube);
                    return true;
                }

                // Growth first tries to keep existing cubes. sourceCount 0 is passed because
                // growing never relocates slots. On failure it falls through to a full
                // reallocation, which clears every slot.
                if (TryResizePreservingSlots(requestedCapacity, 0))
                {
                    _shrinkEligibleFrames = 0;
                    SyncAuxTextures(needCoarseCube);
                    return true;
                }
            }

            bool sameRequest = resolution == _requestedResolution &&
                               requestedCapacity == _requestedCapacity;
            double now = Time.unscaledTimeAsDouble;
            // An unchanged request that failed is retried at most once a second; a changed
            // resolution or capacity is tried at once.
            if (sameRequest && now < _nextAllocationAttempt) return false;

            _requestedResolution = resolution;
            _requestedCapacity = requestedCapacity;
            _shrinkEligibleFrames = 0;
            // Do not reallocate on every repaint when memory is exhausted.
            _nextAllocationAttempt = now + 1.0;
            ReleaseRenderTextures();
            ResetSlots();

            // Halving fallback: a request of 1024 tries 1024, 512, then 256 and stops, skipping
            // sizes above the device cubemap limit. A request of 300 tries only 300, since 150 is
            // below the floor.
            int maxCube = SystemInfo.maxCubemapSize;
            for (int candidate = resolution; candidate >= 256; candidate /= 2)
            {
                if (candidate > maxCube) continue;
                try
                {
                    if (TryCreateRenderTextures(candidate, requestedCapacity, needCoarseCube))
                    {
                        if (candidate < resolution)
                            logger?.LogWarning(
                                $"FoV cubemap: {candidate} instead of {resolution} " +
                                $"for {requestedCapacity} sources.");
                        return true;
                    }
                }
                catch (UnityException ex)
                {
                    logger?.LogWarning(
                        $"Could not allocate FoV cubemap {candidate}: {ex.Message}");
                }

                ReleaseRenderTextures();
            }

            // The failure warning is logged only for a new request, so the once-a-second retries
            // of the same request do not flood the log.
            if (!sameRequest)
                logger?.LogWarning(
                    $"Could not allocate a FoV cubemap for {requestedCapacity} " +
                    $"sources at {resolution} or below.");
            return false;
        }

        /// <summary>
        /// Example: capacity 8 with three sources needs 4, and after 301 consecutive such frames
        /// the cubes are resized to 4. Any frame that needs the full capacity resets the count.
        /// </summary>
        private void TryShrinkIdleCapacity(int sourceCount)
        {
            int requestedCapacity = QuantizeCapacity(sourceCount);
            if (requestedCapacity >= _slotCapacity || _actualResolution <= 0)
            {
                _shrinkEligibleFrames = 0;
                return;
            }

            if (++_shrinkEligibleFrames <= IdleCaptureReleaseFrames) return;
            _shrinkEligibleFrames = 0;
            // The counter is reset before the attempt, so a failed shrink is tried again only
            // after another full idle period.
            TryResizePreservingSlots(requestedCapacity, sourceCount);
        }

        /// <summary>
        /// Copies one slot's six faces. Index 0 also addresses a single cube, whose layers are its
        /// six faces.
        /// </summary>
        private static void CopyFaces(RenderTexture source, int src, RenderTexture dest, int dst)
        {
            for (int f = 0; f < 6; f++)
                Graphics.CopyTexture(source, src * 6 + f, 0, dest, dst * 6 + f, 0);
        }

        /// <summary>
        /// A capacity of 1 gets a plain cube without a depth buffer; anything larger gets an array.
        /// </summary>
        private static RenderTexture NewAux(
            int size, int capacity, GraphicsFormat format, string name)
        {
            return capacity == 1
                ? CreateCube(size, 0, format, name)
                : CreateCubeArray(size, capacity, format, name);
        }

        // Keep every still-valid captured cache through a capacity change
        // instead of forcing a full recapture for the remaining sources.
        private bool TryResizePreservingSlots(int capacity, int sourceCount)
        {
            // Builds new textures at the current resolution, copies the valid slots into them, and
            // only then swaps them in. Any failure before that destroys the new textures and
            // leaves the old ones and all slot state untouched.
            int oldCapacity = _slotCapacity;
            int keep = Math.Min(capacity, oldCapacity);
            for (int i = 0; i < keep; i++) _resizeFrom[i] = i;
            // When shrinking, each source bound above the new capacity moves into the lowest
            // unclaimed slot below it. Example: 8 to 4 with slots 0 and 1 claimed and a source in
            // slot 6 gives _resizeFrom[2] = 6. If no unclaimed slot is left, the resize fails.
            if (capacity < oldCapacity)
            {
                int freeSlot = 0;
                for (int source = 0; source < sourceCount; source++)
                {
                    int slot = _sourceToSlot[source];
                    if (slot < capacity) continue;
                    while (freeSlot < capacity && _slotClaimed[freeSlot]) freeSlot++;
                    if (freeSlot >= capacity) return false;
                    _resizeFrom[freeSlot++] = slot;
                }
            }

            bool committed = false;
            RenderTexture newExact = null, newLow = null, newCoarse = null;
            try
            {
                if (capacity > 1)
                {
                    newExact = CreateCubeArray(
                        _actualResolution, capacity, _depthFormat,
                        "TSDynamicFoV_CubeArray");
                    if (newExact == null) return false;
                }
                if (_lowResolution > 0)
                {
                    newLow = NewAux(
                        _lowResolution, capacity, _depthFormat,
                        "TSDynamicFoV_Low");
                    if (newLow == null) return false;
                }
                if (_coarseResolution > 0)
                {
                    newCoarse = NewAux(
                        _coarseResolution, capacity, _coarseFormat,
                        "TSDynamicFoV_Coarse");
                    if (newCoarse == null) return false;
                }

                for (int dst = 0; dst < keep; dst++)
                {
                    int src = _resizeFrom[dst];
                    var slot = _slots[src];
                    if (!slot.IsValid) continue;

                    // When the new capacity is 1 no array is created, and slot 0 is copied into
                    // the scratch cube, which then becomes its storage.
                    CopyFaces(
                        DepthCube, src,
                        newExact != null ? newExact : _scratchCubemap,
                        dst);
                    if (newLow != null && slot.HasLow)
                        CopyFaces(LowDepthCube, src, newLow, dst);
                    if (newCoarse != null && slot.HasCoarse)
                        CopyFaces(CoarseDepthCube, src, newCoarse, dst);
                }
                committed = true;
            }
            catch (UnityException)
            {
                return false;
            }
            finally
            {
                if (!committed)
                {
                    DestroyRenderTexture(ref newExact);
                    DestroyRenderTexture(ref newLow);
                    DestroyRenderTexture(ref newCoarse);
                }
            }

            // The scratch cube is kept; only the array and the helper textures are replaced.
            DestroyRenderTexture(ref _cubeArray);
            DestroyRenderTexture(ref _lowCubeArray);
            DestroyRenderTexture(ref _coarseCubeArray);
            DestroyRenderTexture(ref _lowScratchCubemap);
            DestroyRenderTexture(ref _coarseScratchCubemap);
            _cubeArray = newExact;
            if (capacity == 1)
            {
                _lowScratchCubemap = newLow;
                _coarseScratchCubemap = newCoarse;
            }
            else
            {
                _lowCubeArray = newLow;
                _coarseCubeArray = newCoarse;
            }

            // Slot records and capture helpers are swapped rather than copied, so moved data and
            // its bookkeeping stay together, and sources are rebound to their new indices.
            for (int dst = 0; dst < keep; dst++)
            {
                int src = _resizeFrom[dst];
                if (src == dst) continue;
                (_slots[dst], _slots[src]) = (_slots[src], _slots[dst]);
                (_slotCaptures[dst], _slotCaptures[src]) = (_slotCaptures[src], _slotCaptures[dst]);
                _slotClaimed[dst] = true;
                _slotClaimed[src] = false;
                for (int source = 0; source < sourceCount; source++)
                    if (_sourceToSlot[source] == src) _sourceToSlot[source] = dst;
            }
            // Slots beyond the new capacity are emptied, so no slot state remains without a
            // texture layer behind it.
            for (int slot = capacity; slot < oldCapacity; slot++)
            {
                ClearSlotState(_slots[slot]);
                _slotCaptures[slot]?.Dispose();
                _slotCaptures[slot] = null;
            }
            // Setting _requestedCapacity too keeps the throttle comparison in EnsureResources in
            // line with the new size.
            _slotCapacity = _requestedCapacity = capacity;
            return true;
        }

        /// <summary>
        /// The scratch cube gets a 24-bit depth buffer because geometry is rendered into it; the
        /// arrays only receive copies and have none. Capacity and resolution are recorded only
        /// after both allocations succeed; on a partial result the caller releases what was made.
        /// </summary>
        private bool TryCreateRenderTextures(
            int resolution, int capacity, bool needCoarseCube)
        {
            // Single-channel FP32 depth, with a two-channel FP32 fallback.
            _depthFormat = SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat, FormatUsage.Render) &&
                           SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat, FormatUsage.Sample)
                ? GraphicsFormat.R32_SFloat
                : GraphicsFormat.R32G32_SFloat;
            _scratchCubemap = CreateCube(
                resolution, 24, _depthFormat, "TSDynamicFoV_ScratchCube");
            if (_scratchCubemap == null) return false;

            if (capacity > 1)
            {
                _cubeArray = CreateCubeArray(
                    resolution, capacity, _depthFormat, "TSDynamicFoV_CubeArray");
                if (_cubeArray == null) return false;
            }

            _actualResolution = resolution;
            _slotCapacity = capacity;

            if (needCoarseCube) EnsureAuxTextures();
            return true;
        }

        private void CheckAuxTextures()
        {
            // Check that the native targets still exist rather than only
            // testing managed references.
            bool lowInvalid = _lowResolution > 0 &&
                              (LowDepthCube == null || !LowDepthCube.IsCreated());
            bool coarseInvalid = _coarseResolution > 0 &&
                                 (CoarseDepthCube == null || !CoarseDepthCube.IsCreated());
            if (!lowInvalid && !coarseInvalid) return;

            if (lowInvalid) ReleaseLowTextures();
            if (coarseInvalid) ReleaseCoarseTextures();
            // Slot flags are cleared so each slot queues a rebuild from its exact cube, and the
            // retry timer is reset so allocation is tried again without waiting.
            _nextAuxAttempt = 0.0;
            foreach (var slot in _slots)
            {
                if (lowInvalid) slot.HasLow = false;
                if (coarseInvalid) slot.HasCoarse = false;
            }
        }

        /// <summary>
        /// Called only once the exact cubes are ready. It brings the helper textures in line with
        /// whether they are requested this frame.
        /// </summary>
        private void SyncAuxTextures(bool needCoarseCube)
        {
            if (needCoarseCube)
            {
                // Keep retrying after transient failures. Above 256 both
                // auxiliaries are created; at 256 only the coarse cube.
                if (_coarseMaterial != null &&
                    (_coarseResolution == 0 ||
                     (_actualResolution > 256 && _lowResolution == 0)))
                    EnsureAuxTextures();
            }
            else if (_lowResolution > 0 || _coarseResolution > 0)
            {
                // The auxiliary caches are not needed, so reclaim the memory
                // immediately. They are recreated when needed again.
                _nextAuxAttempt = 0.0;
                ReleaseLowTextures();
                ReleaseCoarseTextures();
                for (int i = 0; i < MaxSlots; i++)
                {
                    _slots[i].HasLow = false;
                    _slots[i].HasCoarse = false;
                }
            }
        }

        /// <summary>
        /// At most one attempt every two seconds. The low cube is fixed at 256 and made only above
        /// 256. The coarse cube is 64 at exact resolutions of 512 and up, else 32. Example: 1024
        /// gives low 256 and coarse 64; 256 gives coarse 32 only.
        /// </summary>
        private void EnsureAuxTextures()
        {
            if (_coarseMaterial == null || _actualResolution <= 0 ||
                _slotCapacity <= 0 || Time.unscaledTimeAsDouble < _nextAuxAttempt)
                return;
            _nextAuxAttempt = Time.unscaledTimeAsDouble + 2.0;

            if (_actualResolution > 256 && _lowResolution == 0)
            {
                bool lowOk = _slotCapacity > 1
                    ? (_lowCubeArray = CreateCubeArray(
                        256, _slotCapacity, _depthFormat,
                        "TSDynamicFoV_LowArray")) != null
                    : (_lowScratchCubemap = CreateCube(
                        256, 0, _depthFormat,
                        "TSDynamicFoV_LowScratch")) != null;
                if (lowOk) _lowResolution = 256;
                else ReleaseLowTextures();
            }

            if (_coarseResolution == 0)
            {
                int coarseResolution = _actualResolution >= 512 ? 64 : 32;
                // Half-float RGBA is preferred, with full float as the fallback. If neither can be
                // rendered and sampled, no coarse cube is made and a later attempt tries again.
                _coarseFormat = SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, FormatUsage.Render) &&
                                SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, FormatUsage.Sample)
                    ? GraphicsFormat.R16G16B16A16_SFloat
                    : GraphicsFormat.R32G32B32A32_SFloat;
                if (SystemInfo.IsFormatSupported(_coarseFormat, FormatUsage.Render) &&
                    SystemInfo.IsFormatSupported(_coarseFormat, FormatUsage.Sample))
                {
                    bool coarseOk = _slotCapacity > 1
                        ? (_coarseCubeArray = CreateCubeArray(
                            coarseResolution, _slotCapacity, _coarseFormat,
                            "TSDynamicFoV_CoarseArray")) != null
                        : (_coarseScratchCubemap = CreateCube(
                            coarseResolution, 0, _coarseFormat,
                            "TSDynamicFoV_CoarseScratch")) != null;
                    if (coarseOk) _coarseResolution = coarseResolution;
                    else ReleaseCoarseTextures();
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the native texture cannot be created, and destroys
        /// the managed wrapper; callers treat null as an allocation failure.
        /// </summary>
        private static RenderTexture CreateCube(
            int resolution, int depthBits, GraphicsFormat format, string name)
        {
            var rt = new RenderTexture(resolution, resolution, depthBits, format, 0) {
                name = name,
                dimension = TextureDimension.Cube,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                useDynamicScale = false,
                bindTextureMS = false,
                antiAliasing = 1
            };
            try
            {
                if (rt.Create()) return rt;
                UnityEngine.Object.Destroy(rt);
            }
            catch (UnityException)
            {
                UnityEngine.Object.Destroy(rt);
            }
            return null;
        }

        /// <summary>
        /// Six layers per slot in one array, so slot s occupies layers 6s to 6s+5.
        /// </summary>
        private static RenderTexture CreateCubeArray(
            int resolution, int capacity, GraphicsFormat format, string name)
        {
            var desc = new RenderTextureDescriptor(resolution, resolution)
            {
                graphicsFormat = format,
                depthBufferBits = 0,
                dimension = TextureDimension.CubeArray,
                volumeDepth = capacity * 6,
                msaaSamples = 1,
                sRGB = false,
                useMipMap = false,
                autoGenerateMips = false,
                useDynamicScale = false
            };
            var rt = new RenderTexture(desc) {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            try
            {
                if (rt.Create()) return rt;
                UnityEngine.Object.Destroy(rt);
            }
            catch (UnityException)
            {
                UnityEngine.Object.Destroy(rt);
            }
            return null;
        }

        /// <summary>
        /// Unit square in the xy plane with matching UVs. UploadMeshData(true) frees the CPU copy,
        /// so the mesh cannot be edited afterwards.
        /// </summary>
        private static Mesh CreateFullscreenQuadMesh()
        {
            var mesh = new Mesh {
                name = "TSDynamicFoV_FullscreenQuad",
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.vertices = new[] {
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 1f, 0f),
                new Vector3(1f, 1f, 0f),
                new Vector3(1f, 0f, 0f)
            };
            mesh.uv = new[] {
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Frees the native memory before destroying the object, and nulls the caller's field so a
        /// second call does nothing.
        /// </summary>
        private static void DestroyRenderTexture(ref RenderTexture rt)
        {
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                rt = null;
            }
        }

        private void ReleaseLowTextures()
        {
            _lowResolution = 0;
            DestroyRenderTexture(ref _lowScratchCubemap);
            DestroyRenderTexture(ref _lowCubeArray);
        }

        private void ReleaseCoarseTextures()
        {
            _coarseResolution = 0;
            DestroyRenderTexture(ref _coarseScratchCubemap);
            DestroyRenderTexture(ref _coarseCubeArray);
        }

        /// <summary>
        /// Clears the references held by the command buffer and material before destroying the
        /// textures. Zeroing capacity and resolution makes EnsureResources allocate again.
        /// </summary>
        private void ReleaseRenderTextures()
        {
            _auxCmd?.Clear();
            if (_coarseMaterial != null) _coarseMaterial.SetTexture(ScratchCubeId, null);
            _nextAuxAttempt = 0.0;
            _auxReady = false;
            _slotCapacity = 0;
            _actualResolution = 0;
            ReleaseLowTextures();
            ReleaseCoarseTextures();
            DestroyRenderTexture(ref _scratchCubemap);
            DestroyRenderTexture(ref _cubeArray);
        }

        /// <summary>
        /// ResetBoardCache runs first, so per-slot captures are disposed before the textures.
        /// Clearing _resourcesInitialized lets a later UpdateCaptures set everything up again.
        /// </summary>
        public void Dispose()
        {
            ResetBoardCache();
            ReleaseRenderTextures();
            if (_auxCmd != null) { _auxCmd.Dispose(); _auxCmd = null; }
            if (_quadMesh != null) { UnityEngine.Object.Destroy(_quadMesh); _quadMesh = null; }
            if (_coarseMaterial != null) { UnityEngine.Object.Destroy(_coarseMaterial); _coarseMaterial = null; }
            if (_standardOccluderMaterial != null) { UnityEngine.Object.Destroy(_standardOccluderMaterial); _standardOccluderMaterial = null; }
            if (_tilePropOccluderMaterial != null) { UnityEngine.Object.Destroy(_tilePropOccluderMaterial); _tilePropOccluderMaterial = null; }
            if (_dummyCubeObj != null) { UnityEngine.Object.Destroy(_dummyCubeObj); _dummyCubeObj = null; }
            if (_captureCameraObj != null) { UnityEngine.Object.Destroy(_captureCameraObj); _captureCameraObj = null; }
            _captureCamera = null;
            _dummyFloorMesh = null;
            _resourcesInitialized = false;
        }

        /// <summary>
        /// Per-slot record. Captured fields describe the cube currently stored; LastLiveEyePos and
        /// LastMotionTime track the live token; RetryAt blocks scheduling after a failure;
        /// LastUsedFrame drives eviction and idle pruning.
        /// </summary>
        private sealed class SlotState
        {
            public string CreatureId;
            public Vector3 CapturedEyePos;
            public int CapturedBoardCounter;
            /// <summary>
            /// Highest interactive zone trigger already taken into account; a larger one marks the
            /// slot dirty.
            /// </summary>
            public int CapturedInteractiveTrigger;
            public float CapturedRange;
            public Vector3 LastLiveEyePos;
            public double LastMotionTime;
            public double LastAttemptTime;
            public double RetryAt;
            public double NextMovementCaptureTime;
            public bool IsValid;
            public bool HasLow;
            public bool HasCoarse;
            public bool Dirty;
            public int LastUsedFrame;
        }
    }
}
