// Host helpers for the game stand-in: how the example and the tests build a board, its creatures,
// zones, placeables and clients, instead of each holding a copy.
using System.Collections.Generic;
using Bounce;
using Bounce.Singletons;
using Bounce.TaleSpire.AssetManagement;
using Bounce.Unmanaged;
using TaleSpire.ContentManagement;
using Unity.Mathematics;
using UnityEngine;

public static class GameHost
{
    /// <summary>The object holding the game's singletons (null before LoadBoard).</summary>
    public static GameObject Game { get; private set; }

    /// <summary>Puts the game's static state back to a fresh start (EngineHost.Reset destroys the objects).</summary>
    public static void Reset()
    {
        if (Game != null) Object.DestroyImmediate(Game);
        Game = null;
        BoardSessionManager.InBoard = false;
        BoardSessionManager.HasBoardAndIsInNominalState = false;
        BoardSessionManager.CurrentBoardInfo = default;
        BoardSessionManager.Board = null;
        BoardSessionManager.BoardPresentation = null;
        BoardSessionManager.PhotonIdToClientGuid.Clear();
        BoardSessionManager.ClientsModes.Clear();
        LocalClient.IsInGmMode = false;
        LocalClient.SelectedCreatureId = default;
        LocalPlayer.Id = default;
        CreatureManager.ClearOwnersAndParty();
        PlaceableManager.Clear();
        InternalPackManager.Placeables.Clear();
        SharedBatchRenderer.SetBatchShadowRenderingState(true);
        BoardToolManager.GameMenuOpen = false;
        AppStateManager.UsingCodeInjection = false;
    }

    /// <summary>
    /// Enters a new board: creates the singletons (once; the main camera, the culling compute shader and the
    /// occluder shaders with them), destroys the previous board's creatures, then raises the two board events.
    /// </summary>
    public static BoardPresentation LoadBoard()
    {
        if (Game == null)
        {
            Game = new GameObject("Game");
            Game.AddComponent<BoardSessionManager>();
            Game.AddComponent<PhotonConnectionManager>();
            Game.AddComponent<CreaturePresenter>();
            Game.AddComponent<CreatureManager>();
            Game.AddComponent<LocalClient>();
            Game.AddComponent<VisionLimitManager>();
            Game.AddComponent<BoardToolManager>();
            ViewPointManager viewPoints = Game.AddComponent<ViewPointManager>();
            viewPoints.StandardOccluderShader = Shader.Find("Occluder/Standard");
            viewPoints.TilePropOccluderShader = Shader.Find("Occluder/TileProp");
            CameraController cameras = Game.AddComponent<CameraController>();
            cameras.MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
            cameras.CullingComputeShader = new ComputeShader("Zone Cull", "TS_Zone_CullToFace");
        }
        if (LocalPlayer.Id.Value == NGuid.Empty) LocalPlayer.Id = PlayerGuid.New();
        foreach (CreatureBoardAsset asset in new List<CreatureBoardAsset>(CreaturePresenter.Assets))
            if (asset != null) Object.DestroyImmediate(asset.gameObject);
        LocalClient.SelectedCreatureId = default;
        CreatureManager.ClearOwnersAndParty();
        BoardSessionManager.InBoard = true;
        BoardSessionManager.HasBoardAndIsInNominalState = true;
        BoardSessionManager.CurrentBoardInfo = new BoardInfo(new BoardGuid(NGuid.NewGuid()));
        BoardSessionManager.Board = new DataModel.Board();
        BoardSessionManager.BoardPresentation = new BoardPresentation();
        BoardSessionManager.RaiseCurrentBoardChanged();
        BoardSessionManager.RaiseBoardPresentationChanged();
        return BoardSessionManager.BoardPresentation;
    }

    /// <summary>Leaves the board (the singletons stay) and raises the two board events.</summary>
    public static void LeaveBoard()
    {
        BoardSessionManager.InBoard = false;
        BoardSessionManager.HasBoardAndIsInNominalState = false;
        BoardSessionManager.CurrentBoardInfo = default;
        BoardSessionManager.Board = null;
        BoardSessionManager.BoardPresentation = null;
        BoardSessionManager.RaiseCurrentBoardChanged();
        BoardSessionManager.RaiseBoardPresentationChanged();
    }

