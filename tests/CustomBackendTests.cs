/*
 * Runs the plug-in's capture backend frame by frame on a host board and reads back what it
 * recorded: cube renders in Graphics.Commands, and the shadow pass command buffer and its material
 * on the main camera. Start places an occluder zone around each owned creature before loading the
 * plug-in; Captures reduces the recorded cube renders to each one's eye x, and RunFrames steps the
 * engine collecting them per frame. The tests cover fading, idle release, drag cadence, the
 * per-frame budget, reallocation, allocation and slot-path fallbacks, and the events that force
 * recapture.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using TaleSpire.ContentManagement;
using TSDynamicFoV.Config;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicFoV.Tests
{
    public class CustomBackendTests : PluginHost
    {
        /// <summary>
        /// One 60 Hz frame; fade weights are checked in multiples of it.
        /// </summary>
        const float Frame = 1f / 60f;
        const string CaptureCamera = "TSDynamicFoV_CaptureCamera";
        /// <summary>
        /// Far enough from the origin that its 16-unit zone never overlaps the one there.
        /// </summary>
        static readonly Vector3 Far = new Vector3(500f, 0f, 0f);
        Plugin _plugin;
        AssetMeshRenderer _wall;
        readonly List<ZonePresentation> _zones = new List<ZonePresentation>();

        FoVSettings Settings => SettingsOf(_plugin);
        static BoardPresentation Board => BoardSessionManager.BoardPresentation;
        static Camera Main => CameraController.GetCamera();

        /// <summary>A board where each owned creature stands in a zone of occluders; the plug-in is loaded.</summary>
        CreatureBoardAsset[] Start(params Vector3[] positions)
        {
            GameHost.LoadBoard();
            // One wall renderer is shared by all zones; captures draw its second mesh, named
            // wall_occ.
            _wall = GameHost.AddRenderer(CaptureMeshTests.Box("wall", -Vector3.one, Vector3.one), CaptureMeshTests.Box("wall_occ", -Vector3.one, Vector3.one));
            var creatures = positions.Select((p, i) =>
            {
                // Each zone is a 16-unit cube centred on its creature and kept in _zones so tests
                // can present or animate it.
                _zones.Add(GameHost.AddZone(new Bounds(p, Vector3.one * 16f), (_wall, 3)));
                return GameHost.AddCreature("C" + i, p, owner: LocalPlayer.Id);
            }).ToArray();
            _plugin = LoadPlugin();
            return creatures;
        }

        /// <summary>The eye x of each cube captured since the last call (read from the floor drawn under the eye).</summary>
        static List<float> Captures()
        {
            // Only cube renders from the capture camera whose third argument is 1 or 63 count; the
            // eye x comes from the translation of the first DrawMesh in that render's command
            // list, or NaN if it has none.
            var eyes = Graphics.Commands
                .Where(c => c.Name == "Camera.RenderToCubemap" && ((Camera)c.Args[0]).name == CaptureCamera && (int)c.Args[2] is 1 or 63)
                .Select(c => ((RenderCommand[])c.Args[3]).Where(d => d.Name == "DrawMesh").Select(d => ((Matrix4x4)d.Args[1]).m03).DefaultIfEmpty(float.NaN).First())
                .ToList();
            // Clearing makes each call report only what was recorded since the previous one.
            Graphics.Commands.Clear();
            return eyes;
        }

        /// <summary>Per frame, the captures made in it.</summary>
        static List<List<float>> RunFrames(int frames, System.Action<int> before = null)
        {
            // Discards anything recorded before the first frame.
            Captures();
            var result = new List<List<float>>();
            // The hook runs ahead of each step, so a move made for frame i is seen by that frame's
            // captures.
            for (int i = 0; i < frames; i++) { before?.Invoke(i); EngineHost.Step(Frame); result.Add(Captures()); }
            return result;
        }

        static CommandBuffer ShadowPass => Main.GetCommandBuffers(CameraEvent.BeforeImageEffects).SingleOrDefault(b => b.name == "TSDynamicFoV_ShadowPass");
        static Material FoVMaterial => (Material)ShadowPass.Commands.First(c => c.Name == "Blit" && c.Args[2] is Material).Args[2];

        /// <summary>
        /// Distinct, sorted names of meshes drawn by instanced indirect calls in renders whose
        /// third argument is 1, so tests compare them as a set.
        /// </summary>
        static string[] MeshesDrawnByCapture() => Graphics.Commands
            .Where(c => c.Name == "Camera.RenderToCubemap" && (int)c.Args[2] == 1)
            .SelectMany(c => (RenderCommand[])c.Args[3]).Where(d => d.Name == "DrawMeshInstancedIndirect")
            .Select(d => ((Mesh)d.Args[0]).name).Distinct().OrderBy(n => n).ToArray();

        [Fact]
        public void SourcesAreCapturedAndShadedThroughTheMainCamera()
        {
            Start(Vector3.zero, new Vector3(4f, 0f, 0f));

            EngineHost.Step(Frame);

            // A single frame captures both sources.
            Assert.Equal(new[] { 0f, 4f }, Captures().OrderBy(x => x));
            Material material = FoVMaterial;
            Assert.Equal(2, material.GetInt("_FoVSourceCount"));
            Vector4[] posRange = material.GetVectorArray("_FoVSourcePosRange"), live = material.GetVectorArray("_FoVSourceLivePos");
            Vector4[] sourceParams = material.GetVectorArray("_FoVSourceParams");
            Assert.Equal(new[] { 0f, 4f }, posRange.Take(2).Select(p => p.x).OrderBy(x => x));
            for (int i = 0; i < 2; i++)
            {
                // The eye sits 1.5 above the creature, w holds 60, and the live position matches
                // the captured one while nothing moves.
                Assert.Equal(1.5f, posRange[i].y, 3);
                Assert.Equal(60f, posRange[i].w);
                Assert.Equal((Vector3)posRange[i], (Vector3)live[i]);
                // x holds the source's slot; the other three values are the same for every source.
                Assert.Equal(new Vector4(sourceParams[i].x, 2.5f, .65f, 1f), sourceParams[i]);
            }
            Assert.Equal(new[] { 0f, 1f }, sourceParams.Take(2).Select(p => p.x).OrderBy(x => x));
            Vector4 style = material.GetVector("_FoVShadowStyle");
            Assert.Equal(new[] { .6f, .25f, .12f, 0f }, new[] { style.x, style.y, style.z, style.w }.Select(v => Mathf.Round(v * 100f) / 100f));
            // The weight rises 8 per second: about 0.133 after one frame, so it reaches 1 before
            // another 0.2 s have passed.
            Assert.Equal(8f * Frame, material.GetFloat("_FoVEnabledWeight"), 4);
            EngineHost.Run(0.2f);
            Assert.Equal(1f, material.GetFloat("_FoVEnabledWeight"));
        }

        [Fact]
        public void ToggleOffFadesOutAndDetachesTheShadowPass()
        {
            Start(Vector3.zero);
            EngineHost.Run(0.5f);
            Material material = FoVMaterial;

            // Home toggles the effect off; the weight falls at the same rate and the pass stays
            // attached until the fade ends.
            EngineHost.Step(Frame, KeyCode.Home);
            Assert.Equal(1f - 8f * Frame, material.GetFloat("_FoVEnabledWeight"), 4);
            Assert.NotNull(ShadowPass);
            EngineHost.Run(0.2f);

            Assert.Null(ShadowPass);
            // Once detached, no captures are made.
            Assert.Empty(RunFrames(10).SelectMany(f => f));
        }

        [Fact]
        public void WithoutSourcesRenderingSuspendsAndIsReleasedThreeSecondsLater()
        {
            CreatureBoardAsset hero = Start(Vector3.zero)[0];
            EngineHost.Run(0.5f);
            var cube = (RenderTexture)FoVMaterial.GetTexture("_FoVCube");

            // With its only source gone, the pass detaches within 0.2 s but the cube is kept:
            // still created 3.1 s after the destroy, released by 3.2 s.
            Object.Destroy(hero.gameObject);
            EngineHost.Run(0.2f);
            Assert.Null(ShadowPass);
            Assert.True(cube.IsCreated());
            EngineHost.Run(2.9f);
            Assert.True(cube.IsCreated());
            EngineHost.Run(0.1f);
            Assert.False(cube.IsCreated());
        }

        [Theory]
        [InlineData(DragUpdateMode.Smooth60Hz, 60)]
        [InlineData(DragUpdateMode.Immediate, 60)]
        [InlineData(DragUpdateMode.Smooth, 30)]
        [InlineData(DragUpdateMode.Reduced, 15)]
        [InlineData(DragUpdateMode.OnStop, 0)]
        public void MovingCreatureIsRecapturedAtTheDragCadence(DragUpdateMode mode, int captures)
        {
            CreatureBoardAsset hero = Start(Vector3.zero)[0];
            Settings.DragMode.Value = mode;
            EngineHost.Run(0.5f);

            // Sixty frames of 0.1 steps: Immediate and Smooth60Hz capture every frame, Smooth
            // every second, Reduced every fourth and OnStop none while moving; after ten still
            // frames the last capture sits at x = 6 in every mode.
            var frames = RunFrames(60, i => GameHost.MoveCreature(hero, new Vector3(0.1f * (i + 1), 0f, 0f)));

            Assert.Equal(captures, frames.Sum(f => f.Count));
            Assert.Equal(6f, frames.Concat(RunFrames(10)).SelectMany(f => f).Last(), 3);
        }

        [Fact]
        public void CapturesPerFrameStayWithinTheBudgetAndRotate()
        {
            CreatureBoardAsset[] creatures = Start(Vector3.zero, new Vector3(10f, 0f, 0f), new Vector3(20f, 0f, 0f), new Vector3(30f, 0f, 0f));
            Settings.DragMode.Value = DragUpdateMode.Immediate;

            var first = RunFrames(2);
            EngineHost.Run(0.5f);
            var moving = RunFrames(6, i => { foreach (var c in creatures) GameHost.MoveCreature(c, c.transform.position + Vector3.forward * 0.1f); });

            // Exactly two captures per frame for four sources; the first two frames cover all
            // four, and while all move each frame pair covers all four again, so the budget
            // rotates rather than repeating two sources.
            Assert.All(first.Concat(moving), f => Assert.Equal(2, f.Count));
            Assert.Equal(4, first.SelectMany(f => f).Distinct().Count());
            for (int i = 0; i < 6; i += 2) Assert.Equal(4, moving[i].Concat(moving[i + 1]).Distinct().Count());
        }

        [Fact]
        public void ResolutionAndSourceCountReallocateTheCubes()
        {
            Start(Vector3.zero);
            EngineHost.Run(0.1f);
            Assert.Equal(1024, FoVMaterial.GetTexture("_FoVCube").width);

            // Changing the resolution recaptures the single source the next frame into a 512 cube.
            Settings.CubemapResolution.Value = CubemapResolutionOption.Res512;
            Assert.Single(RunFrames(1)[0]);
            Assert.Equal(512, FoVMaterial.GetTexture("_FoVCube").width);

            // A second source switches to a cube array: depth 12 is six faces for each of two
            // cubes, and the single-cube keyword is turned off.
            GameHost.AddCreature("C1", new Vector3(4f, 0f, 0f), owner: LocalPlayer.Id);
            EngineHost.Step(Frame);
            var array = (RenderTexture)FoVMaterial.GetTexture("_FoVCubeArray");
            Assert.Equal((TextureDimension.CubeArray, 512, 12), (array.dimension, array.width, array.volumeDepth));
            Assert.False(FoVMaterial.IsKeywordEnabled("FOV_SINGLE_CUBE"));
        }

        /// <summary>
        /// PCSS requests a 256 low cube at 1024 and 512 but none at 256, and a 64 coarse cube, or
        /// 32 at 256; the 9-tap mode requests neither.
        /// </summary>
        [Theory]
        [InlineData(PcfQuality.Pcss, CubemapResolutionOption.Res1024, 256, 64)]
        [InlineData(PcfQuality.Pcss, CubemapResolutionOption.Res512, 256, 64)]
        [InlineData(PcfQuality.Pcss, CubemapResolutionOption.Res256, 0, 32)]
        [InlineData(PcfQuality.Smooth9Tap, CubemapResolutionOption.Res1024, 0, 0)]
        public void PcssRequestsTheLowAndCoarseHelperCubes(PcfQuality quality, CubemapResolutionOption resolution, int low, int coarse)
        {
            Start(Vector3.zero);
            Settings.PcfQualityMode.Value = quality;
            Settings.CubemapResolution.Value = resolution;

            EngineHost.Run(0.1f);

            Assert.Equal((float)low, FoVMaterial.GetFloat("_FoVLowSize"));
            Assert.Equal((float)coarse, FoVMaterial.GetFloat("_FoVCoarseSize"));
            if (coarse > 0) Assert.Equal(coarse, FoVMaterial.GetTexture("_FoVCoarseCube").width);
        }

        /// <summary>
        /// 1024 is halved to fit the device limit: a 512 limit gives a 512 cube and one warning; a
        /// 128 limit gives no cube, no capture, no shadow pass and one warning naming the failure.
        /// </summary>
        [Theory]
        [InlineData(16384, 1024, null)]
        [InlineData(512, 512, "FoV cubemap: 512 instead of 1024 for 1 sources.")]
        [InlineData(128, 0, "Could not allocate a FoV cubemap for 1 sources at 1024 or below.")]
        public void CubeAllocationHalvesDownToTheDeviceLimit(int maxCube, int width, string warning)
        {
            SystemInfo.maxCubemapSize = maxCube;
            Start(Vector3.zero);

            var frames = RunFrames(5);

            Assert.Equal(width == 0 ? 0 : 1, frames.Sum(f => f.Count));
            if (width > 0) Assert.Equal(width, FoVMaterial.GetTexture("_FoVCube").width);
            else Assert.Null(ShadowPass);
            Assert.Equal(warning == null ? 0 : 1, ManualLogSource.Lines.Count(l => l.Contains("[Warning") && l.Contains("cubemap")));
            if (warning != null) Assert.Contains(ManualLogSource.Lines, l => l.EndsWith(warning));
        }

        [Fact]
        public void RemainingSourcesKeepTheirSlotsWhenOneLeaves()
        {
            // Sources at 0, 200 and 500; removing the middle one must neither move the others'
            // slots nor recapture them.
            CreatureBoardAsset[] creatures = Start(Vector3.zero, new Vector3(200f, 0f, 0f), Far);
            EngineHost.Run(0.5f);
            // Maps each source's x position to its slot, read from the material's arrays.
            Dictionary<float, float> Slots()
            {
                Vector4[] pos = FoVMaterial.GetVectorArray("_FoVSourcePosRange"), slots = FoVMaterial.GetVectorArray("_FoVSourceParams");
                return Enumerable.Range(0, FoVMaterial.GetInt("_FoVSourceCount")).ToDictionary(i => pos[i].x, i => slots[i].x);
            }
            var before = Slots();

            Object.Destroy(creatures[1].gameObject);
            var frames = RunFrames(5);

            Assert.Empty(frames.SelectMany(f => f));
            Assert.Equal(new[] { (0f, before[0f]), (500f, before[500f]) }, Slots().Select(p => (p.Key, p.Value)).OrderBy(p => p.Key));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NewBoardOrPresentationResetsTheCachesAndCapturesAgain(bool newBoard)
        {
            Start(Vector3.zero);
            EngineHost.Run(0.5f);
            // Once settled nothing is recaptured; either board event then recaptures the origin
            // source within two frames.
            Assert.Empty(RunFrames(2).SelectMany(f => f));

            if (newBoard) BoardSessionManager.RaiseCurrentBoardChanged();
            else BoardSessionManager.RaiseBoardPresentationChanged();

            Assert.Equal(new[] { 0f }, RunFrames(2).SelectMany(f => f));
        }

        [Theory]
        [InlineData(true, new[] { 0f })]
        [InlineData(false, new[] { 0f, 500f })]
        public void PresentedZoneMarksOnlyTheCapturesItOverlaps(bool withZone, float[] recaptured)
        {
            Start(Vector3.zero, Far);
            EngineHost.Run(0.5f);
            Captures();

            // Presenting the origin zone recaptures only the source inside it; presenting null
            // recaptures both.
            Board.PresentZone(withZone ? _zones[0] : null);

            Assert.Equal(recaptured, RunFrames(3).SelectMany(f => f).OrderBy(x => x));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnimatingZoneRecapturesNearSourcesUntilItSettles(bool received)
        {
            Start(Vector3.zero, Far);
            Settings.DragMode.Value = DragUpdateMode.Reduced;
            EngineHost.Run(0.5f);
            Captures();

            GameHost.RunZoneScript(_zones[0], received: received);
            var frames = RunFrames(120);

            var captured = Enumerable.Range(0, 120).Where(i => frames[i].Count > 0).ToList();
            Assert.All(frames.SelectMany(f => f), x => Assert.Equal(0f, x));
            // Whether received or not, the zone script recaptures only the origin source, at the
            // Reduced cadence on frames 0, 4, up to 100, then once more at 104 and never after.
            Assert.Equal(Enumerable.Range(0, 26).Select(k => 4 * k).Append(104), captured);
        }

        /// <summary>A running board; then a tile, a prop and a roof are added near the creature.</summary>
        void ProxyBoard(bool slotPathFails = false)
        {
            Start(Vector3.zero);
            // Replacing the culling compute shader makes the slot path fail, so captures go
            // through the board's own routine.
            if (slotPathFails) CameraController.Instance.CullingComputeShader = new ComputeShader("Zone Cull", "Other");
            EngineHost.Step(Frame);
            AssetMeshRenderer Renderer(string name, Mesh mesh) => GameHost.AddRenderer(mesh, CaptureMeshTests.Box(name + "_occ", -Vector3.one, Vector3.one));
            Mesh Slab(string name) => CaptureMeshTests.Box(name, new Vector3(-.5f, -.1f, -.5f), new Vector3(.5f, .1f, .5f));
            var renderers = new[]
            {
                Renderer("tile", Slab("tile")),
                Renderer("prop", Slab("prop")),
                Renderer("roof", CaptureMeshTests.Box("mesh_roof01_a", new Vector3(-1f, -1f, -.15f), new Vector3(1f, 1f, .15f))),
            };
            // Tile and prop are registered placeables; the roof is only a zone renderer,
            // recognised by its mesh name.
            GameHost.AddPlaceable(PlaceableKind.Tile, Matrix4x4.identity, new[] { renderers[0] });
            GameHost.AddPlaceable(PlaceableKind.Prop, Matrix4x4.identity, new[] { renderers[1] });
            GameHost.AddZone(new Bounds(Vector3.zero, Vector3.one * 8f), renderers.Select(r => (r, 2)).ToArray());
        }

        [Fact]
        public void CaptureDrawsFloorAndRoofProxiesForRegisteredTiles()
        {
            ProxyBoard();

            EngineHost.Step(Frame);

            // The tile is drawn as its floor proxy, the roof as its roof proxy, and prop and wall
            // by their occluder meshes.
            Assert.Equal(new[] { "mesh_roof01_a_FoV", "prop_occ", "tile_FoVFloor", "wall_occ" }, MeshesDrawnByCapture());
        }

        [Fact]
        public void FailedSlotPathFallsBackToTheBoardRoutineWhichDrawsProxiesForTheCaptureCameraOnly()
        {
            ProxyBoard(true);

            EngineHost.Step(Frame);
            Camera capture = Board.OccludersDrawn.Keys.Single();
            // Clearing the record and moving the creature forces a fresh capture through the
            // fallback.
            Board.OccludersDrawn[capture].Clear();
            GameHost.MoveCreature(Object.FindObjectOfType<CreatureBoardAsset>(), new Vector3(1f, 0f, 0f));
            EngineHost.Run(0.2f);
            // A main-camera call through the same routine must draw the plain occluders, not the
            // proxies.
            Board.CullAndRenderOccludersToCubemap(Main, default, 60f, (RenderTexture)FoVMaterial.GetTexture("_FoVCube"), null, null, null, 7);

            Assert.Equal(CaptureCamera, capture.name);
            Assert.Single(ManualLogSource.Lines, l => l.Contains("FoV capture using native fallback on this board"));
            Assert.Equal(new[] { "mesh_roof01_a_FoV", "prop_occ", "tile_FoVFloor", "wall_occ" }, Board.OccludersDrawn[capture].Select(m => m.name).Distinct().OrderBy(n => n));
            Assert.Equal(new[] { "prop_occ", "roof_occ", "tile_occ", "wall_occ" }, Board.OccludersDrawn[Main].Select(m => m.name).Distinct().OrderBy(n => n));
            Assert.Empty(MeshesDrawnByCapture());
        }
    }
}
