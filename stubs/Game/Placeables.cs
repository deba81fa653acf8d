// Stand-in for the game's placeables (tiles and props): the mesh renderer catalogue, the internal
// per-placeable data and the registration that completes when a placeable is added (see GameHost).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bounce.TaleSpire.AssetManagement;
using Bounce.UnsafeViews;
using TaleSpire.ContentManagement;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace TaleSpire.ContentManagement
{
    public enum PlaceableKind { Tile, Prop }

    public struct PlaceableDataV0
    {
        public PlaceableKind Kind;
    }
}

namespace Bounce.UnsafeViews
{
    public struct UnsafeView<T> where T : struct
    {
        public T Value;
        public UnsafeView(T value) { Value = value; }
    }
}

namespace Bounce.TaleSpire.AssetManagement
{
    public readonly struct MeshRendererIndex : System.IEquatable<MeshRendererIndex>
    {
        public static readonly MeshRendererIndex NONE = new MeshRendererIndex(-1);
        public readonly int AsInt;
        public MeshRendererIndex(int index) { AsInt = index; }
        public bool Equals(MeshRendererIndex o) => AsInt == o.AsInt;
        public override bool Equals(object o) => o is MeshRendererIndex i && Equals(i);
        public override int GetHashCode() => AsInt;
    }

    /// <summary>A fixed run of items whose indexer gives a reference to the item.</summary>
    public struct ItemArray<T>
    {
        private readonly T[] _items;
        public ItemArray(T[] items) { _items = items; }
        public int Length => _items?.Length ?? 0;
        public ref T this[int index] => ref _items[index];
    }

    public struct StaticSubAsset
    {
        public MeshRendererIndex RendererIndex;
        public float4x4 TransformFromRoot;
    }

    public struct DynamicSubAsset
    {
        public MeshRendererIndex RendererIndex;
    }

    public struct AssetResources
    {
        public ItemArray<StaticSubAsset> StaticSubAssets;
        public ItemArray<DynamicSubAsset> DynamicSubAssets;
    }

    /// <summary>One asset of a placeable, placed by its transform.</summary>
    public struct PlaceableLocalAssetData
    {
        public bool IsCreated;
        public float4x4 PlaceableTransform;
        public AssetResources Resources;
        public float4x4 CalcPlaceableLocalTransform() => PlaceableTransform;
    }

    public struct PlaceableAssetCollider { }

    /// <summary>Where a placeable's assets sit in the shared asset list.</summary>
    public struct AssetDataHandle
    {
        public int Start, Count;
        public AssetsDataView GetView(NativeArray<PlaceableLocalAssetData> assets) => new AssetsDataView(assets, Start, Count);
    }

    public readonly struct AssetsDataView
    {
        private readonly NativeArray<PlaceableLocalAssetData> _assets;
        private readonly int _start;
        public AssetsDataView(NativeArray<PlaceableLocalAssetData> assets, int start, int length) { _assets = assets; _start = start; Length = length; }
        public int Length { get; }
        public PlaceableLocalAssetData this[int index] => _assets[_start + index];
    }

    public struct PlaceableLoadState
    {
        public bool IsRegistered;
        public AssetDataHandle AssetDataHandle;
    }
}

/// <summary>A mesh in the renderer catalogue, with the simpler mesh drawn for occlusion.</summary>
public class AssetMeshRenderer
{
    public Mesh Mesh;
    public int SubMeshIndex;
    public Mesh OccluderMesh;
}

public static class PlaceableManager
{
    private static readonly List<AssetMeshRenderer> Renderers = new List<AssetMeshRenderer>();
    private static NativeList<PlaceableLocalAssetData> _localAssets = new NativeList<PlaceableLocalAssetData>(Allocator.Persistent);
    private static NativeParallelHashMap<ContentGuid, PlaceableLoadState> _placeables = new NativeParallelHashMap<ContentGuid, PlaceableLoadState>(64, Allocator.Persistent);
    private static NativeList<PlaceableAssetCollider> _colliders = new NativeList<PlaceableAssetCollider>(Allocator.Persistent);

    public static int AssetMeshRendererCount => Renderers.Count;
    public static AssetMeshRenderer GetAssetMeshRendererByGlobalIndex(int index) => Renderers[index];
    public static AssetMeshRenderer GetAssetMeshRendererByIndex(MeshRendererIndex index) => Renderers[index.AsInt];

    /// <summary>Adds the renderer to the catalogue (once) and gives its index.</summary>
    public static MeshRendererIndex RegisterRenderer(AssetMeshRenderer renderer)
    {
        int index = Renderers.IndexOf(renderer);
        if (index < 0) { index = Renderers.Count; Renderers.Add(renderer); }
        return new MeshRendererIndex(index);
    }

    public static void GetInternalPlaceableData(ref NativeList<PlaceableLocalAssetData> localAssets,
        ref NativeParallelHashMap<ContentGuid, PlaceableLoadState> placeables, ref NativeList<PlaceableAssetCollider> colliders)
    {
        localAssets = _localAssets;
        placeables = _placeables;
        colliders = _colliders;
    }

    /// <summary>Stores a placeable's assets, loaded but not yet registered.</summary>
    public static void LoadPlaceable(ContentGuid placeableId, params PlaceableLocalAssetData[] assets)
    {
        var handle = new AssetDataHandle { Start = _localAssets.Length, Count = assets.Length };
        foreach (PlaceableLocalAssetData asset in assets) _localAssets.Add(asset);
        _placeables[placeableId] = new PlaceableLoadState { AssetDataHandle = handle };
    }

    /// <summary>The last step of adding a placeable: it becomes registered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CompletePlaceableRegistration(ContentGuid placeableId)
    {
        if (!_placeables.TryGetValue(placeableId, out PlaceableLoadState state)) return;
        state.IsRegistered = true;
        _placeables[placeableId] = state;
    }

    public static void Clear()
    {
        Renderers.Clear();
        _localAssets = new NativeList<PlaceableLocalAssetData>(Allocator.Persistent);
        _placeables = new NativeParallelHashMap<ContentGuid, PlaceableLoadState>(64, Allocator.Persistent);
        _colliders = new NativeList<PlaceableAssetCollider>(Allocator.Persistent);
    }
}

public static class InternalPackManager
{
    public static readonly Dictionary<ContentGuid, PlaceableDataV0> Placeables = new Dictionary<ContentGuid, PlaceableDataV0>();

    public static bool TryGetPlaceableData(ref ContentGuid placeableId, ref UnsafeView<PlaceableDataV0> data)
    {
        if (!Placeables.TryGetValue(placeableId, out PlaceableDataV0 value)) return false;
        data = new UnsafeView<PlaceableDataV0>(value);
        return true;
    }
}

namespace Bouncyrock.Rendering
{
    /// <summary>The five values of an indexed indirect instanced draw (20 bytes).</summary>
    public struct IndirectInstancingArgs
    {
        public uint IndexCountPerInstance, InstanceCount, StartIndex, BaseVertexIndex, StartInstance;

        public IndirectInstancingArgs(Mesh mesh, int subMeshIndex)
        {
            IndexCountPerInstance = (uint)mesh.GetIndexCount(subMeshIndex);
            InstanceCount = 0;
            StartIndex = (uint)mesh.GetIndexStart(subMeshIndex);
            BaseVertexIndex = (uint)mesh.GetBaseVertex(subMeshIndex);
            StartInstance = 0;
        }
    }
}
