using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ShopUI.Client.Net;
using ShopUI.Shared;

namespace ShopUI.Client.Services;

/// <summary>
/// Client-side copy of the merchant list that the panel edits and pushes
/// back to the server.
/// </summary>
public static class ShopUiState
{
    private static readonly HashSet<string> _dirty = new();
    /// <summary>
    /// Highest nonzero revision seen on a state payload. State payloads carrying an older revision
    /// are ignored.
    /// </summary>
    private static int _lastResponseRevision;
    private static string? _lastStateJson;

    public static List<MerchantDto> Merchants { get; } = new();
    public static string? SelectedId { get; set; }
    public static string? LastMessage { get; private set; }
    public static event Action<Payload>? Changed;
    public static int Revision { get; private set; }

    public static MerchantDto? Selected =>
        string.IsNullOrEmpty(SelectedId)
            ? null
            : Merchants.FirstOrDefault(m => m.Id == SelectedId);

    /// <summary>
    /// Marks a merchant as edited locally but not yet pushed to the server.
    /// </summary>
    public static void MarkDirty(MerchantDto? merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id))
        {
            return;
        }

        _dirty.Add(merchant.Id);
    }

    public static bool IsDirty(string? id)
    {
        return !string.IsNullOrEmpty(id) && _dirty.Contains(id);
    }

    public static void ClearDirty()
    {
        _dirty.Clear();
    }

    /// <summary>Version string of the last server payload carrying one.</summary>
    public static string? ServerVersion { get; private set; }

    /// <summary>False until the server has reported its version.</summary>
    public static bool VersionMismatch =>
        !string.IsNullOrEmpty(ServerVersion) && ServerVersion != Plugin.Version;

    public static void Apply(Payload payload)
    {
        if (payload == null)
        {
            return;
        }

        // Updated only when a non-empty version differs from the stored one, so the warning is
        // logged once per change.
        if (!string.IsNullOrEmpty(payload.ServerVersion) && payload.ServerVersion != ServerVersion)
        {
            ServerVersion = payload.ServerVersion;
            Plugin.LogInstance.LogWarning(
                $"[ShopUI] server version {ServerVersion} differs from client {Plugin.Version} " +
                "- client and server parts must be the same version");
        }

        if (payload.Type == "state")
        {
            // Revision 0 skips the ordering check and leaves _lastResponseRevision unchanged. An
            // equal revision is still accepted.
            if (payload.Revision > 0)
            {
                if (payload.Revision < _lastResponseRevision)
                {
                    return;
                }

                _lastResponseRevision = payload.Revision;
            }

            // Revision counts distinct server lists by comparing serialized JSON. A repeated
            // identical list does not bump it, and a null list counts as empty.
            string incomingState = JsonSerializer.Serialize(
                payload.Merchants ?? new List<MerchantDto>(),
                Protocol.Json);
            if (incomingState != _lastStateJson)
            {
                _lastStateJson = incomingState;
                Revision++;
            }

            // A fresh server list can lag behind a panel save. Merge by id,
            // keeping locally dirty rows authoritative until a save replies.
            StateMerge.Merge(Merchants, payload.Merchants, IsDirty);

            // Keeps a valid selection whenever the list is non-empty.
            if (Selected == null && Merchants.Count > 0)
            {
                SelectedId = Merchants[0].Id;
            }
        }
        else if (payload.Type == "public")
        {
            PublicState.Merge(payload.Merchants);
            Plugin.LogInstance.LogInfo($"[ShopUI] public state: {PublicState.Merchants.Count} merchant(s)");
        }
        else if (payload.Type == "toast" || payload.Type == "denied")
        {
            LastMessage = payload.Message;
            Plugin.LogInstance.LogInfo($"[ShopUI] server: {payload.Message}");
        }

        // A throwing subscriber is logged here instead of propagating to the caller of Apply.
        try
        {
            Changed?.Invoke(payload);
        }
        catch (Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] state handler failed: {ex}");
        }
    }

    /// <summary>
    /// ServerVersion is kept across a reset.
    /// </summary>
    public static void Reset()
    {
        Merchants.Clear();
        _dirty.Clear();
        SelectedId = null;
        LastMessage = null;
        Revision = 0;
        _lastResponseRevision = 0;
        _lastStateJson = null;
    }

    /// <summary>
    /// Replaces a merchant with the same Id in its current position, or appends it. It is marked
    /// dirty until ApplyAll, and the "local" payload type tells listeners the change came from this
    /// client.
    /// </summary>
    public static void UpsertLocal(MerchantDto merchant)
    {
        if (merchant == null)
        {
            return;
        }

        var existing = Merchants.FirstOrDefault(m => m.Id == merchant.Id);
        if (existing == null)
        {
            Merchants.Add(merchant);
        }
        else
        {
            Merchants[Merchants.IndexOf(existing)] = merchant;
        }

        MarkDirty(merchant);
        Changed?.Invoke(new Payload { Type = "local" });
    }

    public static void DeleteLocal(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        Merchants.RemoveAll(m => m.Id == id);
        // Deletes go to the server at once, unlike upserts, which wait for ApplyAll. That is why
        // the row is no longer tracked as dirty.
        _dirty.Remove(id);
        if (SelectedId == id)
        {
            // Selection moves to the first remaining merchant, or to none.
            SelectedId = Merchants.Count > 0 ? Merchants[0].Id : null;
        }

        BridgeClient.Send(new Payload { Type = "delete", MerchantId = id });
        Changed?.Invoke(new Payload { Type = "local" });
    }

    public static void Place(MerchantDto merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id))
        {
            return;
        }

        BridgeClient.Send(new Payload
        {
            Type = "place",
            MerchantId = merchant.Id,
            Merchant = merchant
        });
    }

    public static void Despawn(MerchantDto merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id))
        {
            return;
        }

        BridgeClient.Send(new Payload { Type = "despawn", MerchantId = merchant.Id });
    }

    public static void ApplyAll()
    {
        // Sends the whole list, not only the dirty rows. Dirty marks are cleared as soon as the
        // send is made, without waiting for a reply.
        BridgeClient.Send(new Payload { Type = "apply", Merchants = Merchants });
        ClearDirty();
    }

    public static void RemoveAllFromWorld()
    {
        BridgeClient.Send(new Payload { Type = "deleteall" });
    }

    public static void Reload()
    {
        BridgeClient.Send(new Payload { Type = "reload" });
    }
}
