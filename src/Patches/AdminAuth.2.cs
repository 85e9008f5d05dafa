using System;
using ShopUI.Client.Net;
using ShopUI.Shared;

namespace ShopUI.Client.Patches;

internal static class AdminAuth
{
    private static bool _awaitingSync;
    private static bool _awaitingOpen;
    /// <summary>
    /// Null means no result yet, false means denied. Granted is true only after a confirmed grant.
    /// </summary>
    private static bool? _granted;

    public static bool Granted => _granted == true;

    /// <summary>
    /// Ask the server to confirm admin rights, waiting for the result into _granted.
    /// </summary>
    public static void SendAdminAuth()
    {
        _awaitingSync = true;
        BridgeClient.Send(new Payload { Type = "adminauth" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin auth requested");
    }

    /// <summary>
    /// Open the panel only after the server confirms admin; non-admins never see it.
    /// </summary>
    public static void RequestOpen()
    {
        // A cached grant skips the round trip. After a denial or a Reset, every open asks the
        // server again.
        if (Granted)
        {
            BridgeClient.SendOpen();
            return;
        }

        _awaitingOpen = true;
        BridgeClient.Send(new Payload { Type = "adminauth" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin auth requested before opening the panel");
    }

    public static void OnAdminAuthResult(bool granted)
    {
        // Each result overwrites the last one, and a single result serves both a pending sync and
        // a pending open.
        _granted = granted;

        if (_awaitingSync)
        {
            _awaitingSync = false;
            if (granted)
            {
                BridgeClient.Send(new Payload { Type = "sync" });
                Plugin.LogInstance.LogInfo("[ShopUI] state requested after admin auth");
            }
        }

        if (_awaitingOpen)
        {
            _awaitingOpen = false;
            if (granted)
            {
                BridgeClient.SendOpen();
            }
            else
            {
                Plugin.LogInstance.LogInfo("[ShopUI] open skipped: admin rights denied");
            }
        }
    }

    public static void SendDeauthAdmin()
    {
        BridgeClient.Send(new Payload { Type = "deauthadmin" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin removal requested");
    }

    public static void Reset()
    {
        _awaitingSync = false;
        _awaitingOpen = false;
        // Back to unknown, so the next open asks the server again.
        _granted = null;
    }
}
