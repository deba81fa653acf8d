/*
 * Darkens hidden areas of one camera's image by attaching a command buffer at BeforeImageEffects
 * that runs passes of a single shader material. Initialize creates the material and buffer and
 * subscribes to global camera events. UpdateFrame is then called each frame with the depth
 * cubemaps and per-source arrays. It rebuilds and reattaches the buffer only when the camera, HDR,
 * mask size, composite mode or history size changes, and it caches uniforms so unchanged values
 * are not sent again. The pre-render hook supplies camera matrices and, while the shadow history
 * is active, re-records the buffer each frame; Suspend and Dispose detach it.
 */
using System;
using TSDynamicFoV.Config;
using TSDynamicFoV.Presets;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicFoV.Rendering
{
    public sealed class ScreenSpaceFoVRenderer : IDisposable
    {
        /// <summary>
        /// These property IDs are shared with the shader, so the names must match its declarations.
        /// </summary>
        private static readonly int TempColorId = Shader.PropertyToID("_TSDynamicFoVTempColor");
        private static readonly int FrameSizeId = Shader.PropertyToID("_FoVFrameSize");
        private static readonly int MaskId = Shader.PropertyToID("_FoVMask");
        private static readonly int MaskPhaseId = Shader.PropertyToID("_FoVMaskPhase");
        private static readonly int MaskSizeId = Shader.PropertyToID("_FoVMaskSize");
        private static readonly int CubeId = Shader.PropertyToID("_FoVCube");
        private static readonly int CubeArrayId = Shader.PropertyToID("_FoVCubeArray");
        private static readonly int LowCubeId = Shader.PropertyToID("_FoVLowCube");
        private static readonly int LowCubeArrayId = Shader.PropertyToID("_FoVLowCubeArray");
        private static readonly int LowSizeId = Shader.PropertyToID("_FoVLowSize");
        private static readonly int CoarseCubeId = Shader.PropertyToID("_FoVCoarseCube");
        private static readonly int CoarseCubeArrayId = Shader.PropertyToID("_FoVCoarseCubeArray");
        private static readonly int CoarseSizeId = Shader.PropertyToID("_FoVCoarseSize");
        private static readonly int InvProjId = Shader.PropertyToID("_FoVInvProj");
        private static readonly int CamToWorldId = Shader.PropertyToID("_FoVCamToWorld");
        private static readonly int ViewProjId = Shader.PropertyToID("_FoVViewProj");
        private static readonly int SourceCountId = Shader.PropertyToID("_FoVSourceCount");
        private static readonly int SourcePosRangeId = Shader.PropertyToID("_FoVSourcePosRange");
        private static readonly int SourceParamsId = Shader.PropertyToID("_FoVSourceParams");
        private static readonly int SourceLivePosId = Shader.PropertyToID("_FoVSourceLivePos");
        private static readonly int EnabledWeightId = Shader.PropertyToID("_FoVEnabledWeight");
        private static readonly int ShadowStyleId = Shader.PropertyToID("_FoVShadowStyle");
        private static readonly int DepthBiasId = Shader.PropertyToID("_FoVDepthBias");
        private static readonly int SlopeBiasId = Shader.PropertyToID("_FoVSlopeBias");
        private static readonly int EdgeSoftnessId = Shader.PropertyToID("_FoVEdgeSoftness");
        private static readonly int PcfRadiusId = Shader.PropertyToID("_FoVPcfRadius");
        private static readonly int CubeSizeId = Shader.PropertyToID("_FoVCubeSize");
        private static readonly int PcssRadiusId = Shader.PropertyToID("_FoVPcssSourceRadius");
        private static readonly int QualityId = Shader.PropertyToID("_FoVQuality");
        /// <summary>
        /// Evaluated once, on first use of the class; half-resolution PCSS is requested only when
        /// RHalf render textures are supported.
        /// </summary>
        internal static bool SupportsHalfResolution { get; } = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf);

        /// <summary>
        /// Owned by this renderer. Its Active state selects the history recording paths, it is
        /// invalidated on every detach, and it is disposed in Suspend and Dispose.
        /// </summary>
        private readonly FoVShadowHistory _history = new FoVShadowHistory();
        private Material _material;
        private CommandBuffer _cmdBuffer;
        private Camera _attachedCamera;
        private bool _cmdAttached;
        private bool _lastCameraHdr;
        private bool _subscribedCameraEvents;
        private bool _pcssEnabled;
        private bool _singleCubeEnabled;
        private bool _directMultiplyMode;
        /// <summary>
        /// Zero means no separate mask texture; a positive width means the shadow mask is rendered
        /// at this size.
        /// </summary>
        private Vector2Int _maskSize;
        private Vector2Int _lastFrameSize;
        private RenderTexture _lastDepthCube;
        private RenderTexture _lastLowCube;
        private RenderTexture _lastCoarseCube;
        /// <summary>
        /// Caches the last values sent to the material. -1 and null are sentinels that no real
        /// value matches, so the next UpdateFrame sends everything again.
        /// </summary>
        private float _lastLowSize = -1f, _lastCoarseSize = -1f, _lastCubeSize = -1f;
        private int _lastSourceCount = -1;
        private float _lastEnabledWeight = -1f;
        private Vector4 _lastShadowStyle = new Vector4(-1f,-1f,-1f,-1f);
        private int _lastQuality = -1;
        /// <summary>
        /// Fixed at twelve entries; UpdateFrame compares and copies the first sourceCount items.
        /// </summary>
        private readonly Vector4[] _lastPosRange = new Vector4[CubemapCaptureService.MaxSlots], _lastSourceParams = new Vector4[CubemapCaptureService.MaxSlots], _lastLivePos = new Vector4[CubemapCaptureService.MaxSlots];
        private bool _arraysUploaded;

        /// <summary>
        /// Disposes first, so a second call rebuilds from scratch. On false the renderer stays
        /// empty and UpdateFrame returns at its first check.
        /// </summary>
        public bool Initialize(Shader fovShader)
        {
            Dispose();
            if (fovShader == null || !fovShader.isSupported) return false;
            _pcssEnabled = false;
            _singleCubeEnabled = false;
            ResetUniformCache();
            _material = new Material(fovShader) { hideFlags = HideFlags.HideAndDontSave };
            // The bias, softness and radius defaults are set only here; UpdateFrame never changes
            // them.
            _material.SetFloat(DepthBiasId, FoVSettings.DepthBias);
            _material.SetFloat(SlopeBiasId, FoVSettings.SlopeBias);
            _material.SetFloat(EdgeSoftnessId, FoVSettings.EdgeSoftness);
            _material.SetFloat(PcfRadiusId, FoVSettings.PcfRadius);
            _material.SetFloat(PcssRadiusId, FoVSettings.PcssSourceRadius);
            _cmdBuffer = new CommandBuffer { name = "TSDynamicFoV_ShadowPass" };
            // These events fire for every camera; the handlers act only for the attached one.
            Camera.onPreRender += OnCameraPreRender;
            Camera.onPostRender += OnCameraPostRender;
            _subscribedCameraEvents = true;
            return true;
        }

        /// <summary>
        /// Unlike Dispose, this keeps the material, command buffer and event subscriptions, so a
        /// later UpdateFrame can reattach.
        /// </summary>
        internal void Suspend()
        {
            // Remove any already-recorded command buffer until valid occluder data exists again.
            DetachCommandBuffer();
            _history.Dispose(); _cmdBuffer?.Clear();
            // If no depth cube was cached, nothing was bound, so there is nothing to unbind.
            if (_material == null || _lastDepthCube == null) return;
            _material.SetTexture(_singleCubeEnabled ? CubeId : CubeArrayId, null);
            _material.SetTexture(_singleCubeEnabled ? LowCubeId : LowCubeArrayId, null);
            _material.SetTexture(_singleCubeEnabled ? CoarseCubeId : CoarseCubeArrayId, null);
            // Forces every uniform and texture to be resent when rendering resumes.
            ResetUniformCache();
        }

        internal void UpdateFrame(Camera camera, bool shouldRender, float effectiveWeight, RenderTexture depthCube,
            int sourceCount, Vector4[] posRange, Vector4[] sourceParams, FoVSettings settings,
            ShadowPreset preset = null, int boardCounter = 0, string[] sourceIds = null, Vector4[] livePos = null,
            RenderTexture coarseCube = null, int coarseResolution = 0, RenderTexture lowCube = null, int lowResolution = 0)
        {
            // Any missing input, or a weight at or below 0.0001, stops the effect. Suspend runs
            // only if something is attached or the history is live, so repeated idle frames do no
            // work.
            if (!shouldRender || camera == null || _material == null || _cmdBuffer == null || depthCube == null || sourceCount <= 0 ||
                effectiveWeight <= 0.0001f || settings == null || preset == null)
            {
                if (_cmdAttached || _history.Active) Suspend();
                return;
            }

            var quality = settings.PcfQualityMode.Value;
            bool pcss = quality == PcfQuality.Pcss;
            // Half-resolution PCSS drives both the shadow mask size and the motion history.
            bool halfResolution = pcss && settings.PcssResolution.Value == PcssRenderResolution.Half && SupportsHalfResolution;
            // The direct path multiplies the already-composed scene, avoiding a full-resolution
            // shadow texture plus composite.
            var size = new Vector2Int(Math.Max(1, camera.scaledPixelWidth), Math.Max(1, camera.scaledPixelHeight));
            // Rounds up: a 1921×1081 camera gets a 961×541 mask. Vector2Int.zero selects the path
            // without a mask.
            var maskSize = halfResolution ? new Vector2Int((size.x + 1) / 2, (size.y + 1) / 2) : Vector2Int.zero;
            // The history is sized to the full frame only at half resolution, otherwise to zero; a
            // size change forces a rebuild below.
            bool historyResized = _history.Resize(halfResolution ? size : Vector2Int.zero);
            // Direct multiply is chosen only when the preset has no desaturation or full darkness.
            // At half resolution it also needs the history active, because the direct mask path
            // composites through the history.
            bool directMultiply = (preset.Desaturation == 0 || preset.Darkness >= 100) && (!halfResolution || _history.Active);
            // The recorded buffer bakes in the camera, colour format, mask size and path, so a
            // change to any of them requires reattaching.
            if (camera != _attachedCamera || camera.allowHDR != _lastCameraHdr || !_cmdAttached ||
                maskSize != _maskSize || _directMultiplyMode != directMultiply || historyResized)
                AttachToCamera(camera, maskSize, directMultiply);
            // The history is given this frame's depth cube, board counter and source data only
            // while it is active.
            if (_history.Active) _history.ObserveSources(depthCube,boardCounter,sourceCount,sourceIds,posRange,sourceParams,livePos);

            // The fade and composition both need the current camera-depth value. Request it only while the
            // FoV pass is actually active; this avoids an unnecessary depth prepass on ordinary game scenes.
            if ((camera.depthTextureMode & DepthTextureMode.Depth) == 0)
                camera.depthTextureMode |= DepthTextureMode.Depth;

            if (_lastFrameSize != size)
            {
                // Packed as size and reciprocal; for example, 1920×1080 gives (1920, 1080, 1/1920,
                // 1/1080).
                _material.SetVector(FrameSizeId, new Vector4(size.x, size.y, 1f / size.x, 1f / size.y));
                _lastFrameSize = size;
            }

            // Some drivers expose single cube RenderTextures as Cube rather than CubeArray. Keep each path
            // bound to its matching dimension so a transient target swap cannot inject a null texture or
            // force a shader-keyword variant change every camera frame.
            bool singleCube = depthCube.dimension == TextureDimension.Cube;
            if (_singleCubeEnabled != singleCube)
            {
                if (singleCube) _material.EnableKeyword("FOV_SINGLE_CUBE");
                else _material.DisableKeyword("FOV_SINGLE_CUBE");
                // Clears the slots of the dimension no longer in use and forgets the cached
                // textures, so the three ReferenceEquals checks below rebind into the new slots.
                _material.SetTexture(singleCube ? CubeArrayId : CubeId, null);
                _material.SetTexture(singleCube ? LowCubeArrayId : LowCubeId, null);
                _material.SetTexture(singleCube ? CoarseCubeArrayId : CoarseCubeId, null);
                _lastDepthCube = null;
                _lastLowCube = null;
                _lastCoarseCube = null;
                _singleCubeEnabled = singleCube;
            }
            if (!ReferenceEquals(_lastDepthCube, depthCube))
            {
                _material.SetTexture(singleCube ? CubeId : CubeArrayId, depthCube);
                _lastDepthCube = depthCube;
            }
            bool lowPcss = pcss && lowCube != null && lowResolution > 0;
            // Without PCSS or a supplied low cube, the slot gets the main cube and size 0, so it
            // never holds null; the coarse slot below works the same way.
            var boundLow = lowPcss ? lowCube : depthCube;
            float boundLowSize = lowPcss ? lowResolution : 0f;
            if (!ReferenceEquals(_lastLowCube, boundLow)) { _material.SetTexture(singleCube ? LowCubeId : LowCubeArrayId, boundLow); _lastLowCube = boundLow; }
            if (_lastLowSize != boundLowSize) { _material.SetFloat(LowSizeId, boundLowSize); _lastLowSize = boundLowSize; }
            bool coarsePcss = pcss && coarseCube != null && coarseResolution > 0;
            var boundCoarse = coarsePcss ? coarseCube : depthCube;
            float boundCoarseSize = coarsePcss ? coarseResolution : 0f;
            if (!ReferenceEquals(_lastCoarseCube, boundCoarse)) { _material.SetTexture(singleCube ? CoarseCubeId : CoarseCubeArrayId, boundCoarse); _lastCoarseCube = boundCoarse; }
            if (_lastCoarseSize != boundCoarseSize) { _material.SetFloat(CoarseSizeId, boundCoarseSize); _lastCoarseSize = boundCoarseSize; }

            bool sourceCountChanged = _lastSourceCount != sourceCount;
            if (sourceCountChanged) { _material.SetInt(SourceCountId, sourceCount); _lastSourceCount = sourceCount; }
            // When live positions are given, they replace posRange for the live-position array
            // only.
            var boardPositions = livePos ?? posRange;
            // Each array is resent on first use, after a count change, or when any of its first
            // sourceCount entries differs from the cache. Only those entries are copied into the
            // cache.
            if (!_arraysUploaded || sourceCountChanged || VectorArrayChanged(_lastPosRange, posRange, sourceCount))
            { _material.SetVectorArray(SourcePosRangeId, posRange); Array.Copy(posRange,_lastPosRange,sourceCount); }
            if (!_arraysUploaded || sourceCountChanged || VectorArrayChanged(_lastSourceParams, sourceParams, sourceCount))
            { _material.SetVectorArray(SourceParamsId, sourceParams); Array.Copy(sourceParams,_lastSourceParams,sourceCount); }
            if (!_arraysUploaded || sourceCountChanged || VectorArrayChanged(_lastLivePos, boardPositions, sourceCount))
            { _material.SetVectorArray(SourceLivePosId, boardPositions); Array.Copy(boardPositions,_lastLivePos,sourceCount); }
            _arraysUploaded = true;

            // Clamped to at most 1; values at or below 0.0001 already returned above.
            float weight = Mathf.Clamp01(effectiveWeight);
            if (_lastEnabledWeight != weight) { _material.SetFloat(EnabledWeightId, weight); _lastEnabledWeight = weight; }
            // Percentages become 0-1 factors; the Dungeon default of 85/45/20 gives (0.85, 0.45,
            // 0.20, 0).
            var shadowStyle = new Vector4(preset.Darkness * 0.01f, preset.Desaturation * 0.01f,
                preset.CoolTint * 0.01f, 0f);
            if (_lastShadowStyle != shadowStyle) { _material.SetVector(ShadowStyleId, shadowStyle); _lastShadowStyle = shadowStyle; }
            // Taken from the main depth cube's face width in texels.
            float cubeSize = depthCube.width;
            if (_lastCubeSize != cubeSize) { _material.SetFloat(CubeSizeId, cubeSize); _lastCubeSize = cubeSize; }
            // A keyword change selects a different shader variant, so it is switched only when
            // PCSS turns on or off.
            if (_pcssEnabled != pcss)
            {
                if (pcss) _material.EnableKeyword("FOV_PCSS");
                else _material.DisableKeyword("FOV_PCSS");
                _pcssEnabled = pcss;
            }
            int qualityInt = (int)quality;
            if (_lastQuality != qualityInt) { _material.SetInt(QualityId, qualityInt); _lastQuality = qualityInt; }
        }

        private void ResetUniformCache()
        {
            _lastFrameSize = Vector2Int.zero;
            _lastDepthCube = null;
            _lastLowCube = _lastCoarseCube = null;
            _lastLowSize = _lastCoarseSize = _lastCubeSize = -1f;
            _lastSourceCount = -1;
            _lastEnabledWeight = -1f;
            _lastShadowStyle = new Vector4(-1f,-1f,-1f,-1f);
            _lastQuality = -1;
            _arraysUploaded = false;
        }

        /// <summary>
        /// Compares only the first count entries; both arrays must hold at least count items.
        /// </summary>
        private static bool VectorArrayChanged(Vector4[] cached, Vector4[] current, int count)
        {
            for (int i = 0; i < count; i++) if (cached[i] != current[i]) return true;
            return false;
        }

        private void AttachToCamera(Camera camera, Vector2Int maskSize, bool directMultiply)
        {
            // Detaching also invalidates the history, so every reattach starts it fresh.
            DetachCommandBuffer();
            if (camera == null || _cmdBuffer == null || _material == null) return;
            _maskSize = maskSize;
            _directMultiplyMode = directMultiply;
            bool usesMask = maskSize.x > 0;
            // Always bind these; shaders with declarations that are not consumed by the selected quality path
            // otherwise receive null parameters, which Unity may reject as an undefined property-block binding.
            _material.SetVector(MaskPhaseId, Vector4.zero);
            // With a mask this is (w, h, 1/w, 1/h); without one it is zero.
            _material.SetVector(MaskSizeId, usesMask ? new Vector4(maskSize.x, maskSize.y, 1f/maskSize.x,1f/maskSize.y) : Vector4.zero);
            RecordCommandBuffer(camera.allowHDR);
            if ((camera.depthTextureMode & DepthTextureMode.Depth) == 0) { camera.depthTextureMode |= DepthTextureMode.Depth; }
            camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer);
            _attachedCamera = camera;
            _lastCameraHdr = camera.allowHDR;
            _cmdAttached = true;
        }

        /// <summary>
        /// Three layouts are recorded. Direct with a mask renders the mask from a white source and
        /// lets the history composite. Direct without a mask multiplies the camera target in pass
        /// 8. Otherwise the camera image is copied to a temporary, optionally masked in pass 1, and
        /// composited back by the history or by pass 2 (mask) or pass 0 (no mask).
        /// </summary>
        private void RecordCommandBuffer(bool allowHdr)
        {
            // Clearing first lets the pre-render hook re-record every frame while the buffer stays
            // attached.
            _cmdBuffer.Clear();
            bool usesMask = _maskSize.x > 0;
            if (_directMultiplyMode)
            {
                if (usesMask && _history.Active)
                {
                    _cmdBuffer.GetTemporaryRT(MaskId,_maskSize.x,_maskSize.y,0,FilterMode.Point,RenderTextureFormat.RHalf,RenderTextureReadWrite.Linear);
                    _cmdBuffer.Blit(Texture2D.whiteTexture,MaskId,_material,1);
                    _history.Record(_cmdBuffer,Texture2D.whiteTexture,_material,true);
                    _cmdBuffer.ReleaseTemporaryRT(MaskId);
                    return;
                }
                // The white texture only drives the full-screen pass; pass 8 writes straight onto
                // the camera target.
                _cmdBuffer.Blit(Texture2D.whiteTexture, BuiltinRenderTextureType.CameraTarget, _material, 8);
                return;
            }
            // HDR cameras get a half-float copy so values above 1 are not clipped to 8 bits.
            var colorFormat = allowHdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
            // A width and height of -1 make the temporary match the camera's pixel size.
            _cmdBuffer.GetTemporaryRT(TempColorId, -1, -1, 0, FilterMode.Bilinear, colorFormat);
            _cmdBuffer.Blit(BuiltinRenderTextureType.CameraTarget, TempColorId);
            if (usesMask)
            {
                _cmdBuffer.GetTemporaryRT(MaskId, _maskSize.x, _maskSize.y, 0, FilterMode.Point, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
                _cmdBuffer.Blit(TempColorId, MaskId, _material, 1); // Shadow mask, possibly quarter-resolution PCSS.
            }
            if (_history.Active) _history.Record(_cmdBuffer,TempColorId,_material,false);
            else _cmdBuffer.Blit(TempColorId, BuiltinRenderTextureType.CameraTarget, _material, usesMask ? 2 : 0);
            // Temporaries are released at the end of the recorded sequence, after every pass that
            // reads them.
            if (usesMask) _cmdBuffer.ReleaseTemporaryRT(MaskId);
            _cmdBuffer.ReleaseTemporaryRT(TempColorId);
        }

        private void DetachCommandBuffer()
        {
            // Removal runs only if this renderer believes it is attached; the state below is reset
            // regardless.
            if (_cmdAttached && _attachedCamera != null && _cmdBuffer != null)
            {
                // The camera may be in its own teardown phase; a failed removal is a benign cleanup case.
                try { _attachedCamera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer); } catch (Exception) { }
            }
            _attachedCamera = null;
            _cmdAttached = false;
            _history.Invalidate();
        }

        /// <summary>
        /// Matrices are set before the camera renders, so the passes executed later in that render
        /// read this frame's values. The view-projection matrix is sent only while PCSS is on.
        /// </summary>
        private void OnCameraPreRender(Camera cam)
        {
            if (_cmdAttached && cam == _attachedCamera && _material != null)
            {
                var proj = cam.projectionMatrix;
                _material.SetMatrix(InvProjId, proj.inverse);
                _material.SetMatrix(CamToWorldId, cam.cameraToWorldMatrix);
                if (_pcssEnabled) _material.SetMatrix(ViewProjId, proj * cam.worldToCameraMatrix);
                if (_history.Active)
                {
                    // The mask flag passed to BeginFrame comes from the current mask size.
                    _history.BeginFrame(cam,_material,_maskSize.x>0);
                    // Re-record the per-frame pass immediately before the final composite samples it.
                    RecordCommandBuffer(cam.allowHDR);
                }
            }
        }

        /// <summary>
        /// Pairs with BeginFrame in the pre-render hook, for the attached camera only while the
        /// history is active.
        /// </summary>
        private void OnCameraPostRender(Camera cam)
        { if (_cmdAttached && cam == _attachedCamera && _history.Active) _history.EndFrame(); }

        public void InvalidateHistory() { _history.Invalidate(); }

        /// <summary>
        /// Can be called repeatedly: each step checks and clears its own field.
        /// </summary>
        public void Dispose()
        {
            if (_subscribedCameraEvents)
            {
                Camera.onPreRender -= OnCameraPreRender;
                Camera.onPostRender -= OnCameraPostRender;
                _subscribedCameraEvents = false;
            }
            DetachCommandBuffer();
            _history.Dispose();
            if (_cmdBuffer != null) { _cmdBuffer.Dispose(); _cmdBuffer = null; }
            // Object.Destroy defers the actual destruction to the end of the current frame.
            if (_material != null) { UnityEngine.Object.Destroy(_material); _material = null; }
        }
    }
}
