// Stand-in for the game client around the plug-in: the screen's event system and camera, one
// client world with the systems the plug-in names, the local user and character, the prefab
// collection the caller fills, and the frame loop. A frame advances time and input, updates the
// world's systems in order, then carries the client's outgoing chat events to the server half
// stand-in and its answers back as chat lines the client receives next frame. It also offers the
// player's actions (keys, clicks, drags, wheel, typing) as the example and the tests use them.
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StandIn;

public static class Game
{
    public const float FrameTime = 1f / 60f;

    private static readonly List<(int Guid, string Name, bool Trader)> _prefabs = new();
    private static Entity _character;

    public static World World { get; private set; }
    public static ShopServer Server { get; private set; } = new();
    public static string UserName { get; set; } = "Player";

    // The screen as the game starts it: an event system and the main camera, and no client world
    // yet.
    public static void Start()
    {
        if (World != null) Leave();
        Engine.Reset();
        _prefabs.Clear();
        Server = new ShopServer();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 10f, -10f);
    }

    public static void Join()
    {
        if (World != null) Leave();
        World = new World("Client_0");
        World.CreateSystemManaged<InputActionSystem>();
        var gameData = World.CreateSystemManaged<GameDataManager>();
        World.CreateSystemManaged<PrefabCollectionSystem>();
        World.CreateSystemManaged<OpenHUDMenuSystem>();
        World.CreateSystemManaged<HandleOpenVBloodMenuSystem>();
        World.CreateSystemManaged<AbilityInputSystem>();
        World.CreateSystemManaged<ClientChatSystem>();
        World.CreateSystemManaged<ClientBootstrapSystem>();

        var em = World.EntityManager;
        var user = em.CreateEntity();
        em.AddComponentData(user, new User { CharacterName = new FixedString512Bytes(UserName) });
        em.AddComponentData(user, new NetworkId { Index = 1 });
        _character = em.CreateEntity();
        em.AddComponentData(_character, new PlayerCharacter());
        foreach (var prefab in _prefabs) Register(prefab);
        gameData.GameDataInitialized = true;
        Console.WriteLine($"[game] joined the world as {UserName}");
    }

    // Closing the world destroys its systems, as the game does on leaving a server.
    public static void Leave()
    {
        World?.Dispose();
        World = null;
        Console.WriteLine("[game] left the world");
    }

    public static void Frame()
    {
        Engine.BeginFrame(FrameTime);
        if (World != null && World.IsCreated)
        {
            World.Update();
            CarryChat();
        }
        Engine.EndFrame();
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    public static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / FrameTime));

    // ---------------------------------------------------------------- the world's content

    public static void AddPrefab(int guid, string name, bool trader)
    {
        _prefabs.Add((guid, name, trader));
        if (World != null) Register(_prefabs[^1]);
    }

    public static Vector3 CharacterPosition
    {
        get
        {
            var p = World.EntityManager.GetComponentData<PlayerCharacter>(_character);
            return new Vector3(p.X, p.Y, p.Z);
        }
        set => World.EntityManager.SetComponentData(_character, new PlayerCharacter { X = value.x, Y = value.y, Z = value.z });
    }

    // A chat line from the server, as any player would receive it.
    public static void ServerSays(string text)
    {
        var em = World.EntityManager;
        var entity = em.CreateEntity();
        em.AddComponentData(entity, new ChatMessageServerEvent { MessageText = new FixedString512Bytes(text), MessageType = ServerChatMessageType.System });
    }

    private static void Register((int Guid, string Name, bool Trader) prefab)
    {
        var em = World.EntityManager;
        var pcs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
        var entity = em.CreateEntity();
        if (prefab.Trader) em.AddComponentData(entity, new Trader());
        else em.AddComponentData(entity, new ItemData());
        pcs._PrefabGuidToEntityMap[new PrefabGUID(prefab.Guid)] = entity;
        if (!string.IsNullOrEmpty(prefab.Name)) pcs.SpawnableNameToPrefabGuidDictionary[prefab.Name] = new PrefabGUID(prefab.Guid);
    }

    private static void CarryChat()
    {
        var em = World.EntityManager;
        var sent = em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>()).ToEntityArray(Allocator.Temp);
        foreach (var entity in sent)
        {
            string text = em.GetComponentData<ChatMessageEvent>(entity).MessageText.Value;
            var from = em.HasComponent<FromCharacter>(entity) ? em.GetComponentData<FromCharacter>(entity) : default;
            em.DestroyEntity(entity);
            string user = em.Exists(from.User) ? em.GetComponentData<User>(from.User).CharacterName.Value : UserName;
            foreach (string answer in Server.Receive(user, CharacterPosition, text))
                ServerSays(answer);
        }
    }

    // ---------------------------------------------------------------- the player's actions

    public static void Key(string name)
    {
        Engine.SetKey(name, true);
        Frame();
        Engine.SetKey(name, false);
        Frame();
    }

    // Points at the object, then waits long enough for hover to be noticed.
    public static void Hover(GameObject target)
    {
        PointAt(target);
        Frames(6);
    }

    public static void Click(GameObject target)
    {
        PointAt(target);
        Frame();
        Engine.SetMouseButton(true);
        Frame();
        Engine.SetMouseButton(false);
        Frame();
    }

    // Presses on the object and moves the mouse by delta over a few frames, holding the object.
    public static void Drag(GameObject target, Vector2 delta, int steps = 5)
    {
        Vector2 start = PointAt(target);
        Frame();
        Engine.SetMouseButton(true);
        Frame();
        for (int i = 1; i <= steps; i++)
        {
            Engine.MoveMouse(start + delta * ((float)i / steps));
            Frame();
        }
        Engine.SetMouseButton(false);
        Frame();
    }

    public static void Wheel(GameObject target, float delta)
    {
        PointAt(target);
        Engine.Wheel(delta);
        Frame();
    }

    // The pointer goes over the object's centre; returns that screen point.
    private static Vector2 PointAt(GameObject target)
    {
        Engine.PointerTarget = target;
        Vector2 center = Engine.ScreenCenter(target.GetComponent<RectTransform>());
        Engine.MoveMouse(center);
        return center;
    }

    // Clicks into the field, then types one character a frame, pressing its key where the
    // keyboard has one. The edit stays open: Enter or a click elsewhere ends it.
    public static void Type(GameObject field, string text)
    {
        Click(field);
        foreach (char c in text)
        {
            string key = char.IsAsciiLetterOrDigit(c) ? (char.IsDigit(c) ? "digit" + c : char.ToLowerInvariant(c).ToString()) : c == ' ' ? "space" : null;
            if (key != null) Engine.SetKey(key, true);
            Engine.TypeChar(c);
            Frame();
            if (key != null) Engine.SetKey(key, false);
            Frame();
        }
    }
}
