// Stand-in for the game's board session, singletons and board presentation: plain state a host fills in
// (see GameHost), with the game's own calls into the methods the mod patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bounce;
using Bounce.ManagedCollections;
using Bounce.TaleSpire.AssetManagement;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bounce.Singletons
{
    /// <summary>A component that is the one instance of its type from Awake until it is destroyed.</summary>
    public abstract class SimpleSingletonBehaviour<T> : MonoBehaviour where T : SimpleSingletonBehaviour<T>
    {
        private static T _instance;
        public static T Instance => _instance != null ? _instance : null;
        public static bool HasInstance => _instance != null;
        public static bool TryGetInstance(out T instance) { instance = Instance; return instance != null; }
        protected virtual void Awake() => _instance = (T)this;
        protected virtual void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
    }

    public abstract class PhotonSimpleSingletonBehaviour<T> : SimpleSingletonBehaviour<T> where T : SimpleSingletonBehaviour<T> { }
}

namespace Bounce.ManagedCollections
{
    public class BList<T>
    {
        private T[] _items = new T[8];
        public int Count { get; private set; }
        public void Add(T item)
        {
            if (Count == _items.Length) Array.Resize(ref _items, Count * 2);
            _items[Count++] = item;
        }
        public bool Contains(T item) => Array.IndexOf(_items, item, 0, Count) >= 0;
        /// <summary>The backing array itself; only the first <paramref name="count"/> items are live.</summary>
        public T[] GetBufferUnsafe(out int count) { count = Count; return _items; }
    }

    /// <summary>A map whose lookup fills a ref argument.</summary>
    public class BDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _map = new Dictionary<TKey, TValue>();
        public TValue this[TKey key] { get => _map[key]; set => _map[key] = value; }
        public void Clear() => _map.Clear();
        public bool TryGetValue(TKey key, ref TValue value)
        {
            if (!_map.TryGetValue(key, out TValue found)) return false;
            value = found;
            return true;
        }
    }
}

/// <summary>A component that is the one instance of its type from Awake until it is destroyed, with state type S.</summary>
public abstract class SingletonStateMBehaviour<T, S> : MonoBehaviour where T : SingletonStateMBehaviour<T, S>
{
    private static T _instance;
    public static bool HasInstance => _instance != null;
    protected virtual void Awake() => _instance = (T)this;
    protected virtual void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
}

public abstract class PhotonSimpleSingletonStateMBehaviour<T> : SingletonStateMBehaviour<T, PhotonSimpleSingletonStateMBehaviour<T>.State>
    where T : PhotonSimpleSingletonStateMBehaviour<T>
{
    public class State { }
}

public class PhotonConnectionManager : PhotonSimpleSingletonStateMBehaviour<PhotonConnectionManager> { }

/// <summary>The board the local client is in; a host sets the state and raises the events (GameHost.LoadBoard).</summary>
public class BoardSessionManager : PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>
{
    public static bool InBoard { get; set; }
    public static bool HasBoardAndIsInNominalState { get; set; }
    public static BoardInfo CurrentBoardInfo { get; set; }
    public static DataModel.Board Board { get; set; }
    public static BoardPresentation BoardPresentation { get; set; }
    public static BDictionary<int, ClientGuid> PhotonIdToClientGuid { get; } = new BDictionary<int, ClientGuid>();
    public static BDictionary<ClientGuid, ClientMode> ClientsModes { get; } = new BDictionary<ClientGuid, ClientMode>();
    public static event Action OnCurrentBoardChanged;
    public static event Action OnBoardPresentationChanged;
    public static void RaiseCurrentBoardChanged() => OnCurrentBoardChanged?.Invoke();
    public static void RaiseBoardPresentationChanged() => OnBoardPresentationChanged?.Invoke();
}

namespace DataModel
{
    public class Board
    {
        /// <summary>Rises with every synchronised game event on the board.</summary>
        public int SyncworthyGameEventsCounter;
    }

    public struct TsBatchInfo
    {
        public MeshRendererIndex MeshRendererIndex;
        public int InstanceCount;
    }

    /// <summary>A board zone; its script activity goes through the two script-message methods.</summary>
    public class Zone
    {
        public Vector3 Origin;
        public ulong Code;
        public readonly List<string> ScriptMessages = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendScriptMessage(string message) => ScriptMessages.Add("sent " + message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveMessage(string message) => ScriptMessages.Add("received " + message);
    }
}

/// <summary>The GPU side of a zone: its instance count and the cull dispatch over it.</summary>
public class ZoneGpuState
{
    public int MostRecentTotalInstanceCount;
    public int CullCount;

