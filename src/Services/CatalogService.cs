/*
 * Builds the panel's item and trader lists from the game's prefab collection and resolves display
 * names for them. Build runs its steps in a fixed order: the embedded key table and the
 * GUID-to-asset-name map are filled first, because GetLocalized reads both and the item and trader
 * passes call it. Items are the prefab entities that carry ItemData, and traders are those that
 * carry Trader. Each one becomes an ItemOption whose Display adds the GUID in brackets. The _built
 * and _building flags let EnsureBuilt build once and stop Rebuild from starting a second build
 * while one is running.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Services;

// Item and trader catalog for the panel, built from the prefab collection.
public static class CatalogService
{
    /// <summary>
    /// Manifest resource holding a JSON object that maps prefab GUID strings to localization keys;
    /// LoadKeys reads it.
    /// </summary>
    private const string ResourceName = "ShopUI.Client.Resources.prefab-localization-keys.json";
    /// <summary>
    /// Set only after every build step has finished without throwing, so a failed build leaves it
    /// false and the next EnsureBuilt tries again.
    /// </summary>
    private static bool _built;
    private static bool _building;

    /// <summary>
    /// Null until LoadKeys runs and never null afterwards, even when the resource is missing, so
    /// the table is loaded at most once per process.
    /// </summary>
    private static Dictionary<int, string> _keys;
    private static readonly Dictionary<int, string> _assetNames = new();

    // prefab GUID -> English asset name (what localization keys are derived from); rebuilt alongside the catalog
    private static void BuildAssetNames()
    {
        // Cleared first so a Rebuild does not keep names from an earlier pass; if the system or
        // its dictionary is missing, the map simply stays empty.
        _assetNames.Clear();
        var pcs = Core.PrefabCollectionSystem;
        if (pcs == null) return;
        var map = pcs.SpawnableNameToPrefabGuidDictionary;
        if (map == null) return;
        foreach (var kv in map)
        {
            var guid = kv.Value.GuidHash;
            // GUID 0 is skipped, as in the item and trader passes; when two names share a GUID,
            // the later one in enumeration order wins.
            if (guid != 0) _assetNames[guid] = kv.Key;
        }
    }

    public static List<ItemOption> Items { get; } = [];
    public static List<ItemOption> Traders { get; } = [];

    // Item prefabs are the entries of the entity map that carry item data; their names come from
    // the localization table, falling back to the asset name.
    private static void BuildItems()
    {
        Items.Clear();
        var pcs = Core.PrefabCollectionSystem;
        if (pcs == null) return;
        var map = pcs._PrefabGuidToEntityMap;
        if (!map.IsCreated) return;

        // Keys[i] and Values[i] belong to the same map entry; the temporary arrays are disposed
        // after the loop.
        var kv = map.GetKeyValueArrays(Allocator.Temp);
        for (var i = 0; i < kv.Length; i++)
        {
            var entity = kv.Values[i];
            if (!Core.EntityManager.HasComponent<ItemData>(entity)) continue;
            var guid = kv.Keys[i].GuidHash;
            if (guid == 0) continue;
            // The localized string comes first, then the asset name, then "Item {guid}"; a GUID
            // 123 with neither shows as "Item 123  [123]".
            var name = GetLocalized(guid);
            Items.Add(new ItemOption { Guid = guid, Name = name, Display = $"{name}  [{guid}]" });
        }
        kv.Dispose();
        // Sorted by Name ignoring case, so "apple" and "Apple" sort together ahead of "Banana".
        Items.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
    }

    private static void BuildTraders()
    {
        Traders.Clear();
        var pcs = Core.PrefabCollectionSystem;
        if (pcs == null) return;
        var map = pcs._PrefabGuidToEntityMap;
        if (!map.IsCreated) return;

        var kv = map.GetKeyValueArrays(Allocator.Temp);
        for (var i = 0; i < kv.Length; i++)
        {
            var entity = kv.Values[i];
            var guid = kv.Keys[i].GuidHash;
            if (guid == 0) continue;
            // Traders prefer the raw asset name over the localized string, the reverse of items;
            // GetLocalized is used only when no asset name is known.
            var name = _assetNames.TryGetValue(guid, out var asset) ? asset : null;
            if (!Core.EntityManager.HasComponent<Trader>(entity)) continue;
            if (string.IsNullOrEmpty(name)) name = GetLocalized(guid);
            var display = string.IsNullOrEmpty(name) ? $"Trader {guid}" : name;
            Traders.Add(new ItemOption { Guid = guid, Name = display, Display = $"{display}  [{guid}]" });
        }
        kv.Dispose();
        // Sorted by Display rather than Name, so two traders with equal names are ordered by their
        // bracketed GUID text.
        Traders.Sort((a, b) => string.Compare(a.Display, b.Display, System.StringComparison.OrdinalIgnoreCase));

        // Diagnostic: log the discovered trader prefabs once per build so they can be
        // cross-checked against the actual trader asset names on this server version.
        Plugin.LogInstance.LogInfo($"[ShopUI] trader prefabs: {Traders.Count}");
        // Logs at most the first 40 entries of the sorted list.
        for (var t = 0; t < Traders.Count && t < 40; t++)
            Plugin.LogInstance.LogInfo($"[ShopUI]   trader #{t}: {Traders[t].Display}");
    }

    public static void EnsureBuilt()
    {
        // Returns at once after a successful build or while one is running, so repeated calls cost
        // nothing.
        if (_built || _building) return;
        Build();
    }

    public static void Rebuild()
    {
        // Unlike EnsureBuilt it ignores _built, so all lists are cleared and filled again; it is
        // skipped only while a build is already running.
        if (_building) return;
        Build();
    }

    private static void Build()
    {
        // Blocks re-entry; the finally block resets it even when a step throws.
        _building = true;
        try
        {
            // Must come first, because GetLocalized, which the item and trader passes call, reads
            // _keys and _assetNames.
            LoadKeys();
            BuildAssetNames();
            BuildItems();
            BuildTraders();
            _built = true;
            Plugin.LogInstance.LogInfo($"[ShopUI] catalog: {Items.Count} items, {Traders.Count} traders");
            DumpItems();
        }
        catch (System.Exception ex)
        {
            // Any exception ends the build with the lists possibly half filled and _built still
            // false.
            Plugin.LogInstance.LogError($"[ShopUI] catalog build failed: {ex}");
        }
        finally
        {
            _building = false;
        }
    }

    private static void DumpItems()
    {
        try
        {
            // Writes one tab-separated guid and name line per item to ShopUI/items.txt under the
            // BepInEx config folder and replaces the previous file; an IO failure only logs a
            // warning.
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "ShopUI");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "items.txt");
            var lines = new List<string>(Items.Count);
            foreach (var i in Items)
                lines.Add($"{i.Guid}\t{i.Name}");
            File.WriteAllLines(path, lines);
            Plugin.LogInstance.LogInfo($"[ShopUI] item catalog dumped: {path} ({lines.Count})");
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogWarning($"[ShopUI] item catalog dump failed: {ex.Message}");
        }
    }

    public static ItemOption FindItem(int guid)
    {
        // Linear scan of the sorted list; returns the first match, or null when the GUID is
        // unknown or the catalog has not been built.
        foreach (var i in Items)
            if (i.Guid == guid) return i;
        return null;
    }

    // The item's localization key from the prefab-localization-keys.json table, resolved against
    // the live language strings. Falls back to the asset name itself when no localized string
    // exists for the key.
    public static string GetLocalized(int guid)
    {
        try
        {
            // A missing or empty key, a key with no string, or any exception during parsing or
            // lookup all fall through to the asset name.
            if (_keys != null && _keys.TryGetValue(guid, out var key) && !string.IsNullOrEmpty(key))
            {
                if (Localization.LocalizedStrings.TryGetValue(AssetGuid.FromString(key), out var value)
                    && !string.IsNullOrEmpty(value))
                    return value;
            }
        }
        catch
        {
            // fall through to asset name
        }

        if (_assetNames.TryGetValue(guid, out var asset) && !string.IsNullOrEmpty(asset))
            return asset;

        // Last resort, so the result is never null or empty.
        return $"Item {guid}";
    }

    private static void LoadKeys()
    {
        if (_keys != null) return;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        // A missing resource leaves an empty table, so every name falls back to asset names and
        // LoadKeys does not retry.
        if (stream == null) { Plugin.LogInstance.LogWarning($"[ShopUI] resource not found: {ResourceName}"); _keys = new(); return; }
        var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        _keys = new Dictionary<int, string>(raw?.Count ?? 0);
        if (raw != null)
            foreach (var kv in raw)
                if (int.TryParse(kv.Key, out var guid)) _keys[guid] = kv.Value;
    }
}
