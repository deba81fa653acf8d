/*
 * Decides which mesh renderers belong to floor tiles and hands out simplified proxy meshes for
 * them. A Harmony postfix queues each newly registered placeable. ResolvePending, called
 * repeatedly, reads the game's internal placeable data, sweeps the whole registry once, then
 * classifies the queued placeables, recording for every renderer a signed up axis and scale, or
 * zero for no proxy. Get builds proxies lazily from that record and caches them. Revision rises
 * whenever a proxy could change, so callers compare it to know when to rebuild; replaced meshes
 * wait in Retired until ClearProxies destroys them.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Bounce.TaleSpire.AssetManagement;
using Bounce.UnsafeViews;
using HarmonyLib;
using TaleSpire.ContentManagement;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace TSDynamicFoV.Rendering
{
    internal static class FloorCaptureMeshes
    {
        /// <summary>
        /// Item1 is the signed up axis, ±1 to ±3 for x, y, z, and Item2 is the scale along it; a
        /// zero axis stays final for that renderer until ClearProxies, because Observe never
        /// overwrites it.
        /// </summary>
        static readonly Dictionary<AssetMeshRenderer, (int, float)> TileAxes = new Dictionary<AssetMeshRenderer, (int, float)>();
        static readonly Dictionary<AssetMeshRenderer, Mesh> Cache = new Dictionary<AssetMeshRenderer, Mesh>();
        static readonly List<Mesh> Retired = new List<Mesh>();
        static readonly HashSet<ContentGuid> ClassifiedPlaceables = new HashSet<ContentGuid>();
        /// <summary>
        /// Each value counts the failed resolve passes for that placeable.
        /// </summary>
        static readonly Dictionary<ContentGuid, byte> PendingPlaceables = new Dictionary<ContentGuid, byte>();
        static readonly List<ContentGuid> PendingSnapshot = new List<ContentGuid>();
        const byte MaxResolveRetries = 30;
        static ManualLogSource _log;
        static bool _loggedFailure, _seededExisting;
        public static int Revision { get; private set; }

        /// <summary>
        /// If patching fails, only a warning is logged; the first ResolvePending sweep still
        /// classifies whatever is registered by then.
        /// </summary>
        public static void Initialize(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _seededExisting = false;
            try
            {
                harmony.Patch(AccessTools.Method(typeof(PlaceableManager), nameof(PlaceableManager.CompletePlaceableRegistration)),
                    postfix: new HarmonyMethod(typeof(FloorCaptureMeshes), nameof(QueuePlaceable)));
            }
            catch (System.Exception ex) { log.LogWarning("FoV floor proxy registration unavailable: " + ex.Message); }
        }

        // Postfix of CompletePlaceableRegistration: only queue here, classification
        // happens in ResolvePending.
        static void QueuePlaceable(ContentGuid placeableId)
        {
            // A placeable that is already classified or queued is ignored, so a repeated
            // registration does not reset its retry count.
            if (ClassifiedPlaceables.Contains(placeableId) || PendingPlaceables.ContainsKey(placeableId)) return;
            PendingPlaceables[placeableId] = 0;
        }

        public static bool ResolvePending()
        {
            // Once the sweep is done and nothing is queued, the call does no work and reports no
            // change.
            if (_seededExisting && PendingPlaceables.Count == 0) return false;
            int before = Revision;
            NativeList<PlaceableLocalAssetData> localAssets = default;
            NativeParallelHashMap<ContentGuid, PlaceableLoadState> placeables = default;
            NativeList<PlaceableAssetCollider> colliders = default;
            try
            {
                PlaceableManager.GetInternalPlaceableData(ref localAssets, ref placeables, ref colliders);
                var localAssetsArray = localAssets.AsArray();
                // On the first resolve, sweep the full registry once so placeables that were
                // registered before the patch was applied are classified too.
                if (!_seededExisting && placeables.IsCreated)
                {
                    using (NativeArray<ContentGuid> keys = placeables.GetKeyArray(Allocator.Temp))
                    {
                        for (int i = 0; i < keys.Length; i++)
                        {
                            ContentGuid placeableId = keys[i];
                            if (ClassifiedPlaceables.Contains(placeableId)) continue;
                            if (TryClassifyPlaceable(placeableId, placeables, localAssetsArray))
                            {
                                ClassifiedPlaceables.Add(placeableId);
                                PendingPlaceables.Remove(placeableId);
                            }
                            else if (!PendingPlaceables.ContainsKey(placeableId)) PendingPlaceables[placeableId] = 0;
                        }
                    }
                    _seededExisting = true;
                }
                if (PendingPlaceables.Count == 0) return Revision != before;
                // The keys are copied first because classification removes entries from the
                // dictionary.
                PendingSnapshot.Clear();
                foreach (var pair in PendingPlaceables) PendingSnapshot.Add(pair.Key);
                for (int i = 0; i < PendingSnapshot.Count; i++)
                {
                    ContentGuid placeableId = PendingSnapshot[i];
                    if (TryClassifyPlaceable(placeableId, placeables, localAssetsArray))
                    {
                        ClassifiedPlaceables.Add(placeableId);
                        PendingPlaceables.Remove(placeableId);
                    }
                    else if (PendingPlaceables.TryGetValue(placeableId, out byte retryCount))
                    {
                        // On its 30th consecutive failure a placeable's count reaches
                        // MaxResolveRetries and it is dropped; it returns only if the postfix
                        // queues it again.
                        retryCount++;
                        if (retryCount >= MaxResolveRetries) PendingPlaceables.Remove(placeableId);
                        else PendingPlaceables[placeableId] = retryCount;
                    }
                }
                PendingSnapshot.Clear();
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged until Shutdown; the pass still reports whether
                // Revision moved before the exception.
                if (!_loggedFailure) { _loggedFailure = true; _log?.LogWarning("Could not classify tiles for FoV capture: " + ex.Message); }
            }
            // Reports whether any floor classification changed during this pass.
            return Revision != before;
        }

        /// <summary>
        /// Returns false, leaving the placeable queued, while it is missing, unregistered or
        /// without pack data; otherwise it observes all its assets and returns true even if none
        /// had renderers.
        /// </summary>
        static bool TryClassifyPlaceable(ContentGuid placeableId, NativeParallelHashMap<ContentGuid, PlaceableLoadState> placeables, NativeArray<PlaceableLocalAssetData> localAssets)
        {
            if (!placeables.TryGetValue(placeableId, out var state) || !state.IsRegistered) return false;
            UnsafeView<PlaceableDataV0> data = default;
            if (!InternalPackManager.TryGetPlaceableData(ref placeableId, ref data)) return false;
            bool isTile = data.Value.Kind == PlaceableKind.Tile;
            ObserveAssets(state.AssetDataHandle.GetView(localAssets), isTile);
            return true;
        }

        static void ObserveAssets(AssetsDataView view, bool isTile)
        {
            for (int i = 0; i < view.Length; i++)
            {
                PlaceableLocalAssetData asset = view[i];
                if (!asset.IsCreated) continue;
                var placeableToWorld = asset.CalcPlaceableLocalTransform();
                ref var resources = ref asset.Resources;
                ref var statics = ref resources.StaticSubAssets;
                for (int j = 0; j < statics.Length; j++)
                {
                    ref var sub = ref statics[j];
                    if (sub.RendererIndex.Equals(MeshRendererIndex.NONE)) continue;
                    Observe(sub.RendererIndex, isTile, math.mul(placeableToWorld, sub.TransformFromRoot));
                }
                ref var dynamics = ref resources.DynamicSubAssets;
                for (int j = 0; j < dynamics.Length; j++)
                {
                    var index = dynamics[j].RendererIndex;
                    // Dynamic sub-assets are observed as non-tiles, which gives their renderers a
                    // zero axis and so no proxy.
                    if (!index.Equals(MeshRendererIndex.NONE)) Observe(index, false, default);
                }
            }
        }

        static void Observe(MeshRendererIndex index, bool isTile, Unity.Mathematics.float4x4 placeableToWorld)
        {
            int up = 0; float scale = 0f;
            if (isTile)
            {
                // The first column within about 2.6 degrees of vertical (cosine 0.999) becomes the
                // up axis: (0, 2, 0) in slot 1 gives up = 2 and scale 2, while (0, -2, 0) gives up
                // = -2.
                for (int axis = 0; axis < 3; axis++)
                {
                    var column = placeableToWorld[axis].xyz;
                    float length = math.length(column);
                    if (length > 0.0001f && math.abs(column.y) >= 0.999f * length)
                    { up = (axis + 1) * (column.y > 0f ? 1 : -1); scale = length; break; }
                }
            }
            var entry = PlaceableManager.GetAssetMeshRendererByIndex(index);
            if (TileAxes.TryGetValue(entry, out var previous))
            {
                if (previous.Item1 == 0 || (previous.Item1 == up && math.abs(previous.Item2 - scale) < 0.0001f)) return;
                // Conflicting orientations for the same renderer disable its floor proxy.
                TileAxes[entry] = default;
            }
            else
            {
                TileAxes.Add(entry, (up, scale));
                // A new renderer without an axis never had a proxy, so Revision stays unchanged.
                if (up == 0) return;
            }
            // Any cached proxy goes to Retired rather than being destroyed at once, and Revision
            // is bumped so callers rebuild.
            if (Cache.Remove(entry, out var old) && old != null) Retired.Add(old);
            Revision++;
        }

        public static Mesh Get(AssetMeshRenderer renderer)
        {
            if (!TileAxes.TryGetValue(renderer, out var axis) || axis.Item1 == 0) return null;
            // A null build result is cached too, so a renderer that fails the shape tests is not
            // rebuilt until its record changes or ClearProxies runs.
            if (!Cache.TryGetValue(renderer, out Mesh value))
            {
                // The proxy is built from the renderer's own sub-mesh.
                value = FloorProxyMesh.Build(renderer.Mesh, renderer.SubMeshIndex, axis.Item1, axis.Item2);
                Cache.Add(renderer, value);
            }
            return value;
        }

        public static void ClearProxies()
        {
            // Proxies are hidden, unsaved meshes and must be destroyed explicitly; Revision is
            // bumped so callers drop their references to them.
            foreach (var mesh in Cache.Values) if (mesh != null) Object.Destroy(mesh);
            foreach (var mesh in Retired) if (mesh != null) Object.Destroy(mesh);
            Cache.Clear(); Retired.Clear(); TileAxes.Clear(); ClassifiedPlaceables.Clear(); PendingPlaceables.Clear(); PendingSnapshot.Clear(); _seededExisting = false; Revision++;
        }

        public static void Shutdown()
        {
            ClearProxies(); TileAxes.Clear(); ClassifiedPlaceables.Clear(); PendingPlaceables.Clear(); PendingSnapshot.Clear(); _seededExisting = false;
            // Also forgets the logger and re-arms the one-time failure warning.
            _log = null; _loggedFailure = false;
        }
    }
}
