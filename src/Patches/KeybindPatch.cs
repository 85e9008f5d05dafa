/*
 * Reads configured shortcut names each frame and maps them to panel toggling and admin auth
 * requests. Names are matched through a fixed table of supported keys, so any other configured
 * name never fires. Shortcuts are ignored before Core initialisation, while the gate refuses, and
 * while any text field has focus. Errors are logged rather than thrown, so the game's update
 * continues.
 */
using HarmonyLib;
using ProjectM.UI;
using ShopUI.Client.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ShopUI.Client.Patches
{
    [HarmonyPatch]
    internal static class KeybindPatch
    {
        [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Prefix()
        {
            // An exception from Tick is reported and not propagated into the game's update.
            try { Tick(); }
            catch (System.Exception e) { Plugin.LogInstance.LogError($"[ShopUI] keybind failed: {e.Message}"); }
        }

        static void Tick()
        {
            // Every shortcut here relies on initialised client state.
            if (!Core.Initialized) return;

            if (Plugin.VerboseDiagnostics)
                InputGate.Diagnose();

            var kb = Keyboard.current;
            if (kb == null) return;

            // Checked after the keyboard lookup, so a missing keyboard exits first.
            if (!InputGate.ShouldProcessKeybinds()) return;

            // Ignore ALL shortcut keys while the player is typing in any text field.
            if (UiHelpers.AnyTextInputFocused) return;

            // Opening and closing share one key: the current IsOpen state picks which call runs.
            if (WasPressed(kb, Plugin.KeyTogglePanel))
            {
                if (InputTrace.HudMenuOpen())
                {
                    Plugin.LogInstance.LogInfo("[ShopUI] keybind ignored: vanilla menu is open");
                    // Returning here also skips the admin checks below for this frame.
                    return;
                }
                Plugin.LogInstance.LogInfo("[ShopUI] keybind toggle panel");
                if (ShopUIWindow.IsOpen)
                    ShopUIWindow.Close();
                else
                    ShopUIWindow.Open();
            }

            // Each check is independent, so several shortcuts can fire in the same frame if bound
            // keys are pressed together.
            if (WasPressed(kb, Plugin.KeyAdminAuth))
            {
                Plugin.LogInstance.LogInfo("[ShopUI] keybind admin auth");
                AdminAuth.SendAdminAuth();
            }

            if (WasPressed(kb, Plugin.KeyAdminRemove))
            {
                Plugin.LogInstance.LogInfo("[ShopUI] keybind admin remove");
                AdminAuth.SendDeauthAdmin();
            }

        }

        /// <summary>
        /// Uses isPressed, which reflects keys held right now, unlike the per-frame presses the
        /// shortcut checks use.
        /// </summary>
        internal static void DumpKeyLayout(Keyboard keyboard)
        {
            if (keyboard == null) return;
            Plugin.LogInstance.LogInfo($"[ShopUI] keys: toggle={Plugin.KeyTogglePanel} auth={Plugin.KeyAdminAuth} remove={Plugin.KeyAdminRemove} | num5={keyboard.numpad5Key.isPressed} num9={keyboard.numpad9Key.isPressed} digit5={keyboard.digit5Key.isPressed} digit9={keyboard.digit9Key.isPressed} x={keyboard.xKey.isPressed}");
        }

        static bool WasPressed(Keyboard keyboard, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // The name is trimmed and lowercased, so " NumPad5 " matches "numpad5"; any name
            // outside the table yields false.
            return name.Trim().ToLowerInvariant() switch
            {
                "x" => keyboard.xKey.wasPressedThisFrame,
                "numpad5" => keyboard.numpad5Key.wasPressedThisFrame,
                "numpad9" => keyboard.numpad9Key.wasPressedThisFrame,
                "digit5" => keyboard.digit5Key.wasPressedThisFrame,
                "digit9" => keyboard.digit9Key.wasPressedThisFrame,
                "numpad0" => keyboard.numpad0Key.wasPressedThisFrame,
                "numpad1" => keyboard.numpad1Key.wasPressedThisFrame,
                "digit0" => keyboard.digit0Key.wasPressedThisFrame,
                "digit1" => keyboard.digit1Key.wasPressedThisFrame,
                "f5" => keyboard.f5Key.wasPressedThisFrame,
                "f9" => keyboard.f9Key.wasPressedThisFrame,
                _ => false
            };
        }
    }
}
