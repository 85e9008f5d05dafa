/*
 * Logs what the game's input system is doing. ListActions logs every action in the loaded input
 * asset with its keyboard keys, and does so only once. ListMenuActions logs the actions whose
 * names look menu-related, every time it is called. Tick logs the system's performed-actions list
 * and then empties it. The two List methods find and cache the InputActionSystem, and Tick uses
 * only that cache. Performed buttons are shown by the name of the matching public static
 * ButtonInputAction field when there is one.
 */
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using ProjectM;
using UnityEngine.InputSystem;

namespace ShopUI.Client.Patches;

internal static class InputActionObserver
{
    private static InputActionSystem _system;
    /// <summary>
    /// Set only after a complete listing, so a call made before the system or asset is ready is
    /// tried again on the next call.
    /// </summary>
    private static bool _listed;

    public static void Tick()
    {
        try
        {
            // Tick never looks up the system itself. It does nothing until ListActions or
            // ListMenuActions has found it, or found it again once its world is gone.
            if (_system == null || _system.World?.IsCreated != true) return;

            if (_system._PerformedInputActions != null && _system._PerformedInputActions.Count > 0)
            {
                var names = new StringBuilder();
                foreach (var action in _system._PerformedInputActions)
                {
                    if (names.Length > 0) names.Append(", ");
                    names.Append(Describe(action));
                }
                Plugin.LogInstance.LogInfo($"[ShopUI] observer: performed actions: {names}");
                // Clearing after logging keeps an action from being reported again on later ticks.
                _system._PerformedInputActions.Clear();
            }
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] observer failed: {ex.Message}");
        }
    }

    public static void ListActions()
    {
        if (_listed) return;

        try
        {
            if (_system == null || _system.World?.IsCreated != true)
            {
                _system = FindSystem();
                if (_system == null) return;
            }

            var asset = _system._LoadedInputActions;
            if (asset == null)
            {
                Plugin.LogInstance.LogInfo("[ShopUI] observer: input action asset not loaded");
                return;
            }

            var names = new System.Collections.Generic.List<string>();
            foreach (var map in asset.actionMaps)
                foreach (var action in map.m_Actions)
                {
                    // Null actions and unnamed actions are skipped rather than listed with an
                    // empty name.
                    var name = action?.name;
                    if (!string.IsNullOrEmpty(name))
                        names.Add(name + " [" + string.Join(",", Keys(action)) + "]");
                }
            Plugin.LogInstance.LogInfo($"[ShopUI] observer: {names.Count} game input actions: {string.Join("; ", names)}");
            _listed = true;
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] observer list failed: {ex.Message}");
        }
    }

    public static void ListMenuActions()
    {
        try
        {
            if (_system == null || _system.World?.IsCreated != true)
            {
                _system = FindSystem();
                if (_system == null) return;
            }

            var asset = _system._LoadedInputActions;
            if (asset == null) return;

            var names = new System.Collections.Generic.List<string>();
            foreach (var map in asset.actionMaps)
                foreach (var action in map.m_Actions)
                {
                    var name = action?.name;
                    // Filters on the substring test below, which is separate from
                    // GameInputSuppressor's exact-name list.
                    if (!string.IsNullOrEmpty(name) && IsMenuAction(name))
                        names.Add(name + " [" + string.Join(",", Keys(action)) + "]");
                }
            Plugin.LogInstance.LogInfo($"[ShopUI] observer: {names.Count} menu-opening actions: {string.Join("; ", names)}");
        }
        catch (System.Exception ex)
        {
            Plugin.LogInstance.LogError($"[ShopUI] observer menu list failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Matches any listed substring case-insensitively, so "MapZoom" matches "Map" and
    /// "CancelRevive" matches "Cancel". It catches more names than the suppressor's exact list.
    /// Callers check for null or empty first, because IndexOf is called on name directly.
    /// </summary>
    private static bool IsMenuAction(string name)
    {
        var terms = new[]
        {
            "Menu", "Map", "Character", "Spell", "VBlood", "Clan", "Build", "Emote",
            "Power", "Journal", "Quest", "Options", "Setting", "Back", "Cancel", "Chat"
        };
        foreach (var term in terms)
            if (name.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    /// <summary>
    /// Same keyboard-path extraction as in GameInputSuppressor: "&lt;Keyboard&gt;/m" becomes "/m",
    /// and any exception returns the keys gathered so far.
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
    /// Reflects over the public static fields of ButtonInputAction whose type is ButtonInputAction
    /// and returns the name of the first whose value equals action. If nothing matches, or every
    /// read throws, it returns action.ToString().
    /// </summary>
    private static string Describe(ButtonInputAction action)
    {
        var fields = typeof(ButtonInputAction).GetFields(BindingFlags.Public | BindingFlags.Static);
        foreach (var field in fields)
        {
            if (field.FieldType != typeof(ButtonInputAction)) continue;
            try
            {
                var value = (ButtonInputAction)field.GetValue(null);
                if (value.Equals(action)) return field.Name;
            }
            catch { }
        }
        return action.ToString();
    }

    /// <summary>
    /// Tries Core's client world first, then the first created world in World.All that has the
    /// system; returns null if none has it or the lookup throws.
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
