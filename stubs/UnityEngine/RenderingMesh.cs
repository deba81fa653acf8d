// Stand-in for the Unity engine's meshes, compute shaders and GPU buffers: real mesh data, buffers that keep their data, recorded dispatches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }
    [Flags] public enum ComputeBufferType { Default = 0, Structured = 16 }

    /// <summary>
    /// Vertices, uv and one index list per sub-mesh (relative to its base vertex), laid out one after another in a
    /// single index buffer. After UploadMeshData(true) the data stays on the "device" but reads give nothing.
    /// </summary>
    public sealed class Mesh : Object
    {
        sealed class SubMesh { public int[] Indices = Array.Empty<int>(); public MeshTopology Topology; public int BaseVertex; }

        List<Vector3> _vertices = new List<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        List<SubMesh> _subMeshes = new List<SubMesh>();

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Count;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new SubMesh());
            }
        }

        bool CanRead()
        {
            if (!isReadable) Debug.LogError($"Not allowed to access data on mesh '{name}' (isReadable is false).");
            return isReadable;
        }

        public Vector3[] vertices { get => CanRead() ? _vertices.ToArray() : Array.Empty<Vector3>(); set => _vertices = new List<Vector3>(value); }
        public Vector2[] uv { get => CanRead() ? (Vector2[])_uv.Clone() : Array.Empty<Vector2>(); set => _uv = (Vector2[])value.Clone(); }

        /// <summary>Reading gives the triangles of every sub-mesh; setting makes a single sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => CanRead() ? Enumerable.Range(0, subMeshCount).Where(i => GetTopology(i) == MeshTopology.Triangles).SelectMany(GetIndices).ToArray() : Array.Empty<int>();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); if (CanRead()) vertices.AddRange(_vertices); }
        public void SetVertices(List<Vector3> inVertices) => _vertices = new List<Vector3>(inVertices);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshCount) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i + baseVertex >= _vertices.Count))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            _subMeshes[submesh] = new SubMesh { Indices = (int[])triangles.Clone(), Topology = MeshTopology.Triangles, BaseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        SubMesh Sub(int submesh) => submesh >= 0 && submesh < subMeshCount ? _subMeshes[submesh] : throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
        public MeshTopology GetTopology(int submesh) => Sub(submesh).Topology;
        public int[] GetIndices(int submesh) { SubMesh s = Sub(submesh); return CanRead() ? s.Indices.Select(i => i + s.BaseVertex).ToArray() : Array.Empty<int>(); }
        public uint GetIndexStart(int submesh) { Sub(submesh); return (uint)_subMeshes.Take(submesh).Sum(s => s.Indices.Length); }
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).Indices.Length;
        public uint GetBaseVertex(int submesh) => (uint)Sub(submesh).BaseVertex;

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        protected override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy._vertices = new List<Vector3>(_vertices);
            copy._subMeshes = _subMeshes.Select(s => new SubMesh { Indices = s.Indices, Topology = s.Topology, BaseVertex = s.BaseVertex }).ToList();
            return copy;
        }
    }

    /// <summary>Kernels by name; every Set* and Dispatch is recorded in Commands for hosts to read.</summary>
    public sealed class ComputeShader : Object
    {
        readonly string[] _kernels;

        /// <summary>Hosts make the game's compute shaders with it.</summary>
        public ComputeShader(string name, params string[] kernels) { this.name = name; _kernels = kernels; }
        public List<RenderCommand> Commands { get; private set; } = new List<RenderCommand>();

        public int FindKernel(string name)
        {
            int i = Array.IndexOf(_kernels, name);
            return i >= 0 ? i : throw new ArgumentException($"Kernel '{name}' not found.");
        }

        void Add(string command, int kernelIndex, params object[] args)
        {
            if (kernelIndex < -1 || kernelIndex >= _kernels.Length) throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range");
            Commands.Add(new RenderCommand(command, args));
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => Add(nameof(SetBuffer), kernelIndex, kernelIndex, nameID, buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => Add(nameof(SetBuffer), kernelIndex, kernelIndex, nameID, buffer);
        public void SetVector(int nameID, Vector4 val) => Add(nameof(SetVector), -1, nameID, val);
        public void SetInt(int nameID, int val) => Add(nameof(SetInt), -1, nameID, val);
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Add(nameof(Dispatch), kernelIndex, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);

        protected override Object CloneObject()
        {
            var copy = (ComputeShader)base.CloneObject();
            copy.Commands = new List<RenderCommand>();
            return copy;
        }
    }

    /// <summary>The data a buffer keeps: an array of the element type first given to SetData, count elements long.</summary>
    internal static class BufferData
    {
        internal static void Set(ref Array store, int count, Array data, int managedStart, int bufferStart, int n)
        {
            Type element = data.GetType().GetElementType();
            // When the element type differs from the stored one, the whole store becomes a new
            // default-filled array and data from earlier calls is lost, unlike Unity, where
            // SetData writes only the given range of the buffer's memory.
            if (store == null || store.GetType().GetElementType() != element) store = Array.CreateInstance(element, count);
            Array.Copy(data, managedStart, store, bufferStart, n);
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        Array _data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        /// <summary>
        /// The type argument is dropped, unlike Unity, which creates the buffer of that kind, such
        /// as structured.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be greater than 0.");
            this.count = count; this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) =>
            BufferData.Set(ref _data, this.count, data, managedBufferStartIndex, computeBufferStartIndex, count);
        public void Release() { _data = null; }
        public void Dispose() => Release();
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { CopySource = 4, CopyDestination = 8, IndirectArguments = 256 }

        Array _data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer count and stride must be greater than 0.");
            this.target = target; this.count = count; this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) =>
            BufferData.Set(ref _data, this.count, data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void Release() { _data = null; }
        public void Dispose() => Release();
        internal void CopyFrom(GraphicsBuffer source) => _data = (Array)source._data?.Clone();
    }
}
