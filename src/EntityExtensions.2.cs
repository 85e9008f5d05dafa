using ProjectM.Network;
using Il2CppInterop.Runtime;
using System;
using System.Runtime.InteropServices;
using Unity.Entities;

namespace ShopUI.Client;

/// <summary>
/// Entity component helpers for the client world.
/// These extensions write and read ECS data directly through the current world's EntityManager.
/// </summary>
internal static class EntityExtensions
{
    private static EntityManager EntityManager => Core.EntityManager;

    /// <summary>Writes an unmanaged ECS component to an entity. The component must be registered on the client.</summary>
    public static unsafe void Write<T>(this Entity entity, T componentData) where T : struct
    {
        // The struct goes through unmanaged memory into a byte buffer, which is pinned and copied
        // raw. Marshal.SizeOf<T> must equal the ECS component size.
        TypeIndex typeIndex = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite).TypeIndex;
        int size = Marshal.SizeOf<T>();
        byte[] bytes = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(componentData, ptr, true);
        Marshal.Copy(ptr, bytes, 0, size);
        Marshal.FreeHGlobal(ptr);
        fixed (byte* p = bytes)
            EntityManager.SetComponentDataRaw(entity, typeIndex, p, size);
    }

    /// <summary>Reads an ECS component value from an entity. The component must be registered in the client world.</summary>
    public static unsafe T Read<T>(this Entity entity) where T : struct
    {
        TypeIndex typeIndex = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite).TypeIndex;
        // The component is copied out of a read-only pointer, so changing the returned value does
        // not touch the entity.
        return Marshal.PtrToStructure<T>(new IntPtr(EntityManager.GetComponentDataRawRO(entity, typeIndex)));
    }

    /// <summary>
    /// Also false when no world is bound, so callers can test this before Read or Write.
    /// </summary>
    public static bool Exists(this Entity entity) => entity != Entity.Null && Core.Client != null && Core.Client.IsCreated && EntityManager.Exists(entity);
    public static bool Has<T>(this Entity entity) where T : struct => Exists(entity) && EntityManager.HasComponent<T>(entity);

    public static NetworkId GetNetworkId(this Entity entity)
    {
        // Gives NetworkId.Empty when the component is absent. The entity's existence is not
        // checked here.
        return EntityManager.HasComponent<NetworkId>(entity) ? EntityManager.GetComponentData<NetworkId>(entity) : NetworkId.Empty;
    }
}
