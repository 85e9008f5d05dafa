/*
 * BepInEx entry point for the client. Load binds the config entries and applies the saved colour
 * scheme. It then patches each type in this assembly marked with [HarmonyPatch], checks that the
 * client and shared assemblies carry the same version, initializes ShopUIWindow, and logs which
 * patches sit on the chat system's update. The static accessors read and write config through
 * Instance and return their defaults until Load has bound the entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ProjectM.UI;
using ShopUI.Client.UI;
using System;
using System.Linq;

namespace ShopUI.Client;

[BepInPlugin( "fenvavan.shopui.client", "ShopUI.Client", "0.1.12" )]
[BepInProcess( "VRising.exe" )]
public class Plugin : BasePlugin
{
    internal static Plugin Instance;

    // Version of the loaded build, taken from our own assembly.
    public static string Version
    {
        get
        {
            try
            {
                // Only major.minor.build is reported, the same fields CheckHalvesMatch compares; a
                // missing version or any reflection failure gives a question mark.
                var v = typeof( Plugin ).Assembly.GetName().Version;
                return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "?"; }
        }
    }

    /// <summary>
    /// Throws if used before Load has set Instance.
    /// </summary>
    public static ManualLogSource LogInstance => Instance.Log;

    // Interface colour scheme, kept in the [UIOptions] section of the config.
    private ConfigEntry<string> _colorScheme;
    // Floating HUD button position. Persisted across sessions.
    private ConfigEntry<float> _hudButtonX;
    private ConfigEntry<float> _hudButtonY;

    // Gates verbose diagnostics in the BepInEx log.
    public static bool VerboseDiagnostics { get; private set; }

    /// <summary>Open the panel with the hotkey even if another mod keeps a fullscreen menu open.</summary>
    public static bool IgnoreVanillaMenuState { get; private set; }

    internal static string KeyTogglePanel { get; private set; } = "x";
    internal static string KeyAdminAuth { get; private set; } = "numpad5";
    internal static string KeyAdminRemove { get; private set; } = "numpad9";

    internal static Harmony Harmony;

    // HUD button position: config value, falling back to the default position.
    internal static float HudButtonX => Instance?._hudButtonX?.Value ?? 104f;
    internal static float HudButtonY => Instance?._hudButtonY?.Value ?? 100f;
    // Persists the HUD button position to the cfg.
    internal static void SaveHudButtonPosition( float x, float y )
    {
        // Does nothing until Load has bound both entries.
        if( Instance?._hudButtonX == null || Instance?._hudButtonY == null )
            return;
        Instance._hudButtonX.Value = x;
        Instance._hudButtonY.Value = y;
    }

    internal static string ColorScheme
    {
        // Returns violet when the plugin or entry is not bound yet. The setter only stores the id
        // and does not call Theme.SelectById.
        get => Instance?._colorScheme?.Value ?? "violet";
        set
        {
            if( Instance?._colorScheme != null )
                Instance._colorScheme.Value = value;
        }
    }

    public override void Load()
    {
        Instance = this;

        Harmony = new Harmony( "fenvavan.shopui.client" );

        _colorScheme = Config.Bind( "UIOptions", "ColorScheme", "violet",
            "Interface colour scheme: violet, ice, acid, ember, graphite, darkred or vanilla." );
        Theme.SelectById( _colorScheme.Value );

        _hudButtonX = Config.Bind( "UIOptions", "HudButtonX", 104f,
            "X position of the floating ShopUI button (from the bottom-left corner)." );
        _hudButtonY = Config.Bind( "UIOptions", "HudButtonY", 100f,
            "Y position of the floating ShopUI button (from the bottom-left corner)." );

        // Read once at load, so changing this cfg value takes effect only after the next load.
        VerboseDiagnostics = Config.Bind( "Diagnostics", "Verbose", false,
            "Verbose diagnostics in BepInEx log (input counters, key traces, chat samples)." ).Value;
        IgnoreVanillaMenuState = Config.Bind( "UIOptions", "IgnoreVanillaMenuState", false,
            "Open the panel with the hotkey even if another mod keeps a fullscreen menu open." ).Value;
        KeyTogglePanel = Config.Bind( "Keybinds", "TogglePanel", "x",
            "Key that opens the ShopUI panel (x, f5, numpad5, digit5...)." ).Value;
        KeyAdminAuth = Config.Bind( "Keybinds", "AdminAuth", "numpad5",
            "Key that requests admin rights, like the console command adminauth." ).Value;
        KeyAdminRemove = Config.Bind( "Keybinds", "AdminRemove", "numpad9",
            "Key that removes admin rights." ).Value;

        // Patch only types that actually declare [HarmonyPatch].
        foreach( var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes() )
        {
            // Each type is patched on its own, so a failing patch class is logged and the
            // remaining types are still patched.
            if( type == null || type == typeof( Plugin ) )
                continue;

            // Passing false for inherit means only attributes declared directly on the type count.
            if( !type.GetCustomAttributes( typeof( HarmonyPatch ), false ).Any() )
                continue;

            try { Harmony.PatchAll( type ); }
            catch( Exception ex ) { Log.LogError( $"[ShopUI] patch {type.Name} failed: {ex.Message}" ); }
        }

        // The client and shared DLLs must come from the same build.
        CheckHalvesMatch();

        ShopUIWindow.Initialize();

        LogPatchOwners();
        Log.LogInfo( "ShopUI.Client loaded" );
    }

    public override bool Unload()
    {
        // Removes only the patches registered under this plugin's Harmony id.
        Harmony?.UnpatchSelf();
        return true;
    }

    // Logs the owners of the Harmony patches on the chat system's OnUpdate.
    static void LogPatchOwners()
    {
        try
        {
            // A null result means nothing patches ClientChatSystem.OnUpdate. Otherwise each prefix
            // and postfix is logged with its owner id and priority, which shows how other mods are
            // ordered around chat handling.
            var info = Harmony.GetPatchInfo(
                AccessTools.Method( typeof( ClientChatSystem ), "OnUpdate" ) );
            if( info == null )
                return;
            foreach( var p in info.Prefixes )
                Instance.Log.LogInfo( $"[ShopUI] chat prefix: owner='{p.owner}', priority={p.priority}" );
            foreach( var p in info.Postfixes )
                Instance.Log.LogInfo( $"[ShopUI] chat postfix: owner='{p.owner}', priority={p.priority}" );
        }
        catch( Exception ex )
        {
            Instance.Log.LogWarning( $"[ShopUI] patch owner dump failed: {ex.Message}" );
        }
    }

    // Compares the client and shared assembly versions (major.minor.build).
    static void CheckHalvesMatch()
    {
        try
        {
            // Payload is referenced only to locate the shared assembly. Revision is ignored, so
            // two builds that differ only in revision count as a match. On a mismatch an error
            // naming both DLLs and their versions is logged, and loading continues.
            var client = typeof( Plugin ).Assembly.GetName().Version;
            var shared = typeof( ShopUI.Shared.Payload ).Assembly.GetName().Version;
            if( client == null || shared == null )
                return;

            if( client.Major == shared.Major && client.Minor == shared.Minor && client.Build == shared.Build )
            {
                LogInstance.LogInfo( $"[ShopUI] halves match: {client.Major}.{client.Minor}.{client.Build}" );
                return;
            }

            LogInstance.LogError(
                $"[ShopUI] ВЕРСИИ НЕ СОВПАДАЮТ: ShopUI.Client.dll {client.Major}.{client.Minor}.{client.Build}, " +
                $"ShopUI.Shared.dll {shared.Major}.{shared.Minor}.{shared.Build}. " +
                $"Перезапишите ОБЕ DLL (ShopUI.Client.dll и ShopUI.Shared.dll)." );
        }
        catch( Exception ex )
        {
            LogInstance.LogWarning( $"[ShopUI] version check failed: {ex.Message}" );
        }
    }
}
