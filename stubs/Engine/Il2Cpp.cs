// Stand-in for the IL2CPP interop types (Il2CppSystem mirror of the BCL, Il2CppType): thin wrappers over plain .NET types.
namespace Il2CppSystem
{
    /// <summary>The IL2CPP mirror of System.Type; equal when they wrap the same managed type.</summary>
    public class Type
    {
        public Type(System.Type systemType) { SystemType = systemType; }

        public System.Type SystemType { get; }

        public override bool Equals(object other) => other is Type t && t.SystemType == SystemType;
        public override int GetHashCode() => SystemType?.GetHashCode() ?? 0;
        public override string ToString() => SystemType?.ToString();
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>The IL2CPP enumerator a coroutine is handed as; every MoveNext is one coroutine step.</summary>
    public interface IEnumerator
    {
        bool MoveNext();
        object Current { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The IL2CPP List&lt;T&gt;, backed by a managed list.</summary>
    public class List<T>
    {
        private readonly global::System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public global::System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}
