using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Services;

/// <summary>
/// Static catalog of item and trader prefabs. Each build clears and refills Items and Traders in
/// place, so code holding these list references sees the new contents.
/// </summary>
public static class CatalogService
{
    private const string ResourceName = "ShopUI.Client.Resources.prefab-localization-keys.json";

    public static List<ItemOption> Items { get; } = new();
    public static List<ItemOption> Traders { get; } = new();

    /// <summary>
    /// Builds the catalog once, unless it is already built or being built.
    /// </summary>
    public static void EnsureBuilt()
    {
        // _building blocks re-entry while a build runs. A failed build leaves _built false, so the
        // next call tries again.
        if (_built || _building)
        {
            return;
        }

        Build();
    }

    /// <summary>
    /// Asset GUID to prefab name, taken from the prefab collection's spawnable names.
    /// </summary>
    private static readonly Dictionary<int, string> _assetNames = new();

    /// <summary>
    /// Rebuilds even when already built. Localization keys are still read only on the first build,
    /// because LoadKeys returns once _keys is set.
    /// </summary>
    public static void Rebuild()
    {
        if (_building)
        {
            return;
        }

        Build();
    }

    private static void BuildAssetNames()
    {
        // Cleared first, so a missing prefab collection leaves the map empty rather than stale.
        _assetNames.Clear();

        PrefabCollectionSystem? pc = Core.PrefabCollectionSystem;
        if (pc == null)
        {
            return;
        }

        var dict = pc.SpawnableNameToPrefabGuidDictionary;
        if (dict == null)
        {
            return;
        }

        foreach (var kv in dict)
        {
            // Hash 0 is skipped. If two spawnable names share a hash, the last one seen wins.
            if (kv.Value.GuidHash != 0)
            {
                _assetNames[kv.Value.GuidHash] = kv.Key;
            }
        }
    }

    private static void BuildItems()
    {
        Items.Clear();

        PrefabCollectionSystem? pc = Core.PrefabCollectionSystem;
        if (pc == null)
        {
            return;
        }

        NativeParallelHashMap<PrefabGUID, Entity> map = pc._PrefabGuidToEntityMap;
        if (!map.IsCreated)
        {
            return;
        }

        // Temp allocation, disposed right after the loop.
        NativeKeyValueArrays<PrefabGUID, Entity> kv = map.GetKeyValueArrays(Allocator.Temp);
        for (int i = 0; i < kv.Length; i++)
        {
            var entity = kv.Values[i];
            if (!Core.EntityManager.HasComponent<ItemData>(entity))
            {
                continue;
            }

            int guid = kv.Keys[i].GuidHash;
            if (guid == 0)
            {
                continue;
            }

            string name = GetLocalized(guid);
            // Guid 123 named "Sword" gives Display "Sword  [123]", with two spaces before the
            // bracket.
            Items.Add(new ItemOption { Guid = guid, Name = name, Display = name + "  [" + guid + "]" });
        }
        kv.Dispose();

        // Items are sorted by Name, while traders are sorted by Display.
        Items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    }

