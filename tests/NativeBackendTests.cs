/*
 * Tests the plug-in's Native render backend. Each test writes a config file, loads a board with a
 * deferred camera and creatures owned by the local player, loads the plug-in and runs the engine
 * in simulated time. It then inspects the point lights the plug-in creates and the command buffers
 * attached to those lights and to the camera. The helpers find the plug-in's lights by their name
 * prefix and pick one by its eye position, 1.5 above the creature. They tell the two backends
 * apart by camera event: Custom uses BeforeImageEffects, while Native uses BeforeLighting and
 * AfterForwardAlpha. Inside each test the order matters: config, board and creatures, LoadPlugin,
 * then run.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TSDynamicFoV.Config;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class NativeBackendTests : PluginHost
    {
        /// <summary>
        /// Log text counted by Warnings; each fallback test expects exactly one such line however
        /// long the fallback lasts.
        /// </summary>
        const string Unavailable = "Native shadows unavailable";

        /// <summary>
        /// Writes a config that selects Native. Floats are formatted with the invariant culture, so
        /// a comma-decimal machine still writes "0.65". The defaults are soft shadows, a range of
        /// 10 tiles and a self-reveal radius of 0.65.
        /// </summary>
        void WriteNative(string shadows = "Soft", float range = 10f, float selfReveal = 0.65f) =>
            WriteConfig("[Рендер]", "RenderBackend = Native", "NativeShadows = " + shadows,
                "[Источники зрения]", "DefaultVisionRangeTiles = " + range.ToString(CultureInfo.InvariantCulture),
                "[Точность и края]", "SelfRevealRadius = " + selfReveal.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Deferred shading is set here because the fallback test shows Native refusing the forward
        /// path; tests that need another state change it afterwards.
        /// </summary>
        static Camera DeferredBoard()
        {
            GameHost.LoadBoard();
            Camera camera = CameraController.GetCamera();
            camera.renderingPath = RenderingPath.DeferredShading;
            return camera;
        }

        /// <summary>
        /// The creature's owner is the local player, so it is one of the player's own sources;
        /// visionRange is passed on unchanged.
        /// </summary>
        static CreatureBoardAsset Hero(string name, Vector3 at, float visionRange = -1f) =>
            GameHost.AddCreature(name, at, owner: LocalPlayer.Id, visionRange: visionRange);

        /// <summary>
        /// The true argument includes inactive objects, so disabled or leftover casters are still
        /// found. Sorting by name keeps the order stable between frames.
        /// </summary>
        static Light[] Lights() => Object.FindObjectsOfType<Light>(true)
            .Where(l => l.gameObject.name.StartsWith("TSDynamicFoV_NativeCaster_")).OrderBy(l => l.gameObject.name).ToArray();

        static Light[] Lit() => Lights().Where(l => l.enabled).ToArray();

        /// <summary>
        /// Assert.Single fails unless exactly one enabled light lies within 1e-4 of the eye, so
        /// this checks both that the light exists and that it is unique.
        /// </summary>
        static Light LitAt(Vector3 eye) => Assert.Single(Lit(), l => (l.transform.position - eye).magnitude < 1e-4f);

        /// <summary>
        /// There must be exactly one buffer at AfterForwardAlpha. The third argument of its last
        /// Blit is the material that composites the mask onto the image.
        /// </summary>
        static Material MaskMaterial(Camera camera) =>
            (Material)Assert.Single(camera.GetCommandBuffers(CameraEvent.AfterForwardAlpha)).Commands.Last(c => c.Name == "Blit").Args[2];

        static bool CustomAttached(Camera camera) => camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Length > 0;

        /// <summary>
        /// Native counts as attached while either its BeforeLighting clear buffer or its
        /// AfterForwardAlpha composite buffer is still on the camera.
        /// </summary>
        static bool NativeAttached(Camera camera) =>
            camera.GetCommandBuffers(CameraEvent.BeforeLighting).Length + camera.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Length > 0;

        static int Warnings() => ManualLogSource.Lines.Count(l => l.Contains(Unavailable));

        [Fact]
        public void NativeBackendLightsEachSourceAndMasksTheCamera()
        {
            WriteNative();
            Camera camera = DeferredBoard();
            Hero("Hero", new Vector3(2f, 0f, 5f));
            LoadPlugin();
            EngineHost.Run(0.5f);

            // The startup log names the chosen backend.
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("FoV render backend: Native"));
            Assert.False(CustomAttached(camera));
            // The creature stands at (2,0,5), so its light is expected at eye height (2,1.5,5).
            Light light = LitAt(new Vector3(2f, 1.5f, 5f));
            Assert.Equal(LightType.Point, light.type);
            // The configured range of 10 tiles becomes a light range of 11.
            Assert.Equal(11f, light.range);

            // The light's AfterShadowMap buffer adds its shadowed contribution into the mask. Its
            // last command is a Blit with pass 6, and its destination argument carries the mask
            // texture.
            CommandBuffer accumulate = Assert.Single(light.GetCommandBuffers(LightEvent.AfterShadowMap));
            RenderCommand blit = accumulate.Commands.Last();
            Assert.Equal(("Blit", 6), (blit.Name, (int)blit.Args[3]));
            Texture mask = ((RenderTargetIdentifier)blit.Args[1]).Texture;
            Assert.NotNull(mask);

            // Before lighting, the camera's buffer first targets the mask and then clears it, so
            // each frame's accumulation starts from empty.
            CommandBuffer clear = Assert.Single(camera.GetCommandBuffers(CameraEvent.BeforeLighting));
            Assert.Equal(mask, ((RenderTargetIdentifier)clear.Commands[0].Args[0]).Texture);
            Assert.Equal("ClearRenderTarget", clear.Commands[1].Name);
            Material material = MaskMaterial(camera);
            // The light's Blit and the camera's composite use the same material instance, so
            // properties set once serve both passes.
            Assert.Same(blit.Args[2], material);
            Assert.Equal(mask, material.GetTexture("_FoVNativeMask"));
            // After 0.5 s the fade-in weight has reached 1.
            Assert.Equal(1f, material.GetFloat("_FoVEnabledWeight"));
            Vector4 style = material.GetVector("_FoVShadowStyle");
            // Compared with a 1e-5 tolerance. The z value 0.12 matches the cool tint 12 of the
            // third preset, which default selection 2 picks.
            Assert.Equal(new[] { 0.6f, 0.25f, 0.12f, 0f }, new[] { style.x, style.y, style.z, style.w }, (a, b) => Mathf.Abs(a - b) < 1e-5f);
            Assert.Equal(camera.cameraToWorldMatrix, material.GetMatrix("_FoVCamToWorld"));
        }

        /// <summary>
        /// The config's range is 60, but each row's creature range decides the light range: 0.5
        /// gives 4, 10 gives 11 and 60 stays 60. Self-reveal radii of 0.2, 0.5 and 2 give near
        /// planes of 0.15, 0.275 and 0.34.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 0.2f, "Soft", false, 4f, 0.15f)]
        [InlineData(10f, 0.5f, "Hard", false, 11f, 0.275f)]
        [InlineData(60f, 2f, "Soft", true, 60f, 0.34f)]
        public void LightFollowsRangeSelfRevealShadowsAndTorch(float visionRange, float selfReveal, string shadows, bool torch, float far, float near)
        {
            WriteNative(shadows, 60f, selfReveal);
            DeferredBoard();
            GameHost.SetVisionLimited(LocalPlayer.Id, true);
            Hero("Hero", new Vector3(0f, 0f, 5f), visionRange);
            if (torch)
            {
                // A registered "CreatureTorch" prefab with layer 9 and biases 0.1 and 0.2. The
                // last assertion expects the light to copy all three; without the prefab it
                // expects 0.04, 0.35 and layer 0.
                var prefab = new GameObject("CreatureTorch") { layer = 9 };
                Light template = prefab.AddComponent<Light>();
                template.shadowBias = 0.1f;
                template.shadowNormalBias = 0.2f;
                Resources.Register("CreatureTorch", prefab);
            }
            LoadPlugin();
            EngineHost.Run(0.5f);

            Light light = LitAt(new Vector3(0f, 1.5f, 5f));
            Assert.Equal(far, light.range);
            // Compared to five decimal places, since the near plane is a derived float.
            Assert.Equal(near, light.shadowNearPlane, 5);
            Assert.Equal(shadows == "Soft" ? LightShadows.Soft : LightShadows.Hard, light.shadows);
            Assert.Equal(torch ? (0.1f, 0.2f, 9) : (0.04f, 0.35f, 0), (light.shadowBias, light.shadowNormalBias, light.gameObject.layer));
        }

        [Fact]
        public void SourceBeyondShadowDistanceGetsNoLight()
        {
            WriteNative();
            // With a shadow distance of 20, Edge at z 30 still gets a light but Far at z 40 does
            // not, so exactly two lights are enabled.
            QualitySettings.shadowDistance = 20f;
            DeferredBoard();
            Hero("Near", new Vector3(0f, 0f, 5f));
            Hero("Edge", new Vector3(0f, 0f, 30f));
            Hero("Far", new Vector3(0f, 0f, 40f));
            LoadPlugin();
            EngineHost.Run(0.5f);

            Assert.Equal(2, Lit().Length);
            LitAt(new Vector3(0f, 1.5f, 5f));
            LitAt(new Vector3(0f, 1.5f, 30f));
        }

        /// <summary>
        /// Lights are tied to source ids. When one source goes away, the others keep their Light
        /// objects, and a new source reuses the freed one.
        /// </summary>
        [Fact]
        public void SourcesKeepTheirLightSlotById()
        {
            WriteNative();
            DeferredBoard();
            CreatureBoardAsset first = Hero("First", new Vector3(0f, 0f, 5f));
            Hero("Second", new Vector3(3f, 0f, 5f));
            LoadPlugin();
            EngineHost.Run(0.5f);
            Light firstLight = LitAt(new Vector3(0f, 1.5f, 5f));
            Light secondLight = LitAt(new Vector3(3f, 1.5f, 5f));

            // Destroying First disables its light but leaves it in place for reuse; Second's light
            // neither moves nor changes.
            Object.Destroy(first.gameObject);
            EngineHost.Run(0.2f);
            Assert.Same(secondLight, LitAt(new Vector3(3f, 1.5f, 5f)));
            Assert.False(firstLight.enabled);
            Assert.Equal(new Vector3(3f, 1.5f, 5f), secondLight.transform.position);

            Hero("Third", new Vector3(-3f, 0f, 5f));
            EngineHost.Run(0.2f);
            // Third takes First's disabled light instead of a new one being created.
            Assert.Same(firstLight, LitAt(new Vector3(-3f, 1.5f, 5f)));
            Assert.Same(secondLight, LitAt(new Vector3(3f, 1.5f, 5f)));
        }

        [Fact]
        public void SwitchingBackendsReleasesTheOtherOne()
        {
            // No config file is written, so the default Custom backend runs, shown by its
            // Camera.RenderToCubemap call.
            Camera camera = DeferredBoard();
            Hero("Hero", new Vector3(0f, 0f, 5f));
            Plugin plugin = LoadPlugin();
            EngineHost.Run(0.5f);
            Assert.True(CustomAttached(camera));
            RenderTexture cube = (RenderTexture)Graphics.Commands.Last(c => c.Name == "Camera.RenderToCubemap").Args[1];
            Assert.True(cube.IsCreated());

            // Binding the same section and key on the plug-in's ConfigFile returns its existing
            // entry, so setting Value here changes the live setting.
            var backend = plugin.Config.Bind("Рендер", "RenderBackend", FoVRenderBackend.Custom);
            backend.Value = FoVRenderBackend.Native;
            // One step after switching, the Custom buffers are gone, the cubemap is released and
            // Native is attached.
            EngineHost.Step();
            Assert.False(CustomAttached(camera));
            Assert.False(cube.IsCreated());
            Light light = LitAt(new Vector3(0f, 1.5f, 5f));
            Assert.True(NativeAttached(camera));

            // Cleared so the later Contains proves that a new cubemap render happened after
            // switching back.
            Graphics.Commands.Clear();
            backend.Value = FoVRenderBackend.Custom;
            EngineHost.Run(0.2f);
            Assert.False(light.enabled);
            // Lights() also finds inactive objects, so an empty result means the casters were
            // removed, not just disabled.
            Assert.Empty(Lights());
            Assert.False(NativeAttached(camera));
            Assert.True(CustomAttached(camera));
            Assert.Contains(Graphics.Commands, c => c.Name == "Camera.RenderToCubemap");
        }

        /// <summary>
        /// Each row makes Native unusable: the forward rendering path, shadows disabled, or a
        /// shadow distance of zero. In every case the plug-in warns once and runs Custom until the
        /// camera can render Native.
        /// </summary>
        [Theory]
        [InlineData("forward")]
        [InlineData("shadows off")]
        [InlineData("no shadow distance")]
        public void NativeFallsBackToCustomUntilTheCameraCanRenderIt(string cause)
        {
            WriteNative();
            Camera camera = DeferredBoard();
            Hero("Hero", new Vector3(0f, 0f, 5f));
            if (cause == "forward") camera.renderingPath = RenderingPath.Forward;
            if (cause == "shadows off") QualitySettings.shadows = ShadowQuality.Disable;
            if (cause == "no shadow distance") QualitySettings.shadowDistance = 0f;
            LoadPlugin();
            EngineHost.Run(0.5f);

            Assert.Equal(1, Warnings());
            Assert.True(CustomAttached(camera));
            Assert.False(NativeAttached(camera));
            Assert.Empty(Lit());

            // Restores all three conditions; within 0.2 s Native takes over.
            camera.renderingPath = RenderingPath.DeferredShading;
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowDistance = 150f;
            EngineHost.Run(0.2f);
            // Still one: the warning is not repeated when Native becomes usable.
            Assert.Equal(1, Warnings());
            Assert.False(CustomAttached(camera));
            Assert.True(NativeAttached(camera));
            LitAt(new Vector3(0f, 1.5f, 5f));
        }

        [Fact]
        public void TurningOffFadesOutThenDisablesLightsAndDetaches()
        {
            WriteNative();
            Camera camera = DeferredBoard();
            Hero("Hero", new Vector3(0f, 0f, 5f));
            LoadPlugin();
            EngineHost.Run(0.5f);
            Light light = LitAt(new Vector3(0f, 1.5f, 5f));
            Material material = MaskMaterial(camera);

            // Home turns the plug-in off. One frame later the light and buffers are still present
            // while the composite weight is partway down, between 0.01 and 0.99.
            EngineHost.Step(1f / 60f, KeyCode.Home);
            Assert.True(light.enabled);
            Assert.True(NativeAttached(camera));
            float weight = material.GetFloat("_FoVEnabledWeight");
            Assert.InRange(weight, 0.01f, 0.99f);

            // Once the fade has finished, the lights are disabled and neither backend is left on
            // the camera.
            EngineHost.Run(0.5f);
            Assert.False(light.enabled);
            Assert.Empty(Lit());
            Assert.False(NativeAttached(camera));
            Assert.False(CustomAttached(camera));
        }
    }
}
