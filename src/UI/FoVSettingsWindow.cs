/*
 * Renders an IMGUI settings window for the field-of-view mod and writes each change straight into
 * the BepInEx config entries held by FoVSettings. Preset edits are handed to the `_editPresets`
 * callback as a new PresetLibrary. Refresh and reset run the recapture callback. Draw must be
 * called on every OnGUI pass while NeedsGuiPass is true. At each Layout event it snapshots the
 * state that decides which controls exist, and the window function draws from that snapshot so
 * every pass of a frame builds the same controls. Hotkey capture, the preset-name editor and Esc
 * handling share frame counters that IsCapturingHotkey and SuppressEscape expose to the global
 * hotkey and Esc handlers. Textures, font and styles are built on the first open draw and released
 * by Dispose, and a transparent uGUI canvas under the window stops clicks from reaching the game.
 */
using System;
using BepInEx.Configuration;
using TSDynamicFoV.Config;
using TSDynamicFoV.Core;
using TSDynamicFoV.Presets;
using TSDynamicFoV.Net;
using TSDynamicFoV.Rendering;
using UnityEngine;

namespace TSDynamicFoV.UI
{
    /// <summary>
    /// IMGUI settings window for shadow presets, local graphics, vision sources and hotkeys.
    /// </summary>
    public sealed class FoVSettingsWindow : IDisposable
    {
        /// <summary>
        /// Passed to GUI.Window on every call; IMGUI tracks the window's drag and focus by this id
        /// between frames, so it must stay constant and differ from other windows' ids.
        /// </summary>
        private const int WindowId = 0x466F5631; // 'FoV1'
        /// <summary>
        /// Upper bound on the width. Draw shrinks the window to the screen width minus 20 but never
        /// below 310, so a 300-pixel-wide screen still gets a 310-wide window.
        /// </summary>
        private const float WindowWidth = 404f;

        // Shown in the settings title bar.
        private static readonly string VersionLabel = "v" + Plugin.PluginVersion;

        /// <summary>
        /// Chooses which cards the scroll area draws; the choice is applied through `_layoutTab`,
        /// not directly.
        /// </summary>
        private enum Tab
        {
            Presets,
            Graphics,
            Controls,
        }

        /// <summary>
        /// Required, and the constructor throws on null; every control reads and writes its config
        /// entries directly.
        /// </summary>
        private readonly FoVSettings _settings;
        /// <summary>
        /// May be null, so it is invoked with a null-conditional call after Refresh and after Reset
        /// Local Settings.
        /// </summary>
        private readonly Action _onRecaptureRequested;
        /// <summary>
        /// Not null-checked, yet Draw reads HasRemote on every open frame, so it must be supplied.
        /// </summary>
        private readonly PresetSession _presets;
        /// <summary>
        /// Receives the library returned by Select or EditActive. It is invoked without a null
        /// check whenever a preset is chosen, renamed or changed by a slider.
        /// </summary>
        private readonly Action<PresetLibrary> _editPresets;
        /// <summary>
        /// The tab the user last clicked. Drawing follows `_layoutTab`, which picks this value up
        /// at the next Layout event.
        /// </summary>
        private Tab _tab = Tab.Presets;
        /// <summary>
        /// True while the preset-name editor is open. IsCapturingHotkey reports capture during that
        /// time so typed letters don't fire global hotkeys.
        /// </summary>
        private bool _renaming;
        /// <summary>
        /// Set by Rename and consumed on the next Repaint of the name editor, which moves keyboard
        /// focus into the text field once.
        /// </summary>
        private bool _focusName;
        /// <summary>
        /// Set when the window closes, so the next Draw call after closing clears IMGUI keyboard
        /// focus exactly once.
        /// </summary>
        private bool _clearFocusPending;
        /// <summary>
        /// Editable copy of the preset name. It is seeded from the active preset when Rename is
        /// clicked and trimmed before validation and saving.
        /// </summary>
        private string _nameDraft;
        /// <summary>
        /// The `_layout*` fields are copied from live state at each Layout event. IMGUI needs the
        /// Layout pass and later passes to create the same GUILayout controls, so a click that
        /// switches tab or opens the editor mid-frame must not add or drop controls before the next
        /// Layout.
        /// </summary>
        private Tab _layoutTab = Tab.Presets;
        private bool _layoutRenaming;
        private bool _layoutHasRemote;
        private FoVRenderBackend _layoutBackend;
        private PcfQuality _layoutPcf;
        private bool _layoutUsesVisionLimit;
        private bool _layoutIsRebinding;
        /// <summary>
        /// Cleared when the window closes. Draw then takes a snapshot on whatever event arrives
        /// first, and until then ComputeDesiredHeight falls back to live values.
        /// </summary>
        private bool _layoutSnapshotReady;

        /// <summary>
        /// Scroll offset of the tab body, reset to zero whenever the tab changes.
        /// </summary>
        private Vector2 _scrollPos;
        /// <summary>
        /// Built once in the constructor so each GUI.Window call reuses the same delegate instead
        /// of allocating a new one every pass.
        /// </summary>
        private readonly GUI.WindowFunction _drawWindow;

        // Cached GUI resources (textures + styles), built lazily on first window draw and
        // released by Dispose.
        private bool _isOpen;
        /// <summary>
        /// Guards EnsureStyles. Dispose clears it so the next open draw rebuilds the destroyed
        /// textures and the styles.
        /// </summary>
        private bool _stylesInitialized;

        // Settings-window hotkey rebinding state (key-capture buttons).
        private RebindTarget _rebindingTarget = RebindTarget.None;
        /// <summary>
        /// The `_cached*` fields remember the inputs behind a formatted string and rebuild it only
        /// when an input changes, so repaint passes don't format text every frame.
        /// </summary>
        private bool _cachedToggleEnabled;
        private KeyCode _cachedToggleKey;
        private bool _cachedToggleRu;
        private string _cachedToggleText;
        private string _cachedBindToggleText;
        private string _cachedBindSettingsText;
        /// <summary>
        /// KeyCode members are non-negative, so -1 never matches a real binding and the first row
        /// draw formats the key name.
        /// </summary>
        private KeyCode _cachedBindToggleKey = (KeyCode)(-1);
        private KeyCode _cachedBindSettingsKey = (KeyCode)(-1);
        private bool _cachedRangeRu;
        /// <summary>
        /// NaN makes the difference test false, so the first rebuild comes from the null text
        /// check, not from this value.
        /// </summary>
        private float _cachedRangeVal = float.NaN;
        private string _cachedRangeValueText;
        private bool _cachedFadeRu;
        private float _cachedFadeVal = float.NaN;
        private string _cachedFadeValueText;

        // Invisible blocker that consumes raycasts so clicks on the IMGUI panel don't reach the
        // game. When the window closes it is hidden rather than destroyed.
        private GameObject _blockerCanvasObj;
        /// <summary>
        /// Child rect of the blocker canvas, resized and moved to match the window rect while open.
        /// </summary>
        private RectTransform _blockerRect;

        // IMGUI resources
        private Texture2D _texWindow;
        /// <summary>
        /// Every texture is created with HideAndDontSave, is owned by this instance and is
        /// destroyed in Dispose.
        /// </summary>
        private Texture2D _texCard;
        private Texture2D _texSubCard;
        private Texture2D _texBtn;
        private Texture2D _texBtnHover;
        private Texture2D _texAccent;
        private Texture2D _texAccentHover;
        private Texture2D _texDivider;
        private Texture2D _texSliderTrack;
        private Texture2D _texSliderThumb;
        private Texture2D _texSliderThumbActive;
        private Texture2D _texField;
        /// <summary>
        /// Dynamic OS font shared by most styles; destroyed in Dispose along with the textures.
        /// </summary>
        private Font _font;
        /// <summary>
        /// Styles copy from GUI.skin, which is only available inside OnGUI, so they are built
        /// lazily from Draw rather than in the constructor.
        /// </summary>
        private GUIStyle _windowStyle;
        private GUIStyle _cardStyle;
        private GUIStyle _subCardStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _versionStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _valueStyle;
        private GUIStyle _mutedStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _activeButtonStyle;
        private GUIStyle _smallButtonStyle;
        private GUIStyle _dividerStyle;
        private GUIStyle _sliderStyle;
        private GUIStyle _sliderThumbStyle;
        private GUIStyle _nameFieldStyle;

        /// <summary>
        /// Factory values for right-click resets, indexed by the selected slot, so a reset restores
        /// that slot's own defaults.
        /// </summary>
        private static readonly PresetLibrary DefaultPresets =
            PresetLibrary.Defaults();

        /// <summary>
        /// Builds the strings "0 %" through "100 %", so a slider value label is an array lookup by
        /// the integer value. Callers must clamp to 0..100 before indexing.
        /// </summary>
        private static string[] BuildPercentLabels()
        {
            var labels = new string[101];
            for (var index = 0; index <= 100; index++)
            {
                labels[index] = index + " %";
            }

            return labels;
        }

