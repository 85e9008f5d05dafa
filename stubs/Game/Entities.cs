// Stand-in for Unity.Entities: an in-memory entity store. Each component is kept as raw bytes
// (the struct's marshalled form) in pinned memory, so the raw get/set calls the plug-in makes work
// as they do in the game. A world holds an entity manager and its systems and updates them in the
// order they were created.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Unity.Collections;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    public struct TypeIndex : IEquatable<TypeIndex>
    {
        public int Value;

        public bool Equals(TypeIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TypeIndex other && Equals(other);
        public override int GetHashCode() => Value;
    }

    public struct ComponentType
    {
        public enum AccessMode { ReadWrite, ReadOnly, Exclude }

        public TypeIndex TypeIndex;
        public AccessMode AccessModeType;

        public ComponentType(Il2CppSystem.Type type, AccessMode accessModeType = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type.SystemType);
            AccessModeType = accessModeType;
        }

        public static ComponentType ReadWrite<T>() => new(Il2CppType.Of<T>(), AccessMode.ReadWrite);
        public static ComponentType ReadOnly<T>() => new(Il2CppType.Of<T>(), AccessMode.ReadOnly);
    }

    public static class TypeManager
    {
        private static readonly List<Type> _types = new() { null };

        public static TypeIndex GetTypeIndex(Type type)
        {
            int i = _types.IndexOf(type);
            if (i < 0) { _types.Add(type); i = _types.Count - 1; }
            return new TypeIndex { Value = i };
        }

        public static Type GetType(TypeIndex index) => _types[index.Value];
    }

    public unsafe class EntityManager
    {
        private readonly Dictionary<int, (int Version, Dictionary<int, byte[]> Components)> _entities = new();
        private int _nextIndex = 1;
        private int _nextVersion = 1;

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Indexes and versions both come from counters that only rise, so an index is never
            // reused; in Unity a destroyed entity's index is reused with a higher version.
            var entity = new Entity { Index = _nextIndex++, Version = _nextVersion++ };
            var components = new Dictionary<int, byte[]>();
            foreach (var type in types)
                components[type.TypeIndex.Value] = NewStorage(TypeManager.GetType(type.TypeIndex));
            _entities[entity.Index] = (entity.Version, components);
            return entity;
        }

        public bool Exists(Entity entity) =>
            _entities.TryGetValue(entity.Index, out var e) && e.Version == entity.Version;

        public void DestroyEntity(Entity entity)
        {
            if (Exists(entity)) _entities.Remove(entity.Index);
        }

        public bool HasComponent<T>(Entity entity) => Components(entity, false)?.ContainsKey(IndexOf<T>()) == true;

        public void AddComponentData<T>(Entity entity, T data) where T : struct
        {
            Components(entity, true)[IndexOf<T>()] = NewStorage(typeof(T));
            SetComponentData(entity, data);
        }

        public T GetComponentData<T>(Entity entity) where T : struct =>
            Marshal.PtrToStructure<T>((IntPtr)GetComponentDataRawRO(entity, new TypeIndex { Value = IndexOf<T>() }));

        public void SetComponentData<T>(Entity entity, T data) where T : struct
        {
            byte[] storage = Storage(entity, new TypeIndex { Value = IndexOf<T>() });
            Marshal.StructureToPtr(data, Marshal.UnsafeAddrOfPinnedArrayElement(storage, 0), false);
        }

        public void SetComponentDataRaw(Entity entity, TypeIndex typeIndex, void* data, int size)
        {
            byte[] storage = Storage(entity, typeIndex);
            if (size != storage.Length)
                throw new ArgumentException($"component size {size} does not match {storage.Length}");
            new ReadOnlySpan<byte>(data, size).CopyTo(storage);
        }

        public void* GetComponentDataRawRO(Entity entity, TypeIndex typeIndex) =>
            (void*)Marshal.UnsafeAddrOfPinnedArrayElement(Storage(entity, typeIndex), 0);

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(this, types);

        /// <summary>
        /// The access mode is ignored here, so an Exclude type is still required rather than ruled
        /// out as in Unity; results come out sorted by index, not in Unity's chunk order.
        /// </summary>
        internal List<Entity> Matching(ComponentType[] types) =>
            _entities.Where(e => types.All(t => e.Value.Components.ContainsKey(t.TypeIndex.Value)))
                .Select(e => new Entity { Index = e.Key, Version = e.Value.Version })
                .OrderBy(e => e.Index)
                .ToList();

        private static int IndexOf<T>() => TypeManager.GetTypeIndex(typeof(T)).Value;

        // Pinned, so the address handed out by GetComponentDataRawRO stays valid.
        private static byte[] NewStorage(Type type) => GC.AllocateArray<byte>(Marshal.SizeOf(type), pinned: true);

        private Dictionary<int, byte[]> Components(Entity entity, bool required)
        {
            if (Exists(entity)) return _entities[entity.Index].Components;
            if (required) throw new ArgumentException($"{entity} does not exist");
            return null;
        }

        private byte[] Storage(Entity entity, TypeIndex typeIndex)
        {
            if (!Components(entity, true).TryGetValue(typeIndex.Value, out byte[] storage))
                throw new ArgumentException($"{entity} has no {TypeManager.GetType(typeIndex)?.Name}");
            return storage;
        }
    }

    public struct EntityQuery
    {
        private readonly EntityManager _manager;
        private readonly ComponentType[] _types;

        internal EntityQuery(EntityManager manager, ComponentType[] types)
        {
            _manager = manager;
            _types = types;
        }

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(_manager.Matching(_types).ToArray(), allocator);
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;

        public virtual void OnCreate() { }
        public virtual void OnUpdate() { }
        public virtual void OnDestroy() { }
    }

    public abstract class SystemBase : ComponentSystemBase { }

    public class World : IDisposable
    {
        private static readonly List<World> _all = new();
        private readonly List<ComponentSystemBase> _systems = new();

        public World(string name)
        {
            Name = name;
            IsCreated = true;
            _all.Add(this);
        }

        public static IReadOnlyList<World> All => _all;

        public string Name { get; }
        public bool IsCreated { get; private set; }
        public EntityManager EntityManager { get; } = new();

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            system.OnCreate();
            return system;
        }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.OfType<T>().FirstOrDefault();

        public void Update()
        {
            foreach (var system in _systems.ToArray())
                if (system.Enabled && IsCreated) system.OnUpdate();
        }

        // Systems are destroyed while the world still exists, then the world is gone.
        public void Dispose()
        {
            if (!IsCreated) return;
            foreach (var system in _systems) system.OnDestroy();
            _systems.Clear();
            IsCreated = false;
            _all.Remove(this);
        }
    }
}
