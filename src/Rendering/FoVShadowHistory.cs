/*
 * Keeps a ping-pong pair of half-float history textures for one camera's field-of-view shadow pass
 * and decides each frame how much of the previous result may be blended in. Callers run the calls
 * in this order each frame: Resize to allocate, ObserveSources to compare the light sources with
 * those stored, BeginFrame to push blend weight, threshold, the previous view matrices and the
 * sample phase to the material, Record to queue the blits, and EndFrame to keep this frame's
 * matrices and swap the read and write textures. Invalidate, called on source changes, large
 * motion or disposal, makes the next frame ignore history.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicFoV.Rendering
{
    /// <summary>
    /// Per-eye history for the already-masked multi-source global-light shadow brightness.
    /// Horizontal motion is reprojected before the shadow curve, then depth/source geometry rejects occluded reuse.
    /// </summary>
    internal sealed class FoVShadowHistory : System.IDisposable
    {
        private static readonly int HistoryId = Shader.PropertyToID("_FoVHistory");
        private static readonly int OutputId = Shader.PropertyToID("_FoVHistoryOutput");
        private static readonly int PreviousProjectionId = Shader.PropertyToID("_FoVPrevViewProjection");
        private static readonly int PreviousDepthId = Shader.PropertyToID("_FoVPrevViewDepth");
        private static readonly int BlendId = Shader.PropertyToID("_FoVHistoryBlend");
        private static readonly int MaskPhaseId = Shader.PropertyToID("_FoVMaskPhase");

        /// <summary>
        /// These arrays have a fixed size of 12, so ObserveSources throws if count is above 12.
        /// </summary>
        private readonly string[] _sourceIds = new string[CubemapCaptureService.MaxSlots];
        private readonly Vector4[] _sourcePositions = new Vector4[CubemapCaptureService.MaxSlots];
        private readonly Vector4[] _sourceLivePositions = new Vector4[CubemapCaptureService.MaxSlots];
        private readonly Vector4[] _sourceParams = new Vector4[CubemapCaptureService.MaxSlots];
        private readonly RenderTexture[] _textures = new RenderTexture[2];
        private int _readIndex;
        private int _previousFrame = -1;
        private float _retryAt;
        private RenderTexture _depthCube;
        private Vector2Int _size;
        private int _boardCounter;
        private int _sourceCount;
        private float _sourceMotion;
        private Matrix4x4 _previousViewProjection;
        private Vector4 _previousViewDepth;
        private Matrix4x4 _renderedViewProjection;
        private Vector4 _renderedViewDepth;
        private int _samplePhase;

        public bool Active => _textures[0] != null && _textures[1] != null;

        /// <summary>
        /// Returns true when the textures were dropped or rebuilt, including a failed rebuild, and
        /// false when nothing changed.
        /// </summary>
        public bool Resize(Vector2Int size)
        {
            // A transient allocation failure leaves _size empty. Do not retry GPU allocation from inside OnPreCull.
            if (size.x > 0 && Time.unscaledTime < _retryAt) return false;
            // Nothing changes if the size is the same and either it is zero or both textures still
            // exist on the GPU; a lost texture forces a rebuild.
            if (size == _size && (size.x == 0 || (Active && _textures[0].IsCreated() && _textures[1].IsCreated()))) return false;
            Dispose();
            _size = size;
            if (size.x == 0) return true;
            try
            {
                for (var i = 0; i < _textures.Length; i++)
                {
                    _textures[i] = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear)
                    {
                        name = i == 0 ? "TSDynamicFoV_ShadowHistoryA" : "TSDynamicFoV_ShadowHistoryB", hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
                    };
                    // If either Create fails, both textures are dropped, so Active stays false
                    // until a later retry succeeds.
                    if (!_textures[i].Create()) return RetryLater();
                }
            }
            catch (UnityException)
            {
                return RetryLater();
            }
            _readIndex = 0;
            return true;
        }

        private bool RetryLater()
        {
            Dispose();
            // For the next 2 seconds, non-zero sizes return false at the top of Resize, while a
            // zero size still disposes.
            _retryAt = Time.unscaledTime + 2f;
            return true;
        }

        public void ObserveSources(RenderTexture depthCube, int boardCounter, int count, string[] ids,
            Vector4[] positions, Vector4[] parameters, Vector4[] livePositions = null)
        {
            // A new depth cube, board counter or source count always drops history, even with no
            // motion.
            var invalidate = _depthCube != depthCube || _boardCounter != boardCounter || _sourceCount != count;
            var motionSquared = 0f;
            for (var i = 0; i < count; i++)
            {
                var oldPosition = _sourcePositions[i];
                var position = positions[i];
                var live = livePositions?[i] ?? position;
                // With the same id, the live position is compared with last frame's live position;
                // a new id compares it with itself, so only the stored position adds motion.
                var predictedMotion = _sourceIds[i] == ids?[i] ? _sourceLivePositions[i] : live;
                var id = ids?[i];
                invalidate |= _sourceIds[i] != id || oldPosition.w != position.w || _sourceParams[i] != parameters[i];
                // Motion is the largest xyz distance over all sources, for example (0.3, 0.4, 0)
                // gives 0.5, which does not invalidate but cuts the blend in BeginFrame.
                motionSquared = Mathf.Max(motionSquared, Mathf.Max(
                    ((Vector3)(position - oldPosition)).sqrMagnitude, ((Vector3)(live - predictedMotion)).sqrMagnitude));
                _sourceIds[i] = id;
                _sourcePositions[i] = position;
                _sourceLivePositions[i] = live;
                _sourceParams[i] = parameters[i];
            }
            _sourceMotion = Mathf.Sqrt(motionSquared);
            _depthCube = depthCube;
            _boardCounter = boardCounter;
            _sourceCount = count;
            if (invalidate || _sourceMotion > 0.5f) Invalidate();
        }

        public void BeginFrame(Camera camera, Material material, bool halfResolution)
        {
            var view = camera.worldToCameraMatrix;
            _renderedViewProjection = camera.projectionMatrix * view;
            // Unity cameras look down -z, so this negated third row dotted with (position, 1)
            // gives a positive depth in front of the previous camera.
            _renderedViewDepth = -view.GetRow(2);
            var blend = 0f;
            // History is reused only if EndFrame ran on this or the previous frame and Invalidate
            // has not run since; otherwise blend is 0.
            if (_previousFrame >= 0 && Time.frameCount - _previousFrame <= 1)
            {
                var dt = Mathf.Max(0.001f, Time.unscaledDeltaTime);
                // At 60 fps with no motion the blend is exp(-0.3) ≈ 0.74; the 0.88 cap applies
                // only below about 7 ms per frame, and motion of 0.5 gives about 0.10.
                blend = Mathf.Min(0.88f, Mathf.Exp(-18f * dt - 4f * _sourceMotion));
            }
            // The threshold falls from 0.65 at rest to 0.26 once motion reaches 0.125.
            var threshold = Mathf.Lerp(0.65f, 0.26f, Mathf.Clamp01(_sourceMotion * 8f));
            material.SetVector(BlendId, new Vector4(blend, threshold, 0f, 0f));
            material.SetMatrix(PreviousProjectionId, _previousViewProjection);
            material.SetVector(PreviousDepthId, _previousViewDepth);
            // Phases 0 to 3 give offsets (0,0), (1,0), (0,1), (1,1) in turn.
            material.SetVector(MaskPhaseId, halfResolution
                ? new Vector4(_samplePhase & 1, _samplePhase >> 1 & 1, 0, 0) : Vector4.zero);
        }

        public void EndFrame()
        {
            _previousViewProjection = _renderedViewProjection;
            _previousViewDepth = _renderedViewDepth;
            _previousFrame = Time.frameCount;
            // Addition binds tighter than &, so this counts 0, 1, 2, 3, 0.
            _samplePhase = _samplePhase + 1 & 3;
            _readIndex = 1 - _readIndex;
        }

        /// <summary>
        /// Must be called between BeginFrame and EndFrame, since EndFrame's swap changes which
        /// texture is read.
        /// </summary>
        public void Record(CommandBuffer command, RenderTargetIdentifier source, Material material, bool directMultiply)
        {
            var previous = _textures[_readIndex];
            var output = _textures[1 - _readIndex];
            command.SetGlobalTexture(HistoryId, previous);
            // Pass 3 blends the source with the previous history into the write texture; the
            // composite pass then reads it as _FoVHistoryOutput.
            command.Blit(source, output, material, 3);
            command.SetGlobalTexture(OutputId, output);
            command.Blit(source, BuiltinRenderTextureType.CameraTarget, material, directMultiply ? 11 : 4);
        }

        public void Invalidate()
        {
            _previousFrame = -1;
            _samplePhase = 0;
        }

        public void Dispose()
        {
            Invalidate();
            _depthCube = null;
            _sourceCount = 0;
            _size = Vector2Int.zero;
            _readIndex = 0;
            // The object casts test the raw references, so textures Unity already destroyed are
            // still released and cleared below.
            if ((object)_textures[0] == null && (object)_textures[1] == null) return;
            Shader.SetGlobalTexture(HistoryId, null);
            Shader.SetGlobalTexture(OutputId, null);
            for (var i = 0; i < 2; i++)
            {
                if (_textures[i] != null)
                {
                    _textures[i].Release();
                    Object.Destroy(_textures[i]);
                    _textures[i] = null;
                }
            }
        }
    }
}
