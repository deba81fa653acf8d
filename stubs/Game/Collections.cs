// Stand-in for the Unity.Collections package: native containers backed by managed arrays and dictionaries.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2, Persistent = 4 }

    public struct NativeArray<T> : IDisposable
    {
        internal T[] Items;
        internal NativeArray(T[] items, int length) { Items = items; Length = length; }
        public int Length { get; }
        public T this[int index]
        {
            get { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); return Items[index]; }
            set { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); Items[index] = value; }
        }
        public void Dispose() => Items = null;
    }

    public struct NativeList<T> : IDisposable
    {
        private sealed class Buffer { public T[] Items = new T[4]; public int Length; }
        private Buffer _buffer;
        /// <summary>
        /// The allocator is ignored, and the items live in managed arrays that the garbage
        /// collector reclaims. Unity's list takes unmanaged memory from that allocator, and only
        /// Dispose frees it.
        /// </summary>
        public NativeList(Allocator allocator) { _buffer = new Buffer(); }
        public int Length => _buffer?.Length ?? 0;
        public T this[int index]
        {
            get { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); return _buffer.Items[index]; }
            set { if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException(); _buffer.Items[index] = value; }
        }
        public void Add(T value)
        {
            if (_buffer.Length == _buffer.Items.Length) Array.Resize(ref _buffer.Items, _buffer.Length * 2);
            _buffer.Items[_buffer.Length++] = value;
        }
        /// <summary>A view over the list's current items (shares the storage, like the native one).</summary>
        public NativeArray<T> AsArray() => new NativeArray<T>(_buffer.Items, _buffer.Length);
        public void Dispose() => _buffer = null;
    }

    public struct NativeParallelHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        private Dictionary<TKey, TValue> _map;
        public NativeParallelHashMap(int capacity, Allocator allocator) { _map = new Dictionary<TKey, TValue>(capacity); }
        public bool IsCreated => _map != null;
        public TValue this[TKey key] { get => _map[key]; set => _map[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);
        /// <summary>
        /// The allocator is ignored here too. The keys come back as a managed copy.
        /// </summary>
        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            var keys = new TKey[_map.Count];
            _map.Keys.CopyTo(keys, 0);
            return new NativeArray<TKey>(keys, keys.Length);
        }
        public void Dispose() => _map = null;
    }
}
