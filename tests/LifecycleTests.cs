using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class LifecycleTests : PluginHost
    {
        const string Entry = "<indent=5%>TSDynamicFoV - 1.2.6</indent>";

        static TMP_Text LoginScreen(string text)
        {
            TMP_Text login = null;
            SceneManager.LoadScene("Login", () =>
            {
                login = new GameObject("Copyright Text").AddComponent<TMP_Text>();
                login.text = text;
            });
            return login;
        }

        /// <summary>
        /// True while any Harmony patch has an owner id starting with the plug-in's GUID.
        /// </summary>
        static bool ModPatchesApplied() =>
            Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(Plugin.PluginGuid)));

        [Fact]
        public void LoadBindsSettingsLoadsShaderAndSetsInjectionFlag()
        {
            LoadPlugin();

            Assert.Contains(ManualLogSource.Lines, l => l.Contains("initialized (shader=OK (Hidden/TSDynamicFoV/ScreenSpaceFoV))"));
            Assert.Contains("ToggleHotkey = Home", File.ReadAllText(ConfigPath));
            Assert.True(AppStateManager.UsingCodeInjection);
            Assert.True(ModPatchesApplied());
        }

        [Fact]
        public void LoginBadgeIsAddedOnceAndRemovedAtShutdown()
        {
            TMP_Text login = LoginScreen("Copyright");
            Plugin plugin = LoadPlugin();
            // The badge appends a blank line, a heading and this mod's entry.
            Assert.Equal("Copyright\n\nInstalled Mods:\n" + Entry, login.text);

            // A later load of the login scene badges its new text, once.
            login = LoginScreen("Copyright");
            Assert.Equal("Copyright\n\nInstalled Mods:\n" + Entry, login.text);

            Object.Destroy(plugin.gameObject);
            Assert.Equal("Copyright", login.text);
        }

        [Theory]
        [InlineData("Copyright\n\nInstalled Mods:\n<indent=5%>Other - 1.0</indent>", "\n" + Entry)]
        [InlineData("Copyright\n\nInstalled Mods:\n<indent=5%>TSDynamicFoV - 1.0.0</indent>", "")]
        public void LoginBadgeKeepsWhatTheModDidNotAdd(string text, string added)
        {
            TMP_Text login = LoginScreen(text);
            Plugin plugin = LoadPlugin();
            // An existing list gains only this entry on a new line; one already naming this mod,
            // even at another version, is left as is, and shutdown restores the text exactly.
            Assert.Equal(text + added, login.text);

            Object.Destroy(plugin.gameObject);
            Assert.Equal(text, login.text);
        }

        [Fact]
        public void ShutdownWritesPendingChangeAndReleasesEverything()
        {
            GameHost.LoadBoard();
            GameHost.AddCreature("Hero", Vector3.zero, owner: LocalPlayer.Id);
            Plugin plugin = LoadPlugin();
            EngineHost.Run(0.5f);
            Camera camera = CameraController.GetCamera();
            Assert.NotEmpty(camera.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeImageEffects));

            // Home and End in one frame turn GUI layout on; after another Home, disabling the
            // component writes the pending Enabled = false, turns GUI layout off and removes the
            // camera's command buffers.
            EngineHost.Step(1f / 60f, KeyCode.Home, KeyCode.End);
            Assert.True(plugin.useGUILayout);
            EngineHost.Step(1f / 60f, KeyCode.Home);
            plugin.enabled = false;
            Assert.Contains("Enabled = false", File.ReadAllText(ConfigPath));
            Assert.False(plugin.useGUILayout);
            Assert.Empty(camera.GetCommandBuffers(UnityEngine.Rendering.CameraEvent.BeforeImageEffects));

            Object.Destroy(plugin.gameObject);
            // Destroying the game object removes every patch and clears the injection flag helper.
            Assert.False(ModPatchesApplied());
            Assert.False(TSDynamicFoV.TaleSpire.InjectionFlagHelper.IsInitialized);
        }
    }
}
