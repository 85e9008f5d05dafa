/*
 * Disables the game's own menu, map, chat and cancel actions while blocking is on, and turns them
 * back on afterwards. SetBlocked(true) stores the flag and disables every enabled action whose
 * name is in MenuActions. Tick repeats that on each call, so any listed action found enabled again
 * is disabled again, and a system not found earlier is picked up later. SetBlocked(false)
 * re-enables only the actions this class disabled, which are tracked in _disabled, and then
 * empties that list. The InputActionSystem is cached and looked up again once its world is gone.
 */
using System.Text;
using UnityEngine.InputSystem;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using UnityEngine.InputSystem.Utilities;

namespace ShopUI.Client.Patches;

internal static class GameInputSuppressor
{
    /// <summary>
    /// Compared case-insensitively against whole action names, so "MAPMENU" matches MapMenu but a
    /// name like "MapMenuAlt" does not.
    /// </summary>
    private static readonly string[] MenuActions =
    {
        "MapMenu","MapPan","MapPanX","MapPanY","MapZoom","MapMarker","MapCenterPlayer","MapToggleLegend",
        "CharacterMenu","BuildMenu","ClanMenu","SpellBookMenu","VBloodMenu","VampirePowersMenu",
        "EmotesMenu","ToggleEmoteWheel","ActionWheel","ToggleQuickSlotWheel",
        "SelectProgression","AbilityDetails","JournalClaim","TrackRecipe","TrackItem","AdvancedTooltip",
        "Back","Cancel","CancelRevive","Chat","CycleChat","HUD_Modifier"
    };

    private static InputActionSystem _system;
    /// <summary>
    /// Actions this class turned off; Restore re-enables only these. The Contains check keeps each
    /// action listed once even though Apply runs every tick.
    /// </summary>
    private static readonly System.Collections.Generic.List<InputAction> _disabled = new();
    /// <summary>
    /// _reported limits the disabled-actions log line to once per blocking period; Restore resets
    /// it so the next period logs again.
    /// </summary>
    private static bool _blocked, _reported;

    public static void SetBlocked(bool blocked)
    {
        _blocked = blocked;
        if (!blocked) { Restore(); return; }
        Apply();
    }

    public static void Tick()
    {
        if (!_blocked) return;
        Apply();
    }

    private static void Apply()
    {
        try
        {
            if (_system == null || _system.World?.IsCreated != true)
            {
                _system = FindSystem();
                // A system whose world is gone is looked up again. With no system yet this does
                // nothing; the next tick tries again.
                if (_system == null) return;
            }

            var asset = _system._LoadedInputActions;
            if (asset == null) return;

            foreach (var map in asset.actionMaps)
                foreach (var action in map.m_Actions)
                {
                    // Actions that are already disabled are skipped. An action the game turned off
                    // before blocking began is never recorded, so Restore never turns it on.
                    if (action == null || !IsMenuAction(action.name) || !action.enabled) continue;
                    action.Disable();
                    if (!_disabled.Contains(action)) _disabled.Add(action);
                }

            if (!_reported && _disabled.Count > 0)
            {
                _reported = true;
                var names = new StringBuilder();
                foreach (var action in _disabled)
                {
                    if (names.Length > 0) names.Append("; ");
                    names.Append(action.name).Append(" [").Append(string.Join(",", Keys(action))).Append("]");
                }
                Plugin.LogInstance.LogInfo($"[ShopUI] disabled {_disabled.Count} game menu actions: {names}");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] game input suppression failed: {ex.Message}");
        }
    }

    private static void Restore()
    {
        // Each Enable is guarded on its own, so one action that throws does not stop the rest from
        // being restored.
        for (var i = 0; i < _disabled.Count; i++)
        {
            var action = _disabled[i];
            if (action != null)
            {
                try { action.Enable(); }
                catch { }
            }
        }

        // SetBlocked(false) also works when blocking was never on; with an empty list it logs
        // nothing and only resets state.
        if (_disabled.Count > 0)
            Plugin.LogInstance.LogInfo($"[ShopUI] restored {_disabled.Count} game menu actions");
        _disabled.Clear();
        _reported = false;
    }

    private static bool IsMenuAction(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var action in MenuActions)
            if (string.Equals(name, action, System.StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Collects keyboard bindings with the prefix stripped; for example, a path
    /// "&lt;Keyboard&gt;/m" gives "/m". Other devices are dropped, and an exception returns
    /// whatever keys were found before it.
    /// </summary>
    private static System.Collections.Generic.List<string> Keys(InputAction action)
    {
        var keys = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var binding in action.bindings)
            {
                var path = binding.effectivePath;
                if (!string.IsNullOrEmpty(path) && path.StartsWith("<Keyboard>", System.StringComparison.Ordinal))
                    keys.Add(path.Substring("<Keyboard>".Length));
            }
        }
        catch { }
        return keys;
    }

    /// <summary>
    /// The lookup order is Core's client world, then the first created world in World.All that has
    /// the system; the result is null if none has it or the lookup throws.
    /// </summary>
    private static InputActionSystem FindSystem()
    {
        try
        {
            if (Core.Client != null && Core.Client.IsCreated)
            {
                var action = Core.Client.GetExistingSystemManaged<InputActionSystem>();
                if (action != null) return action;
            }

            foreach (var world in Unity.Entities.World.All)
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
