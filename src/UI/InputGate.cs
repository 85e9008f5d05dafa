/*
 * Gates the polled mouse handling so it runs at most once per input update, with two separate
 * entry points: one for the keybinds and one for the per-frame watchers. Both forward to
 * ShouldProcess with a flag that picks the gate. It also offers throttled, de-duplicated logging
 * of the input update counter against Unity's frame count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// Once-per-update gate for the polling mouse simulation, using two Input System update counters,
    /// one for the keybinds and one for the watchers, so neither gate consumes the other's update.
    /// </summary>
    internal static partial class InputGate
    {
        private static uint _lastKeybindUpdateCount;
        private static uint _lastWatcherUpdateCount;

        private static float _lastKeybindTime;

        private static float _lastWatcherTime;

        private static int _diagTicks;

        private static readonly HashSet<string> _seen = new();

        /// <summary>
        /// Keybind gate.
        /// </summary>
        public static bool ShouldProcessKeybinds()
        {
            return ShouldProcess(false);
        }

        /// <summary>
        /// Per-frame watcher gate.
        /// </summary>
        public static bool ShouldProcessWatchers()
        {
            return ShouldProcess(true);
        }

        /// <summary>
        /// True at most once per input update for the chosen gate. When the counter reads 0, the
        /// frame's unscaled time stands in for it.
        /// </summary>
        private static bool ShouldProcess(bool watchers)
        {
            uint count = Count();
            if (count == 0)
            {
                float now = Time.unscaledTime;
                ref float lastTime = ref watchers ? ref _lastWatcherTime : ref _lastKeybindTime;
                if (now == lastTime)
                    return false;
                lastTime = now;
                return true;
            }
            ref uint last = ref watchers ? ref _lastWatcherUpdateCount : ref _lastKeybindUpdateCount;
            if (count == last)
                return false;
            last = count;
            return true;
        }

        /// <summary>
        /// Current Input System update stamp. Zero means the counter is unavailable this frame.
        /// </summary>
        private static uint Count()
        {
            // Any exception while reading the counter gives 0, the value that marks the counter as
            // unavailable.
            try { return InputState.updateCount; }
            catch { return 0; }
        }

        /// <summary>
        /// Logs the input update count and frame count once every 120 calls, skipping readings already logged.
        /// </summary>
        public static void Diagnose()
        {
            _diagTicks++;
            // Only every 120th call continues; for example, calls 120, 240 and 360 reach the log
            // path.
            if (_diagTicks % 120 != 0)
                return;
            uint updateCount = 0;
            // Each read is guarded on its own, so a failing source leaves its value at 0 and the
            // log line is still written.
            try { updateCount = InputState.updateCount; }
            catch {}
            int frameCount = 0;
            float unscaled = 0f;
            try
            {
                frameCount = Time.frameCount;
                unscaled = Time.unscaledTime;
            }
            catch {}
            string key = $"{updateCount}/{frameCount}";
            // The update-count/frame-count pair is the key, and a pair that was already logged is
            // skipped.
            if (!_seen.Add(key))
                return;
            // Once the set grows past 20 entries it is emptied, including the key just added, so
            // earlier pairs can be logged again.
            if (_seen.Count > 20)
                _seen.Clear();
            Plugin.LogInstance.LogInfo(
                $"[ShopUI] diag: inputUpdateCount={updateCount}, frameCount={frameCount}, unscaledTime={unscaled:F3}");
        }
    }
}
