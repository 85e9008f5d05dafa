/*
 * Drives the mod's per-frame work from inside ClientChatSystem's update. Key tracking and input
 * flushing run only while InputSuppressionPatch reports the UI owns the keyboard, so the trace
 * history holds just those keys. The remaining UI ticks run on every passing frame.
 */
using HarmonyLib;
using ProjectM.UI;
using ShopUI.Client.Net;
using ShopUI.Client.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.Patches
{
    [HarmonyPatch]
    internal static class InputWatcherPatch
    {
        [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)] // run after the other prefixes on this method
        static void Prefix()
        {
            // When the gate says no, the bridge and every UI tick are skipped for this frame.
            if (!InputGate.ShouldProcessWatchers()) return;
            BridgeClient.Pump();

            if (InputSuppressionPatch.IsTyping)
            {
                InputActionObserver.Tick();
                GameInputState.Flush();
                InputTrace.TrackKeys();
            }

            InputTrace.Tick();
            UiHelpers.Tick();
            Toast.Tick();
            NamePlates.Tick();
            NamePlates.RequestStatePeriodically();
            ClickService.Tick();
            HudButton.Tick();
            GameInputSuppressor.Tick();
            ShopUIWindow.TickDrag();
            ShopUIWindow.TickBlocker();
            ItemPicker.TickDrag();
            SelectList.TickDrag();
        }
    }
}