        private static readonly string[] PercentLabels = BuildPercentLabels();
        /// <summary>
        /// Only sizes the rect reserved for the slider track; its text is never drawn.
        /// </summary>
        private static readonly GUIContent SliderMeasureContent = new GUIContent("mmmm");

        // Pre-cached GUILayout option arrays — invariant across draw frames.
        // Without these, every GUILayout.* call inside an IMGUI pass allocates a
        // fresh params GUILayoutOption[] on the heap.
        private static readonly GUILayoutOption[] OptEmpty = Array.Empty<GUILayoutOption>();
        private static readonly GUILayoutOption[] OptH18 = { GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptH20 = { GUILayout.Height(20f) };
        private static readonly GUILayoutOption[] OptH22 = { GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptH24 = { GUILayout.Height(24f) };
        private static readonly GUILayoutOption[] OptH26 = { GUILayout.Height(26f) };
        private static readonly GUILayoutOption[] OptH28 = { GUILayout.Height(28f) };
        /// <summary>
        /// One-pixel-high strip stretched to the full row width, drawn as the header divider.
        /// </summary>
        private static readonly GUILayoutOption[] OptDivider = { GUILayout.Height(1f), GUILayout.ExpandWidth(true) };
        private static readonly GUILayoutOption[] OptLangBtn = { GUILayout.Width(36f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptCloseBtn = { GUILayout.Width(26f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptRefreshBtn = { GUILayout.Width(96f), GUILayout.Height(28f) };
        private static readonly GUILayoutOption[] OptClearKeyBtn = { GUILayout.Width(24f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptHotkeyLabel = { GUILayout.Width(116f), GUILayout.Height(22f) };
        private static readonly GUILayoutOption[] OptSliderLabel = { GUILayout.Width(122f), GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptSliderValue = { GUILayout.Width(46f), GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptRangeValue = { GUILayout.Width(96f), GUILayout.Height(18f) };
        private static readonly GUILayoutOption[] OptNameField = { GUILayout.MinWidth(90f), GUILayout.Height(24f) };
        private static readonly GUILayoutOption[] OptInlineBtn = { GUILayout.ExpandWidth(false), GUILayout.Height(24f) };

        /// <summary>
        /// Starting position and size. Draw overwrites the height every open frame and clamps x and
        /// y so the window stays on screen.
        /// </summary>
        private Rect _windowRect = new Rect(24f, 90f, WindowWidth, 390f);

        /// <summary>True when Toggle Vision Limit supplies the vision range; shown in the Controls tab.</summary>
        public bool UsesVisionLimit { get; set; }

        /// <summary>
        /// True while the window is open or still needs GUI to clear keyboard focus after closing.
        /// Used by the plugin to skip IMGUI <c>OnGUI</c> passes entirely when idle.
        /// </summary>
        public bool NeedsGuiPass => _isOpen || _clearFocusPending;

        /// <summary>
        /// Reads the config entry on every call, so a language switch shows up in any label drawn
        /// after it in the same pass.
        /// </summary>
        private bool IsRu => _settings.Language.Value == UiLanguage.Ru;

        /// <summary>
        /// Returns the English or the Russian text, depending on the current language setting.
        /// </summary>
        private string L(string en, string ru) => IsRu ? ru : en;

        /// <summary>
        /// Setting the same value again does nothing, so a second close doesn't re-arm focus
        /// clearing. Opening only sets the flag; closing cancels capture and renaming, drops the
        /// layout snapshot, schedules a focus clear and hides the click blocker at once.
        /// </summary>
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value)
                {
                    return;
                }

                _isOpen = value;
                if (!_isOpen)
                {
                    _rebindingTarget = RebindTarget.None;
                    _renaming = false;
                    _focusName = false;
                    _layoutSnapshotReady = false;
                    _clearFocusPending = true;
                    UpdatePointerBlocker(false);
                }
            }
        }

        // Esc consumers defer to the window while it is open, and also on the frame in which the
        // window consumed an Esc, so that Esc doesn't fall through to the game's deselect.
        public bool SuppressEscape => _isOpen || _escapedFrame == Time.frameCount;

        // A rebinding capture or an open preset-name editor wants keystrokes exclusively for itself,
        // so the global hotkeys must stand down — otherwise typing into a preset name or binding
        // would toggle the FoV.
        public bool IsCapturingHotkey => (_isOpen && (_rebindingTarget != RebindTarget.None || _renaming))
                                          || Time.frameCount <= _suppressHotkeysUntilFrame;

        /// <summary>
        /// IsCapturingHotkey stays true through this frame number. Handlers set it to the current
        /// frame plus one, so a key handled on frame 100 is ignored by the global hotkeys on frames
        /// 100 and 101.
        /// </summary>
        private int _suppressHotkeysUntilFrame = -1;

        // Frame on which the window last consumed an Esc (see SuppressEscape).
        private int _escapedFrame = -1;

        /// <summary>
        /// Only settings is null-checked. The window function delegate is cached here for reuse by
        /// Draw.
        /// </summary>
        internal FoVSettingsWindow(FoVSettings settings, PresetSession presets, Action<PresetLibrary> editPresets, Action onRecaptureRequested)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _presets = presets;
            _editPresets = editPresets;
            _onRecaptureRequested = onRecaptureRequested;
            _drawWindow = DrawWindowContents;
        }

        // Cancel a pending hotkey capture when the app loses focus.
        public void OnFocusLost() => _rebindingTarget = RebindTarget.None;

        /// <summary>
        /// Picks a fixed height for each tab and state instead of measuring content. For example,
        /// the Controls tab with the vision-limit note and the capture hint gives 424 + 32 + 22 =
        /// 478. On a 400-pixel-high screen the cap is max(260, 360) = 360, so the window is 360
        /// high and the body scrolls.
        /// </summary>
        private float ComputeDesiredHeight()
        {
            // Snapshot values are preferred so the height matches the controls being laid out this
            // frame, not a change made by a click in the same frame.
            var tab = _layoutSnapshotReady ? _layoutTab : _tab;
            var renaming = _layoutSnapshotReady ? _layoutRenaming : _renaming;

            var backend = _layoutSnapshotReady ? _layoutBackend : _settings.RenderBackend.Value;
            var pcf = _layoutSnapshotReady ? _layoutPcf : _settings.PcfQualityMode.Value;
            var vision = _layoutSnapshotReady ? _layoutUsesVisionLimit : UsesVisionLimit;
            var rebinding = _layoutSnapshotReady ? _layoutIsRebinding : _rebindingTarget != RebindTarget.None;

            var tabHeight = tab switch
            {
                Tab.Presets => renaming ? 452f : 408f,
                Tab.Graphics => backend == FoVRenderBackend.Native ? 316f
                    : (pcf == PcfQuality.Pcss ? 438f : 376f),
                _ => 424f + (vision ? 32f : 0f) + (rebinding ? 22f : 0f),
            };
            // The cap never drops below 260, so on very short screens the window can extend past
            // the bottom edge.
            var maxHeight = Mathf.Max(260f, Screen.height - 40f);
            return Mathf.Min(tabHeight, maxHeight);
        }

        /// <summary>
        /// Each call handles one IMGUI event. While closed, it only finishes the pending focus
        /// clear and keeps the blocker hidden, so the plugin can stop calling it once NeedsGuiPass
        /// turns false.
        /// </summary>
        public void Draw()
        {
            if (!_isOpen)
            {
                if (_clearFocusPending)
                {
                    ClearGuiFocus();
                    _clearFocusPending = false;
                }

                UpdatePointerBlocker(false);
                return;
            }

            // Styles must exist before GUI.Window uses `_windowStyle`. Hotkey capture runs before
            // the window so a captured key is consumed before any control inside sees it.
            EnsureStyles();
            ProcessHotkeyCapture();

            // If GM presets arrive while the name editor is open, the preset is no longer
            // editable, so the editor is dropped and its text field loses focus.
            if (_presets.HasRemote && _renaming)
            {
                _renaming = false;
                ClearGuiFocus();
            }

            var currentEvent = Event.current;
            // Esc closes the window only when no hotkey capture or name edit is active, because
            // those handle Esc themselves. The `_escapedFrame` check keeps an Esc already handled
            // this frame from acting a second time.
            if (currentEvent != null && currentEvent.type == EventType.KeyDown
                && currentEvent.keyCode == KeyCode.Escape
                && _rebindingTarget == RebindTarget.None && !_renaming && _escapedFrame != Time.frameCount)
            {
                // Marks the frame so SuppressEscape stays true, even though the window is now
                // closed, and the game's Esc handling skips this press.
                _escapedFrame = Time.frameCount;
                // Keep the global hotkeys from reacting to this key press on the next frame.
                _suppressHotkeysUntilFrame = Time.frameCount + 1;
                IsOpen = false;
                ClearGuiFocus();
                // Using the event stops it from reaching the window contents or any later IMGUI
                // code in this pass.
                currentEvent.Use();
                return;
            }

            // A snapshot is taken on every Layout event. It is also taken on the first event of
            // any kind after the window reopens, so the window function always has values to read.
            if (currentEvent != null && (currentEvent.type == EventType.Layout || !_layoutSnapshotReady))
            {
                _layoutTab = _tab;
                // Renaming never counts as active while presets are remote, so the name editor is
                // not laid out for a read-only preset.
                _layoutRenaming = _renaming && !_presets.HasRemote;
                _layoutHasRemote = _presets.HasRemote;
                _layoutBackend = _settings.RenderBackend.Value;
                _layoutPcf = _settings.PcfQualityMode.Value;
                _layoutUsesVisionLimit = UsesVisionLimit;
                _layoutIsRebinding = _rebindingTarget != RebindTarget.None;
                _layoutSnapshotReady = true;
            }

            // Width is clamped between 310 and 404 to fit the screen with a 10-pixel margin on
            // each side.
            _windowRect.width = Mathf.Min(WindowWidth, Mathf.Max(310f, Screen.width - 20f));
            _windowRect.height = ComputeDesiredHeight();
            // Both upper bounds are at least 10 so Clamp stays valid when the window is larger
            // than the screen. On a 1920×1080 screen with a 404×408 window, x is limited to
            // 10..1506 and y to 10..662.
            var maxX = Mathf.Max(10f, Screen.width - _windowRect.width - 10f);
            var maxY = Mathf.Max(10f, Screen.height - _windowRect.height - 10f);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 10f, maxX);
            _windowRect.y = Mathf.Clamp(_windowRect.y, 10f, maxY);

            // GUI.Window returns the rect after any drag, so it is clamped again to keep a drag
            // from pushing the window off screen. The title is empty because the window function
            // draws its own header.
            _windowRect = GUI.Window(WindowId, _windowRect, _drawWindow, string.Empty, _windowStyle);
            _windowRect.x = Mathf.Clamp(_windowRect.x, 10f, maxX);
            _windowRect.y = Mathf.Clamp(_windowRect.y, 10f, maxY);
            // Passes the current state because the close button inside the window function may
            // have just closed the window, in which case the blocker is hidden on this same pass.
            UpdatePointerBlocker(_isOpen);
        }

        // Blur whatever IMGUI control holds keyboard focus. The preset-name TextField keeps it between
        // frames otherwise, so focus has to be cleared explicitly on open/close/edit transitions.
        private static void ClearGuiFocus()
        {
            // Both calls are made: FocusControl(null) drops named focus, and resetting
            // keyboardControl also releases a field that still holds keyboard focus.
            GUI.FocusControl(null);
            GUIUtility.keyboardControl = 0;
        }

        // Invisible Canvas that consumes raycasts over the IMGUI window while it is open, so a
        // click on the window doesn't reach the camera and deselect creatures. Position is synced
        // to the window rect each frame.
        private void UpdatePointerBlocker(bool active)
        {
            // Hides the blocker rather than destroying it, so reopening only reactivates the
            // existing objects.
            if (!active)
            {
                if (_blockerCanvasObj != null && _blockerCanvasObj.activeSelf)
                {
                    _blockerCanvasObj.SetActive(false);
                }
                return;
            }

            // Built on first use. HideAndDontSave and DontDestroyOnLoad keep it out of the scene
            // hierarchy and alive across scene loads until Dispose destroys it.
            if (_blockerCanvasObj == null)
            {
                _blockerCanvasObj = new GameObject("TSDynamicFoV_WindowBlocker") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_blockerCanvasObj);

                var canvas = _blockerCanvasObj.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order keeps this overlay canvas above most other overlay
                // canvases, so its image is hit first by UI raycasts.
                canvas.sortingOrder = 30000;
                // The raycaster lets the EventSystem hit the image; without it the canvas would
                // not block clicks at all.
                _blockerCanvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();

                var rectObj = new GameObject("BlockerRect") { hideFlags = HideFlags.HideAndDontSave };
                rectObj.transform.SetParent(_blockerCanvasObj.transform, false);
                _blockerRect = rectObj.AddComponent<RectTransform>();
                // Anchors sit at the canvas's bottom-left corner with a top-left pivot, so
                // anchoredPosition is the window's top-left corner in bottom-up screen pixels.
                _blockerRect.anchorMin = Vector2.zero;
                _blockerRect.anchorMax = Vector2.zero;
                _blockerRect.pivot = new Vector2(0f, 1f);
                var img = rectObj.AddComponent<UnityEngine.UI.Image>();
                // Fully transparent but still a raycast target, so it intercepts clicks without
                // being visible.
                img.color = Color.clear;
                img.raycastTarget = true;
            }

            if (!_blockerCanvasObj.activeSelf)
            {
                _blockerCanvasObj.SetActive(true);
            }

            // IMGUI measures y from the top and uGUI from the bottom. A window at y = 90 on a
            // 1080-pixel screen gets an anchored y of 990.
            var pos = new Vector2(_windowRect.x, Screen.height - _windowRect.y);
            // Position and size are assigned only when they differ, so an unmoved window doesn't
            // dirty the canvas layout every frame.
            if (_blockerRect.anchoredPosition != pos)
            {
                _blockerRect.anchoredPosition = pos;
            }

            if (_blockerRect.sizeDelta != _windowRect.size)
            {
                _blockerRect.sizeDelta = _windowRect.size;
            }
        }

        // Absorb the next key while the user is capturing a new hotkey: Esc cancels, anything else
        // is bound.
        private void ProcessHotkeyCapture()
        {
            // Does nothing unless a capture button was clicked. Otherwise it waits for a KeyDown
            // with a real key code and ignores IMGUI's character-only KeyDown events, which carry
            // KeyCode.None.
            if (_rebindingTarget == RebindTarget.None)
            {
                return;
            }

            var ev = Event.current;
            if (ev == null || ev.type != EventType.KeyDown || ev.keyCode == KeyCode.None)
            {
                return;
            }

            // The key being rebound and the other hotkey are both passed to the helper, so its
            // decision for both entries can be applied together.
            var isToggle = _rebindingTarget == RebindTarget.Toggle;
            var currentKey = isToggle ? _settings.ToggleHotkey.Value : _settings.SettingsHotkey.Value;
            var otherKey = isToggle ? _settings.SettingsHotkey.Value : _settings.ToggleHotkey.Value;

            HotkeyRebindHelper.ResolveRebind(
                (int)ev.keyCode, (int)currentKey, (int)otherKey,
                (int)KeyCode.Escape, (int)KeyCode.None,
                code => IsDisallowedRebindKey((KeyCode)code),
                out var applyCurrentValue, out var applyOtherValue, out var cancelled, out var applied);

            // On cancel, capture ends and the Esc is marked as consumed for this frame. Using the
            // event also keeps Draw's own Esc check from closing the window on the same press.
            if (cancelled)
            {
                _rebindingTarget = RebindTarget.None;
                _escapedFrame = Time.frameCount;
                // Same suppression as when Esc closes the window.
                _suppressHotkeysUntilFrame = Time.frameCount + 1;
                ev.Use();
                return;
            }

            // When neither flag is set, the event is left unused and capture stays active, waiting
            // for another key.
            if (applied)
            {
                // Both entries are written from the helper's outputs, and the mapping depends on
                // which row started the capture.
                if (isToggle)
                {
                    _settings.ToggleHotkey.Value = (KeyCode)applyCurrentValue;
                    _settings.SettingsHotkey.Value = (KeyCode)applyOtherValue;
                }
                else
                {
                    _settings.SettingsHotkey.Value = (KeyCode)applyCurrentValue;
                    _settings.ToggleHotkey.Value = (KeyCode)applyOtherValue;
                }

                _rebindingTarget = RebindTarget.None;
                _suppressHotkeysUntilFrame = Time.frameCount + 1;
                ev.Use();
            }
        }

        // Modifiers and the mouse buttons must stay free for camera and game input, so they can't become hotkeys.
        private static bool IsDisallowedRebindKey(KeyCode key)
        {
            // Mouse buttons.
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                // Mouse0 through Mouse6 are contiguous in Unity's KeyCode numbering, and so are
                // RightShift through AltGr, so two range checks cover every excluded key.
                return true;
            }

            // Modifier keys (Shift, Ctrl, Alt, Command/Windows, AltGr).
            if (key >= KeyCode.RightShift && key <= KeyCode.AltGr)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Window callback for GUI.Window; the id argument is not used. It draws the header, the
        /// master card and the tab row, then the body of the tab from the layout snapshot.
        /// </summary>
        private void DrawWindowContents(int id)
        {
            var ru = IsRu;

            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label("TSDynamicFoV", _headerStyle, OptH22);
            GUILayout.Space(5f);
            GUILayout.Label(VersionLabel, _versionStyle, OptH22);
            GUILayout.FlexibleSpace();
            // Flips the language setting. Labels drawn later in this same pass already use the new
            // language, and the control count doesn't change.
            if (GUILayout.Button(ru ? "RU" : "EN", _smallButtonStyle, OptLangBtn))
            {
                _settings.Language.Value = ru ? UiLanguage.En : UiLanguage.Ru;
            }
            GUILayout.Space(3f);
            // Closing here still lets the rest of this pass draw normally; Draw hides the blocker
            // right after GUI.Window returns.
            if (GUILayout.Button("×", _smallButtonStyle, OptCloseBtn))
            {
                IsOpen = false;
                ClearGuiFocus();
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(5f);
            GUILayout.Box(GUIContent.none, _dividerStyle, OptDivider);
            GUILayout.Space(7f);

            DrawMasterCard();
            GUILayout.Space(7f);
            GUILayout.BeginHorizontal(OptEmpty);
            DrawTab(L("Presets", "Пресеты"), Tab.Presets);
            GUILayout.Space(3f);
            DrawTab(L("Graphics", "Графика"), Tab.Graphics);
            GUILayout.Space(3f);
            DrawTab(L("Controls", "Управление"), Tab.Controls);
            GUILayout.EndHorizontal();
            GUILayout.Space(7f);

            _scrollPos = GUILayout.BeginScrollView(
                _scrollPos,
                false,
                false,
                GUIStyle.none,
                GUI.skin.verticalScrollbar,
                GUI.skin.scrollView);

            // Switches on the snapshot tab so a tab click takes effect at the next Layout event,
            // not in the middle of this frame's passes.
            switch (_layoutTab)
            {
                case Tab.Presets:
                    DrawPresets();
                    break;
                case Tab.Graphics:
                    DrawQualityCard();
                    break;
                case Tab.Controls:
                    DrawSourceCard();
                    GUILayout.Space(7f);
                    DrawHotkeysCard();
                    GUILayout.Space(7f);
                    // Capture is cancelled first so a pending capture doesn't outlive the reset.
                    // Presets change only through `_editPresets`, which this button does not call.
                    if (GUILayout.Button(L("Reset Local Settings", "Сброс локальных настроек"), _buttonStyle, OptH26))
                    {
                        _rebindingTarget = RebindTarget.None;
                        _settings.ResetToDefaults();
                        _onRecaptureRequested?.Invoke();
                    }

                    break;
            }

            GUILayout.EndScrollView();

            // The drag strip is the top 32 pixels minus 78 pixels on the right, so the language
            // and close buttons stay clickable. At width 404 the strip is 326 wide, and it is
            // never narrower than 80. It is called last so controls inside the window receive
            // mouse events first.
            GUI.DragWindow(new Rect(0f, 0f, Mathf.Max(80f, _windowRect.width - 78f), 32f));
        }

        private void DrawMasterCard()
        {
            // A single row holding the on/off toggle and the Refresh button.
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal(OptEmpty);
            var enabled = _settings.Enabled.Value;
            var hotkey = _settings.ToggleHotkey.Value;
            var ru = IsRu;

            // Cache the formatted toggle text so we don't call KeyCode.ToString() and ternary string
            // concatenation every Repaint pass while the window is open. Invalidated on any of the
            // three inputs changing.
            if (_cachedToggleText == null || _cachedToggleEnabled != enabled
                || _cachedToggleKey != hotkey || _cachedToggleRu != ru)
            {
                _cachedToggleEnabled = enabled;
                _cachedToggleKey = hotkey;
                _cachedToggleRu = ru;
                // The bound key is shown in brackets only when one is set. Enabled with F8 reads
                // "FoV: ON [F8]"; with no key bound it reads "FoV: ON".
                var suffix = hotkey == KeyCode.None ? string.Empty : $" [{hotkey}]";
                _cachedToggleText = ru
                    ? (enabled ? "Поле зрения: ВКЛ" + suffix : "Поле зрения: ВЫКЛ" + suffix)
                    : (enabled ? "FoV: ON" + suffix : "FoV: OFF" + suffix);
            }

            // The highlighted style marks the enabled state, and a click writes the inverted value
            // back to the config entry.
            if (GUILayout.Button(_cachedToggleText, enabled ? _activeButtonStyle : _buttonStyle, OptH28))
            {
                _settings.Enabled.Value = !enabled;
            }

            GUILayout.Space(4f);
            if (GUILayout.Button(L("Refresh", "Обновить"), _buttonStyle, OptRefreshBtn))
            {
                // Asks the owner to capture again without changing any setting.
                _onRecaptureRequested?.Invoke();
            }

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void DrawTab(string label, Tab tab)
        {
            // The highlight follows the snapshot tab, and clicking the tab already chosen does
            // nothing. Switching resets the scroll position, closes the name editor, cancels
            // capture and clears focus so no stale state carries over.
            if (GUILayout.Button(label, _layoutTab == tab ? _activeButtonStyle : _buttonStyle, OptH26) && _tab != tab)
            {
                _tab = tab;
                _scrollPos = Vector2.zero;
                _renaming = false;
                _rebindingTarget = RebindTarget.None;
                ClearGuiFocus();
            }
        }

        private void DrawPresets()
        {
            // Reads from the library currently in use but writes edits through the local library.
            // Editing is disabled whenever the layout snapshot saw remote presets.
            var library = _presets.Current;
            var editable = !_layoutHasRemote;
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(L("Scene Preset", "Пресет сцены"), _sectionStyle, OptH18);
            // The status line is chosen in priority order: publisher, then remote, then waiting
            // for the GM, then local only.
            GUILayout.Label(
                _presets.IsPublisher
                    ? L("Players on this board follow your active preset.",
                        "Ваш выбор видят игроки на этой доске.")
                    : _layoutHasRemote ? L("Visibility style is controlled by the GM.", "Видимость задаёт мастер.")
                    : _presets.Following
                        ? L("Waiting for GM presets. Using your local preset for now.",
                            "Ожидаем пресеты мастера. Пока действует локальный пресет.")
                    : L("Using your local presets.", "Действуют ваши локальные пресеты."),
                _mutedStyle);
            GUILayout.Space(5f);

            // Always draws exactly three slots, so the library must support indices 0 through 2.
            for (var index = 0; index < PresetLibrary.Count; index++)
            {
                if (index > 0)
                {
                    GUILayout.Space(3f);
                }

                var selected = library.Selected == index;
                if (editable)
                {
                    // Only an unselected slot reacts. Select returns a new library that is passed
                    // to the callback, and the editor is closed because it belonged to the old
                    // slot.
                    if (GUILayout.Button(library[index].Name, selected ? _activeButtonStyle : _buttonStyle, OptH26)
                        && !selected)
                    {
                        _renaming = false;
                        _editPresets.Invoke(library.Select(index));
                        ClearGuiFocus();
                    }
                }
                else
                {
                    // Read-only presets are shown as labels in the button styles, so the selection
                    // is still visible but can't be clicked.
                    GUILayout.Label(
                        library[index].Name,
                        selected ? _activeButtonStyle : _buttonStyle,
                        OptH26);
                }
            }

            GUILayout.EndVertical();
            GUILayout.Space(7f);

            var preset = library.Active;
            // Factory values for the selected slot, used as right-click reset targets by the three
            // sliders.
            var factory = DefaultPresets[library.Selected];
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label(L("Shadow Appearance", "Вид теней"), _sectionStyle, OptH20);
            GUILayout.FlexibleSpace();
            // The Rename button is hidden while the snapshot shows the editor open. Clicking it
            // seeds the draft from the current name and asks for focus on the next repaint.
            if (editable && !_layoutRenaming && GUILayout.Button(L("Rename", "Переименовать"), _smallButtonStyle, OptH20))
            {
                _nameDraft = preset.Name;
                _renaming = _focusName = true;
            }
            GUILayout.EndHorizontal();
            if (_layoutRenaming)
            {
                GUILayout.Space(5f);
                DrawNameEditor();
            }

            GUILayout.Space(6f);
            var darkness = DrawPercentSlider(L("Darkness", "Затемнение"), preset.Darkness, factory.Darkness, editable);
            GUILayout.Space(3f);
            var desaturation = DrawPercentSlider(L("Desaturation", "Обесцвечивание"), preset.Desaturation, factory.Desaturation, editable);
            GUILayout.Space(3f);
            var coolTint = DrawPercentSlider(L("Cool Tint", "Холодный оттенок"), preset.CoolTint, factory.CoolTint, editable);
            // The callback runs only when a slider value actually changed. The new preset keeps
            // the local active name and takes all three values, so unchanged sliders keep their
            // values.
            if (editable && (darkness != preset.Darkness || desaturation != preset.Desaturation || coolTint != preset.CoolTint))
            {
                var localLibrary = _presets.Local;
                _editPresets.Invoke(localLibrary.EditActive(new ShadowPreset(
                    localLibrary.Active.Name, darkness, desaturation, coolTint)));
            }

            GUILayout.EndVertical();
        }

        // Compact slider row: a label on the left, a custom-sized track/thumb, and the current value
        // with a "%" suffix on the right in its own Label so nothing overlaps. Right-click resets
        // the slider to the preset's factory value.
        private int DrawPercentSlider(string label, int value, int defaultValue, bool editable)
        {
            // The incoming value is clamped before it is drawn, so an out-of-range stored value
            // shows at the slider's end. The result is the slider value, the default after a
            // right-click, or the clamped input when not editable.
            var currentValue = Mathf.Clamp(value, 0, 100);
            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label(label, _labelStyle, OptSliderLabel);
            var labelRect = GUILayoutUtility.GetLastRect();
            var sliderRect = GUILayoutUtility.GetRect(SliderMeasureContent, _sliderStyle);
            var current = Event.current;
            var sliderRightClicked = false;

            // Right-clicks are caught before the slider is drawn. Releasing hotControl and using
            // the event keep the slider from starting a drag on the same press.
            if (editable && current != null && current.type == EventType.MouseDown
                && current.button == 1 && sliderRect.Contains(current.mousePosition))
            {
                if (GUIUtility.hotControl != 0)
                {
                    GUIUtility.hotControl = 0;
                }

                current.Use();
                sliderRightClicked = true;
            }

            var previousEnabled = GUI.enabled;
            // Disables the slider for read-only presets and restores the previous enabled state
            // right after, so surrounding controls are unaffected.
            GUI.enabled = previousEnabled && editable;
            // The slider returns a float; rounding makes it a whole percent, so 37.6 becomes 38.
            var raw = Mathf.RoundToInt(
                GUI.HorizontalSlider(sliderRect, currentValue, 0f, 100f, _sliderStyle, _sliderThumbStyle));
            GUI.enabled = previousEnabled;
            var newValue = sliderRightClicked
                ? Mathf.Clamp(defaultValue, 0, 100)
                : Mathf.Clamp(raw, 0, 100);
            // The label index is always 0..100 here because newValue is clamped.
            GUILayout.Label(PercentLabels[newValue], _valueStyle, OptSliderValue);
            var valueRect = GUILayoutUtility.GetLastRect();
            GUILayout.EndHorizontal();

            // Right-click anywhere else in the row (over the label/value text) resets too.
            if (editable && !sliderRightClicked
                && current != null && current.type == EventType.MouseDown && current.button == 1)
            {
                var sliderYMin = Mathf.Min(labelRect.yMin, sliderRect.yMin);
                var sliderYMax = Mathf.Max(labelRect.yMax, sliderRect.yMax);
                var rowRect = new Rect(
                    labelRect.xMin, sliderYMin,
                    valueRect.xMax - labelRect.xMin, sliderYMax - sliderYMin);
                if (rowRect.Contains(current.mousePosition))
                {
                    if (GUIUtility.hotControl != 0)
                    {
                        GUIUtility.hotControl = 0;
                    }

                    current.Use();
                    sliderRightClicked = true;
                }
            }

            // A reset returns the factory default, and the caller writes it only if it differs
            // from the stored value.
            return sliderRightClicked ? defaultValue : (editable ? newValue : currentValue);
        }

        private void DrawNameEditor()
        {
            // Inline editor with a text field, a Save button and a Cancel button, drawn only while
            // renaming.
            GUILayout.BeginVertical(_subCardStyle);
            GUILayout.BeginHorizontal(OptEmpty);
            GUI.SetNextControlName("FoVPresetName");
            var current = Event.current;
            // Enter and Esc are read before the text field is drawn, because a focused field can
            // consume KeyDown events.
            var enterHit = current != null && current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
            var escapeHit = current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape;
            // Input is limited to 28 characters, and a null draft is treated as empty.
            _nameDraft = GUILayout.TextField(_nameDraft ?? string.Empty, ShadowPreset.MaxNameLength, _nameFieldStyle, OptNameField);
            // Focus is requested on a Repaint pass, after the named field exists. Clearing the
            // flag afterwards stops later frames from pulling focus back if the user clicks
            // elsewhere.
            if (_focusName && current != null && current.type == EventType.Repaint)
            {
                GUI.FocusControl("FoVPresetName");
                _focusName = false; // focus is then retained across frames without re-grabbing it
            }

            // Validation and saving use the trimmed name, so a name that is blank after trimming
            // depends only on IsValidName.
            var name = _nameDraft.Trim();
            var valid = ShadowPreset.IsValidName(name);
            // Enter and Esc are used here so they reach neither the window's Esc handling nor the
            // game. An Esc also marks the frame for SuppressEscape.
            if ((enterHit || escapeHit) && current != null && current.type != EventType.Used)
            {
                if (escapeHit)
                {
                    _escapedFrame = Time.frameCount;
                }
                current.Use();
            }

            GUILayout.Space(4f);
            var previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && valid;
            // Save fires on the button, which is disabled for an invalid name, or on Enter with a
            // valid name. Enter with an invalid name is consumed, and the editor stays open.
            var save = GUILayout.Button(L("Save", "Сохранить"), _activeButtonStyle, OptInlineBtn) || (valid && enterHit);
            GUI.enabled = previousEnabled;
            GUILayout.Space(3f);
            var cancel = GUILayout.Button(L("Cancel", "Отмена"), _smallButtonStyle, OptInlineBtn) || escapeHit;
            if (save)
            {
                // Renames the active preset of the local library and keeps its three values.
                var library = _presets.Local;
                var active = library.Active;
                _editPresets.Invoke(library.EditActive(new ShadowPreset(
                    name, active.Darkness, active.Desaturation, active.CoolTint)));
            }

            // Saving and cancelling both close the editor and clear focus, so the text field stops
            // receiving keys.
            if (save || cancel)
            {
                ClearGuiFocus();
                _renaming = false;
                // Keep the key that ended the edit from reaching the global hotkeys.
                _suppressHotkeysUntilFrame = Time.frameCount + 1;
            }

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void DrawQualityCard()
        {
            // The layout branches on the snapshot backend so it matches the fixed heights in
            // ComputeDesiredHeight: 316 for Native, and 376 or 438 otherwise.
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(L("Local Graphics", "Локальная графика"), _sectionStyle, OptH18);
            GUILayout.Space(5f);
            GUILayout.Label(L("Render Method", "Метод рендера"), _mutedStyle);
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal(OptEmpty);
            // Each backend button writes only when the stored backend differs, so clicking the
            // active choice leaves the config entry untouched.
            if (GUILayout.Button(L("Shadow Map / PCSS", "Карта / PCSS"),
                    _layoutBackend == FoVRenderBackend.Custom ? _activeButtonStyle : _buttonStyle,
                    OptH24)
                && _settings.RenderBackend.Value != FoVRenderBackend.Custom)
            {
                _settings.RenderBackend.Value = FoVRenderBackend.Custom;
            }

            GUILayout.Space(3f);
            if (GUILayout.Button(L("Native", "Нативный"),
                    _layoutBackend == FoVRenderBackend.Native ? _activeButtonStyle : _buttonStyle,
                    OptH24)
                && _settings.RenderBackend.Value != FoVRenderBackend.Native)
            {
                _settings.RenderBackend.Value = FoVRenderBackend.Native;
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(7f);

            // The Native branch closes its vertical group before the early return, keeping Begin
            // and End calls balanced.
            if (_layoutBackend == FoVRenderBackend.Native)
            {
                GUILayout.Label(L("Native Shadow Filter", "Фильтр нативных теней"), _mutedStyle);
                GUILayout.Space(2f);
                var nativeShadows = _settings.NativeShadows.Value;
                GUILayout.BeginHorizontal(OptEmpty);
                if (GUILayout.Button(L("Soft", "Мягкие"),
                        nativeShadows == NativeShadowQuality.Soft ? _activeButtonStyle : _buttonStyle,
                        OptH24)
                    && nativeShadows != NativeShadowQuality.Soft)
                {
                    _settings.NativeShadows.Value = NativeShadowQuality.Soft;
                }

                GUILayout.Space(3f);
                if (GUILayout.Button(L("Hard", "Жёсткие"),
                        nativeShadows == NativeShadowQuality.Hard ? _activeButtonStyle : _buttonStyle,
                        OptH24)
                    && nativeShadows != NativeShadowQuality.Hard)
                {
                    _settings.NativeShadows.Value = NativeShadowQuality.Hard;
                }

                GUILayout.EndHorizontal();

                GUILayout.Space(6f);
                // Reads the engine's live shadow quality setting each pass, so the hint changes as
                // soon as shadows are turned on or off in the game settings.
                GUILayout.Label(
                    QualitySettings.shadows == ShadowQuality.Disable
                        ? L("Shadows are disabled in TaleSpire graphics settings. Enable shadows or switch to Shadow Map / PCSS.",
                            "Тени отключены в настройках TaleSpire. Включите тени в игре или выберите «Карта / PCSS».")
                        : L("Shadow resolution and distance are controlled by TaleSpire graphics settings.",
                            "Разрешение и дистанция теней задаются настройками графики TaleSpire."),
                    _mutedStyle);
                GUILayout.EndVertical();
                return;
            }

            GUILayout.Label(L("Shadow Filter", "Фильтр теней"), _mutedStyle);
            GUILayout.Space(2f);

            GUILayout.BeginHorizontal(OptEmpty);
            DrawPcfButton(L("Fast (1)", "Быстро (1)"), PcfQuality.Fast1Tap, _layoutPcf);
            GUILayout.Space(3f);
            DrawPcfButton(L("Bal. (4)", "Баланс (4)"), PcfQuality.Balanced5Tap, _layoutPcf);
            GUILayout.Space(3f);
            DrawPcfButton(L("Smooth (9)", "Плавно (9)"), PcfQuality.Smooth9Tap, _layoutPcf);
            GUILayout.Space(3f);
            DrawPcfButton("PCSS", PcfQuality.Pcss, _layoutPcf);
            GUILayout.EndHorizontal();

            // The PCSS sub-card appears only when the snapshot filter is PCSS, which adds the
            // extra height that PCSS gets in ComputeDesiredHeight.
            if (_layoutPcf == PcfQuality.Pcss)
            {
                GUILayout.Space(6f);
                DrawPcssQuality();
            }

            GUILayout.Space(7f);
            GUILayout.Label(L("Shadow Map Resolution", "Разрешение карты теней"), _mutedStyle);
            GUILayout.Space(2f);
            var resolution = _settings.CubemapResolution.Value;
            GUILayout.BeginHorizontal(OptEmpty);
            DrawResolutionButton("256", CubemapResolutionOption.Res256, resolution);
            GUILayout.Space(3f);
            DrawResolutionButton("512", CubemapResolutionOption.Res512, resolution);
            GUILayout.Space(3f);
            DrawResolutionButton("1024", CubemapResolutionOption.Res1024, resolution);
            GUILayout.EndHorizontal();

            GUILayout.Space(7f);
            // Five mutually exclusive choices for how often the view updates while a miniature is
            // moving.
            GUILayout.Label(L("Movement Updates", "Обновление при движении"), _mutedStyle);
            GUILayout.Space(2f);
            var dragMode = _settings.DragMode.Value;
            GUILayout.BeginHorizontal(OptEmpty);
            DrawDragModeButton(L("Stop", "Стоп"), DragUpdateMode.OnStop, dragMode);
            GUILayout.Space(3f);
            DrawDragModeButton(L("15 Hz", "15 Гц"), DragUpdateMode.Reduced, dragMode);
            GUILayout.Space(3f);
            DrawDragModeButton(L("30 Hz", "30 Гц"), DragUpdateMode.Smooth, dragMode);
            GUILayout.Space(3f);
            DrawDragModeButton(L("60 Hz", "60 Гц"), DragUpdateMode.Smooth60Hz, dragMode);
            GUILayout.Space(3f);
            DrawDragModeButton(L("Instant", "Сразу"), DragUpdateMode.Immediate, dragMode);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void DrawPcssQuality()
        {
            // Shown only under PCSS. Half resolution can be chosen only when the renderer reports
            // support for it.
            GUILayout.BeginVertical(_subCardStyle);
            GUILayout.Label(L("PCSS Render Resolution", "Качество рендера PCSS"), _mutedStyle);
            GUILayout.Space(3f);
            var resolution = _settings.PcssResolution.Value;
            var supportsHalf = ScreenSpaceFoVRenderer.SupportsHalfResolution;
            GUILayout.BeginHorizontal(OptEmpty);
            var previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && supportsHalf;
            // When half resolution is unsupported, the Low button is disabled and never
            // highlighted, even if Half is stored.
            if (GUILayout.Button(L("Low · 50%", "Низкое · 50%"),
                    supportsHalf && resolution == PcssRenderResolution.Half ? _activeButtonStyle : _buttonStyle,
                    OptH24)
                && resolution != PcssRenderResolution.Half)
            {
                _settings.PcssResolution.Value = PcssRenderResolution.Half;
            }

            GUI.enabled = previousEnabled;
            GUILayout.Space(3f);
            // High is highlighted whenever half resolution is unsupported or not stored. Clicking
            // it while Half is stored writes Full, so the setting can move off an unsupported
            // value.
            if (GUILayout.Button(L("High · 100%", "Высокое · 100%"),
                    (!supportsHalf || resolution != PcssRenderResolution.Half) ? _activeButtonStyle : _buttonStyle,
                    OptH24)
                && resolution != PcssRenderResolution.Full)
            {
                _settings.PcssResolution.Value = PcssRenderResolution.Full;
            }

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void DrawSourceCard()
        {
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(L("Vision Sources", "Источники зрения"), _sectionStyle, OptH18);
            GUILayout.Space(5f);
            // Four mutually exclusive vision source modes, each written through DrawModeButton.
            var mode = _settings.SourceMode.Value;
            GUILayout.BeginHorizontal(OptEmpty);
            DrawModeButton(L("Auto", "Авто"), VisionSourceMode.Auto, mode);
            GUILayout.Space(3f);
            DrawModeButton(L("Selected", "Выбранная"), VisionSourceMode.SelectedOnly, mode);
            GUILayout.Space(3f);
            DrawModeButton(L("Owned", "Мои"), VisionSourceMode.OwnedCreatures, mode);
            GUILayout.Space(3f);
            DrawModeButton(L("Party", "Партия"), VisionSourceMode.ActiveParty, mode);
            GUILayout.EndHorizontal();

            GUILayout.Space(5f);
            // Toggle button that flips the GM preview setting on each click.
            var preview = _settings.GmPreviewSelected.Value;
            if (GUILayout.Button(
                    preview ? L("GM Preview (Selected): ON", "Превью ГМ (по выбранной): ВКЛ")
                          : L("GM Preview (Selected): OFF", "Превью ГМ (по выбранной): ВЫКЛ"),
                    preview ? _activeButtonStyle : _buttonStyle, OptH24))
            {
                _settings.GmPreviewSelected.Value = !preview;
            }

            GUILayout.Space(6f);
            var ru = IsRu;
            var rangeVal = _settings.DefaultVisionRangeTiles.Value;
            // The label is rebuilt only when the range moves by more than 0.0001 or the language
            // changes.
            if (_cachedRangeValueText == null || Math.Abs(_cachedRangeVal - rangeVal) > 0.0001f || _cachedRangeRu != ru)
            {
                _cachedRangeVal = rangeVal;
                _cachedRangeRu = ru;
                // One tile counts as 5 feet. A range of 12 tiles shows as "12 t (60 ft)", because
                // the "0.#" format drops a zero fraction.
                var feet = Mathf.RoundToInt(rangeVal * 5f);
                _cachedRangeValueText = ru ? $"{rangeVal:0.#} т ({feet} фт)" : $"{rangeVal:0.#} t ({feet} ft)";
            }

            // Range runs from 4 to 60 tiles in steps of 0.5, and a right-click resets it to 60.
            var newRange = DrawFloatSlider(
                L("Vision Range", "Дальность зрения"),
                _cachedRangeValueText,
                rangeVal, 4f, 60f, 0.5f, 60f, OptRangeValue);
            if (Mathf.Abs(newRange - rangeVal) > 0.0001f)
            {
                _settings.DefaultVisionRangeTiles.Value = newRange;

                // The capture range is only ever raised here, to at least the new vision range and
                // within 10..60. A new range of 25 with capture at 20 sets capture to 25. A new
                // range of 6 with capture at 5 sets it to 10.
                if (_settings.CaptureRangeTiles.Value < newRange)
                {
                    _settings.CaptureRangeTiles.Value = Mathf.Clamp(newRange, 10f, 60f);
                }
            }

            // Shown when the snapshot says vision range comes from Toggle Vision Limit.
            if (_layoutUsesVisionLimit)
            {
                GUILayout.Space(2f);
                GUILayout.Label(
                    L("Toggle Vision Limit is active — using the miniature's vision range.",
                        "Toggle Vision Limit активен — используется дальность миниатюры."),
                    _mutedStyle);
            }

            GUILayout.Space(4f);
            var fadeVal = _settings.RangeFadeTiles.Value;
            if (_cachedFadeValueText == null || Math.Abs(_cachedFadeVal - fadeVal) > 0.0001f || _cachedFadeRu != ru)
            {
                _cachedFadeVal = fadeVal;
                _cachedFadeRu = ru;
                // Fade is always shown with one decimal, so 2.5 reads "2.5 tiles".
                _cachedFadeValueText = ru ? $"{fadeVal:0.0} тайл." : $"{fadeVal:0.0} tiles";
            }

            // Edge fade runs from 0.2 to 10 tiles in steps of 0.1, and a right-click resets it to
            // 2.5.
            var newFade = DrawFloatSlider(
                L("Edge Fade", "Затухание края"),
                _cachedFadeValueText,
                fadeVal, 0.2f, 10f, 0.1f, 2.5f, OptRangeValue);
            if (Mathf.Abs(newFade - fadeVal) > 0.0001f)
            {
                _settings.RangeFadeTiles.Value = newFade;
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Same row layout and right-click reset as DrawPercentSlider, but for a float. There is no
        /// editable flag, so the slider is always enabled. The caller passes preformatted value
        /// text so this method doesn't format anything itself.
        /// </summary>
        private float DrawFloatSlider(
            string label,
            string valueText,
            float value,
            float min,
            float max,
            float step,
            float defaultValue,
            GUILayoutOption[] valueOpts)
        {
            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label(label, _labelStyle, OptSliderLabel);
            var labelRect = GUILayoutUtility.GetLastRect();
            var sliderRect = GUILayoutUtility.GetRect(SliderMeasureContent, _sliderStyle);
            var current = Event.current;
            var sliderRightClicked = false;

            if (current != null && current.type == EventType.MouseDown
                && current.button == 1 && sliderRect.Contains(current.mousePosition))
            {
                if (GUIUtility.hotControl != 0)
                {
                    GUIUtility.hotControl = 0;
                }

                current.Use();
                sliderRightClicked = true;
            }

            // The raw float result is snapped to the nearest step. With step 0.5, a raw 7.26 gives
            // round(14.52) = 15, so the result is 7.5. A step of zero or less skips snapping.
            var newValue = GUI.HorizontalSlider(sliderRect, value, min, max, _sliderStyle, _sliderThumbStyle);
            if (step > 0f)
            {
                newValue = Mathf.Round(newValue / step) * step;
            }

            // Clamping after snapping pulls a rounded value back inside the range.
            newValue = Mathf.Clamp(newValue, min, max);

            GUILayout.Label(valueText, _valueStyle, valueOpts);
            var valueRect = GUILayoutUtility.GetLastRect();
            GUILayout.EndHorizontal();

            // Handles a right-click on the label or value text, the same way as the percent
            // slider.
            if (!sliderRightClicked && current != null && current.type == EventType.MouseDown && current.button == 1)
            {
                var sliderYMin = Mathf.Min(labelRect.yMin, sliderRect.yMin);
                var sliderYMax = Mathf.Max(labelRect.yMax, sliderRect.yMax);
                var rowRect = new Rect(
                    labelRect.xMin, sliderYMin,
                    valueRect.xMax - labelRect.xMin, sliderYMax - sliderYMin);
                if (rowRect.Contains(current.mousePosition))
                {
                    if (GUIUtility.hotControl != 0)
                    {
                        GUIUtility.hotControl = 0;
                    }

                    current.Use();
                    sliderRightClicked = true;
                }
            }

            // A reset returns the default directly, without snapping or clamping.
            return sliderRightClicked ? defaultValue : newValue;
        }

        private void DrawHotkeysCard()
        {
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(L("Hotkeys", "Горячие клавиши"), _sectionStyle, OptH18);
            GUILayout.Space(5f);
            // Each row gets its own cache fields by reference, so each row formats its key name
            // only when its binding changes.
            DrawHotkeyBindRow(L("Toggle FoV:", "Вкл / выкл FoV:"), RebindTarget.Toggle, _settings.ToggleHotkey, ref _cachedBindToggleKey, ref _cachedBindToggleText);
            GUILayout.Space(4f);
            DrawHotkeyBindRow(L("Settings Menu:", "Окно настроек:"), RebindTarget.Settings, _settings.SettingsHotkey, ref _cachedBindSettingsKey, ref _cachedBindSettingsText);
            // The capture hint is laid out from the snapshot, so it matches the extra 22 pixels
            // added in ComputeDesiredHeight.
            if (_layoutIsRebinding)
            {
                GUILayout.Space(4f);
                GUILayout.Label(
                    L("Press any key (Esc to cancel)", "Нажмите любую клавишу (Esc — отмена)"),
                    _mutedStyle);
            }

            GUILayout.EndVertical();
        }

        private void DrawHotkeyBindRow(string label, RebindTarget target, ConfigEntry<KeyCode> entry, ref KeyCode cachedKey, ref string cachedKeyName)
        {
            // The button shows "Press a key..." while capturing, "Unbound" for KeyCode.None, and
            // otherwise the cached enum name of the key.
            var key = entry.Value;
            var capturing = _rebindingTarget == target;
            string keyLabel;
            if (capturing)
            {
                keyLabel = L("Press a key...", "Нажмите клавишу...");
            }
            else if (key == KeyCode.None)
            {
                keyLabel = L("Unbound", "Не задана");
            }
            else
            {
                if (cachedKey != key || cachedKeyName == null)
                {
                    cachedKey = key;
                    cachedKeyName = key.ToString();
                }

                keyLabel = cachedKeyName;
            }

            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label(label, _labelStyle, OptHotkeyLabel);
            // There is a single capture target, so clicking one row's button switches capture away
            // from the other row. Clicking the capturing row again cancels it.
            if (GUILayout.Button(keyLabel, capturing ? _activeButtonStyle : _buttonStyle, OptH22))
            {
                _rebindingTarget = capturing ? RebindTarget.None : target;
            }

            GUILayout.Space(3f);
            // Clearing sets the key to None and also ends capture on this row, so the next key
            // press isn't bound to the entry just cleared.
            if (GUILayout.Button("×", _smallButtonStyle, OptClearKeyBtn))
            {
                if (capturing)
                {
                    _rebindingTarget = RebindTarget.None;
                }

                entry.Value = KeyCode.None;
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Which hotkey row, if any, is waiting for a key. None means no capture is active.
        /// </summary>
        private enum RebindTarget
        {
            None,
            Toggle,
            Settings,
        }

        /// <summary>
        /// Highlights the current mode and writes only when a different mode is clicked. The three
        /// helper methods below follow the same pattern.
        /// </summary>
        private void DrawModeButton(string label, VisionSourceMode mode, VisionSourceMode current)
        {
            if (GUILayout.Button(label, mode == current ? _activeButtonStyle : _buttonStyle, OptH24) && mode != current)
            {
                _settings.SourceMode.Value = mode;
            }
        }

        private void DrawPcfButton(string label, PcfQuality quality, PcfQuality current)
        {
            if (GUILayout.Button(label, quality == current ? _activeButtonStyle : _buttonStyle, OptH24) && quality != current)
            {
                _settings.PcfQualityMode.Value = quality;
            }
        }

        private void DrawDragModeButton(string label, DragUpdateMode mode, DragUpdateMode current)
        {
            if (GUILayout.Button(label, mode == current ? _activeButtonStyle : _buttonStyle, OptH24) && mode != current)
            {
                _settings.DragMode.Value = mode;
            }
        }

        private void DrawResolutionButton(string label, CubemapResolutionOption res, CubemapResolutionOption current)
        {
            if (GUILayout.Button(label, res == current ? _activeButtonStyle : _buttonStyle, OptH24) && res != current)
            {
                _settings.CubemapResolution.Value = res;
            }
        }

        private void EnsureStyles()
        {
            // Runs once per build. The flag is set before the work, so the textures and styles are
            // created only on the first open draw after construction or Dispose.
            if (_stylesInitialized)
            {
                return;
            }

            _stylesInitialized = true;

            var bgWindow = new Color32(17, 22, 31, 248);
            var bgCard = new Color32(26, 34, 46, 255);
            var bgSubCard = new Color32(20, 27, 37, 255);
            var bgBtn = new Color32(34, 45, 60, 255);
            var bgBtnHov = new Color32(44, 58, 77, 255);
            var bgAccent = new Color32(44, 96, 144, 255);
            var bgAccentHov = new Color32(54, 112, 166, 255);
            var borderColor = new Color32(58, 76, 102, 255);
            var borderBtn = new Color32(52, 68, 90, 255);
            var borderHov = new Color32(72, 95, 125, 255);
            var borderAccent = new Color32(82, 146, 202, 255);
            var borderAccentHov = new Color32(98, 164, 220, 255);

            _texWindow = MakeBorderedTex(bgWindow, borderColor);
            _texCard = MakeBorderedTex(bgCard, new Color32(44, 58, 78, 255));
            _texSubCard = MakeBorderedTex(bgSubCard, new Color32(40, 52, 70, 255));
            _texBtn = MakeBorderedTex(bgBtn, borderBtn);
            _texBtnHover = MakeBorderedTex(bgBtnHov, borderHov);
            _texAccent = MakeBorderedTex(bgAccent, borderAccent);
            _texAccentHover = MakeBorderedTex(bgAccentHov, borderAccentHov);
            _texDivider = MakeSolidTex(new Color32(52, 68, 90, 180));
            _texSliderTrack = MakeSliderTrackTex();
            _texSliderThumb = MakeSliderThumbTex(new Color32(110, 174, 228, 255), new Color32(190, 224, 252, 255));
            _texSliderThumbActive = MakeSliderThumbTex(new Color32(146, 202, 248, 255), new Color32(235, 246, 255, 255));
            _texField = MakeBorderedTex(new Color32(15, 20, 28, 255), new Color32(72, 96, 128, 255));

            var fonts = new[] { "Segoe UI", "Arial" };
            // The OS font is created from the first available name in the list at size 13.
            _font = Font.CreateDynamicFontFromOSFont(fonts, 13);

            var borderOffset = new RectOffset(1, 1, 1, 1);

            // The window keeps the same background in every state, so focusing the window doesn't
            // change its look.
            _windowStyle = new GUIStyle(GUI.skin.window)
            {
                font = _font,
                border = borderOffset,
                padding = new RectOffset(11, 11, 10, 11)
            };
            _windowStyle.normal.background = _texWindow;
            _windowStyle.onNormal.background = _texWindow;
            _windowStyle.focused.background = _texWindow;
            _windowStyle.onFocused.background = _texWindow;

            _cardStyle = new GUIStyle(GUI.skin.box)
            {
                border = borderOffset,
                padding = new RectOffset(9, 9, 8, 8),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _cardStyle.normal.background = _texCard;
            // Cards have no focused background, so only their normal look is drawn.
            _cardStyle.focused.background = null;

            _subCardStyle = new GUIStyle(GUI.skin.box)
            {
                border = borderOffset,
                padding = new RectOffset(8, 8, 6, 6),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _subCardStyle.normal.background = _texSubCard;
            _subCardStyle.focused.background = null;

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _headerStyle.normal.textColor = new Color32(242, 247, 254, 255);

            _versionStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                margin = new RectOffset(0, 0, 2, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _versionStyle.normal.textColor = new Color32(130, 152, 178, 255);

            _sectionStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _sectionStyle.normal.textColor = new Color32(188, 208, 232, 255);

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                margin = new RectOffset(0, 0, 1, 1),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _labelStyle.normal.textColor = new Color32(226, 235, 245, 255);

            // Copies the label style and right-aligns it, so slider values line up against the
            // right edge.
            _valueStyle = new GUIStyle(_labelStyle)
            {
                alignment = TextAnchor.MiddleRight
            };
            _valueStyle.normal.textColor = new Color32(166, 188, 212, 255);

            // Muted text wraps, so the long hint and status lines flow onto extra lines instead of
            // being clipped.
            _mutedStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 11,
                wordWrap = true,
                margin = new RectOffset(0, 0, 1, 1),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _mutedStyle.normal.textColor = new Color32(142, 162, 186, 255);

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 12,
                richText = false,
                border = borderOffset,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
                padding = new RectOffset(6, 6, 2, 2),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _buttonStyle.normal.background = _texBtn;
            _buttonStyle.normal.textColor = new Color32(224, 234, 245, 255);
            _buttonStyle.hover.background = _texBtnHover;
            _buttonStyle.hover.textColor = Color.white;
            _buttonStyle.active.background = _texAccent;
            _buttonStyle.active.textColor = Color.white;
            // The on-states are cleared because a selected button is drawn with
            // `_activeButtonStyle` instead.
            _buttonStyle.focused.background = null;
            _buttonStyle.onNormal.background = null;
            _buttonStyle.onHover.background = null;
            _buttonStyle.onActive.background = null;
            _buttonStyle.onFocused.background = null;

            // Copies the button style and swaps in the accent textures for the normal and hover
            // states.
            _activeButtonStyle = new GUIStyle(_buttonStyle);
            _activeButtonStyle.normal.background = _texAccent;
            _activeButtonStyle.normal.textColor = Color.white;
            _activeButtonStyle.hover.background = _texAccentHover;
            _activeButtonStyle.hover.textColor = Color.white;

            _smallButtonStyle = new GUIStyle(_buttonStyle)
            {
                fontSize = 11,
                padding = new RectOffset(6, 6, 2, 2)
            };

            _dividerStyle = new GUIStyle
            {
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            _dividerStyle.normal.background = _texDivider;

            // A fixed height of 14 matches the 14-pixel track texture. A 1-pixel left and right
            // border keeps the track's end columns fixed while the middle stretches.
            _sliderStyle = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 14f,
                margin = new RectOffset(4, 4, 3, 3),
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(1, 1, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            _sliderStyle.normal.background = _texSliderTrack;
            _sliderStyle.focused.background = null;

            // Fixed at 12×14 to match the thumb texture pixel for pixel.
            _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 12f,
                fixedHeight = 14f,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(0, 0, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            _sliderThumbStyle.normal.background = _texSliderThumb;
            _sliderThumbStyle.hover.background = _texSliderThumbActive;
            _sliderThumbStyle.active.background = _texSliderThumbActive;
            _sliderThumbStyle.focused.background = null;

            // The normal and focused states share a background and text color, so the field looks
            // the same with or without focus.
            _nameFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                font = _font,
                fontSize = 12,
                richText = false,
                border = borderOffset,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(6, 6, 3, 3),
                margin = new RectOffset(0, 0, 0, 0)
            };
            _nameFieldStyle.normal.background = _texField;
            _nameFieldStyle.focused.background = _texField;
            _nameFieldStyle.normal.textColor = Color.white;
            _nameFieldStyle.focused.textColor = Color.white;
        }

        private static Texture2D MakeSolidTex(Color32 color)
        {
            // A single-pixel texture that stretches to a flat color wherever it is drawn.
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// 3×3 image whose center pixel is <paramref name="fill"/> and the surrounding border ring is
        /// <paramref name="border"/>. With <c>border = new RectOffset(1,1,1,1)</c>, this produces a
        /// background that draws as a 1px outline regardless of widget size.
        /// </summary>
        private static Texture2D MakeBorderedTex(Color32 fill, Color32 border)
        {
            // Point filtering keeps the one-pixel border ring from blending into the fill when the
            // texture is stretched.
            var tex = new Texture2D(3, 3, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.hideFlags = HideFlags.HideAndDontSave;
            for (var y = 0; y < 3; y++)
            {
                for (var x = 0; x < 3; x++)
                {
                    var isCenter = x == 1 && y == 1;
                    tex.SetPixel(x, y, isCenter ? fill : border);
                }
            }

            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A 4×14 horizontal slider track: a 2px dark channel framed above and below by 1px lighter
        /// lines, transparent elsewhere.
        /// </summary>
        private static Texture2D MakeSliderTrackTex()
        {
            // Point filtering and clamping keep the channel rows sharp at any width.
            var tex = new Texture2D(4, 14, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 lighter = new Color32(52, 68, 90, 255);
            Color32 darker = new Color32(15, 20, 28, 255);
            for (var y = 0; y < 14; y++)
            {
                // Rows 6 and 7 are the two middle rows of the 14, so the channel is centered
                // vertically under the thumb.
                Color32 color = y switch
                {
                    5 or 8 => lighter,        // lines above/below the channel
                    6 or 7 => darker,          // 2px channel
                    _ => clear,
                };
                for (var x = 0; x < 4; x++)
                {
                    tex.SetPixel(x, y, color);
                }
            }

            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A 12×14 horizontal slider thumb: an elliptical dot with a lighter rim, transparent
        /// outside the ellipse.
        /// </summary>
        private static Texture2D MakeSliderThumbTex(Color32 fill, Color32 rim)
        {
            // Pixels are sorted by normalized ellipse distance d: above 1 is transparent, 0.65 to
            // 1 is rim, and the rest is fill.
            const int width = 12;
            const int height = 14;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.hideFlags = HideFlags.HideAndDontSave;
            var clear = new Color32(0, 0, 0, 0);
            // The center is (5.5, 6.5). Pixel (5,6) gives d ≈ 0.02, so it is fill. Pixel (1,6)
            // gives dx = -4.5/4.8 ≈ -0.94 and d ≈ 0.89, so it is rim. Pixel (0,6) gives dx ≈
            // -1.15, so d > 1 and it is transparent.
            var cx = (width - 1) / 2f;
            var cy = (height - 1) / 2f;
            var radiusX = 4.8f;
            var radiusY = 5.4f;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var dx = (x - cx) / radiusX;
                    var dy = (y - cy) / radiusY;
                    var d = dx * dx + dy * dy;

                    if (d > 1f)
                    {
                        tex.SetPixel(x, y, clear);
                    }
                    else if (d > 0.65f)
                    {
                        tex.SetPixel(x, y, rim);
                    }
                    else
                    {
                        tex.SetPixel(x, y, fill);
                    }
                }
            }

            tex.Apply();
            return tex;
        }

        public void Dispose()
        {
            // Destroys the blocker and every cached texture and the font, then clears the style
            // flag so a later open draw rebuilds them. The open state is left unchanged.
            if (_blockerCanvasObj != null)
            {
                UnityEngine.Object.Destroy(_blockerCanvasObj);
                _blockerCanvasObj = null;
                _blockerRect = null;
            }

            DestroyObj(ref _texWindow);
            DestroyObj(ref _texCard);
            DestroyObj(ref _texSubCard);
            DestroyObj(ref _texBtn);
            DestroyObj(ref _texBtnHover);
            DestroyObj(ref _texAccent);
            DestroyObj(ref _texAccentHover);
            DestroyObj(ref _texDivider);
            DestroyObj(ref _texSliderTrack);
            DestroyObj(ref _texSliderThumb);
            DestroyObj(ref _texSliderThumbActive);
            DestroyObj(ref _texField);
            DestroyObj(ref _font);
            _stylesInitialized = false;
        }

        private static void DestroyObj<T>(ref T obj) where T : UnityEngine.Object
        {
            // Uses Unity's overloaded null check, so an object that is already destroyed is
            // skipped. The field is set to null either way.
            if (obj != null)
            {
                UnityEngine.Object.Destroy(obj);
                obj = null;
            }
        }
    }
}
