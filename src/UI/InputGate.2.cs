using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace ShopUI.Client.UI
{
    internal static partial class InputGate
    {
        private static uint _lastUpdateCountA;
        private static uint _lastUpdateCountB;
        private static float _lastTimeA;
        private static float _lastTimeB;
        private static int _diagTicks;

        public static bool ShouldProcessA() => ShouldProcess(false);
        public static bool ShouldProcessB() => ShouldProcess(true);

        // Read the input system's update count; 0 if it is unavailable.
        private static uint Count()
        {
            try { return UnityEngine.InputSystem.LowLevel.InputState.updateCount; }
            catch { return 0U; }
        }

        /// <summary>Every 120 calls, log the input update count, frame count and unscaled time
        /// for combinations not yet seen.</summary>
        public static void Diagnose()
        {
            _diagTicks++;
            // Logs on every 120th call only, so at one call per frame that is about once every two
            // seconds at 60 fps.
            if (_diagTicks % 120 != 0) return;

            uint ua = 0U;
            // If reading fails, the value stays 0 and the line is still logged.
            try { ua = InputState.updateCount; } catch { }
            int fc = 0;
            float tm = 0f;
            try { fc = Time.frameCount; tm = Time.unscaledTime; } catch { }
            string line = $"{ua}/{fc}";
            // The key is update count plus frame count; unscaled time is logged but not part of
            // the key.
            if (!_seen.Add(line)) return;
            // Clearing past 20 entries keeps the set small, at the cost of logging earlier pairs
            // again.
            if (_seen.Count > 20) _seen.Clear();
            Plugin.LogInstance.LogInfo(
                $"[ShopUI] diag: inputUpdateCount={ua}, frameCount={fc}, unscaledTime={tm:F3}");
        }

        private static readonly HashSet<string> _seen = new HashSet<string>();
    }
}
