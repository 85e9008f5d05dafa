/*
 * Runs ahead of the client chat system each update, picks out incoming chat messages that contain
 * the [[SHOPUI]] marker, destroys their entities, and passes the text from the marker onward to
 * BridgeClient.OnMessage. Other messages stay in place; when verbose diagnostics are on, the first
 * three are logged as short previews. Frame and bridge-message counters feed a periodic heartbeat
 * log.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using ShopUI.Shared;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Patches;

// Receives the ShopUI client bridge messages over chat and removes them before they are shown.
[HarmonyPatch]
internal static class ClientChatPatch
{
    private static int _frames;
    private static int _received;
    private static int _samples;

    /// <summary>
    /// First priority means this runs before OnUpdate and before other prefixes, so marked entities
    /// are gone before they are read.
    /// </summary>
    [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ClientChatSystem __instance)
    {
        _frames++;
        EntityManager em;
        try
        {
            var world = __instance.World;
            // When the world is gone, or reading it throws, nothing is touched this frame.
            if (world == null || !world.IsCreated) return;
            em = world.EntityManager;
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] chat patch world failed: {ex.Message}");
            return;
        }

        var entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
        try
        {
            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                if (!entity.Has<ChatMessageServerEvent>()) continue;
                var chatMessage = entity.Read<ChatMessageServerEvent>();
                var text = chatMessage.MessageText.Value;
                if (string.IsNullOrEmpty(text)) continue;

                var marker = text.IndexOf(Protocol.Marker, System.StringComparison.Ordinal);
                if (marker < 0)
                {
                    if (_samples < 3 && Plugin.VerboseDiagnostics)
                    {
                        _samples++;
                        var preview = text.Length > 80 ? text.Substring(0, 80) : text;
                        Plugin.LogInstance.LogInfo($"[ShopUI] chat sample ({(int)chatMessage.MessageType}): {preview}");
                    }
                    continue;
                }

                _received++;
                // Text before the marker, such as a sender prefix, is dropped:
                // "abc[[SHOPUI]]{...}" becomes "[[SHOPUI]]{...}".
                var payload = text.Substring(marker);
                // Destroyed before handling, so the message stays hidden even if the handler
                // throws; each failure is logged and the loop goes on.
                try { em.DestroyEntity(entity); }
                catch (System.Exception ex) { Plugin.LogInstance.LogError($"[ShopUI] chat entity destroy failed: {ex.Message}"); }

                try { Net.BridgeClient.OnMessage(payload); }
                catch (System.Exception ex) { Plugin.LogInstance.LogError($"[ShopUI] client bridge handler failed: {ex}"); }
            }
        }
        finally
        {
            // With 1200 frames between reports, the heartbeat appears about every 20 seconds at 60
            // frames per second.
            entities.Dispose();
            if (_frames % 1200 == 0)
                Plugin.LogInstance.LogInfo($"[ShopUI] chat patch alive: frames={_frames}, shopui={_received}");
        }
    }
}
