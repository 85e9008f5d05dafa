/*
 * Holds the panel's merchant list, selection, last server message and dirty set, and Apply feeds
 * it each payload. State payloads are filtered by revision, then merged into Merchants with
 * IsDirty supplied to mark which entries were edited locally. Revision goes up only when the list
 * actually changed. Upserts wait for ApplyAll, while delete, place, despawn, deleteall and reload
 * are sent right away.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ShopUI.Shared;

namespace ShopUI.Client.Services;

// Single source of truth of the panel state. Edits are applied locally and pushed to the
// server in ONE "apply" packet when the user presses Apply.
public static class ShopUiState
{
    public static List<MerchantDto> Merchants { get; } = new();
    /// <summary>
    /// Ids edited since the last ApplyAll; cleared by ApplyAll and Reset, and one id at a time by
    /// DeleteLocal.
    /// </summary>
    private static readonly HashSet<string> _dirty = new();
    public static event System.Action<Payload> Changed;
    public static string SelectedId { get; set; }
    public static string LastMessage { get; private set; }
    /// <summary>
    /// Counts distinct merchant lists received and is not the server's revision number; an
    /// identical repeated state leaves it unchanged.
    /// </summary>
    public static int Revision { get; private set; }
    /// <summary>
    /// Highest server revision accepted so far; zero means none yet.
    /// </summary>
    private static int _lastResponseRevision;
    /// <summary>
    /// Serialized form of the last merchant list received, compared with each new state to decide
    /// whether Revision moves.
    /// </summary>
    private static string _lastStateJson;

    public static MerchantDto Selected =>
        string.IsNullOrEmpty(SelectedId) ? null : Merchants.FirstOrDefault(m => m.Id == SelectedId);

    // Dirty merchants keep their local edits when server state is merged in.
    public static void MarkDirty(MerchantDto merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id)) return;
        _dirty.Add(merchant.Id);
    }

    public static bool IsDirty(string id) => !string.IsNullOrEmpty(id) && _dirty.Contains(id);

    public static void ClearDirty() => _dirty.Clear();

    public static string ServerVersion { get; private set; }

    /// <summary>
    /// False until a payload carrying a server version has arrived.
    /// </summary>
    public static bool VersionMismatch =>
        !string.IsNullOrEmpty(ServerVersion) && ServerVersion != Plugin.Version;

    public static void Apply(Payload payload)
    {
        if (payload == null) return;

        if (!string.IsNullOrEmpty(payload.ServerVersion))
        {
            ServerVersion = payload.ServerVersion;
            if (ServerVersion != Plugin.Version)
                Plugin.LogInstance.LogWarning($"[ShopUI] server version {ServerVersion} differs from client {Plugin.Version} " +
                    "- client and server parts must be the same version");
        }

        if (payload.Type == "state")
        {
            // Drop responses older than what we already applied (out-of-order arrival)
            if (payload.Revision > 0)
            {
                // Equal revisions pass; after 5, a late 4 is dropped and another 5 is applied,
                // while revision 0 skips the check and leaves the stored value as it is.
                if (payload.Revision < _lastResponseRevision) return;
                _lastResponseRevision = payload.Revision;
            }
            var json = JsonSerializer.Serialize(payload.Merchants ?? new List<MerchantDto>(), Protocol.Json);
            // Because the serialized lists are compared, an identical state leaves Revision
            // unchanged, though the merge below still runs.
            if (json != _lastStateJson) { _lastStateJson = json; Revision++; }
            StateMerge.Merge(Merchants, payload.Merchants, IsDirty);
            // Restores a selection after the first state arrives or after the selected merchant
            // has left the list.
            if (Selected == null && Merchants.Count > 0) SelectedId = Merchants[0].Id;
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

        // Raised for every non-null payload, including unrecognized types; a handler exception is
        // logged here instead of propagating.
        try { Changed?.Invoke(payload); }
        catch (System.Exception ex) { Plugin.LogInstance.LogError($"[ShopUI] state handler failed: {ex}"); }
    }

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

    public static void UpsertLocal(MerchantDto merchant)
    {
        if (merchant == null) return;
        var existing = Merchants.FirstOrDefault(m => m.Id == merchant.Id);
        // Matches by Id and replaces the stored object instead of copying fields into it, then
        // marks it dirty.
        if (existing == null) Merchants.Add(merchant);
        else Merchants[Merchants.IndexOf(existing)] = merchant;
        MarkDirty(merchant);
        Changed?.Invoke(new Payload { Type = "local" });
    }

    public static void DeleteLocal(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        Merchants.RemoveAll(m => m.Id == id);
        _dirty.Remove(id);
        // Selection moves to the first remaining merchant, or to null when the list is now empty.
        if (SelectedId == id) SelectedId = Merchants.Count > 0 ? Merchants[0].Id : null;
        Net.BridgeClient.Send(new Payload { Type = "delete", MerchantId = id });
        Changed?.Invoke(new Payload { Type = "local" });
    }

    public static void Place(MerchantDto merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id)) return;
        Net.BridgeClient.Send(new Payload { Type = "place", MerchantId = merchant.Id, Merchant = merchant });
    }

    public static void Despawn(MerchantDto merchant)
    {
        if (merchant == null || string.IsNullOrEmpty(merchant.Id)) return;
        Net.BridgeClient.Send(new Payload { Type = "despawn", MerchantId = merchant.Id });
    }

    public static void ApplyAll()
    {
        // Send the whole list
        Net.BridgeClient.Send(new Payload { Type = "apply", Merchants = Merchants });
        // Dirty marks are dropped once the list is sent, so IsDirty is false for every merchant at
        // the next merge.
        ClearDirty();
    }

    public static void RemoveAllFromWorld()
    {
        Net.BridgeClient.Send(new Payload { Type = "deleteall" });
    }

    public static void Reload()
    {
        Net.BridgeClient.Send(new Payload { Type = "reload" });
    }

}
