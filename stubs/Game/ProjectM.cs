// Stand-in for the game's own types that the plug-in names: its components, the client systems
// it patches or reads, and the console helpers that find the local player. The systems do the
// plain visible thing when they run: the vanilla input systems print what the player triggered,
// and the chat system shows the chat lines left for it, as the chat window would.
using System;
using System.Collections.Generic;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProjectM
{
    // Prefab components: an item, and a merchant that trades.
    public struct ItemData { }
    public struct Trader { }

    public enum ButtonInputAction { None, MapMenu, CharacterMenu, VBloodMenu, Back, Chat, Interact, Jump }

    public enum HUDMenuType { Map, Character }

    public static class ConsoleShared
    {
        public static bool TryGetLocalCharacterInCurrentWorld(out Entity character, World world) =>
            TryGetFirst<PlayerCharacter>(world, out character);

        public static bool TryGetLocalUserInCurrentWorld(out Entity user, World world) =>
            TryGetFirst<User>(world, out user);

        private static bool TryGetFirst<T>(World world, out Entity entity)
        {
            var found = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).ToEntityArray(Allocator.Temp);
            entity = found.Length > 0 ? found[0] : Entity.Null;
            return found.Length > 0;
        }
    }

    public static class CameraManager
    {
        public static Camera GetCamera() => Camera.main;
    }

    // Ready once the game's data has loaded; the plug-in binds to the world from here.
    public class GameDataManager : SystemBase
    {
        public bool GameDataInitialized { get; set; }

        public override void OnUpdate() { }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public Dictionary<string, PrefabGUID> SpawnableNameToPrefabGuidDictionary { get; } = new();
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap = new(64, Allocator.Persistent);
    }

    public class ClientBootstrapSystem : SystemBase
    {
        public override void OnDestroy() => Console.WriteLine("[game] client world closed");
    }

    // Turns this frame's key presses into the game's input actions, through the action asset.
    public class InputActionSystem : SystemBase
    {
        public NativeList<ButtonInputAction> _InputsPressed = new(Allocator.Persistent);
        public NativeList<ButtonInputAction> _InputsDown = new(Allocator.Persistent);
        public Il2CppSystem.Collections.Generic.List<ButtonInputAction> _PerformedInputActions = new();
        public InputActionAsset _LoadedInputActions;

        public override void OnCreate()
        {
            _LoadedInputActions = new InputActionAsset(new InputActionMap("Gameplay",
                new InputAction("MapMenu", "<Keyboard>/m"),
                new InputAction("CharacterMenu", "<Keyboard>/c"),
                new InputAction("VBloodMenu", "<Keyboard>/v"),
                new InputAction("Back", "<Keyboard>/escape"),
                new InputAction("Chat", "<Keyboard>/enter"),
                new InputAction("Interact", "<Keyboard>/f"),
                new InputAction("Jump", "<Keyboard>/space")));
            foreach (var map in _LoadedInputActions.actionMaps)
                foreach (var action in map.m_Actions) action.Enable();
        }

        public override void OnUpdate()
        {
            _InputsPressed.Clear();
            _InputsDown.Clear();
            _PerformedInputActions.Clear();
            foreach (var map in _LoadedInputActions.actionMaps)
                foreach (var action in map.m_Actions)
                {
                    if (!action.enabled) continue;
                    var key = Keyboard.current.GetKey(action.bindings[0].effectivePath.Substring("<Keyboard>/".Length));
                    var input = Enum.Parse<ButtonInputAction>(action.name);
                    if (key.isPressed) _InputsDown.Add(input);
                    if (!key.wasPressedThisFrame) continue;
                    _InputsPressed.Add(input);
                    _PerformedInputActions.Add(input);
                    Console.WriteLine($"[game] input action: {action.name}");
                }
        }

        // The game keeps its input system in the client world.
        internal static InputActionSystem Find()
        {
            foreach (var world in World.All)
                if (world.GetExistingSystemManaged<InputActionSystem>() is { } system) return system;
            return null;
        }

        internal bool Pressed(ButtonInputAction input)
        {
            foreach (var pressed in _InputsPressed)
                if (pressed == input) return true;
            return false;
        }
    }

    public class HandleOpenVBloodMenuSystem : SystemBase
    {
        public override void OnUpdate()
        {
            if (InputActionSystem.Find().Pressed(ButtonInputAction.VBloodMenu))
                Console.WriteLine("[game] V Blood menu opened");
        }
    }

    public class AbilityInputSystem : SystemBase
    {
        private static readonly string[] AbilityKeys = { "q", "e", "r", "t" };

        public override void OnUpdate()
        {
            foreach (string key in AbilityKeys)
                if (Keyboard.current.GetKey(key).wasPressedThisFrame)
                    Console.WriteLine($"[game] ability cast: {key.ToUpperInvariant()}");
        }
    }
}

namespace ProjectM.UI
{
    public class OpenHUDMenuSystem : SystemBase
    {
        // Null while no fullscreen HUD menu is open.
        public HUDMenuType? CurrentMenuType { get; set; }

        public override void OnUpdate()
        {
            var input = InputActionSystem.Find();
            if (CurrentMenuType != null && input.Pressed(ButtonInputAction.Back)) Show(null);
            else if (input.Pressed(ButtonInputAction.MapMenu)) Show(HUDMenuType.Map);
            else if (input.Pressed(ButtonInputAction.CharacterMenu)) Show(HUDMenuType.Character);
        }

        public void Show(HUDMenuType? menu)
        {
            Console.WriteLine(menu == null ? $"[game] HUD menu closed: {CurrentMenuType}" : $"[game] HUD menu opened: {menu}");
            CurrentMenuType = menu;
        }
    }

    // Shows the chat lines that reach it, as the chat window would, and consumes them.
    public class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;

        public override void OnCreate() =>
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());

        public override void OnUpdate()
        {
            var entities = _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                Console.WriteLine($"[chat] {EntityManager.GetComponentData<ChatMessageServerEvent>(entity).MessageText.Value}");
                EntityManager.DestroyEntity(entity);
            }
            entities.Dispose();
        }
    }
}

namespace ProjectM.Network
{
    public struct NetworkId : IEquatable<NetworkId>
    {
        public int Index;

        public static NetworkId Empty => default;

        public bool Equals(NetworkId other) => Index == other.Index;
        public override bool Equals(object obj) => obj is NetworkId other && Equals(other);
        public override int GetHashCode() => Index;
    }

    // A connected player.
    public struct User
    {
        public FixedString512Bytes CharacterName;
    }

    public struct FromCharacter
    {
        public Entity User;
        public Entity Character;
    }

    public enum ChatMessageType { Global, Team, Local, Whisper, System }

    public enum ServerChatMessageType { Global, Team, Local, Whisper, System, WhisperFrom, WhisperTo }

    // Sent by a client.
    public struct ChatMessageEvent
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }

    // Received from the server.
    public struct ChatMessageServerEvent
    {
        public FixedString512Bytes MessageText;
        public ServerChatMessageType MessageType;
    }
}

namespace ProjectM.Physics
{
    // A game MonoBehaviour; the plug-in hosts its coroutines on one.
    public class IgnorePhysicsDebugSystem : MonoBehaviour { }
}

namespace ProjectM.Shared
{
    // Marks the local player's character entity, and where it stands.
    public struct PlayerCharacter
    {
        public float X, Y, Z;
    }
}