    public void Cull(int kernel, ComputeShader shader, CommandBuffer commands)
    {
        CullCount++;
        int groups = Math.Max(1, (MostRecentTotalInstanceCount + 63) / 64);
        if (commands != null) commands.DispatchCompute(shader, kernel, groups, 1, 1);
        else shader.Dispatch(kernel, groups, 1, 1);
    }
}

public class ZonePresentation
{
    public DataModel.Zone Zone = new DataModel.Zone();
    public Bounds ZoneBoundsWithOverlap;
    public NativeList<DataModel.TsBatchInfo> TsBatches = new NativeList<DataModel.TsBatchInfo>(Allocator.Persistent);
    public ZoneGpuState ZoneGpuState = new ZoneGpuState();
}

public class ShaderStateManager
{
    private ComputeBuffer _state;
    public void GetGpuStateInternals(ref ComputeBuffer state) => state = _state ??= new ComputeBuffer(64, 16);
}

/// <summary>The presented board: its zones and the occluder render into a cube map.</summary>
public class BoardPresentation
{
    public class ZonePresentations
    {
        public BList<ZonePresentation> List = new BList<ZonePresentation>();
    }

    private readonly ZonePresentations _zonePresentations = new ZonePresentations();
    public ShaderStateManager ShaderStateManager { get; } = new ShaderStateManager();
    /// <summary>The occluder meshes each camera drew in its latest cube map render.</summary>
    public readonly Dictionary<Camera, List<Mesh>> OccludersDrawn = new Dictionary<Camera, List<Mesh>>();
    public event Action<ZonePresentation> OnZoneHasPresented;

    public BList<ZonePresentation> Zones => _zonePresentations.List;

    /// <summary>Adds the zone if new and announces that it has presented (null: the whole board).</summary>
    public void PresentZone(ZonePresentation zone)
    {
        if (zone != null && !_zonePresentations.List.Contains(zone)) _zonePresentations.List.Add(zone);
        OnZoneHasPresented?.Invoke(zone);
    }

    /// <summary>Draws the occluder mesh of every batch in the zones within range of the eye.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CullAndRenderOccludersToCubemap(Camera camera, float3 eye, float range, RenderTexture target,
        Material occluderMaterial, Mesh floorMesh, Material floorMaterial, int layer)
    {
        var drawn = new List<Mesh>();
        var near = new Bounds(eye, Vector3.one * (2f * range));
        ZonePresentation[] zones = _zonePresentations.List.GetBufferUnsafe(out int count);
        for (int zi = 0; zi < count; zi++)
        {
            if (!near.Intersects(zones[zi].ZoneBoundsWithOverlap)) continue;
            NativeList<DataModel.TsBatchInfo> batches = zones[zi].TsBatches;
            for (int bi = 0; bi < batches.Length; bi++)
            {
                if (batches[bi].InstanceCount <= 0) continue;
                AssetMeshRenderer renderer = PlaceableManager.GetAssetMeshRendererByIndex(batches[bi].MeshRendererIndex);
                Mesh mesh = renderer.OccluderMesh;
                if (mesh != null) drawn.Add(mesh);
            }
        }
        OccludersDrawn[camera] = drawn;
        camera.RenderToCubemap(target);
    }
}

public class CameraController : Bounce.Singletons.SimpleSingletonBehaviour<CameraController>
{
    public Camera MainCamera;
    public ComputeShader CullingComputeShader;
    public static Camera GetCamera() => HasInstance ? Instance.MainCamera : null;
}

public class ViewPointManager : Bounce.Singletons.SimpleSingletonBehaviour<ViewPointManager>
{
    public Shader StandardOccluderShader;
    public Shader TilePropOccluderShader;
}

public static class SharedBatchRenderer
{
    private static bool _shadowRenderingEnabled = true;
    public static void SetBatchShadowRenderingState(bool enabled) => _shadowRenderingEnabled = enabled;
}

/// <summary>The board tools; Escape in a frame runs the Escape handler, which opens the game menu.</summary>
public class BoardToolManager : Bounce.Singletons.SimpleSingletonBehaviour<BoardToolManager>
{
    public static bool GameMenuOpen { get; set; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) ControllerManager_OnEscapePress();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ControllerManager_OnEscapePress() => GameMenuOpen = true;
}

public static class AppStateManager
{
    public static bool UsingCodeInjection { get; set; }
}