    /// <summary>
    /// Places a creature token at <paramref name="position"/>. headHeight places its head hook that far above
    /// the base (null: no hook); visionRange is its vision range in tiles (negative: none).
    /// </summary>
    public static CreatureBoardAsset AddCreature(string name, Vector3 position, float scale = 1f, float? headHeight = 1.5f,
        PlayerGuid? owner = null, bool hidden = false, float visionRange = -1f)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        CreatureBoardAsset asset = go.AddComponent<CreatureBoardAsset>();
        asset.CreatureId = CreatureGuid.New();
        asset.Name = name;
        asset.Scale = scale;
        asset.Hidden = hidden;
        asset.VisionRange = visionRange;
        asset.ActiveMorph = new CreatureMorph { Name = name };
        if (headHeight.HasValue)
        {
            asset.HookHead = new GameObject(name + " Head").transform;
            asset.HookHead.SetParent(go.transform);
            asset.HookHead.position = position + Vector3.up * headHeight.Value;
        }
        if (owner.HasValue) CreatureManager.AddOwner(asset.CreatureId, owner.Value);
        if (BoardSessionManager.Board != null) BoardSessionManager.Board.SyncworthyGameEventsCounter++;
        return asset;
    }

    /// <summary>Moves a token; its head hook moves with it.</summary>
    public static void MoveCreature(CreatureBoardAsset asset, Vector3 position)
    {
        if (asset.HookHead != null) asset.HookHead.position += position - asset.transform.position;
        asset.transform.position = position;
    }

    public static void SelectCreature(CreatureBoardAsset asset) => LocalClient.SelectedCreatureId = asset != null ? asset.CreatureId : default;

    public static void SetGm(bool gm) => LocalClient.IsInGmMode = gm;

    public static void SetInParty(CreatureBoardAsset asset, bool inParty)
    {
        if (inParty) CreatureManager.ActiveParty.Add(asset.CreatureId);
        else CreatureManager.ActiveParty.Remove(asset.CreatureId);
    }

    public static void SetVisionLimited(PlayerGuid player, bool limited)
    {
        VisionLimitManager limits = SimpleSingletonBehaviour<VisionLimitManager>.Instance;
        if (limited) limits.LimitedPlayers.Add(player);
        else limits.LimitedPlayers.Remove(player);
    }

    /// <summary>Adds a mesh to the placeable renderer catalogue.</summary>
    public static AssetMeshRenderer AddRenderer(Mesh mesh, Mesh occluderMesh, int subMeshIndex = 0)
    {
        var renderer = new AssetMeshRenderer { Mesh = mesh, OccluderMesh = occluderMesh, SubMeshIndex = subMeshIndex };
        PlaceableManager.RegisterRenderer(renderer);
        return renderer;
    }

    /// <summary>Presents a zone holding the given instance counts per renderer on the current board.</summary>
    public static ZonePresentation AddZone(Bounds bounds, params (AssetMeshRenderer Renderer, int Instances)[] batches)
    {
        var zone = new ZonePresentation { ZoneBoundsWithOverlap = bounds };
        zone.Zone.Origin = bounds.min;
        zone.Zone.Code = (ulong)BoardSessionManager.BoardPresentation.Zones.Count + 1;
        foreach (var (renderer, instances) in batches)
        {
            zone.TsBatches.Add(new DataModel.TsBatchInfo { MeshRendererIndex = PlaceableManager.RegisterRenderer(renderer), InstanceCount = instances });
            zone.ZoneGpuState.MostRecentTotalInstanceCount += instances;
        }
        BoardSessionManager.BoardPresentation.PresentZone(zone);
        return zone;
    }

    /// <summary>A zone's script runs: it sends a script message (or, with received, gets one).</summary>
    public static void RunZoneScript(ZonePresentation zone, string message = "activate", bool received = false)
    {
        if (received) zone.Zone.ReceiveMessage(message);
        else zone.Zone.SendScriptMessage(message);
    }

    /// <summary>
    /// Adds a placeable of the given kind, placed by <paramref name="transform"/>, whose static sub-assets draw the
    /// given renderers (and dynamic ones draw <paramref name="dynamicRenderers"/>); its registration then completes.
    /// </summary>
    public static ContentGuid AddPlaceable(PlaceableKind kind, Matrix4x4 transform, AssetMeshRenderer[] renderers, params AssetMeshRenderer[] dynamicRenderers)
    {
        ContentGuid id = ContentGuid.New();
        var statics = new StaticSubAsset[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
            statics[i] = new StaticSubAsset { RendererIndex = PlaceableManager.RegisterRenderer(renderers[i]), TransformFromRoot = float4x4.identity };
        var dynamics = new DynamicSubAsset[dynamicRenderers.Length];
        for (int i = 0; i < dynamicRenderers.Length; i++)
            dynamics[i] = new DynamicSubAsset { RendererIndex = PlaceableManager.RegisterRenderer(dynamicRenderers[i]) };
        InternalPackManager.Placeables[id] = new PlaceableDataV0 { Kind = kind };
        PlaceableManager.LoadPlaceable(id, new PlaceableLocalAssetData
        {
            IsCreated = true,
            PlaceableTransform = transform,
            Resources = new AssetResources { StaticSubAssets = new ItemArray<StaticSubAsset>(statics), DynamicSubAssets = new ItemArray<DynamicSubAsset>(dynamics) },
        });
        PlaceableManager.CompletePlaceableRegistration(id);
        return id;
    }

    /// <summary>Maps a Photon player id to a new client in the given mode; gives the client id.</summary>
    public static ClientGuid SetClient(int photonId, ClientMode mode)
    {
        var client = new ClientGuid(NGuid.NewGuid());
        BoardSessionManager.PhotonIdToClientGuid[photonId] = client;
        BoardSessionManager.ClientsModes[client] = mode;
        return client;
    }
}
