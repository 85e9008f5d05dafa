using ProjectM;
using ProjectM.Physics;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using BepInEx.Unity.IL2CPP.Utils.Collections;

namespace ShopUI.Client;

public static class Core
{
    public static World Client { get; private set; }
    public static EntityManager EntityManager => Client.EntityManager;
    public static bool Initialized { get; private set; }
    public static PrefabCollectionSystem PrefabCollectionSystem { get; private set; }

    private static Entity _localCharacter = Entity.Null;
    private static Entity _localUser = Entity.Null;

    public static Entity LocalCharacter
    {
        get
        {
            // Cached character is dropped once it no longer exists in the current world
            if (_localCharacter != Entity.Null && Client != null && Client.IsCreated && EntityManager.Exists(_localCharacter))
                return _localCharacter;
            _localCharacter = Entity.Null;
            if (Client == null || !Client.IsCreated) return Entity.Null;
            if (!ConsoleShared.TryGetLocalCharacterInCurrentWorld(out _localCharacter, Client))
                return Entity.Null;
            return _localCharacter;
        }
    }

    public static Entity LocalUser
    {
        get
        {
            if (_localUser != Entity.Null && Client != null && Client.IsCreated && EntityManager.Exists(_localUser))
                return _localUser;
            _localUser = Entity.Null;
            if (Client == null || !Client.IsCreated) return Entity.Null;
            if (!ConsoleShared.TryGetLocalUserInCurrentWorld(out _localUser, Client))
                return Entity.Null;
            return _localUser;
        }
    }

    public static void Initialize(World world)
    {
        // Null or destroyed worlds are ignored, and any existing binding stays as it is.
        if (world == null || !world.IsCreated) return;
        // Same world, already initialized
        if (Initialized && Client == world) return;
        // World changed (reconnect): drop everything bound to the old world first
        if (Initialized)
        {
            Plugin.LogInstance.LogInfo("[ShopUI] client world changed - rebinding to the new world");
            // Old-world entities and service state are cleared before Client is replaced, so
            // nothing from the previous world carries over.
            Reset();
        }
        try
        {
            Client = world;
            PrefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            // Initialized is set only after the system lookup succeeds. After an exception, the
            // next call with this world tries again.
            Initialized = true;
            Plugin.LogInstance.LogInfo("[ShopUI] client Core initialized");
        }
        catch (Exception e)
        {
            Plugin.LogInstance.LogError($"[ShopUI] client Core.Initialize failed: {e}");
        }
    }

    /// <summary>Drops everything bound to the current world; called when the server changes or on disconnect.</summary>
    public static void Reset()
    {
        _localCharacter = Entity.Null;
        _localUser = Entity.Null;
        Initialized = false;
        Client = null;
        PrefabCollectionSystem = null;
        // Each reset runs on its own, so one throwing service does not stop the rest from
        // resetting.
        Try(() => Net.BridgeClient.Reset());
        Try(() => Patches.AdminAuth.Reset());
        Try(() => Services.PublicState.Reset());
        Try(() => Services.ShopUiState.Reset());
        Try(() => UI.NamePlates.Clear());
    }

    private static void Try(Action action)
    {
        try { action.Invoke(); }
        catch (Exception e) { Plugin.LogInstance.LogWarning($"[ShopUI] reset failed: {e.Message}"); }
    }

    /// <summary>Runs an IL2CPP coroutine on a persistent MonoBehaviour.</summary>
    public static void StartCoroutine(IEnumerator routine)
    {
        if (routine == null) return;
        if (_runner == null)
        {
            // The host is created once and survives scene loads. WrapToIl2Cpp is needed because
            // the routine is a managed IEnumerator.
            GameObject obj = new("ShopUI.Client.Coroutines");
            UnityEngine.Object.DontDestroyOnLoad(obj);
            _runner = obj.AddComponent<IgnorePhysicsDebugSystem>();
        }
        _runner.StartCoroutine(routine.WrapToIl2Cpp());
    }

    private static IgnorePhysicsDebugSystem _runner;
}
