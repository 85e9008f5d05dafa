/*
 * Decides when to ask the server for this player's admin role and whether the shop panel may open.
 * TickState waits until the client is ready, then sends "role" requests at set offsets after
 * joining. SetAdmin records the answer. While rights are granted, requests repeat every
 * RoleCheckInterval seconds, and Reset returns everything to the state before joining.
 */
using ProjectM;
using ShopUI.Client.Net;
using ShopUI.Shared;
using Unity.Entities;
using UnityEngine;

namespace ShopUI.Client.Patches;

// Client-side view of whether this character has admin rights. Server is authoritative: a tri-state
// (null = unknown, true = granted, false = denied).
internal static class AdminAuth
{
    private static bool? _granted;
    private static bool _awaitingSync;
    private static bool _awaitingOpen;
    public static bool Granted => _granted == true;
    public static bool Denied => _granted == false;

    private static bool _joined;
    private static float _joinedAt;
    private static int _joinChecks;
    private static float _nextRoleCheck;
    // first checks after reaching a world, then a steady cadence (also picks up grant changes)
    private static readonly float[] JoinChecks = { 0f, 2f, 6f, 15f, 30f };
    private const float RoleCheckInterval = 60f;

    public static void SetAdmin(bool isAdmin)
    {
        if (_granted == isAdmin) return;
        _granted = isAdmin;
        // A new grant pushes the next periodic check a full interval out; a denial leaves the
        // schedule unchanged.
        if (isAdmin) _nextRoleCheck = Time.unscaledTime + RoleCheckInterval;
        Plugin.LogInstance.LogInfo($"[ShopUI] admin state: {(isAdmin ? "granted" : "not granted")}");
    }

    // The role request is sent a few times shortly after the client reaches a world; once granted,
    // it is repeated at a steady cadence.
    // Nothing is sent until this client is ready (Core.Initialized + character + user).
    public static void TickState()
    {
        if (!Core.Initialized) return;
        if (Core.LocalCharacter == Entity.Null || Core.LocalUser == Entity.Null) return;
        // Unscaled time keeps the schedule independent of the game's time scale.
        var now = Time.unscaledTime;
        if (!_joined)
        {
            _joined = true;
            _joinedAt = now;
            // Zero means a client already granted before joining is checked at once.
            _nextRoleCheck = 0f;
            Plugin.LogInstance.LogInfo("[ShopUI] admin state requested on world join");
        }

        if (Granted)
        {
            if (now < _nextRoleCheck) return;
            _nextRoleCheck = now + RoleCheckInterval;
            BridgeClient.Send(new Payload { Type = "role" });
            return;
        }

        // When rights are missing or withdrawn, only the unused join offsets remain; once all five
        // are spent, nothing more is sent until Reset.
        if (_joinChecks >= JoinChecks.Length) return;
        if (now - _joinedAt < JoinChecks[_joinChecks]) return;
        _joinChecks++;
        BridgeClient.Send(new Payload { Type = "role" });
    }

    // The panel opens only once admin rights have been granted.
    // Returns true when the panel should open now. While rights are not granted, the server is
    // asked to confirm them, and the open follows in OnAdminAuthResult.
    public static bool RequestOpen()
    {
        if (Granted)
        {
            BridgeClient.SendOpen();
            return true;
        }

        _awaitingOpen = true;
        BridgeClient.Send(new Payload { Type = "adminauth" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin auth requested before opening the panel");
        return false;
    }

    /// <summary>
    /// Ask the server to confirm admin rights, waiting for the result into _granted.
    /// </summary>
    public static void SendAdminAuth()
    {
        _awaitingSync = true;
        BridgeClient.Send(new Payload { Type = "adminauth" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin auth requested");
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
                BridgeClient.SendOpen();
            else
                Plugin.LogInstance.LogInfo("[ShopUI] open skipped: admin rights denied");
        }
    }

    public static void SendDeauthAdmin()
    {
        BridgeClient.Send(new Payload { Type = "deauthadmin" });
        Plugin.LogInstance.LogInfo("[ShopUI] admin removal requested");
    }

    // Drop the cached answer and start over.
    public static void Reset()
    {
        _awaitingSync = false;
        _awaitingOpen = false;
        _granted = null;
        _joined = false;
        _joinedAt = 0f;
        _joinChecks = 0;
        _nextRoleCheck = 0f;
    }
}
