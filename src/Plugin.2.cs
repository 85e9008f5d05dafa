using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ShopUI.Client.UI;
using ShopUI.Shared;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ShopUI.Client;

[BepInPlugin("fenvavan.shopui.client", "ShopUI.Client", "0.1.8")]
[BepInProcess("VRising.exe")]
public class Plugin : BasePlugin
{
    internal static Plugin Instance;
    internal static HarmonyLib.Harmony Harmony;
    private BepInEx.Configuration.ConfigEntry<string> _colorScheme;

    public static BepInEx.Logging.ManualLogSource LogInstance => Instance.Log;

    /// <summary>Verbose diagnostics in the BepInEx log (input counters, key traces, chat samples).</summary>
    public static bool VerboseDiagnostics { get; private set; }

    /// <summary>Open the panel with the hotkey even if another mod keeps a fullscreen menu open.</summary>
    public static bool IgnoreVanillaMenuState { get; private set; }

    public static string Version
    {
        get
        {
            try
            {
                Version ver = typeof(Plugin).Assembly.GetName().Version;
                return ver == null ? "?" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
            }
            catch { return "?"; }
        }
    }

    internal static string ColorScheme
    {
        // Before Load binds the entry, reads fall back to "violet" and writes are silently
        // dropped.
        get => Instance?._colorScheme?.Value ?? "violet";
        set { if (Instance?._colorScheme != null) Instance._colorScheme.Value = value; }
    }

    internal static string KeyTogglePanel { get; private set; } = "x";
    internal static string KeyAdminAuth { get; private set; } = "numpad5";
    internal static string KeyAdminRemove { get; private set; } = "numpad9";

    public override void Load()
    {
        Instance = this;
        Harmony = new HarmonyLib.Harmony("fenvavan.shopui.client");
        _colorScheme = Config.Bind("UIOptions", "ColorScheme", "violet", "Interface colour scheme: violet, ice, acid, ember, graphite, darkred or vanilla.");
        // The theme is picked from the stored value before any patch or window exists, so the
        // first UI built already uses it.
        Theme.SelectById(_colorScheme.Value);
        VerboseDiagnostics = Config.Bind("Diagnostics", "Verbose", false, "Verbose diagnostics in BepInEx log (input counters, key traces, chat samples).").Value;
        IgnoreVanillaMenuState = Config.Bind("UIOptions", "IgnoreVanillaMenuState", false, "Open the panel with the hotkey even if another mod keeps a fullscreen menu open.").Value;
        KeyTogglePanel = Config.Bind("Keybinds", "TogglePanel", "x", "Key that opens the ShopUI panel (x, f5, numpad5, digit5...).").Value;
        KeyAdminAuth = Config.Bind("Keybinds", "AdminAuth", "numpad5", "Key that requests admin rights, like the console command adminauth.").Value;
        KeyAdminRemove = Config.Bind("Keybinds", "AdminRemove", "numpad9", "Key that removes admin rights.").Value;

        // Each attributed type is patched on its own, so one failing patch is logged and the
        // others still apply. Plugin itself is skipped.
        foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (type == null || type == typeof(Plugin)) continue;
            bool hasPatch = type.GetCustomAttributes(typeof(HarmonyPatch), false).Any();
            if (!hasPatch) continue;
            try { Harmony.PatchAll(type); }
            catch (Exception e) { Log.LogError($"[ShopUI] patch {type.Name} failed: {e.Message}"); }
        }

        // This runs after patching and before the window is set up. A mismatch is only logged and
        // never stops loading.
        CheckHalvesMatch();
        ShopUIWindow.Initialize();
        LogPatchOwners();

        Log.LogInfo("ShopUI.Client loaded");
    }

    public override bool Unload()
    {
        // Removes every patch made under this Harmony id, including those from the per-type loop.
        Harmony?.UnpatchSelf();
        return true;
    }

    private static void LogPatchOwners()
    {
        try
        {
            // Logs every prefix and postfix owner on ClientChatSystem.OnUpdate. It is diagnostic
            // only, and a failure here is a warning, not a load error.
            HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(ProjectM.UI.ClientChatSystem), "OnUpdate"));
            if (patches == null) return;
            foreach (Patch p in patches.Prefixes) Instance.Log.LogInfo($"[ShopUI] chat prefix: owner='{p.owner}', priority={p.priority}");
            foreach (Patch p in patches.Postfixes) Instance.Log.LogInfo($"[ShopUI] chat postfix: owner='{p.owner}', priority={p.priority}");
        }
        catch (Exception e) { Instance.Log.LogWarning($"[ShopUI] patch owner dump failed: {e.Message}"); }
    }

    /// <summary>Client dll and Shared dll are two different files; logs whether
    /// their versions match.</summary>
    private static void CheckHalvesMatch()
    {
        try
        {
            Version v = typeof(Plugin).Assembly.GetName().Version;
            Version s = typeof(Payload).Assembly.GetName().Version;
            if (v == null || s == null) return;
            if (v.Major == s.Major && v.Minor == s.Minor && v.Build == s.Build)
                LogInstance.LogInfo($"[ShopUI] halves match: {v.Major}.{v.Minor}.{v.Build}");
            else
                LogInstance.LogError(
                    $"[ShopUI] ВЕРСИИ НЕ СОВПАДАЮТ: ShopUI.Client.dll {v.Major}.{v.Minor}.{v.Build}, " +
                    $"ShopUI.Shared.dll {s.Major}.{s.Minor}.{s.Build}. " +
                    "Перезапишите ОБЕ DLL (ShopUI.Client.dll и ShopUI.Shared.dll).");
        }
        catch (Exception e) { LogInstance.LogWarning($"[ShopUI] version check failed: {e.Message}"); }
    }
}