    private static void BuildTraders()
    {
        Traders.Clear();

        PrefabCollectionSystem? pc = Core.PrefabCollectionSystem;
        if (pc == null)
        {
            return;
        }

        NativeParallelHashMap<PrefabGUID, Entity> map = pc._PrefabGuidToEntityMap;
        if (!map.IsCreated)
        {
            return;
        }

        NativeKeyValueArrays<PrefabGUID, Entity> kv = map.GetKeyValueArrays(Allocator.Temp);
        for (int i = 0; i < kv.Length; i++)
        {
            Entity entity = kv.Values[i];
            PrefabGUID key = kv.Keys[i];
            int guid = key.GuidHash;
            if (guid == 0)
            {
                continue;
            }

            // Traders take the raw asset name first and fall back to the localized name only when
            // there is none.
            string? name = _assetNames.TryGetValue(guid, out string? assetName) ? assetName : null;
            bool isTrader = Core.EntityManager.HasComponent<Trader>(entity);
            if (!isTrader)
            {
                continue;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = GetLocalized(guid);
            }

            string label = string.IsNullOrEmpty(name) ? "Trader " + guid : name;
            Traders.Add(new ItemOption { Guid = guid, Name = label, Display = label + "  [" + guid + "]" });
        }
        kv.Dispose();

        // Sorting by Display puts traders with equal names in order of their guid text.
        Traders.Sort((a, b) => string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase));
        Plugin.LogInstance.LogInfo($"[ShopUI] trader prefabs: {Traders.Count}");
        // Only the first 40 traders are logged, to keep the log short.
        for (int i = 0; i < Traders.Count && i < 40; i++)
        {
            Plugin.LogInstance.LogInfo($"[ShopUI]   trader #{i}: {Traders[i].Display}");
        }
    }

    /// <summary>
    /// Linear scan that returns null when no item has this guid.
    /// </summary>
    public static ItemOption? FindItem(int guid)
    {
        return Items.FirstOrDefault(i => i.Guid == guid);
    }

    /// <summary>
    /// Name through the game's own localization, looked up with the prefab's
    /// localization key. Anything missing falls back to the asset name, then
    /// to a generic label.
    /// </summary>
    public static string GetLocalized(int guid)
    {
        // Any exception in the key or localization lookup is swallowed, and the method falls
        // through to the asset name.
        try
        {
            string? keyGuid;
            if (_keys != null && _keys.TryGetValue(guid, out keyGuid) && !string.IsNullOrEmpty(keyGuid))
            {
                string? localized = null;
                if (Localization.LocalizedStrings.TryGetValue(AssetGuid.FromString(keyGuid), out localized) && !string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
        }
        catch
        {
        }

        string? name;
        if (_assetNames.TryGetValue(guid, out name) && !string.IsNullOrEmpty(name))
        {
            return name;
        }

        // Traders get this label too, e.g. "Item 123" when guid 123 has neither a localized name
        // nor an asset name.
        return "Item " + guid;
    }

    private static bool _built;
    private static bool _building;
    private static void Build()
    {
        _building = true;
        try
        {
            // Keys and asset names must be loaded before items and traders, because GetLocalized
            // and trader naming read them.
            LoadKeys();
            BuildAssetNames();
            BuildItems();
            BuildTraders();
            // Set only when every step finishes. An exception can leave the lists partly filled
            // with _built still false.
            _built = true;
            Plugin.LogInstance.LogInfo($"[ShopUI] catalog: {Items.Count} items, {Traders.Count} traders");
            // Any failure in the dump is only logged as a warning and never undoes the finished
            // build.
            DumpItems();
        }
        catch (Exception ex)
        {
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
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "ShopUI");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "items.txt");
            var lines = new List<string>(Items.Count);
            foreach (var it in Items)
            {
                // One tab-separated line per item, e.g. "123<TAB>Sword".
                lines.Add(it.Guid + "\t" + it.Name);
            }
            File.WriteAllLines(file, lines);
            Plugin.LogInstance.LogInfo($"[ShopUI] item catalog dumped: {file} ({lines.Count})");
        }
        catch (Exception ex)
        {
            Plugin.LogInstance.LogWarning($"[ShopUI] item catalog dump failed: {ex.Message}");
        }
    }

    private static Dictionary<int, string>? _keys;
    private static void LoadKeys()
    {
        // Keys are loaded once per process, and Rebuild does not read them again.
        if (_keys != null)
        {
            return;
        }

        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream == null)
        {
            Plugin.LogInstance.LogWarning("[ShopUI] resource not found: " + ResourceName);
            // An empty map stops later builds from retrying, and every lookup then falls back to
            // asset names.
            _keys = new Dictionary<int, string>();
            return;
        }

        // Embedded map of PrefabGUID hash to localization key guid.
        var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        _keys = new Dictionary<int, string>(raw?.Count ?? 0);
        if (raw != null)
        {
            foreach (var kv in raw)
            {
                // Keys that are not integers are skipped.
                if (int.TryParse(kv.Key, out int id))
                {
                    _keys[id] = kv.Value;
                }
            }
        }
    }
}
