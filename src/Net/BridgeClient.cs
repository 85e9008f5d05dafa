/*
 * Carries payloads between the panel and the server half over the game's chat. Send splits a
 * payload into marker-prefixed chat parts and queues them; Pump sends the queue as chat message
 * events from the local user once Core holds the world, the user and the character. OnMessage
 * joins incoming parts back into one payload, hands a "role" answer to AdminAuth and every
 * payload to ShopUiState. Reset drops the queue and any half-joined message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ProjectM.Network;
using ShopUI.Client.Patches;
using ShopUI.Client.Services;
using ShopUI.Shared;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Net;

internal static class BridgeClient
{
    private static readonly Queue<string> _outgoing = new();
    private static readonly Protocol.Joiner _incoming = new();

    public static void Send(Payload payload)
    {
        if (payload == null) return;
        foreach (var part in Protocol.Split(payload))
            _outgoing.Enqueue(part);
    }

    public static void SendOpen() => Send(new Payload { Type = "open" });

    public static void Pump()
    {
        if (_outgoing.Count == 0 || !Core.Initialized) return;
        Entity user = Core.LocalUser;
        Entity character = Core.LocalCharacter;
        if (user == Entity.Null || character == Entity.Null) return;

        while (_outgoing.Count > 0)
        {
            // Taken off the queue first, so a part that fails to send is dropped rather than
            // retried every frame.
            string part = _outgoing.Dequeue();
            try
            {
                Entity message = Core.EntityManager.CreateEntity(
                    ComponentType.ReadWrite<FromCharacter>(), ComponentType.ReadWrite<ChatMessageEvent>());
                message.Write(new FromCharacter { User = user, Character = character });
                message.Write(new ChatMessageEvent
                {
                    MessageText = new FixedString512Bytes(part),
                    MessageType = ChatMessageType.Local,
                    ReceiverEntity = user.GetNetworkId(),
                });
            }
            catch (Exception ex)
            {
                Plugin.LogInstance.LogError($"[ShopUI] bridge send failed: {ex.Message}");
            }
        }
    }

    public static void OnMessage(string text)
    {
        string json = _incoming.Add(text);
        if (json == null) return;

        var payload = JsonSerializer.Deserialize<Payload>(json, Protocol.Json);
        if (payload == null) return;
        if (payload.Type == "role" && payload.AdminGranted.HasValue)
            AdminAuth.SetAdmin(payload.AdminGranted.Value);
        ShopUiState.Apply(payload);
    }

    public static void Reset()
    {
        _outgoing.Clear();
        _incoming.Clear();
    }
}
