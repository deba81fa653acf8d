/*
 * Shades what the player characters cannot see, driven from LateUpdate. Each frame it ticks preset
 * sharing, runs any pending config save and reads the hotkeys. Once the shader has loaded and a
 * board is ready, it collects vision candidates, picks up to 12 active sources and fades a 0..1
 * weight toward on or off. The weight and the sources then go either to the native renderer or,
 * through cubemap depth captures, to the screen-space renderer, and SwitchBackendIfNeeded frees
 * whichever backend is not in use. Board events reset all caches, and zone events mark the
 * captures they overlap as dirty.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TSDynamicFoV.Config;
using TSDynamicFoV.Core;
using TSDynamicFoV.Presets;
using TSDynamicFoV.Rendering;
using TSDynamicFoV.TaleSpire;
using TSDynamicFoV.UI;
using UnityEngine;

namespace TSDynamicFoV
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(1000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dalritra.talespire.dynamicfov";
        public const string PluginName = "TSDynamicFoV";
        public const string PluginVersion = "1.2.6";

        public static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource LogSource { get; private set; }

        /// <summary>
        /// Both lists are allocated once and refilled each frame by the vision bridge and FoVLogic;
        /// StopRendering clears them.
        /// </summary>
        private readonly List<VisionCandidate> _candidates = new List<VisionCandidate>(32);
        private readonly List<ResolvedVisionSource> _activeSources = new List<ResolvedVisionSource>(FoVLogic.MaxSupportedSources);

        private FoVSettings _settings;
        private PresetStore _presetStore;
        private TSDynamicFoV.Net.PresetSession _presets;
        private TSDynamicFoV.Net.PresetPhotonSync _presetSync;
        private bool _presetsDirty;
        private FoVShaderLoader _shaderLoader;
        private CubemapCaptureService _captureService;
        private ScreenSpaceFoVRenderer _renderer;
        private NativeFoVRenderer _nativeRenderer;
        private FoVSettingsWindow _settingsWindow;
        private MenuEscapeGuard _escapeGuard;
        private BoardPresentation _subscribedBoardPresentation;
        /// <summary>
        /// Null means no backend holds resources. StopRendering sets it back to null, so the next
        /// SwitchBackendIfNeeded call always applies its backend.
        /// </summary>
        private FoVRenderBackend? _activeBackend;
        private bool _shaderReady;
        /// <summary>
        /// Holds the previous frame's target, so an off-to-on edge can be detected and stale
        /// captures discarded.
        /// </summary>
        private bool _wasTargetEnabled;
        /// <summary>
        /// Fade weight in the range 0..1; values at or below 0.0001 count as fully off.
        /// </summary>
        private float _currentWeight;
        /// <summary>
        /// -1 means no save is pending; otherwise this is the unscaled time at which
        /// FlushConfigToDisk runs.
        /// </summary>
        private float _saveConfigAt = -1f;
        /// <summary>
        /// Makes ResetBoardRendering run once per not-ready stretch instead of on every frame.
        /// </summary>
        private bool _waitingForBoard;
        private bool _nativeFallback;
        /// <summary>
        /// -1 means no idle timer. If the fade reaches zero at t=10 while still enabled, the
        /// renderers are only suspended, and StopRendering releases everything at t=13 unless
        /// sources return first.
        /// </summary>
        private float _releaseIdleAt = -1f;
        private const float IdleReleaseDelay = 3f;

        private void Awake()
        {
            Instance = this;
            LogSource = Logger;
            // Skips Unity's OnGUI layout pass until the settings window needs one;
            // SyncGuiLayoutState turns it on and off.
            useGUILayout = false;
            InjectionFlagHelper.Initialize(this, Logger);
            // With auto-save off, a change only schedules a write through OnConfigSettingChanged,
            // and FlushConfigToDisk performs the actual Config.Save.
            Config.SaveOnConfigSet = false;
            _settings = new FoVSettings(Config);
            _presetStore = new PresetStore(Config);
            _presets = new TSDynamicFoV.Net.PresetSession(_presetStore.Load());
            Config.SettingChanged += OnConfigSettingChanged;
            // Saves once at startup, after FoVSettings and PresetStore have read the config.
            FlushConfigToDisk();
            _presetSync = new TSDynamicFoV.Net.PresetPhotonSync(_presets, Logger);

            _shaderLoader = new FoVShaderLoader();
            OccluderCaptureMeshes.Initialize(Logger);
            InteractiveZoneTracker.Initialize(Logger);
            _captureService = new CubemapCaptureService();
            _renderer = new ScreenSpaceFoVRenderer();
            _nativeRenderer = new NativeFoVRenderer();
            _settingsWindow = new FoVSettingsWindow(
                _settings,
                _presets,
                EditPresets,
                InvalidateCapture
            );
            // The predicate lets the settings window claim the Escape key while it needs it.
            _escapeGuard = new MenuEscapeGuard(
                () => _settingsWindow?.SuppressEscape ?? false,
                Logger
            );

            if (_shaderLoader.Load(Logger))
            {
                _captureService.SetShader(_shaderLoader.FoVShader);
                // The && short-circuits, so the native renderer is only initialized if the custom
                // one succeeded. If either fails, LateUpdate only ticks the sync, the saves and
                // the hotkeys.
                _shaderReady = _renderer.Initialize(_shaderLoader.FoVShader)
                    && _nativeRenderer.Initialize(_shaderLoader.FoVShader);
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} initialized (shader={_shaderLoader.StatusMessage}).");
        }

        private void OnEnable()
        {
            BoardSessionManager.OnCurrentBoardChanged += OnCurrentBoardChanged;
            BoardSessionManager.OnBoardPresentationChanged += OnBoardPresentationChanged;
            // Picks up a presentation that already exists at enable time, because the events only
            // report later changes.
            RefreshBoardPresentationHook();
        }

        private void LateUpdate()
        {
            float now = Time.unscaledTime;
            // Preset sync and saving run before the readiness check, so they keep working while no
            // board is loaded.
            _presetSync.Tick(now);
            if (_saveConfigAt >= 0f && now >= _saveConfigAt)
                FlushConfigToDisk();
            HandleHotkeys();
            SyncGuiLayoutState();
            if (!_shaderReady || !TaleSpireVisionBridge.IsBoardReady())
            {
                if (!_waitingForBoard)
                {
                    _waitingForBoard = true;
                    ResetBoardRendering();
                }
                return;
            }
            _waitingForBoard = false;
            RefreshBoardPresentationHook();

            bool configEnabled = _settings.Enabled.Value;
            ShadowPreset preset = _presets.Current.Active;
            // Stops when disabled and the fade has finished, or when all three preset strengths
            // are zero and nothing would show. While disabled with a weight still above zero, the
            // frame continues so the effect can fade out.
            if ((!configEnabled && _currentWeight <= 0.0001f)
                || (preset.Darkness == 0 && preset.Desaturation == 0 && preset.CoolTint == 0))
            {
                StopRendering();
                return;
            }

            bool isGm = TaleSpireVisionBridge.IsLocalUserGm();
            int boardSyncCounter = TaleSpireVisionBridge.GetBoardSyncCounter();
            VisionSourceMode sourceMode = _settings.SourceMode.Value;
            // Sources are gathered unless the effect is disabled or a GM in Auto mode has not
            // selected preview. An empty source list makes the weight fade toward 0.
            if (configEnabled && (!(sourceMode == VisionSourceMode.Auto && isGm)
                || _settings.GmPreviewSelected.Value))
            {
                TaleSpireVisionBridge.CollectVisionCandidates(
                    sourceMode,
                    isGm,
                    0f,
                    false,
                    _candidates,
                    boardSyncCounter
                );
                FoVLogic.SelectActiveSources(
                    _candidates,
                    sourceMode,
                    isGm,
                    _settings.GmPreviewSelected.Value,
                    _settings.ClampedDefaultVisionRange,
                    _settings.ClampedCaptureRange,
                    FoVLogic.MaxSupportedSources,
                    _activeSources
                );
            }
            else { _activeSources.Clear(); }
            // The vision-limit flag is only scanned for while the window is open to display it.
            _settingsWindow.UsesVisionLimit = _settingsWindow.IsOpen
                && _activeSources.Exists(source => source.UsingVisionLimitRange);

            bool targetEnabled = configEnabled && _activeSources.Count > 0;
            // On the off-to-on edge, captures and history from earlier frames are discarded.
            if (targetEnabled && !_wasTargetEnabled)
                InvalidateCapture();
            _wasTargetEnabled = targetEnabled;

            float target = targetEnabled ? 1f : 0f;
            // With a fade speed of 2 and a 0.016 s frame, the weight moves 0.032 per frame, so a
            // full fade takes 0.5 s.
            _currentWeight = Mathf.MoveTowards(
                _currentWeight,
                target,
                Time.unscaledDeltaTime * _settings.ClampedFadeSpeed
            );
            if (!targetEnabled && _currentWeight <= 0.0001f)
            {
                // A disabled config stops at once; an enabled one with no sources waits for the
                // idle timer.
                if (!configEnabled
                    || (_releaseIdleAt >= 0f && now >= _releaseIdleAt))
                {
                    StopRendering();
                    return;
                }

                // The timer starts only once, and only if a backend actually holds resources.
                if (_activeBackend.HasValue && _releaseIdleAt < 0f)
                {
                    _releaseIdleAt = now + IdleReleaseDelay;
                    _renderer.Suspend();
                    _nativeRenderer.Clear();
                }

                return;
            }
            _releaseIdleAt = -1f;

            Camera mainCamera = TaleSpireVisionBridge.GetMainCamera();
            FoVRenderBackend backend = _settings.RenderBackend.Value;
            // Checked every frame, so the native backend comes back as soon as the camera can
            // render it.
            bool backendUnavailable = backend == FoVRenderBackend.Native
                && !_nativeRenderer.CanRender(mainCamera);
            if (backendUnavailable)
            {
                if (!_nativeFallback)
                    Logger.LogWarning(
                        "Native shadows unavailable. Using custom FoV until the camera supports them."
                    );
                backend = FoVRenderBackend.Custom;
            }
            // Assigned after the warning, so the message is logged only on the frame the fallback
            // begins.
            _nativeFallback = backendUnavailable;
            SwitchBackendIfNeeded(backend);

            // The native path uses no cubemap captures.
            if (backend == FoVRenderBackend.Native)
            {
                _nativeRenderer.Render(
                    mainCamera,
                    targetEnabled,
                    _currentWeight,
                    _activeSources,
                    _settings,
                    preset
                );
                return;
            }

            // Captures refresh only while the target is on; during a fade-out the last captures
            // stay in use.
            if (targetEnabled)
            {
                BoardPresentation boardPresentation =
                    TaleSpireVisionBridge.GetBoardPresentation();
                _captureService.UpdateCaptures(
                    _activeSources,
                    boardPresentation,
                    boardSyncCounter,
                    _settings.ClampedCaptureRange,
                    _settings.ClampedRangeFade,
                    _settings.ClampedSelfRevealRadius,
                    _settings.GetCubemapResolutionPixels(),
                    _settings.ClampedMaxCapturesPerFrame,
                    _settings.DragMode.Value,
                    _settings.PcfQualityMode.Value == PcfQuality.Pcss,
                    Logger
                );
            }

            // Draws only while the weight is above the threshold and at least one capture is
            // valid.
            bool renderEnabled = _currentWeight > 0.0001f && _captureService.ValidSourceCount > 0;
            _renderer.UpdateFrame(
                mainCamera,
                renderEnabled,
                _currentWeight,
                _captureService.DepthCube,
                _captureService.ValidSourceCount,
                _captureService.PackedPosRange,
                _captureService.PackedParams,
                _settings,
                preset,
                boardSyncCounter,
                _captureService.PackedSourceIds,
                _captureService.PackedLivePos,
                _captureService.CoarseDepthCube,
                _captureService.CoarseResolution,
                _captureService.LowDepthCube,
                _captureService.LowResolution
            );
        }

        /// <summary>
        /// Switching to native suspends the custom renderer and frees the cubemap GPU cache.
        /// Switching to custom clears the native renderer and marks every capture dirty, because
        /// its cache may have been released.
        /// </summary>
        private void SwitchBackendIfNeeded(FoVRenderBackend backend)
        {
            if (_activeBackend == backend)
                return;

            _activeBackend = backend;
            Logger.LogInfo($"FoV render backend: {backend}");
            if (backend == FoVRenderBackend.Native)
            {
                _renderer.Suspend();
                _captureService.ReleaseGpuCache();
                return;
            }

            _nativeRenderer.Clear();
            InvalidateCapture();
        }

        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Each change pushes the save 0.4 s further out, so a burst of changes such as a
            // slider drag is written once after it stops.
            _saveConfigAt = Time.unscaledTime + 0.4f;
        }

        private void EditPresets(PresetLibrary library)
        {
            // Edit reports whether anything changed; the presets are written into the store only
            // at the next flush.
            if (_presets.Edit(library))
            {
                _presetsDirty = true;
                _saveConfigAt = Time.unscaledTime + 0.4f;
            }
        }

        /// <summary>
        /// Presets are applied to the config before Save, so one file write covers both. On an IO
        /// or access error the save is retried after 10 s; other exceptions propagate.
        /// </summary>
        private void FlushConfigToDisk()
        {
            try
            {
                if (_presetsDirty)
                {
                    _presetStore.Apply(_presets.Local);
                    _presetsDirty = false;
                }

                Config.Save();
                _saveConfigAt = -1f;
            }
            catch (Exception ex) when (ex is System.IO.IOException
                || ex is UnauthorizedAccessException)
            {
                Logger.LogWarning(
                    "Could not save FoV configuration: "
                    + ex.Message
                );
                _saveConfigAt = Time.unscaledTime + 10f;
            }
        }

        private void SyncGuiLayoutState()
        {
            bool needsGuiPass = _settingsWindow != null && _settingsWindow.NeedsGuiPass;
            if (useGUILayout != needsGuiPass) useGUILayout = needsGuiPass;
        }

        private void OnGUI()
        {
            // OnGUI can run several times per frame. Without a window pass it only clears the
            // layout flag; after Draw the flag is synced again, so closing the window turns the
            // next pass off.
            if (_settingsWindow == null || !_settingsWindow.NeedsGuiPass)
            {
                if (useGUILayout) useGUILayout = false;
                return;
            }
            _settingsWindow.Draw();
            SyncGuiLayoutState();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus) _settingsWindow?.OnFocusLost();
        }

        private void HandleHotkeys()
        {
            // While the window is recording a hotkey, key presses belong to it.
            if (_settingsWindow != null && _settingsWindow.IsCapturingHotkey) return;
            KeyCode toggleKey = _settings.ToggleHotkey.Value;
            KeyCode settingsKey = _settings.SettingsHotkey.Value;
            bool toggleRequested = toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey);
            bool settingsRequested = settingsKey != KeyCode.None
                && Input.GetKeyDown(settingsKey);
            // Presses are ignored while a text field has focus, so typing does not trigger them.
            if ((!toggleRequested && !settingsRequested)
                || TaleSpireVisionBridge.IsTextInputFocused()) return;

            // If both keys are pressed on the same frame, only the settings key acts.
            if (settingsRequested && _settingsWindow != null)
            {
                _settingsWindow.IsOpen = !_settingsWindow.IsOpen;
                return;
            }

            if (toggleRequested)
                _settings.Enabled.Value = !_settings.Enabled.Value;
        }

        /// <summary>
        /// The fade state always resets. GPU resources are released only when a backend is active,
        /// so repeated calls on idle frames do little.
        /// </summary>
        private void StopRendering()
        {
            _wasTargetEnabled = false;
            _currentWeight = 0f;
            _releaseIdleAt = -1f;
            if (_settingsWindow != null) _settingsWindow.UsesVisionLimit = false;
            if (!_activeBackend.HasValue) return;
            _renderer.Suspend();
            _nativeRenderer.Clear();
            _captureService.ReleaseGpuCache();
            _activeBackend = null;
            _nativeFallback = false;
            _activeSources.Clear();
            _candidates.Clear();
        }

        /// <summary>
        /// Also drops board-level caches. It runs on board change, presentation change, board not
        /// ready and disable.
        /// </summary>
        private void ResetBoardRendering()
        {
            StopRendering();
            _captureService?.ResetBoardCache();
            InteractiveZoneTracker.Clear();
            OccluderCaptureMeshes.Clear();
            TaleSpireVisionBridge.ClearCaches();
        }

        private void OnCurrentBoardChanged()
        {
            _presetSync?.Dispose();
            ResetBoardRendering();
            RefreshBoardPresentationHook();
        }

        private void OnBoardPresentationChanged()
        {
            ResetBoardRendering();
            RefreshBoardPresentationHook();
        }

        private void OnZoneHasPresented(ZonePresentation zone)
        {
            // A null zone gives no bounds, so every capture is invalidated. Otherwise only
            // captures that intersect the zone's overlapped bounds are marked dirty, and history
            // is reset only if one was.
            if (zone == null)
            {
                InvalidateCapture();
                return;
            }

            if (_captureService != null
                && _captureService.MarkDirtyIntersecting(zone.ZoneBoundsWithOverlap))
            {
                _renderer?.InvalidateHistory();
            }
        }

        private void InvalidateCapture()
        {
            _captureService?.MarkAllDirty();
            _renderer?.InvalidateHistory();
        }

        private void RefreshBoardPresentationHook()
        {
            BoardPresentation presentation = TaleSpireVisionBridge.GetBoardPresentation();
            // The reference check re-subscribes only when the presentation object changes. The old
            // handler is removed first, so the handler is never attached twice.
            if (ReferenceEquals(presentation, _subscribedBoardPresentation))
                return;

            if (_subscribedBoardPresentation != null)
            {
                try
                {
                    _subscribedBoardPresentation.OnZoneHasPresented -= OnZoneHasPresented;
                }
                catch
                {
                }
                _subscribedBoardPresentation = null;
            }

            if (presentation != null)
            {
                try
                {
                    presentation.OnZoneHasPresented += OnZoneHasPresented;
                    // The field is set only after the += succeeds.
                    _subscribedBoardPresentation = presentation;
                }
                catch
                {
                    _subscribedBoardPresentation = null;
                }
            }
        }

        private void OnDisable()
        {
            try
            {
                BoardSessionManager.OnCurrentBoardChanged -= OnCurrentBoardChanged;
                BoardSessionManager.OnBoardPresentationChanged -= OnBoardPresentationChanged;
            }
            catch
            {
            }
            if (_subscribedBoardPresentation != null)
            {
                try
                {
                    _subscribedBoardPresentation.OnZoneHasPresented -= OnZoneHasPresented;
                }
                catch
                {
                }
                _subscribedBoardPresentation = null;
            }
            if (_settingsWindow != null) _settingsWindow.IsOpen = false;
            useGUILayout = false;
            _presetSync?.Dispose();
            ResetBoardRendering();
            // Writes out any pending setting or preset change before the plugin stops.
            if (_saveConfigAt >= 0f || _presetsDirty)
                FlushConfigToDisk();
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnConfigSettingChanged;
            _escapeGuard?.Dispose();
            _settingsWindow?.Dispose();
            _nativeRenderer?.Dispose();
            _renderer?.Dispose();
            _captureService?.Dispose();
            InteractiveZoneTracker.Shutdown();
            OccluderCaptureMeshes.Shutdown();
            _shaderLoader?.Dispose();
            InjectionFlagHelper.Shutdown();
            // The statics are cleared only if they still point to this instance.
            if (Instance == this) { Instance = null; LogSource = null; }
        }
    }
}
