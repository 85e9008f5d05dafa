// Stand-in for Unity.Collections: native containers backed by managed ones (Dispose only drops
// them), and the fixed-size UTF-8 string the game's chat events carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] _items;

        /// <summary>
        /// Wraps the given array without copying it, so writes through the indexer change the
        /// caller's array too; Unity's constructor copies the array into native memory.
        /// </summary>
        public NativeArray(T[] items, Allocator allocator) => _items = items;

        public bool IsCreated => _items != null;
        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose() => _items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A list the game keeps per frame; copies of the struct share the same storage.
    public struct NativeList<T> : IEnumerable<T> where T : struct
    {
        private readonly List<T> _items;

        public NativeList(Allocator allocator) => _items = new List<T>();

        public bool IsCreated => _items != null;
        public int Length => _items.Count;
        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeParallelHashMap<TKey, TValue> where TKey : struct where TValue : struct
    {
        private readonly Dictionary<TKey, TValue> _map;

        public NativeParallelHashMap(int capacity, Allocator allocator) => _map = new Dictionary<TKey, TValue>(capacity);

        public bool IsCreated => _map != null;
        public int Count() => _map.Count;

        public TValue this[TKey key]
        {
            get => _map[key];
            set => _map[key] = value;
        }

        public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value);

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            var keys = new TKey[_map.Count];
            var values = new TValue[_map.Count];
            int i = 0;
            foreach (var kv in _map)
            {
                keys[i] = kv.Key;
                values[i++] = kv.Value;
            }
            return new NativeKeyValueArrays<TKey, TValue>(new NativeArray<TKey>(keys, allocator), new NativeArray<TValue>(values, allocator));
        }
    }

    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable where TKey : struct where TValue : struct
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;

        public NativeKeyValueArrays(NativeArray<TKey> keys, NativeArray<TValue> values)
        {
            Keys = keys;
            Values = values;
        }

        public int Length => Keys.Length;

        public void Dispose()
        {
            Keys.Dispose();
            Values.Dispose();
        }
    }

    // 512 bytes in all: a length and up to 509 UTF-8 bytes of text (plus a terminating zero),
    // laid out inline so it marshals with the component that holds it.
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FixedString512Bytes
    {
        public const int MaxUtf8Bytes = 509;
        private ushort _length;
        private fixed byte _bytes[510];

        // Text that does not fit is refused, as the game's own type refuses it.
        public FixedString512Bytes(string text)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(text ?? string.Empty);
            if (utf8.Length > MaxUtf8Bytes)
                throw new ArgumentException($"FixedString512Bytes: {utf8.Length} UTF-8 bytes do not fit in {MaxUtf8Bytes}");
            _length = (ushort)utf8.Length;
            for (int i = 0; i < utf8.Length; i++) _bytes[i] = utf8[i];
        }

        public string Value
        {
            get
            {
                fixed (byte* p = _bytes) return Encoding.UTF8.GetString(p, _length);
            }
        }

        public override string ToString() => Value;
    }
}
