/*
 * Drives the plugin's immediate-mode settings window through EngineHost: opening it with End,
 * closing it with Escape or ×, switching tabs, dragging sliders, capturing keys, renaming presets,
 * switching language and the read-only view when following a GM. Each input is followed by frames,
 * so that it is handled and the next layout shows the result. Checks read the drawn controls, the
 * FoVSettings entries, the BlockerRect transform that tracks the window, and the stored config
 * after the save delay has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TSDynamicFoV.Config;
using TSDynamicFoV.Net;
using TSDynamicFoV.Presets;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class WindowTests : PluginHost
    {
        /// <summary>
        /// Short form of SettingsOf, used to read the live config entries after interacting with
        /// the window.
        /// </summary>
        static FoVSettings S(Plugin p) => SettingsOf(p);

        /// <summary>
        /// Runs one 1/60-second frame with the given keys pressed.
        /// </summary>
        static void Frame(params KeyCode[] keys) => EngineHost.Step(1f / 60f, keys);

        /// <summary>
        /// Returns the nth drawn control whose text matches exactly, with a message naming the
        /// missing text when there are too few.
        /// </summary>
        static EngineHost.DrawnControl Find(string text, int nth = 0)
        {
            var found = EngineHost.Drawn.Where(d => d.Text == text).ToList();
            Assert.True(found.Count > nth, "not drawn: " + text);
            return found[nth];
        }

        /// <summary>
        /// A null kind matches controls of any kind.
        /// </summary>
        static bool Shown(string text, string kind = null) => EngineHost.Drawn.Exists(d => d.Text == text && (kind == null || d.Kind == kind));

        /// <summary>
        /// The two frames let the click be handled and then let the window redraw with its effect.
        /// </summary>
        static void Click(string text, int button = 0, int nth = 0)
        {
            EngineHost.Click(Find(text, nth).Rect.center, button);
            Frame();
            Frame();
        }

        /// <summary>
        /// Single throws unless exactly one window is drawn.
        /// </summary>
        static Rect Window => EngineHost.Drawn.Single(d => d.Kind == "Window").Rect;

        /// <summary>
        /// Takes the first slider drawn after the label, so it depends on each row drawing its
        /// label before its slider.
        /// </summary>
        static Rect SliderAfter(string label) =>
            EngineHost.Drawn.Skip(EngineHost.Drawn.IndexOf(Find(label))).First(d => d.Kind == "Slider").Rect;

        // The window's thumb is 12 wide, so the track maps min..max over width - 12 from x + 6.
        static Vector2 At(Rect r, float min, float max, float value) =>
            new Vector2(r.x + 6f + (value - min) / (max - min) * (r.width - 12f), r.center.y);

        /// <summary>
        /// Starts the drag at the track position of min and releases at the target, so the result
        /// only depends on where the drag ends.
        /// </summary>
        static void DragSlider(string label, float min, float max, float value)
        {
            Rect r = SliderAfter(label);
            EngineHost.Drag(At(r, min, max, min), At(r, min, max, value));
            Frame();
            Frame();
        }

        /// <summary>
        /// Loads the plugin and the board, presses End to open the window, waits one frame for
        /// layout, then clicks each given text in order.
        /// </summary>
        static Plugin Open(params string[] clicks)
        {
            var plugin = LoadPlugin();
            GameHost.LoadBoard();
            Frame(KeyCode.End);
            Frame();
            foreach (var c in clicks) Click(c);
            return plugin;
        }

        /// <summary>
        /// Includes inactive objects, so the blocker is found even while its parent is switched
        /// off; Single fails if there is none or more than one.
        /// </summary>
        static RectTransform Blocker => Object.FindObjectsOfType<RectTransform>(true).Single(r => r.name == "BlockerRect");

        [Fact]
        public void SettingsKeyOpensWindowAndEscClosesItBeforeTheGame()
        {
            var plugin = LoadPlugin();
            GameHost.LoadBoard();
            // Before End is pressed nothing is drawn and GUI layout stays off.
            Frame();
            Assert.False(plugin.useGUILayout);
            Assert.Empty(EngineHost.Drawn);

            Frame(KeyCode.End);
            Assert.True(plugin.useGUILayout);
            Rect win = Window;
            Assert.True(Blocker.transform.parent.gameObject.activeSelf);
            // Window y grows downward while the blocker is placed from the bottom, so y is flipped
            // against a height of 1080; for example, win.y 100 gives 980.
            Assert.Equal(new Vector2(win.x, 1080f - win.y), Blocker.anchoredPosition);
            Assert.Equal(win.size, Blocker.sizeDelta);

            // Dragging a point near the top of the window by (200,100) moves the window by the
            // same amount, and the blocker follows with its y flipped.
            EngineHost.Drag(new Vector2(win.x + 200f, win.y + 10f), new Vector2(win.x + 400f, win.y + 110f));
            Frame();
            Assert.Equal(new Vector2(win.x + 200f, win.y + 100f), Window.position);
            Assert.Equal(new Vector2(win.x + 200f, 1080f - win.y - 100f), Blocker.anchoredPosition);

            // The first Escape closes the window and is used up, so the game menu stays shut.
            Frame(KeyCode.Escape);
            Assert.False(BoardToolManager.GameMenuOpen);
            Assert.False(Blocker.transform.parent.gameObject.activeSelf);
            // GUI layout turns off one frame after the window closes.
            Frame();
            Assert.False(plugin.useGUILayout);
            Assert.Empty(EngineHost.Drawn);
            // With the window closed, Escape reaches the game and opens its menu.
            Frame(KeyCode.Escape);
            Assert.True(BoardToolManager.GameMenuOpen);

            // End toggles: the first press opens the window and the second closes it.
            Frame(KeyCode.End);
            Assert.Contains(EngineHost.Drawn, d => d.Kind == "Window");
            Frame(KeyCode.End);
            Frame();
            Assert.Empty(EngineHost.Drawn);
            Assert.False(plugin.useGUILayout);
        }

        [Fact]
        public void CloseButtonHidesWindowAndLetsEscapeThrough()
        {
            var plugin = Open();
            // The first × is the window's close button; after it, Escape goes to the game as
            // usual.
            Click("×");
            Assert.Empty(EngineHost.Drawn);
            Assert.False(plugin.useGUILayout);
            Assert.False(Blocker.transform.parent.gameObject.activeSelf);
            Frame(KeyCode.Escape);
            Assert.True(BoardToolManager.GameMenuOpen);
        }

        [Fact]
        public void LosingFocusCancelsKeyCapture()
        {
            var settings = S(Open("Controls", "Home"));
            Assert.True(Shown("Press a key..."));

            // Losing focus ends the "Press a key..." capture, so F5 pressed afterwards does not
            // rebind, and Home still toggles FoV off.
            EngineHost.SetFocus(false);
            Frame();
            Assert.False(Shown("Press a key..."));
            Frame(KeyCode.F5);
            Assert.Equal(KeyCode.Home, settings.ToggleHotkey.Value);
            Frame(KeyCode.Home);
            Assert.False(settings.Enabled.Value);
        }

        [Fact]
        public void PresetsTabSelectsRenamesAndEditsTheActivePreset()
        {
            // Seven backspaces erase "Dungeon" before "Cave" is typed, and the newline commits the
            // name.
            Open("Dungeon", "Rename");
            Assert.True(Shown("Dungeon", "TextField"));
            EngineHost.TypeText(new string('\b', 7) + "Cave\n");
            Frame();
            Frame();
            Assert.True(Shown("Cave", "Button"));
            Assert.False(EngineHost.Drawn.Exists(d => d.Kind == "TextField"));

            // A drag to 30.2 shows as 30 %.
            DragSlider("Darkness", 0f, 100f, 30.2f);
            Assert.True(Shown("30 %"));
            // Saving is delayed: after 0.3 seconds the stored Darkness is still 85, and by 0.5
            // seconds it holds 30, along with the new name and selection 0.
            EngineHost.Run(0.3f);
            Assert.Equal("85", Stored()["Пресет 1.Darkness"]);
            EngineHost.Run(0.2f);
            var stored = Stored();
            Assert.Equal("30", stored["Пресет 1.Darkness"]);
            Assert.Equal("Cave", stored["Пресет 1.Name"]);
            Assert.Equal("0", stored["Пресеты.Selected"]);
        }

        [Theory]
        [InlineData("enter", "Cave", false)]
        [InlineData("save", "Cave", false)]
        [InlineData("esc", "Exploration", false)]
        [InlineData("cancel", "Exploration", false)]
        [InlineData("blank", "Exploration", true)]
        public void RenameEndsByKeyOrButton(string ending, string name, bool stillEditing)
        {
            // The active preset starts as "Exploration", so eleven backspaces clear it. The blank
            // case types two spaces instead of a name.
            var settings = S(Open("Rename"));
            EngineHost.TypeText(new string('\b', 11) + (ending == "blank" ? "  " : "Cave"));
            Frame();
            if (ending == "enter" || ending == "blank") EngineHost.TypeText("\n");
            if (ending == "save") EngineHost.Click(Find("Save").Rect.center);
            if (ending == "cancel") EngineHost.Click(Find("Cancel").Rect.center);
            // Escape is only pressed for the esc row; the other rows run an empty frame.
            Frame(ending == "esc" ? new[] { KeyCode.Escape } : Array.Empty<KeyCode>());
            Frame();

            // Enter and Save keep "Cave", while Esc and Cancel restore "Exploration". A blank name
            // with Enter stays in editing with Save disabled. In every case the window stays open,
            // the game menu stays shut and FoV stays on.
            Assert.True(Shown(name, "Button"));
            Assert.Equal(stillEditing, EngineHost.Drawn.Exists(d => d.Kind == "TextField"));
            if (stillEditing) Assert.False(Find("Save").Enabled);
            Assert.Contains(EngineHost.Drawn, d => d.Kind == "Window");
            Assert.False(BoardToolManager.GameMenuOpen);
            Assert.True(settings.Enabled.Value);
        }

        [Theory]
        [InlineData("slider")]
        [InlineData("label")]
        [InlineData("value")]
        public void RightClickOnARowRestoresTheSlotsFactoryValue(string where)
        {
            // Desaturation is dragged to 90; a right-click on its slider, label or value text
            // brings it back to 45 %, while another row's 85 % stays as it was.
            Open("Dungeon");
            DragSlider("Desaturation", 0f, 100f, 90f);
            Assert.True(Shown("90 %"));
            Vector2 at = where == "slider" ? SliderAfter("Desaturation").center
                : where == "label" ? Find("Desaturation").Rect.center : Find("90 %").Rect.center;
            EngineHost.Click(at, 1);
            Frame();
            Frame();
            Assert.True(Shown("45 %"));
            Assert.True(Shown("85 %"));
        }

        [Fact]
        public void GraphicsTabButtonsSetTheirEntries()
        {
            // The Native backend shows Soft and Hard and hides the PCF quality buttons.
            var settings = S(Open("Graphics", "Native"));
            Assert.Equal(FoVRenderBackend.Native, settings.RenderBackend.Value);
            Assert.True(Shown("Soft") && Shown("Hard"));
            Assert.False(Shown("Fast (1)"));
            Click("Hard");
            Assert.Equal(NativeShadowQuality.Hard, settings.NativeShadows.Value);

            // Switching to Shadow Map / PCSS brings back the PCSS controls, so the resolution,
            // cubemap and drag buttons can be clicked and checked.
            Click("Shadow Map / PCSS");
            Assert.Equal(FoVRenderBackend.Custom, settings.RenderBackend.Value);
            Click("Low · 50%");
            Assert.Equal(PcssRenderResolution.Half, settings.PcssResolution.Value);
            Click("High · 100%");
            Assert.Equal(PcssRenderResolution.Full, settings.PcssResolution.Value);
            Click("256");
            Assert.Equal(CubemapResolutionOption.Res256, settings.CubemapResolution.Value);
            Click("Instant");
            Assert.Equal(DragUpdateMode.Immediate, settings.DragMode.Value);
        }

        [Theory]
        [InlineData(true, "Shadow resolution and distance")]
        [InlineData(false, "Shadows are disabled")]
        public void NativeHintFollowsTheGamesShadows(bool shadows, string hint)
        {
            // The game's shadow quality is set before the window opens, and exactly one hint label
            // must start with the matching text.
            QualitySettings.shadows = shadows ? ShadowQuality.All : ShadowQuality.Disable;
            Open("Graphics", "Native");
            Assert.Single(EngineHost.Drawn, d => d.Kind == "Label" && d.Text.StartsWith(hint));
        }

        [Theory]
        [InlineData("Fast (1)", PcfQuality.Fast1Tap)]
        [InlineData("Bal. (4)", PcfQuality.Balanced5Tap)]
        [InlineData("Smooth (9)", PcfQuality.Smooth9Tap)]
        [InlineData("PCSS", PcfQuality.Pcss)]
        public void PcssSubCardOnlyForPcss(string button, PcfQuality quality)
        {
            // The PCSS sub-card starts out visible. For the PCSS row, Fast is clicked first so the
            // card is hidden and the test can show that choosing PCSS brings it back.
            var settings = S(Open("Graphics"));
            if (quality == PcfQuality.Pcss) Click("Fast (1)");
            Assert.Equal(quality == PcfQuality.Pcss, !Shown("Low · 50%"));
            Click(button);
            Assert.Equal(quality, settings.PcfQualityMode.Value);
            // After the click, the Low and High resolution buttons are present only when PCSS is
            // the chosen quality.
            Assert.Equal(quality == PcfQuality.Pcss, Shown("Low · 50%") && Shown("High · 100%"));
        }

        [Fact]
        public void ControlsTabSetsModesRangesAndHotkeys()
        {
            // "Party" selects ActiveParty, and the preview button, which starts ON, flips the
            // setting off and changes its own label.
            var settings = S(Open("Controls", "Party", "GM Preview (Selected): ON"));
            Assert.Equal(VisionSourceMode.ActiveParty, settings.SourceMode.Value);
            Assert.False(settings.GmPreviewSelected.Value);
            Assert.True(Shown("GM Preview (Selected): OFF"));

            // Vision Range runs from 4 to 60, and a drag to 20.2 stores 20. The label gives 5 feet
            // per tile: 20 t (100 ft).
            DragSlider("Vision Range", 4f, 60f, 20.2f);
            Assert.Equal(20f, settings.DefaultVisionRangeTiles.Value);
            Assert.True(Shown("20 t (100 ft)"));
            // A drag to 4.47 on Edge Fade, which runs from 0.2 to 10, stores 4.5.
            DragSlider("Edge Fade", 0.2f, 10f, 4.47f);
            Assert.Equal(4.5f, settings.RangeFadeTiles.Value, 4);

            // Home opens capture for the toggle row, and F5 then binds it, which shows in the FoV
            // button's label.
            Click("Home");
            Frame(KeyCode.F5);
            Frame();
            Assert.Equal(KeyCode.F5, settings.ToggleHotkey.Value);
            Assert.True(Shown("FoV: ON [F5]"));
            // The second × is the row's clear button, because the first one closes the window;
            // clearing leaves KeyCode.None and the "Unbound" label.
            Click("×", nth: 1);
            Assert.Equal(KeyCode.None, settings.ToggleHotkey.Value);
            Assert.True(Shown("Unbound") && Shown("FoV: ON"));

            // Reset brings the hotkey back to Home and the mode back to Auto.
            Click("Reset Local Settings");
            Assert.Equal(KeyCode.Home, settings.ToggleHotkey.Value);
            Assert.Equal(VisionSourceMode.Auto, settings.SourceMode.Value);
        }

        [Theory]
        [InlineData(28.44f, 10f, 28.5f, 28.5f)]
        [InlineData(28.44f, 40f, 28.5f, 40f)]
        [InlineData(6.2f, 5f, 6f, 10f)]
        public void VisionRangeSnapsAndRaisesCaptureRange(float drag, float capture, float range, float captureAfter)
        {
            // Vision Range snaps to halves: 28.44 gives 28.5 and 6.2 gives 6. A lower capture
            // range is raised, 10 to 28.5 and 5 to 10 rather than 6. A capture range of 40,
            // already above, stays as it is.
            var settings = S(Open("Controls"));
            settings.CaptureRangeTiles.Value = capture;
            DragSlider("Vision Range", 4f, 60f, drag);
            Assert.Equal(range, settings.DefaultVisionRangeTiles.Value, 4);
            Assert.Equal(captureAfter, settings.CaptureRangeTiles.Value, 4);
        }

        [Theory]
        [InlineData("Home", KeyCode.F5, KeyCode.F5, KeyCode.End, false)]
        [InlineData("End", KeyCode.Home, KeyCode.End, KeyCode.Home, false)]
        [InlineData("Home", KeyCode.Mouse0, KeyCode.Home, KeyCode.End, true)]
        [InlineData("Home", KeyCode.Mouse6, KeyCode.Home, KeyCode.End, true)]
        [InlineData("Home", KeyCode.RightShift, KeyCode.Home, KeyCode.End, true)]
        [InlineData("Home", KeyCode.AltGr, KeyCode.Home, KeyCode.End, true)]
        [InlineData("Home", KeyCode.Escape, KeyCode.Home, KeyCode.End, false)]
        public void HotkeyCaptureBindsSwapsIgnoresOrCancels(string row, KeyCode key, KeyCode toggle, KeyCode settingsKey, bool waiting)
        {
            // Traces: F5 on the toggle row binds it. Pressing Home for the settings row swaps the
            // two keys. Mouse buttons, RightShift and AltGr are ignored and capture keeps waiting.
            // Escape cancels capture. In every row the window stays open, the game menu stays shut
            // and FoV stays on.
            var settings = S(Open("Controls", row));
            Assert.True(Shown("Press a key...") && Shown("Press any key (Esc to cancel)"));
            Frame(key);
            Frame();
            Assert.Equal(toggle, settings.ToggleHotkey.Value);
            Assert.Equal(settingsKey, settings.SettingsHotkey.Value);
            Assert.Equal(waiting, Shown("Press a key..."));
            Assert.Contains(EngineHost.Drawn, d => d.Kind == "Window");
            Assert.False(BoardToolManager.GameMenuOpen);
            Assert.True(settings.Enabled.Value);
        }

        [Fact]
        public void ResetLocalSettingsKeepsLanguageAndPresets()
        {
            // Selects Dungeon, clicks EN to switch to Russian, then opens the Controls tab by its
            // Russian label.
            var plugin = Open("Dungeon", "EN", "Управление");
            var s = S(plugin);
            s.Enabled.Value = false;
            s.ToggleHotkey.Value = KeyCode.F5;
            s.SettingsHotkey.Value = KeyCode.F6;
            s.RenderBackend.Value = FoVRenderBackend.Native;
            s.NativeShadows.Value = NativeShadowQuality.Hard;
            s.SourceMode.Value = VisionSourceMode.ActiveParty;
            s.GmPreviewSelected.Value = false;
            s.DefaultVisionRangeTiles.Value = 20f;
            s.CaptureRangeTiles.Value = 30f;
            s.RangeFadeTiles.Value = 5f;
            s.PcfQualityMode.Value = PcfQuality.Fast1Tap;
            s.PcssResolution.Value = PcssRenderResolution.Half;
            s.SelfRevealRadius.Value = 1f;
            s.CubemapResolution.Value = CubemapResolutionOption.Res256;
            s.DragMode.Value = DragUpdateMode.OnStop;
            s.MaxCapturesPerFrame.Value = 4;
            s.FadeSpeed.Value = 12f;
            Frame();

            Click("Сброс локальных настроек");
            // Checks each ConfigEntryBase property by reflection. Language must stay Ru, and every
            // other entry must equal its default, so an entry added to FoVSettings is checked here
            // with no change to the test.
            foreach (var prop in typeof(FoVSettings).GetProperties().Where(p => typeof(ConfigEntryBase).IsAssignableFrom(p.PropertyType)))
            {
                var entry = (ConfigEntryBase)prop.GetValue(s)!;
                if (prop.Name == "Language") Assert.Equal(UiLanguage.Ru, entry.BoxedValue);
                else Assert.True(Equals(entry.DefaultValue, entry.BoxedValue), prop.Name + " = " + entry.BoxedValue);
            }
            // After the save delay, the preset selection and the language are still stored as they
            // were before the reset.
            EngineHost.Run(0.5f);
            Assert.Equal("0", Stored()["Пресеты.Selected"]);
            Assert.Equal("Ru", Stored()["Общие.Language"]);
        }

        /// <summary>
        /// Texts that read the same in both languages, such as the plugin name, version, symbols,
        /// resolutions, key names and preset names.
        /// </summary>
        static readonly string[] Neutral = { "TSDynamicFoV", "v1.2.6", "×", "", "PCSS", "256", "512", "1024", "Home", "End", "Dungeon", "City", "Exploration" };

        /// <summary>
        /// Label and button texts in draw order, so two lists can be compared item by item.
        /// </summary>
        static List<string> Texts() => EngineHost.Drawn
            .Where(d => d.Kind == "Label" || d.Kind == "Button").Select(d => d.Text).ToList();

        [Theory]
        [InlineData("Rename")]
        [InlineData("Graphics")]
        [InlineData("Graphics", "Native")]
        [InlineData("Controls", "Home")]
        public void LanguageButtonSwitchesEveryLabel(params string[] view)
        {
            // Each view must draw the same number of texts in both languages, share none except
            // the neutral ones and percentages, and give back the exact English list after
            // switching back.
            var settings = S(Open(view));
            var en = Texts();
            // The language button is labelled with the current language, so clicking EN switches
            // to Russian.
            Click("EN");
            Assert.Equal(UiLanguage.Ru, settings.Language.Value);
            var ru = Texts();
            Assert.Contains("Поле зрения: ВКЛ [Home]", ru);
            Assert.Equal(en.Count, ru.Count);
            Assert.DoesNotContain(en.Intersect(ru), t => !Neutral.Contains(t) && !t.EndsWith(" %"));
            Click("RU");
            Assert.Equal(en, Texts());
        }

        [Fact]
        public void FollowingAGmShowsPresetsReadOnly()
        {
            // The local player becomes a non-GM, player 2, in a room where player 1 is the game
            // master client. Presets then arrive from player 1 as a packet tied to the current
            // board.
            var plugin = Open("Rename");
            GameHost.SetGm(false);
            PhotonNetwork.inRoom = true;
            PhotonNetwork.player = new PhotonPlayer(2);
            PhotonNetwork.otherPlayers = new[] { new PhotonPlayer(1) };
            GameHost.SetClient(1, ClientMode.GameMaster);
            Frame();
            var gm = new PresetLibrary(0, new ShadowPreset("Crypt", 70, 10, 5), new ShadowPreset("Town", 1, 2, 3), new ShadowPreset("Wilds", 4, 5, 6));
            PhotonNetwork.Deliver(178, PresetPacket.Encode((Guid)BoardSessionManager.CurrentBoardInfo.Id.Value, 1, gm), 1);
            Frame();
            Frame();

            // While following the GM, the window shows a note, preset names as labels rather than
            // buttons, and no rename field. Home still toggles FoV locally.
            Assert.True(Shown("Visibility style is controlled by the GM."));
            Assert.True(Shown("Crypt", "Label") && Shown("Town", "Label"));
            Assert.False(EngineHost.Drawn.Exists(d => d.Kind == "TextField" || d.Text == "Rename" || d.Text == "Crypt" && d.Kind == "Button"));
            Frame(KeyCode.Home);
            Assert.False(S(plugin).Enabled.Value);
            // Clicking Town, dragging Darkness and right-clicking Desaturation change nothing: the
            // sliders and percentage still show the GM's Crypt values of 70 and 10.
            Click("Town");
            DragSlider("Darkness", 0f, 100f, 20f);
            EngineHost.Click(Find("Desaturation").Rect.center, 1);
            Frame();
            Frame();
            Assert.True(Shown("70", "Slider") && Shown("10", "Slider") && Shown("70 %"));

            // Reads the private session by reflection: the current library is the GM's with
            // selection 0, while the local library keeps selection 2 and Darkness 60, and that
            // local data is what gets stored.
            var presets = (PresetSession)typeof(Plugin).GetField("_presets", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(plugin)!;
            Assert.Equal(0, presets.Current.Selected);
            Assert.Equal(2, presets.Local.Selected);
            Assert.Equal(60, presets.Local.Active.Darkness);
            EngineHost.Run(0.5f);
            Assert.Equal("2", Stored()["Пресеты.Selected"]);
            Assert.Equal("60", Stored()["Пресет 3.Darkness"]);
        }
    }
}
