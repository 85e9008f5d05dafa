/*
 * Extension methods that read and write raw component data on entities in the world bound by Core.
 * Their existence checks return false instead of throwing when no world is bound.
 */
using Il2CppInterop.Runtime;
using ProjectM.Network;
using System;
using System.Runtime.InteropServices;
using Unity.Entities;

namespace ShopUI.Client;

internal static class EntityExtensions
{
    private static EntityManager EntityManager => Core.EntityManager;

    /// <summary>
    /// Marshals the struct into unmanaged memory and copies it into a byte array, which is then
    /// pinned and passed to SetComponentDataRaw with the component's type index. Because the size
    /// comes from Marshal.SizeOf, T's marshalled layout must match the component's layout.
    /// </summary>
    public static unsafe void Write<T>( this Entity entity, T componentData )
        where T : struct
    {
        TypeIndex typeIndex = new ComponentType( Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite ).TypeIndex;
        int size = Marshal.SizeOf<T>();

        byte[] raw = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal( size );

        Marshal.StructureToPtr( componentData, ptr, true );
        Marshal.Copy( ptr, raw, 0, size );
        Marshal.FreeHGlobal( ptr );

        fixed( byte* rawPtr = raw )
        {
            EntityManager.SetComponentDataRaw( entity, typeIndex, rawPtr, size );
        }
    }

    /// <summary>
    /// Marshals the component's bytes from the read-only raw pointer into a new T. No existence or
    /// component check is made first.
    /// </summary>
    public static unsafe T Read<T>( this Entity entity )
        where T : struct
    {
        TypeIndex typeIndex = new ComponentType( Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite ).TypeIndex;
        IntPtr ptr = new IntPtr( EntityManager.GetComponentDataRawRO( entity, typeIndex ) );

        return Marshal.PtrToStructure<T>( ptr );
    }

    public static bool Exists( this Entity entity )
    {
        if( entity == Entity.Null || Core.Client == null || !Core.Client.IsCreated )
            return false;

        return EntityManager.Exists( entity );
    }

    public static bool Has<T>( this Entity entity )
        where T : struct
    {
        if( !entity.Exists() )
            return false;

        return EntityManager.HasComponent<T>( entity );
    }

    /// <summary>
    /// Returns NetworkId.Empty when the entity has no NetworkId component.
    /// </summary>
    public static NetworkId GetNetworkId( this Entity entity )
    {
        if( EntityManager.HasComponent<NetworkId>( entity ) )
            return EntityManager.GetComponentData<NetworkId>( entity );

        return NetworkId.Empty;
    }
}
