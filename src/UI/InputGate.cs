/*
 * Gates the polled mouse handling so it runs at most once per input update, with two separate
 * entry points: A for the shared watchers and B for an independent latch. Both forward to
 * ShouldProcess with a flag that picks the gate. It also offers throttled, de-duplicated logging
 * of the input update counter against Unity's frame count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// Once-per-update gate for the polling mouse simulation, using two Input System update counters.
    /// Count A is shared by the regular watchers; count B is an independent latch.
    /// </summary>
    internal static partial class InputGate
    {
        private static System.UInt32 _lastUpdateCountA;
        private static System.UInt32 _lastUpdateCountB;

        private static float _lastTimeA;

        private static float _lastTimeB;

        private static int _diagTicks;

        private static readonly HashSet<string> _seen = new();

        /// <summary>
        /// Shared watcher gate using count A.
        /// </summary>
        public static bool ShouldProcessA()
        {
            return ShouldProcess(false);
        }

        /// <summary>
        /// Independent latch using count B.
        /// </summary>
        public static bool ShouldProcessB()
        {
            return ShouldProcess(true);
        }

        /// <summary>
        /// True at most once per input update for the chosen gate. When the counter reads 0, the
        /// frame's unscaled time stands in for it.
        /// </summary>
        private static bool ShouldProcess(bool useB)
        {
            System.UInt32 count = Count();
            if (count == 0)
            {
                float now = Time.unscaledTime;
                ref float lastTime = ref useB ? ref _lastTimeB : ref _lastTimeA;
                if (now == lastTime)
                    return false;
                lastTime = now;
                return true;
            }
            ref System.UInt32 last = ref useB ? ref _lastUpdateCountB : ref _lastUpdateCountA;
            if (count == last)
                return false;
            last = count;
            return true;
        }

        /// <summary>
        /// Current Input System update stamp. Zero means the counter is unavailable this frame.
        /// </summary>
        private static System.UInt32 Count()
        {
            // Any exception while reading the counter gives 0, the value that marks the counter as
            // unavailable.
            try { return UnityEngine.InputSystem.LowLevel.InputState.updateCount; }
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
            System.UInt32 uc = 0;
            // Each read is guarded on its own, so a failing source leaves its value at 0 and the
            // log line is still written.
            try { uc = UnityEngine.InputSystem.LowLevel.InputState.updateCount; }
            catch {}
            int fc = 0;
            float unscaled = 0f;
            try
            {
                fc = Time.frameCount;
                unscaled = Time.unscaledTime;
            }
            catch {}
            string key = $"{uc}/{fc}";
            // The update-count/frame-count pair is the key, and a pair that was already logged is
            // skipped.
            if (!_seen.Add(key))
                return;
            // Once the set grows past 20 entries it is emptied, including the key just added, so
            // earlier pairs can be logged again.
            if (_seen.Count > 20)
                _seen.Clear();
            Plugin.LogInstance.LogInfo(
                $"[ShopUI] diag: inputUpdateCount={uc}, frameCount={fc}, unscaledTime={unscaled:F3}");
        }
    }
}
