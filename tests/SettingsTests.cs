/*
 * Tests the plug-in's BepInEx config handling: defaults on a fresh start, repair of bad or
 * obsolete stored values, one-time migrations guarded by the Migrated* flags, delayed saving and
 * the retry after a failed write, saving presets across restarts, and the hotkeys. Each test
 * writes a config file or leaves it out, loads the plug-in, steps the engine, then reads the saved
 * file through Stored() or private fields reached by reflection. Destroying the plug-in and
 * loading it again in one test simulates a restart, because ConfigDir is the same for the whole
 * test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using TSDynamicFoV.Config;
using TSDynamicFoV.Net;
using TSDynamicFoV.Presets;
using TSDynamicFoV.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class SettingsTests : PluginHost
    {
        /// <summary>
        /// Reads a private Plugin field by name. If the name does not match, GetField returns null
        /// and GetValue throws, failing the test.
        /// </summary>
        static T Field<T>(Plugin p, string name) =>
            (T)typeof(Plugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(p)!;

        static FoVSettings Settings(Plugin p) => SettingsOf(p);

        [Fact]
        public void FreshStartWritesEveryOptionWithItsDefault()
        {
            LoadPlugin();

            // The expected default text of each option; selection 2 is the third slot, and slots
            // hold Dungeon, City and Exploration.
            var expected = new Dictionary<string, string>
            {
                ["Общие.Enabled"] = "true", ["Общие.Language"] = "En", ["Общие.ToggleHotkey"] = "Home",
                ["Общие.SettingsHotkey"] = "End", ["Общие.MigratedHotkeysToHomeEnd"] = "true",
                ["Общие.MigratedDefaultsV012"] = "true", ["Общие.MigratedCaptureRangeV115"] = "true",
                ["Рендер.RenderBackend"] = "Custom", ["Рендер.NativeShadows"] = "Soft",
                ["Источники зрения.SourceMode"] = "Auto", ["Источники зрения.GmPreviewSelected"] = "true",
                ["Источники зрения.DefaultVisionRangeTiles"] = "60", ["Источники зрения.CaptureRangeTiles"] = "60",
                ["Источники зрения.RangeFadeTiles"] = "2.5", ["Точность и края.PcfQuality"] = "Pcss",
                ["Точность и края.PcssRenderResolution"] = "Full", ["Точность и края.SelfRevealRadius"] = "0.65",
                ["Производительность.MaxCapturesPerFrame"] = "2", ["Производительность.DragUpdateMode"] = "Smooth60Hz",
                ["Производительность.FadeSpeed"] = "8", ["Производительность.CubemapResolution"] = "Res1024",
                ["Пресеты.Selected"] = "2", ["Пресет 1.Name"] = "Dungeon", ["Пресет 1.Darkness"] = "85",
                ["Пресет 2.Name"] = "City", ["Пресет 2.Desaturation"] = "15", ["Пресет 3.Name"] = "Exploration",
                ["Пресет 3.CoolTint"] = "12",
            };
            var stored = Stored();
            // The key goes into both tuples, so a failure names the option whose stored text
            // differs.
            foreach (var pair in expected) Assert.Equal((pair.Key, pair.Value), (pair.Key, stored.GetValueOrDefault(pair.Key)));
        }

        /// <summary>
        /// Each stored value is a number with no matching enum member, so the default replaces it
        /// in the saved file.
        /// </summary>
        [Theory]
        [InlineData("Общие", "Language", "3", "En")]
        [InlineData("Рендер", "RenderBackend", "4", "Custom")]
        [InlineData("Рендер", "NativeShadows", "2", "Soft")]
        [InlineData("Источники зрения", "SourceMode", "7", "Auto")]
        [InlineData("Производительность", "DragUpdateMode", "9", "Smooth60Hz")]
        [InlineData("Точность и края", "PcfQuality", "7", "Pcss")]
        [InlineData("Точность и края", "PcssRenderResolution", "5", "Full")]
        public void BadStoredValueGetsItsDefault(string section, string key, string stored, string repaired)
        {
            WriteConfig("[" + section + "]", key + " = " + stored);

            LoadPlugin();

            Assert.Equal(repaired, Stored()[section + "." + key]);
        }

        [Fact]
        public void OldHotkeysMoveOnceAndALaterF8Stays()
        {
            // The old F8/F9 pair becomes Home/End on the first load. The saved
            // MigratedHotkeysToHomeEnd flag stops this from running again, so an F8 chosen
            // afterwards survives the restart.
            WriteConfig("[Общие]", "ToggleHotkey = F8", "SettingsHotkey = F9");
            var plugin = LoadPlugin();
            Assert.Equal(("Home", "End"), (Stored()["Общие.ToggleHotkey"], Stored()["Общие.SettingsHotkey"]));

            Settings(plugin).ToggleHotkey.Value = KeyCode.F8;
            Object.Destroy(plugin.gameObject);
            plugin = LoadPlugin();

            Assert.Equal(KeyCode.F8, Settings(plugin).ToggleHotkey.Value);
            Assert.Equal("F8", Stored()["Общие.ToggleHotkey"]);
        }

        /// <summary>
        /// Without the defaults flag, both ranges become 60. Row 2 keeps 24 and 30. With only the
        /// capture migration pending, capture becomes 60. Once both flags are set, a capture range
        /// below the vision range is raised: 20 becomes 45 and 3 becomes 10.
        /// </summary>
        [Theory]
        [InlineData("24", "30", false, false, 60f, 60f)]
        [InlineData("24", "30", true, true, 24f, 30f)]
        [InlineData("30", "20", true, false, 30f, 60f)]
        [InlineData("45", "20", true, true, 45f, 45f)]
        [InlineData("4", "3", true, true, 4f, 10f)]
        public void RangesMigrateOnceAndCaptureFollowsVision(string vision, string capture, bool defaultsDone, bool captureDone, float expectedVision, float expectedCapture)
        {
            WriteConfig("[Общие]", "MigratedDefaultsV012 = " + defaultsDone, "MigratedCaptureRangeV115 = " + captureDone,
                "[Источники зрения]", "DefaultVisionRangeTiles = " + vision, "CaptureRangeTiles = " + capture);

            var settings = Settings(LoadPlugin());

            Assert.Equal((expectedVision, expectedCapture), (settings.DefaultVisionRangeTiles.Value, settings.CaptureRangeTiles.Value));
            // The stored text also matches, so the migrated value was saved.
            Assert.Equal(expectedCapture.ToString(System.Globalization.CultureInfo.InvariantCulture), Stored()["Источники зрения.CaptureRangeTiles"]);
        }

        /// <summary>
        /// A bare number and the enum name are both read. 300 is not one of the sizes, so the 1024
        /// default is used, and the value is saved in the "Res" form.
        /// </summary>
        [Theory]
        [InlineData("512", 512)]
        [InlineData("Res512", 512)]
        [InlineData("300", 1024)]
        public void CubemapResolutionIsReadFromItsRawText(string stored, int pixels)
        {
            WriteConfig("[Производительность]", "CubemapResolution = " + stored);

            var settings = Settings(LoadPlugin());

            Assert.Equal(pixels, settings.GetCubemapResolutionPixels());
            Assert.Equal("Res" + pixels, Stored()["Производительность.CubemapResolution"]);
        }

        [Fact]
        public void ObsoleteKeysAreGoneAfterTheFirstSave()
        {
            string[] look = { "ShadowDarkness", "ShadowDesaturation", "ShadowTintR", "ShadowTintG", "ShadowTintB", "ShadowTintA" };
            string[] edges = { "DepthBias", "SlopeBias", "EdgeSoftness", "PcfRadius", "PcssSourceRadius", "SimplifyRoofs", "PcssTemporalFilter", "EyeHeightOffset" };
            WriteConfig(new[] { "[Внешний вид теней]" }.Concat(look.Select(k => k + " = 1"))
                .Concat(new[] { "[Точность и края]" }).Concat(edges.Select(k => k + " = 1")).ToArray());

            LoadPlugin();

            var stored = Stored();
            // After loading, none of the obsolete keys from either section remain, and PcfQuality
            // has its default.
            Assert.DoesNotContain(stored.Keys, k => look.Any(o => k == "Внешний вид теней." + o) || edges.Any(o => k == "Точность и края." + o));
            Assert.Equal("Pcss", stored["Точность и края.PcfQuality"]);
        }

        [Fact]
        public void BurstOfChangesIsWrittenOnceAfterTheLast()
        {
            var settings = Settings(LoadPlugin());
            EngineHost.Step();

            // The second change 0.3 s after the first restarts the delay. 0.3 s after it nothing
            // is saved yet; 0.45 s after it "10" is written once.
            settings.FadeSpeed.Value = 9f;
            EngineHost.Step(0.3f);
            settings.FadeSpeed.Value = 10f;
            EngineHost.Step(0.3f);
            Assert.Equal("8", Stored()["Производительность.FadeSpeed"]);

            EngineHost.Step(0.15f);
            Assert.Equal("10", Stored()["Производительность.FadeSpeed"]);

            // With no further changes, running for 1 s does not write the file again.
            File.Delete(ConfigPath);
            EngineHost.Run(1f, 0.1f);
            Assert.False(File.Exists(ConfigPath));
        }

        [Fact]
        public void FailedWriteIsRetriedTenSecondsLater()
        {
            var settings = Settings(LoadPlugin());
            File.Delete(ConfigPath);
            // A directory in place of the config file makes the save fail.
            Directory.CreateDirectory(ConfigPath);

            settings.FadeSpeed.Value = 12f;
            EngineHost.Step(0.5f);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Could not save FoV configuration"));
            Directory.Delete(ConfigPath);

            // The change happens at t=0 and the failure is logged by 0.5. At 10 s the file is
            // still absent; by 10.6 the retry has written "12".
            EngineHost.Step(9.5f);
            Assert.False(File.Exists(ConfigPath));
            EngineHost.Step(0.6f);
            Assert.Equal("12", Stored()["Производительность.FadeSpeed"]);
        }

        [Fact]
        public void EditedPresetsSurviveARestart()
        {
            // Selected 7 is out of range and becomes 2; Darkness 150 is clamped to 100.
            WriteConfig("[Пресеты]", "Selected = 7", "[Пресет 1]", "Darkness = 150");
            var plugin = LoadPlugin();
            var start = Field<PresetSession>(plugin, "_presets").Local;
            Assert.Equal((2, 100), (start.Selected, start[0].Darkness));
            var edited = new PresetLibrary(1, new ShadowPreset("Cave", 90, 50, 30), new ShadowPreset("Town", 40, 10, 0), new ShadowPreset("Wilds", 70, 20, 15));
            // Invokes the private EditPresets. Its save is delayed: not yet at 0.2 s, done by 0.5
            // s.
            typeof(Plugin).GetMethod("EditPresets", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, new object[] { edited });
            EngineHost.Step(0.2f);
            Assert.Equal("Dungeon", Stored()["Пресет 1.Name"]);

            EngineHost.Step(0.3f);
            Assert.Equal("Cave", Stored()["Пресет 1.Name"]);
            Object.Destroy(plugin.gameObject);

            // The restarted plug-in reads the edited selection and all three presets back.
            var loaded = Field<PresetSession>(LoadPlugin(), "_presets").Local;
            Assert.Equal(1, loaded.Selected);
            for (int i = 0; i < 3; i++)
                Assert.Equal((edited[i].Name, edited[i].Darkness, edited[i].Desaturation, edited[i].CoolTint),
                    (loaded[i].Name, loaded[i].Darkness, loaded[i].Desaturation, loaded[i].CoolTint));
        }

        /// <summary>
        /// A name is refused when it is empty, when it is 31 characters long (PresetSyncTests sends
        /// 28-character names), or when it contains the backslash-t text. The slot default is used
        /// instead, while the same section's Darkness of 33 is still read.
        /// </summary>
        [Theory]
        [InlineData("Пресет 1", "", "Dungeon")]
        [InlineData("Пресет 2", "An overly long preset name here", "City")]
        [InlineData("Пресет 3", "Bad\\tName", "Exploration")]
        public void InvalidStoredNameFallsBackToTheSlotDefault(string section, string name, string expected)
        {
            WriteConfig("[" + section + "]", "Name = " + name, "Darkness = 33");

            var loaded = Field<PresetSession>(LoadPlugin(), "_presets").Local;

            // The slot comes from the section name's last digit: "Пресет 1" gives 0.
            int slot = section[^1] - '1';
            Assert.Equal((expected, 33), (loaded[slot].Name, loaded[slot].Darkness));
        }

        [Fact]
        public void ToggleKeyFlipsEnabled()
        {
            var settings = Settings(LoadPlugin());

            EngineHost.Step(1f / 60f, KeyCode.Home);
            Assert.False(settings.Enabled.Value);
            EngineHost.Step(1f / 60f, KeyCode.Home);
            Assert.True(settings.Enabled.Value);
        }

        /// <summary>
        /// A focused TMP or Unity UI input field blocks the toggle, as does the settings window
        /// recording a hotkey. An unfocused TMP field does not block it. A binding of None never
        /// toggles, even when None is reported as pressed.
        /// </summary>
        [Theory]
        [InlineData("tmp", false)]
        [InlineData("ui", false)]
        [InlineData("unfocused", true)]
        [InlineData("recording", false)]
        [InlineData("none", false)]
        public void ToggleKeyStandsDown(string state, bool toggles)
        {
            var plugin = LoadPlugin();
            var settings = Settings(plugin);
            KeyCode key = KeyCode.Home;
            if (state == "recording")
            {
                // End opens the window; clicking Controls and then the button showing Home starts
                // hotkey capture. The steps between clicks let the window draw again.
                EngineHost.Step(1f / 60f, KeyCode.End);
                EngineHost.Step();
                Assert.True(EngineHost.ClickText("Controls"));
                EngineHost.Step();
                EngineHost.Step();
                Assert.True(EngineHost.ClickText("Home"));
                EngineHost.Step();
                Assert.True(Field<FoVSettingsWindow>(plugin, "_settingsWindow").IsCapturingHotkey);
            }
            else if (state == "none")
            {
                // Sets the binding and the key pressed this frame to None together.
                settings.ToggleHotkey.Value = key = KeyCode.None;
            }
            else
            {
                var events = new GameObject("EventSystem").AddComponent<EventSystem>();
                var field = new GameObject("Field");
                if (state == "ui") field.AddComponent<UnityEngine.UI.InputField>().isFocused = true;
                else field.AddComponent<TMP_InputField>().isFocused = state == "tmp";
                events.currentSelectedGameObject = field;
            }

            EngineHost.Step(1f / 60f, key);

            Assert.Equal(!toggles, settings.Enabled.Value);
        }

        [Fact]
        public void BothKeysInOneFrameOnlyOpenTheWindow()
        {
            var plugin = LoadPlugin();

            // With Home and End pressed in the same frame, only the settings window opens and
            // Enabled keeps its value.
            EngineHost.Step(1f / 60f, KeyCode.Home, KeyCode.End);

            Assert.True(Field<FoVSettingsWindow>(plugin, "_settingsWindow").IsOpen);
            Assert.True(Settings(plugin).Enabled.Value);
        }
    }
}
