/*
 * Gives each vision source one of up to twelve dim point lights. Right after that light's shadow
 * cubemap renders, a pass adds the source's visible area into a screen-sized single-channel mask.
 * Render runs each frame: it picks the sources, sizes the mask, maps sources onto reusable slots
 * by creature id, and attaches two camera command buffers. One clears the mask before lighting and
 * the other composites it over the camera image after forward alpha. Initialize must run first;
 * Clear releases GPU and scene objects, and Dispose also unhooks the pre-render callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using TSDynamicFoV.Config;
using TSDynamicFoV.Core;
using TSDynamicFoV.Presets;

namespace TSDynamicFoV.Rendering
{
    /// <summary>
    /// Native FoV sources: each vision source drives a faint shadow-casting point light. After its
    /// shadow map is rendered, the light accumulates its visibility into a screen-sized mask. The
    /// mask is then composited over the camera target to shade every area the observers cannot see.
    /// </summary>
    internal sealed class NativeFoVRenderer : IDisposable
    {
        /// <summary>
        /// Caps lights, slots and retained sources; sources past the twelfth entry in a list are
        /// ignored.
        /// </summary>
        private const int MaxSlots = 12;

        /// <summary>
        /// Slots persist across frames, so a creature keeps the same light and recorded command
        /// buffer while it stays active.
        /// </summary>
        private readonly NativeSlot[] _slots = new NativeSlot[MaxSlots];
        /// <summary>
        /// Per-frame claim flags, reset at the start of slot assignment; a slot left unclaimed has
        /// its light switched off.
        /// </summary>
        private readonly bool[] _slotUsed = new bool[MaxSlots];
        /// <summary>
        /// Indexed by position in this frame's source list, not by slot index.
        /// </summary>
        private readonly int[] _sourceToSlot = new int[MaxSlots];   // -1 none, -2 needs new slot
        // Last active sources, reused while the target is disabled so the mask can fade out with the weight.
        private readonly List<ResolvedVisionSource> _retainedSources = new List<ResolvedVisionSource>(MaxSlots);

        /// <summary>Native FoV sources considered last frame.</summary>
        public int ActiveCount { get; private set; }

        /// <summary>Of the native sources, how many actually cast shadows (real FoV).</summary>
        public int ShadowedCount { get; private set; }

        /// <summary>
        /// Pass indices into the FoV shader: per-light accumulation, composite through a copy of
        /// the camera image, and a multiply straight onto the camera target.
        /// </summary>
        private const int NativeAccumulatePass = 6;
        private const int NativeCompositePass = 7;
        private const int NativeMultiplyPass = 10;

        private static readonly int TempColorId = Shader.PropertyToID("_TSDynamicFoVNativeTempColor");
        private static readonly int NativeMaskId = Shader.PropertyToID("_FoVNativeMask");
        private static readonly int NativeShadowCubeId = Shader.PropertyToID("_FoVNativeShadowCube");
        private static readonly int NativeSourcePosRangeId = Shader.PropertyToID("_FoVNativeSourcePosRange");
        private static readonly int NativeSourceParamsId = Shader.PropertyToID("_FoVNativeSourceParams");
        private static readonly int NativeSourceLivePosId = Shader.PropertyToID("_FoVNativeSourceLivePos");
        private static readonly int InvProjId = Shader.PropertyToID("_FoVInvProj");
        private static readonly int CamToWorldId = Shader.PropertyToID("_FoVCamToWorld");
        private static readonly int EnabledWeightId = Shader.PropertyToID("_FoVEnabledWeight");
        private static readonly int ShadowStyleId = Shader.PropertyToID("_FoVShadowStyle");

        private sealed class NativeSlot
        {
            public string CreatureId;
            public GameObject Host;
            public Light Light;
            public CommandBuffer Command;
            /// <summary>
            /// Mask and vectors last recorded into Command; when all still match, ConfigureSlot
            /// leaves the buffer as it is.
            /// </summary>
            public RenderTexture BoundMask;
            public Vector4 LastPosRange;
            public Vector4 LastParams;
            public Vector4 LastLivePos;
        }

        private Material _material;
        private CommandBuffer _beforeLightingCmd;   // clears the mask before lighting
        private CommandBuffer _compositeCmd;        // composites the mask after forward alpha
        private RenderTexture _maskTexture;
        private Vector2Int _maskSize;
        private Camera _attachedCamera;
        private bool _cameraAttached;
        private bool _lastCameraHdr;
        /// <summary>
        /// Which composite variant is recorded in _compositeCmd; a change forces re-attachment.
        /// </summary>
        private bool _directMultiplyMode;
        private bool _subscribedPreRender;

        // Vanilla creature torch light, used as a template for layer, culling mask and shadow biases.
        private Light _torchTemplate;
        private bool _templateLoaded;

        /// <summary>
        /// These sentinels (null, -1 weight, all -1 style) make the first Render after construction
        /// or Clear push every material value. A clamped weight is never -1, and the style's w is
        /// always 0.
        /// </summary>
        private RenderTexture _lastBoundMask;
        private float _lastEnabledWeight = -1f;
        private Vector4 _lastShadowStyle = new Vector4(-1f, -1f, -1f, -1f);

        // Negative cache for mask RT alloc failure. Retry after delay.
        private float _retryMaskAt;

        /// <summary>
        /// Calls Dispose first, so calling Initialize again tears down any earlier material,
        /// buffers, lights and subscription. On a missing or unsupported shader it returns false
        /// without subscribing and leaves _material null, so Render always takes its early-out
        /// path.
        /// </summary>
        public bool Initialize(Shader fovShader)
        {
            Dispose();
            if (fovShader == null || !fovShader.isSupported) return false;

            _material = new Material(fovShader) { hideFlags = HideFlags.HideAndDontSave };

            _beforeLightingCmd = new CommandBuffer { name = "TSDynamicFoV_NativeClearMask" };
            _compositeCmd = new CommandBuffer { name = "TSDynamicFoV_NativeComposite" };
            // The handler fires for every camera but acts only on the attached one.
            Camera.onPreRender += OnCameraPreRender;
            _subscribedPreRender = true;
            return true;
        }

        /// <summary>
        /// Returns false for five seconds after a mask allocation failure, for non-deferred
        /// cameras, and when quality settings disable shadows or set the shadow distance to 0.01 or
        /// less.
        /// </summary>
        internal bool CanRender(Camera camera)
        {
            return Time.unscaledTime >= _retryMaskAt
                && camera != null
                && camera.actualRenderingPath == RenderingPath.DeferredShading
                && QualitySettings.shadows != ShadowQuality.Disable
                && QualitySettings.shadowDistance > 0.01f;
        }

        /// <summary>
        /// Each call ends in one of two states. Either everything is disabled and detached, or up
        /// to twelve lights are placed and the camera's buffers are attached; the lights' own
        /// command buffers do the per-source drawing when their shadow maps render.
        /// </summary>
        public void Render(
            Camera camera,
            bool targetEnabled,
            float effectiveWeight,
            IReadOnlyList<ResolvedVisionSource> activeSources,
            FoVSettings settings,
            ShadowPreset preset)
        {
            // Keep the current frame's sources; while the target is disabled the retained ones are
            // rendered until the weight reaches zero, which clears them.
            if (targetEnabled && activeSources != null && activeSources.Count > 0)
            {
                // Copies only when there are sources, so an enabled frame with an empty list keeps
                // the previous set retained.
                _retainedSources.Clear();
                int keep = Math.Min(activeSources.Count, MaxSlots);
                for (int i = 0; i < keep; i++) _retainedSources.Add(activeSources[i]);
            }

            // While disabled, the retained list is drawn so the effect fades out with
            // effectiveWeight rather than vanishing at once.
            var sources = targetEnabled ? activeSources : _retainedSources;

            // Any of these leaves nothing to draw, so lights are switched off and the buffers are
            // removed from the camera. Slots, mask and retained sources are kept for the next
            // frame, except that a weight at or below 0.0001 also drops the retained sources so
            // the fade ends.
            if (_material == null
                || camera == null || settings == null || preset == null
                || effectiveWeight <= 0.0001f
                || sources == null || sources.Count == 0
                || QualitySettings.shadows == ShadowQuality.Disable
                || camera.actualRenderingPath != RenderingPath.DeferredShading)
            {
                DisableAllLights();
                DetachFromCamera();
                if (effectiveWeight <= 0.0001f) _retainedSources.Clear();
                ActiveCount = 0;
                ShadowedCount = 0;
                return;
            }

            // The mask matches the camera's scaled pixel size, at least 1x1, so a resize recreates
            // it.
            Vector2Int size = new Vector2Int(
                Math.Max(1, camera.scaledPixelWidth),
                Math.Max(1, camera.scaledPixelHeight));
            bool maskRecreated = EnsureMaskTexture(size);
            // Allocation failed in both formats; EnsureMaskTexture has already set the retry time,
            // and there is nothing to render into.
            if (_maskTexture == null)
            {
                DisableAllLights();
                DetachFromCamera();
                ActiveCount = 0;
                ShadowedCount = 0;
                return;
            }

            Vector3 camPos = camera.transform.position;
            float shadowDistance = QualitySettings.shadowDistance;
            float rangeFade = settings.ClampedRangeFade;
            float selfReveal = settings.ClampedSelfRevealRadius;
            bool softShadows = settings.NativeShadows.Value == NativeShadowQuality.Soft;

            int count = Math.Min(sources.Count, MaxSlots);
            // Counts every source considered, including those later skipped for distance;
            // ShadowedCount counts only those that received a light.
            ActiveCount = count;

            // Reuse the slot that already carries a source's creature id; new sources get a free
            // slot below. Sources whose light lies entirely beyond the shadow distance get none.
            for (int i = 0; i < MaxSlots; i++) _slotUsed[i] = false;
            int shadowed = 0;
            for (int i = 0; i < count; i++)
            {
                _sourceToSlot[i] = -1;
                ResolvedVisionSource src = sources[i];
                Vector3 eyePos = new Vector3(src.EyeX, src.EyeY, src.EyeZ);
                // Range is clamped to 1..60 and the far plane to range+1 within 4..60: range 0.5
                // gives far plane 4, range 10 gives 11, and range 60 gives 60.
                float effectiveRange = Mathf.Clamp(src.EffectiveRangeTiles, 1f, 60f);
                float farPlane = Mathf.Clamp(effectiveRange + 1f, 4f, 60f);
                // Distance from the camera to the edge of the light's sphere. For example, a
                // camera 30 units from an eye with far plane 11 gives 19, so the source keeps a
                // slot at shadow distance 20 but gets none at 15.
                float sourceDistance = Mathf.Max(0f, Vector3.Distance(camPos, eyePos) - farPlane);
                bool beyondShadowDistance = shadowDistance > 0.01f && sourceDistance >= shadowDistance;
                if (!beyondShadowDistance)
                {
                    int existing = -1;
                    // Matches against slots still holding this creature id from earlier frames,
                    // ignoring case. Already-claimed slots are skipped, so two sources with the
                    // same id never share a slot.
                    for (int s = 0; s < MaxSlots; s++)
                    {
                        if (_slotUsed[s] || _slots[s] == null) continue;
                        if (!string.Equals(_slots[s].CreatureId, src.Id, StringComparison.OrdinalIgnoreCase)) continue;
                        existing = s;
                        break;
                    }
                    // The -2 marker defers the free-slot search until every returning source has
                    // claimed its old slot, so a new source never takes a slot that a later
                    // returning source still needs.
                    if (existing >= 0) { _slotUsed[existing] = true; _sourceToSlot[i] = existing; }
                    else _sourceToSlot[i] = -2;
                }
            }

            // Give new sources a free slot and configure every placed light.
            for (int i = 0; i < count; i++)
            {
                int slotIndex = _sourceToSlot[i];
                if (slotIndex == -1) continue;
                if (slotIndex == -2)
                {
                    // The first unclaimed index wins; if none is free, slotIndex stays -2 and the
                    // check below skips the source.
                    for (int s = 0; s < MaxSlots; s++)
                    {
                        if (_slotUsed[s]) continue;
                        slotIndex = s;
                        _slotUsed[s] = true;
                        break;
                    }
                }
                if (slotIndex < 0) continue;

                // Same clamps as the first pass, recomputed here for the light.
                ResolvedVisionSource src = sources[i];
                Vector3 eyePos = new Vector3(src.EyeX, src.EyeY, src.EyeZ);
                float effectiveRange = Mathf.Clamp(src.EffectiveRangeTiles, 1f, 60f);
                float farPlane = Mathf.Clamp(effectiveRange + 1f, 4f, 60f);

                // Creates the light on first use, or again after its Light was destroyed.
                NativeSlot slot = EnsureSlot(slotIndex);
                slot.CreatureId = src.Id;
                ConfigureSlot(slot, eyePos, effectiveRange, farPlane, rangeFade, selfReveal, softShadows);
                shadowed++;
            }

            // Turn off slots that carry no source this frame.
            for (int i = 0; i < MaxSlots; i++)
            {
                // Slots of sources that left, or that went beyond shadow distance, keep their
                // light and recorded buffer but are disabled, so a returning creature reuses them.
                if (_slotUsed[i]) continue;
                Light l = _slots[i]?.Light;
                if (l != null && l.enabled) l.enabled = false;
            }

            ShadowedCount = shadowed;
            // The camera must produce a depth texture; this only adds the flag and never removes
            // it.
            if ((camera.depthTextureMode & DepthTextureMode.Depth) == 0)
                camera.depthTextureMode |= DepthTextureMode.Depth;

            // Direct multiply skips the camera copy when the preset needs no desaturation
            // or its darkness reaches 100.
            bool directMultiply = preset.Desaturation == 0 || preset.Darkness >= 100;

            // Re-records and re-attaches the camera buffers when the camera, its HDR setting, the
            // mask texture or the composite variant changed, since all four are baked into the
            // recorded commands.
            if (!_cameraAttached || _attachedCamera != camera
                || camera.allowHDR != _lastCameraHdr
                || maskRecreated || _directMultiplyMode != directMultiply)
            {
                AttachToCamera(camera, directMultiply);
            }

            // The reference comparison avoids rebinding the same texture every frame.
            if (!ReferenceEquals(_lastBoundMask, _maskTexture))
            {
                _material.SetTexture(NativeMaskId, _maskTexture);
                _lastBoundMask = _maskTexture;
            }

            // A weight of 1.4 is sent as 1; weights at or below 0.0001 never get here.
            float enabledWeight = Mathf.Clamp01(effectiveWeight);
            if (_lastEnabledWeight != enabledWeight)
            {
                _material.SetFloat(EnabledWeightId, enabledWeight);
                _lastEnabledWeight = enabledWeight;
            }

            // Preset values are percentages scaled to 0..1, so Darkness 80 becomes 0.8; w is
            // always 0.
            Vector4 shadowStyle = new Vector4(
                preset.Darkness * 0.01f,
                preset.Desaturation * 0.01f,
                preset.CoolTint * 0.01f,
                0f);
            if (_lastShadowStyle != shadowStyle)
            {
                _material.SetVector(ShadowStyleId, shadowStyle);
                _lastShadowStyle = shadowStyle;
            }
        }

        /// <summary>
        /// Reuses a slot whose Light still exists; otherwise it builds a new host object, light and
        /// accumulation command buffer. The torch prefab is looked up only once, even when missing,
        /// and every later light then uses the fixed fallbacks.
        /// </summary>
        private NativeSlot EnsureSlot(int index)
        {
            NativeSlot slot = _slots[index];
            if (slot != null && slot.Light != null) return slot;

            if (!_templateLoaded)
            {
                GameObject prefab = Resources.Load<GameObject>("CreatureTorch");
                if (prefab != null) _torchTemplate = prefab.GetComponent<Light>();
                _templateLoaded = true;
            }

            // Hidden and kept across scene loads; Clear destroys it.
            var host = new GameObject($"TSDynamicFoV_NativeCaster_{index}") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(host);
            if (_torchTemplate != null) host.layer = _torchTemplate.gameObject.layer;

            var light = host.AddComponent<Light>();
            // Keep the light disabled while configuring; it is enabled once placed.
            light.enabled = false;
            light.type = LightType.Point;
            // Layers removed from the culling mask below, so objects on them are excluded from
            // these lights.
            int vanillaDynamicLightMask = LayerMask.GetMask(new[]
            {
                "Character", "CreatureSelection", "Dice", "FloatingUI", "PlacementTools", "ToolSelection", "OffscreenUiCapture"
            });
            // Without the template, the mask covers every layer except the three listed.
            int vanillaStaticLightMask = _torchTemplate != null
                ? _torchTemplate.cullingMask
                : ~LayerMask.GetMask(new[] { "OffscreenUiCapture", "GameMatNoCreatureLights", "TileAndPropsNoCreatureLights" });
            light.cullingMask = vanillaStaticLightMask & ~vanillaDynamicLightMask;
            // Shadow biases follow the torch template, with fixed fallbacks.
            light.shadowBias = _torchTemplate != null ? _torchTemplate.shadowBias : 0.04f;
            light.shadowNormalBias = _torchTemplate != null ? _torchTemplate.shadowNormalBias : 0.35f;
            // Uses the view frustum when culling shadow casters for this light.
            light.useViewFrustumForShadowCasterCull = true;
            light.renderMode = LightRenderMode.ForcePixel;

            // Colour and intensity are tiny, so the lights add very little to the lit image; their
            // shadow maps are what the mask is built from.
            light.color = new Color(0.003921569f, 0.003921569f, 0.003921569f, 1f);
            light.intensity = 0.004f;

            var command = new CommandBuffer { name = $"TSDynamicFoV_NativeAccum_{index}" };
            // The buffer runs after this light's shadow map renders, when
            // BuiltinRenderTextureType.CurrentActive is that shadow map; ConfigureSlot records its
            // use into this buffer.
            light.AddCommandBuffer(LightEvent.AfterShadowMap, command);

            slot = new NativeSlot { Host = host, Light = light, Command = command };
            _slots[index] = slot;
            return slot;
        }

        /// <summary>
        /// Places and enables the light on every call, but re-records its command buffer only when
        /// the mask texture or a shader parameter changed.
        /// </summary>
        private void ConfigureSlot(
            NativeSlot slot,
            Vector3 eyePos,
            float effectiveRange,
            float farPlane,
            float rangeFade,
            float selfReveal,
            bool softShadows)
        {
            Light light = slot.Light;
            // Near plane follows the self-reveal radius, kept within 0.15-0.38.
            float nearPlane = Mathf.Clamp(Mathf.Min(0.34f, selfReveal * 0.55f), 0.15f, 0.38f);

            Transform lightTransform = light.transform;
            // Each light property is written only when it differs from its current value.
            if (lightTransform.position != eyePos) lightTransform.position = eyePos;
            if (light.range != farPlane) light.range = farPlane;
            if (light.shadowNearPlane != nearPlane) light.shadowNearPlane = nearPlane;
            LightShadows shadowMode = softShadows ? LightShadows.Soft : LightShadows.Hard;
            if (light.shadows != shadowMode) light.shadows = shadowMode;
            if (light.shadowStrength != 1f) light.shadowStrength = 1f;
            if (!light.enabled) light.enabled = true;

            var posRange = new Vector4(eyePos.x, eyePos.y, eyePos.z, effectiveRange);
            var paramsVec = new Vector4(nearPlane, farPlane, rangeFade, selfReveal);
            var livePos = new Vector4(eyePos.x, eyePos.y, eyePos.z, softShadows ? 1f : 0f);
            // A matching mask reference and matching vectors mean the recorded buffer is still
            // correct; soft versus hard shadows is compared through livePos.w.
            if (ReferenceEquals(slot.BoundMask, _maskTexture)
                && slot.LastPosRange == posRange
                && slot.LastParams == paramsVec
                && slot.LastLivePos == livePos)
                return;

            slot.BoundMask = _maskTexture;
            slot.LastPosRange = posRange;
            slot.LastParams = paramsVec;
            slot.LastLivePos = livePos;

            CommandBuffer cmd = slot.Command;
            // The buffer is rebuilt from scratch, so each light blits exactly once per shadow map
            // render.
            cmd.Clear();

            // Bind the light's shadow map for comparison sampling and accumulate this source into the mask.
            cmd.SetShadowSamplingMode(BuiltinRenderTextureType.CurrentActive, ShadowSamplingMode.CompareDepths);
            cmd.SetGlobalTexture(NativeShadowCubeId, BuiltinRenderTextureType.CurrentActive);
            cmd.SetGlobalVector(NativeSourcePosRangeId, posRange);
            cmd.SetGlobalVector(NativeSourceParamsId, paramsVec);
            cmd.SetGlobalVector(NativeSourceLivePosId, livePos);
            // Draws this source's area into the mask through the accumulate pass; the
            // before-lighting buffer has already cleared the mask to black this frame.
            cmd.Blit(Texture2D.whiteTexture, _maskTexture, _material, NativeAccumulatePass);
        }

        /// <summary>
        /// Returns true only when a new mask was created, which makes Render re-attach the camera
        /// buffers. If neither R8 nor RHalf can be created, the mask stays null, false is returned,
        /// and CanRender refuses for five seconds.
        /// </summary>
        private bool EnsureMaskTexture(Vector2Int size)
        {
            if (_maskTexture != null && _maskTexture.IsCreated() && _maskSize == size)
                return false;

            ReleaseMaskTexture();
            _maskTexture = TryCreateMask(size, RenderTextureFormat.R8)
                           ?? TryCreateMask(size, RenderTextureFormat.RHalf);
            if (_maskTexture == null)
            {
                _retryMaskAt = Time.unscaledTime + 5f;
                return false;
            }

            _maskSize = size;
            return true;
        }

        /// <summary>
        /// Returns null when the format is unsupported, creation fails or Unity throws, destroying
        /// any half-made texture. The texture has no depth buffer and uses bilinear clamped
        /// sampling.
        /// </summary>
        private static RenderTexture TryCreateMask(Vector2Int size, RenderTextureFormat format)
        {
            if (!SystemInfo.SupportsRenderTextureFormat(format))
                return null;

            RenderTexture rt = null;
            try
            {
                rt = new RenderTexture(size.x, size.y, 0, format, RenderTextureReadWrite.Linear)
                {
                    name = "TSDynamicFoV_NativeMask",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                if (rt.Create()) return rt;
            }
            catch (UnityException) { }

            if (rt != null) Object.Destroy(rt);
            return null;
        }

        /// <summary>
        /// Always detaches first, so the same buffers are never added twice. With direct multiply,
        /// one blit multiplies the mask onto the camera target. Otherwise the camera image is
        /// copied to a temporary texture in HDR or LDR format to match the camera, and the
        /// composite pass samples that copy while writing back to the camera target.
        /// </summary>
        private void AttachToCamera(Camera camera, bool directMultiply)
        {
            DetachFromCamera();
            if (camera == null || _beforeLightingCmd == null
                || _compositeCmd == null || _maskTexture == null)
                return;

            // The mask is cleared before lighting; each light's command buffer then accumulates into it.
            _beforeLightingCmd.Clear();
            _beforeLightingCmd.SetRenderTarget(_maskTexture);
            _beforeLightingCmd.ClearRenderTarget(false, true, Color.black);
            _compositeCmd.Clear();
            _directMultiplyMode = directMultiply;

            if (directMultiply)
                _compositeCmd.Blit(Texture2D.whiteTexture, BuiltinRenderTextureType.CameraTarget,
                    _material, NativeMultiplyPass);
            else
            {
                RenderTextureFormat colorFormat = camera.allowHDR
                    ? RenderTextureFormat.DefaultHDR
                    : RenderTextureFormat.Default;
                // Sizes of -1 make the temporary texture match the camera's pixel size.
                _compositeCmd.GetTemporaryRT(TempColorId, -1, -1, 0, FilterMode.Bilinear, colorFormat);
                _compositeCmd.Blit(BuiltinRenderTextureType.CameraTarget, TempColorId);
                _compositeCmd.Blit(TempColorId, BuiltinRenderTextureType.CameraTarget,
                    _material, NativeCompositePass);
                _compositeCmd.ReleaseTemporaryRT(TempColorId);
            }
            // BeforeLighting runs before the lights render their shadow maps and accumulate;
            // AfterForwardAlpha runs once the mask is complete.
            camera.AddCommandBuffer(CameraEvent.BeforeLighting, _beforeLightingCmd);
            camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _compositeCmd);
            _attachedCamera = camera;
            _lastCameraHdr = camera.allowHDR;
            _cameraAttached = true;
        }

        /// <summary>
        /// Exceptions from removing the buffers are swallowed, so the fields below are always
        /// reset.
        /// </summary>
        private void DetachFromCamera()
        {
            if (_cameraAttached && _attachedCamera != null)
            {
                try
                {
                    if (_beforeLightingCmd != null) _attachedCamera.RemoveCommandBuffer(CameraEvent.BeforeLighting, _beforeLightingCmd);
                    if (_compositeCmd != null) _attachedCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _compositeCmd);
                }
                catch { }
            }
            _attachedCamera = null;
            _cameraAttached = false;
        }

        /// <summary>
        /// Switches lights off but keeps slots, hosts and command buffers for reuse.
        /// </summary>
        private void DisableAllLights()
        {
            for (int i = 0; i < MaxSlots; i++)
            {
                Light l = _slots[i]?.Light;
                if (l != null && l.enabled) l.enabled = false;
            }
        }

        /// <summary>
        /// Runs for every rendering camera, but only the attached one updates the inverse
        /// projection and camera-to-world matrices on the material. These change whenever the
        /// camera moves or its projection changes.
        /// </summary>
        private void OnCameraPreRender(Camera cam)
        {
            if (!_cameraAttached || cam != _attachedCamera || _material == null) return;
            _material.SetMatrix(InvProjId, cam.projectionMatrix.inverse);
            _material.SetMatrix(CamToWorldId, cam.cameraToWorldMatrix);
        }

        /// <summary>
        /// Returns to the freshly initialized state while keeping the material, both camera buffers
        /// and the pre-render subscription, so Render can start again. Each slot's command buffer
        /// is removed from its light and disposed, and its host is destroyed.
        /// </summary>
        public void Clear()
        {
            DetachFromCamera();
            _beforeLightingCmd?.Clear();
            _compositeCmd?.Clear();
            // Unbinds only if a mask was bound, before that texture is destroyed.
            if (_material != null && _lastBoundMask != null)
                _material.SetTexture(NativeMaskId, null);

            ReleaseMaskTexture();
            _retainedSources.Clear();
            _lastBoundMask = null;
            _lastEnabledWeight = -1f;
            _lastShadowStyle = new Vector4(-1f, -1f, -1f, -1f);
            ActiveCount = 0;
            ShadowedCount = 0;

            for (int i = 0; i < MaxSlots; i++)
            {
                NativeSlot slot = _slots[i];
                if (slot == null) continue;

                if (slot.Light != null && slot.Command != null)
                {
                    try { slot.Light.RemoveCommandBuffer(LightEvent.AfterShadowMap, slot.Command); }
                    catch { }
                    slot.Light.enabled = false;
                }
                slot.Command?.Dispose();
                if (slot.Host != null) Object.Destroy(slot.Host);
                _slots[i] = null;
            }
        }

        /// <summary>
        /// Zeroing the remembered size makes the next EnsureMaskTexture call always allocate.
        /// </summary>
        private void ReleaseMaskTexture()
        {
            _maskSize = Vector2Int.zero;
            if (_maskTexture != null)
            {
                _maskTexture.Release();
                Object.Destroy(_maskTexture);
                _maskTexture = null;
            }
        }

        /// <summary>
        /// Every step checks its field first, so this can run more than once. After it runs,
        /// _material is null and Render takes its early-out path until Initialize runs again.
        /// </summary>
        public void Dispose()
        {
            if (_subscribedPreRender)
            {
                Camera.onPreRender -= OnCameraPreRender;
                _subscribedPreRender = false;
            }
            Clear();
            if (_beforeLightingCmd != null) { _beforeLightingCmd.Dispose(); _beforeLightingCmd = null; }
            if (_compositeCmd != null) { _compositeCmd.Dispose(); _compositeCmd = null; }
            if (_material != null) { Object.Destroy(_material); _material = null; }
        }
    }
}
