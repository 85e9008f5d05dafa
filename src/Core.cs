/*
 * Binds the client to the game's ECS world and holds the state tied to that binding. Initialize
 * stores the world and its prefab collection system, and when the world changes it first runs
 * Reset, which clears the cached entities and each client service's per-session state.
 * LocalCharacter and LocalUser cache the local player's entities and look them up again whenever
 * the cached entity no longer exists. Coroutines run on one component that is created on first use
 * and attached to a GameObject that survives scene loads.
 */
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using ShopUI.Client;
using ShopUI.Client.Net;
using ShopUI.Client.Patches;
using ShopUI.Client.Services;
using ShopUI.Client.UI;
using System;
using System.Collections;
using Unity.Entities;

namespace ShopUI.Client;

public static class Core
{
    public static World Client { get; private set; }

    /// <summary>
    /// Throws a NullReferenceException if read before Initialize has set Client or after Reset has
    /// cleared it, so callers such as EntityExtensions.Exists check Client first.
    /// </summary>
    public static EntityManager EntityManager => Client.EntityManager;

    public static bool Initialized { get; private set; } = false;

    public static PrefabCollectionSystem PrefabCollectionSystem { get; private set; }

    static Entity _localCharacter = Entity.Null;
    static Entity _localUser = Entity.Null;

    public static Entity LocalCharacter
    {
        get
        {
            // The cached entity is returned only while the world is alive and still contains it;
            // otherwise the cache is cleared and looked up again, so a destroyed entity is never
            // handed out.
            if( _localCharacter != Entity.Null && Client != null && Client.IsCreated && EntityManager.Exists( _localCharacter ) )
                return _localCharacter;

            _localCharacter = Entity.Null;

            if( Client == null || !Client.IsCreated )
                return Entity.Null;

            // A failed lookup returns Entity.Null, and the next read tries the lookup again.
            if( !global::ProjectM.ConsoleShared.TryGetLocalCharacterInCurrentWorld( out _localCharacter, Client ) )
                return Entity.Null;

            return _localCharacter;
        }
    }

    /// <summary>
    /// Follows the same caching and re-lookup rule as LocalCharacter, applied to the local user
    /// entity.
    /// </summary>
    public static Entity LocalUser
    {
        get
        {
            if( _localUser != Entity.Null && Client != null && Client.IsCreated && EntityManager.Exists( _localUser ) )
                return _localUser;

            _localUser = Entity.Null;

            if( Client == null || !Client.IsCreated )
                return Entity.Null;

            if( !global::ProjectM.ConsoleShared.TryGetLocalUserInCurrentWorld( out _localUser, Client ) )
                return Entity.Null;

            return _localUser;
        }
    }

    /// <summary>
    /// A null or destroyed world is ignored, and calling again with the bound world does nothing.
    /// If GetExistingSystemManaged throws, the error is logged and Initialized stays false, but
    /// Client already refers to the new world.
    /// </summary>
    public static void Initialize( World world )
    {
        if( world == null || !world.IsCreated )
            return;

        if( Initialized && Client == world )
            return;

        if( Initialized )
        {
            Plugin.LogInstance.LogInfo( "[ShopUI] client world changed - rebinding to the new world" );
            Reset();
        }

        try
        {
            Client = world;
            PrefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            Initialized = true;

            Plugin.LogInstance.LogInfo( "[ShopUI] client Core initialized" );
        }
        catch( Exception ex )
        {
            Plugin.LogInstance.LogError( $"[ShopUI] client Core.Initialize failed: {ex}" );
        }
    }

    // Drops all state so the next Initialize() binds to the world afresh.
    public static void Reset()
    {
        _localCharacter = Entity.Null;
        _localUser = Entity.Null;
        Initialized = false;
        Client = null;
        PrefabCollectionSystem = null;

        // Per-session state of the client-side services.
        Try( () => BridgeClient.Reset() );
        Try( () => AdminAuth.Reset() );
        Try( () => PublicState.Reset() );
        Try( () => ShopUiState.Reset() );
        Try( () => NamePlates.Clear() );
    }

    /// <summary>
    /// Runs one reset step and logs any exception as a warning, so a failing service does not stop
    /// Reset from clearing the rest.
    /// </summary>
    static void Try( Action action )
    {
        try { action(); }
        catch( Exception ex ) { Plugin.LogInstance.LogWarning( $"[ShopUI] reset failed: {ex.Message}" ); }
    }

    // ------------------------------------------------------------ coroutines

    // Coroutines run on a game MonoBehaviour added to a persistent GameObject.
    static ProjectM.Physics.IgnorePhysicsDebugSystem _runner;
    /// <summary>
    /// A null routine is ignored. The managed IEnumerator is wrapped with WrapToIl2Cpp before being
    /// passed to the component's StartCoroutine, and DontDestroyOnLoad keeps the runner alive
    /// across scene changes.
    /// </summary>
    public static void StartCoroutine( IEnumerator routine )
    {
        if( routine == null )
            return;

        if( _runner == null )
        {
            var go = new UnityEngine.GameObject( "ShopUI.Client.Coroutines" );
            UnityEngine.Object.DontDestroyOnLoad( go );
            _runner = go.AddComponent<ProjectM.Physics.IgnorePhysicsDebugSystem>();
        }

        _runner.StartCoroutine( routine.WrapToIl2Cpp() );
    }
}
