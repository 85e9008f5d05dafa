/*
 * Keeps key presses queued this frame from reaching the game by emptying the InputActionSystem's
 * pressed and down buffers each time Flush is called. Flush gets the system from
 * FindInputActionSystem, which tries Core's client world first and then every live world. It
 * caches the result until that world is destroyed. Failures and lookup misses are counted, so the
 * log shows them only now and then instead of every call.
 */
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using UnityEngine.InputSystem;
using Unity.Collections;
using Unity.Entities;

namespace ShopUI.Client.Patches;

internal static class GameInputState
{
    private static InputActionSystem _actions;
    /// <summary>
    /// Counters that thin out logging: only the first failure is logged, and a lookup miss is
    /// logged only on every 300th miss (300, 600, and so on).
    /// </summary>
    private static int _flushFailures, _lookupMisses;
    private static bool _printed;

    /// <summary>
    /// Clears the game's pressed and down input buffers so key presses queued this frame never
    /// reach the game. The system is cached once found and looked up again when its world is gone,
    /// and lookup is retried on each call until found.
    /// </summary>
    public static void Flush()
    {
        try
        {
            if (_actions == null || _actions.World?.IsCreated != true)
            {
                // Before Core is initialized no lookup is tried and the miss counter is left
                // alone, so early calls add nothing to the throttle count.
                if (!Core.Initialized)
                    return;

                _actions = FindInputActionSystem();
                if (_actions == null)
                {
                    _lookupMisses++;
                    if (_lookupMisses % 300 == 0)
                        Plugin.LogInstance.LogInfo("[ShopUI] input flush: InputActionSystem not found in client world");
                    return;
                }

                Plugin.LogInstance.LogInfo("[ShopUI] game input flush armed");
            }

            var pressed = _actions._InputsPressed;
            var down = _actions._InputsDown;
            // The buffer sizes are logged once for the whole process, on the first flush that
            // reaches this point; nothing resets the flag.
            if (!_printed)
            {
                _printed = true;
                Plugin.LogInstance.LogInfo($"[ShopUI] input flush sample: pressed={pressed.Length}, down={down.Length}");
            }

            // Each buffer is cleared only when its native container is allocated, so an
            // unallocated one is skipped rather than touched.
            if (pressed.IsCreated) pressed.Clear();
            if (down.IsCreated) down.Clear();
        }
        catch (System.Exception ex)
        {
            _flushFailures++;
            if (_flushFailures == 1)
                Plugin.LogInstance.LogError($"[ShopUI] game input flush failed: {ex}");
        }
    }

    private static InputActionSystem FindInputActionSystem()
    {
        try
        {
            if (Core.Client != null && Core.Client.IsCreated)
            {
                var action = Core.Client.GetExistingSystemManaged<InputActionSystem>();
                if (action != null) return action;
            }

            foreach (var world in World.All)
            {
                if (world == null || !world.IsCreated) continue;
                var action = world.GetExistingSystemManaged<InputActionSystem>();
                if (action != null) return action;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogWarning($"[ShopUI] input action system lookup failed: {ex.Message}");
        }

        return null;
    }
}
