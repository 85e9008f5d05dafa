using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using ShopUI.Client;
using ShopUI.Client.UI;
using TMPro;
using Unity.Entities;
using UnityEngine;

namespace ShopUI.Client.Patches
{
    // Suppresses vanilla single-press command systems while a UI input surface
    // owns the keyboard, by detouring their own OnUpdate methods with a prefix
    // that skips the original.
    //
    // Discovery: the fixed systems below plus any type in the ClientChatSystem
    // assembly whose name (without generic arity suffix) is listed in
    // MenuSystemNames.
    [HarmonyPatch]
    internal static class InputSuppressionPatch
    {
        /// <summary>
        /// Unscaled-time deadline for the grace window; it starts at zero, so nothing is suppressed
        /// until SuppressFor is called.
        /// </summary>
        static float _suppressUntil;

        // keeps suppression active for a short grace window after a keypress
        // that belongs to a UI surface
        public static void SuppressFor(float seconds)
        {
            // Unscaled time keeps the window the same length when the game pauses or changes time
            // scale.
            var until = UnityEngine.Time.unscaledTime + seconds;
            // A call can only extend the deadline. For example, if the deadline is 10.5 and
            // SuppressFor(0.2) is called at 10.0, the result would be 10.2, so 10.5 is kept.
            if (until > _suppressUntil) _suppressUntil = until;
        }

        public static bool IsTyping
        {
            get
            {
                if (UiHelpers.AnyInputFocused) return true;
                if (UnityEngine.Time.unscaledTime < _suppressUntil) return true;
                // while our UI owns the mouse/keyboard, block vanilla single-press
                // commands even if a frame transition briefly drops focus
                if (ShopUIWindow.IsOpen || ItemPicker.IsOpen) return true;
                // Any exception while inspecting focus counts as not typing, so vanilla input is
                // never left blocked by an error.
                try
                {
                    var es = UnityEngine.EventSystems.EventSystem.current;
                    if (es == null) return false;
                    var go = es.currentSelectedGameObject;
                    if (go == null) return false;

                    // Only suppress when the focused widget lives under our panel
                    // (parent walk handles InputField child text objects).
                    var input = go.GetComponent<TMP_InputField>()
                             ?? go.GetComponentInParent<TMP_InputField>();
                    // Focus on a widget that is not an input field, such as a button, does not
                    // suppress input.
                    if (input == null) return false;

                    var panelRoot = ShopUIWindow.Root;
                    if (panelRoot == null) return false;

                    var t = input.transform;
                    // The field must be the panel root or lie under it. Input fields that belong
                    // to other UI leave vanilla commands running.
                    return t == panelRoot.transform || t.IsChildOf(panelRoot.transform);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Harmony calls this once at patch time and attaches Prefix to every method returned.
        /// </summary>
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            var targets = new List<MethodBase>();

            // input systems that must not run while typing
            Add(targets, typeof(HandleOpenVBloodMenuSystem), "OnUpdate");
            Add(targets, typeof(AbilityInputSystem), "OnUpdate");

            AddMenuSystems(targets);

            Plugin.LogInstance.LogInfo($"[ShopUI] menu suppression armed on {targets.Count} method(s)");
            return targets;
        }

        // Exact names; the generic arity suffix is stripped before comparison.
        static readonly string[] MenuSystemNames =
        {
            "MenuInputSystem",
            "OpenHUDMenuSystem",
            "ActionWheelSystem",
            "SpellbookMenuMapperSystem",
            "EmotesMenuMapperSystem",
            "VampirePowersMenuMapperSystem",
            "VBloodTrackingMenuMapperSystem",
            "FullscreenMenuViewMapperSystem",
            "MainMenuCanvasSystem",
            "ToggleHUDDebugMenuSystem",
        };

        /// <summary>
        /// If GetTypes or any step throws, the rest of the scan is abandoned. Targets already
        /// added, including the fixed systems, are kept.
        /// </summary>
        static void AddMenuSystems(List<MethodBase> targets)
        {
            try
            {
                foreach (var type in typeof(ClientChatSystem).Assembly.GetTypes())
                {
                    if (type == null) continue;
                    // generic arity suffix ("SomeSystem`1") would never match
                    var name = type.Name;
                    // For example, "MenuInputSystem`1" becomes "MenuInputSystem" before the
                    // lookup.
                    int backtick = name.IndexOf('`');
                    if (backtick >= 0) name = name.Substring(0, backtick);
                    if (System.Array.IndexOf(MenuSystemNames, name) >= 0)
                    {
                        Add(targets, type, "OnUpdate");
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.LogInstance.LogWarning($"[ShopUI] menu input discovery failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original OnUpdate, so the whole system does not
        /// run for that frame.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix() => !IsTyping;

        /// <summary>
        /// A null type throws inside the try block and is logged as a skip instead of failing
        /// TargetMethods.
        /// </summary>
        static void Add(List<MethodBase> targets, System.Type? type, string methodName)
        {
            try
            {
                // Open generic types have no concrete method to detour.
                if (type!.ContainsGenericParameters)
                {
                    Plugin.LogInstance.LogInfo($"[ShopUI] input suppression skipped: {type.Name} (generic type, patched by keybind guard)");
                    return;
                }
                var method = FindMethod(type, methodName);
                if (method == null || method.ContainsGenericParameters)
                {
                    Plugin.LogInstance.LogWarning($"[ShopUI] input suppression skipped: {type?.FullName}.{methodName}");
                    return;
                }

                // Methods declared inside a generic class are skipped: an IL2CPP
                // detour on them would recurse infinitely.
                if (method.DeclaringType != null && method.DeclaringType.IsGenericType)
                {
                    Plugin.LogInstance.LogInfo($"[ShopUI] input suppression skipped: {type.Name}.{methodName} (declared in generic {method.DeclaringType.Name} - IL2CPP detour would recurse infinitely)");
                    return;
                }

                targets.Add(method);
            }
            catch (System.Exception e)
            {
                Plugin.LogInstance.LogWarning($"[ShopUI] input suppression skipped {type?.Name}.{methodName}: {e.Message}");
            }
        }

        /// <summary>
        /// Walks up the base types, so an OnUpdate inherited from an intermediate class is found.
        /// The first and most derived declaration wins.
        /// </summary>
        static MethodInfo? FindMethod(System.Type type, string methodName)
        {
            // The walk stops at SystemBase and UnityEngine.Object, so their shared OnUpdate is
            // never patched.
            for (var t = type; t != null && t != typeof(SystemBase) && t != typeof(UnityEngine.Object); t = t.BaseType!)
            {
                // EmptyTypes limits the search to the parameterless overload.
                var m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
