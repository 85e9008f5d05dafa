using System;
using HarmonyLib;
using ProjectM.UI;
using ShopUI.Client.Net;
using ShopUI.Shared;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Patches;

/// <summary>
/// Chat lines carrying [[SHOPUI]] never reach the screen: they are removed
/// and handed to the bridge client instead.
/// </summary>
[HarmonyPatch]
internal static class ClientChatPatch
{
    private static int _frames;
    private static int _received;
    private static int _samples;

    /// <summary>
    /// Runs first among prefixes and before OnUpdate, so marker lines are destroyed before the
    /// game's chat system handles them.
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
            if (world == null || !world.IsCreated)
            {
                return;
            }

            em = world.EntityManager;
        }
        catch (Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] chat patch world failed: {ex.Message}");
            return;
        }

        EntityQuery query = __instance._ReceiveChatMessagesQuery;
        // Temp array, disposed in the finally block.
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < entities.Length; i++)
            {
                Entity entity = entities[i];
                if (!entity.Has<ProjectM.Network.ChatMessageServerEvent>())
                {
                    continue;
                }

                var evt = entity.Read<ProjectM.Network.ChatMessageServerEvent>();
                string text = evt.MessageText.Value;
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                int idx = text.IndexOf("[[SHOPUI]]", StringComparison.Ordinal);
                if (idx < 0)
                {
                    // At most three non-marker lines are sampled, only with verbose diagnostics
                    // on, each cut to 80 characters.
                    if (_samples < 3 && Plugin.VerboseDiagnostics)
                    {
                        _samples++;
                        string sample = text.Length > 80 ? text.Substring(0, 80) : text;
                        Plugin.LogInstance.LogInfo($"[ShopUI] chat sample ({(int)evt.MessageType}): {sample}");
                    }

                    continue;
                }

                _received++;
                // The body starts at the marker, and any text before it is dropped.
                string body = text.Substring(idx);

                try
                {
                    // Kept in its own try so the message is still handed on when destroying the
                    // entity fails.
                    em.DestroyEntity(entity);
                }
                catch (Exception ex)
                {
                    Plugin.LogInstance.LogError($"[ShopUI] chat entity destroy failed: {ex.Message}");
                }

                try
                {
                    BridgeClient.OnMessage(body);
                }
                catch (Exception ex)
                {
                    Plugin.LogInstance.LogError($"[ShopUI] client bridge handler failed: {ex}");
                }
            }
        }
        finally
        {
            entities.Dispose();

            // Heartbeat every 1200 calls. _frames also counts calls that returned early for a
            // missing world.
            if (_frames % 1200 == 0)
            {
                Plugin.LogInstance.LogInfo($"[ShopUI] chat patch alive: frames={_frames}, shopui={_received}");
            }
        }
    }
}
