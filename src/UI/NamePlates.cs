/*
 * Keeps one camera-facing world-space text plate above each placed merchant listed in
 * PublicState.Merchants. Tick runs once per frame: it first destroys plates whose merchant is gone
 * or unplaced, then creates, renames and moves plates through Create and Place. Plates are keyed
 * by merchant Id in a static dictionary and parented under one shared hidden root from EnsureRoot.
 * RequestStatePeriodically is separate from Tick and only asks the server for state while the
 * merchant list is empty.
 */
using System;
using System.Collections.Generic;
using ShopUI.Client.Services;
using ShopUI.Shared;
using TMPro;
using UnityEngine;

namespace ShopUI.Client.UI
{
    /// <summary>
    /// Floating merchant name plates. Every placed merchant gets a small text plate hovering above
    /// its position that always faces the camera. The plates are plain WorldSpace canvases
    /// reused across frames; merchants that get removed or unplaced have their plate destroyed.
    /// Positions come from <see cref="PublicState"/>.
    /// </summary>
    internal static class NamePlates
    {
        private sealed class Plate
        {
            /// <summary>
            /// Root carries the Canvas and RectTransform; Label is its only child text.
            /// </summary>
            public GameObject Root;
            public TextMeshProUGUI Label;
            /// <summary>
            /// Last name written to Label; starts null, so the first Tick always writes the text.
            /// </summary>
            public string Text;
            /// <summary>
            /// Cached merchant anchor position; Place adds Height to Y.
            /// </summary>
            public float X, Y, Z;
        }

        /// <summary>
        /// Keyed by merchant Id, so two merchants sharing an Id share one plate, and the later one
        /// in the list decides its text and position.
        /// </summary>
        private static readonly Dictionary<string, Plate> _plates = new Dictionary<string, Plate>();
        private static GameObject _root;

        private const float Height = 2.1f;  // world units above the merchant anchor point
        private const float Scale = 0.01f;  // RectTransform units -> world units

        /// <summary>
        /// Called from the plugin's Update loop. Removes stale plates, then creates, renames and
        /// positions a plate for every placed merchant.
        /// </summary>
        public static void Tick()
        {
            try
            {
                List<MerchantDto> merchants = PublicState.Merchants;
                if (merchants == null) return;

                // Drop plates whose merchant was deleted or unplaced.
                var stale = new List<string>();
                // Ids are collected first and removed afterwards because Remove changes the
                // dictionary, and changing it while enumerating Keys would throw.
                foreach (string id in _plates.Keys)
                {
                    // Find is a linear scan, so this pass costs plates times merchants
                    // comparisons.
                    MerchantDto m = Find(merchants, id);
                    if (m == null || !m.Placed) stale.Add(id);
                }
                foreach (string id in stale) Remove(id);

                for (int i = 0; i < merchants.Count; i++)
                {
                    MerchantDto m = merchants[i];
                    if (m == null || !m.Placed) continue;
                    // An empty Id is skipped because it is the dictionary key and part of the
                    // GameObject name.
                    if (string.IsNullOrEmpty(m.Id)) continue;

                    string name = (m.Name ?? string.Empty).Trim();
                    // A blank or whitespace-only name falls back to a fixed default label.
                    if (name.Length == 0) name = "Торговец";

                    if (!_plates.TryGetValue(m.Id, out Plate plate))
                    {
                        plate = Create(m.Id);
                        _plates[m.Id] = plate;
                    }

                    // The text is compared so the label is only rewritten when the name actually
                    // changes.
                    if (plate.Text != name)
                    {
                        plate.Text = name;
                        if (plate.Label != null) plate.Label.text = name;
                    }

                    if (plate.X != m.X || plate.Y != m.Y || plate.Z != m.Z)
                    {
                        plate.X = m.X; plate.Y = m.Y; plate.Z = m.Z;
                    }

                    // Place runs every tick, not only when the position changes, so the plate
                    // keeps turning to face a moving camera.
                    Place(plate);
                }
            }
            catch (Exception ex) { Plugin.LogInstance.LogError($"[ShopUI] name plates failed: {ex.Message}"); }
        }

        public static void Clear()
        {
            // Keys are copied because Remove edits the dictionary; the shared root object is kept.
            var keys = new List<string>(_plates.Keys);
            foreach (string id in keys) Remove(id);
        }

        private static readonly float SyncInterval = 10f;
        /// <summary>
        /// Starts at 0, so the first eligible call sends a request at once; for example a send at 3
        /// s blocks further sends until 13 s.
        /// </summary>
        private static float _nextSync;

        /// <summary>
        /// While no merchants are known, asks the server for the public state at most once every
        /// <see cref="SyncInterval"/> seconds.
        /// </summary>
        public static void RequestStatePeriodically()
        {
            try
            {
                if (!Core.Initialized) return;
                // Once any merchant is known, no more requests are sent until the list is empty
                // again.
                if (PublicState.Merchants.Count > 0) return;
                float now = UnityEngine.Time.unscaledTime;
                if (now < _nextSync) return;
                _nextSync = now + SyncInterval;
                Net.BridgeClient.Send(new Shared.Payload { Type = "publicstate" });
            }
            catch (Exception ex) { Plugin.LogInstance.LogError($"[ShopUI] state sync failed: {ex.Message}"); }
        }

        // ---------------------------------------------------------------- building

        private static Plate Create(string id)
        {
            EnsureRoot();
            var root = new GameObject("ShopUI.NamePlate." + id) { layer = 5 /* UI */ };
            // The plate is hidden from the hierarchy and not saved with the scene.
            root.hideFlags = HideFlags.HideAndDontSave;
            // Passing false keeps local values, so the scale set below is relative to the root.
            root.transform.SetParent(_root.transform, false);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;   // plain world-space canvas, no HUD wrapper
            RectTransform rt = root.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(360f, 60f);
            // At this scale the 360 by 60 rect is 3.6 by 0.6 world units.
            rt.localScale = Vector3.one * Scale;

            var textObj = new GameObject("Text") { layer = 5 };
            textObj.hideFlags = HideFlags.HideAndDontSave;
            textObj.transform.SetParent(root.transform, false);
            // A new GameObject has only a plain Transform, so the RectTransform must be added
            // before anchoring.
            RectTransform trt = textObj.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            TextMeshProUGUI label = textObj.AddComponent<TextMeshProUGUI>();
            label.text = "";
            label.font = Widgets.Font;
            label.fontSize = 34f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(1f, 0.93f, 0.72f);
            // The plate does not block UI raycasts, so it never takes clicks.
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            // Any failure while setting the outline is ignored, and the plate is shown without
            // one.
            try { label.SetOutlineColor(new Color32(0, 0, 0, 255)); label.SetOutlineThickness(0.22f); } catch { }

            Plugin.LogInstance.LogInfo($"[ShopUI] name plate created for '{id}'");
            return new Plate { Root = root, Label = label };
        }

        private static void Place(Plate plate)
        {
            if (plate?.Root == null) return;
            RectTransform rt = plate.Root.GetComponent<RectTransform>();
            if (rt == null) return;
            // For example, a merchant at (10, 5, -3) gets its plate at (10, 7.1, -3).
            rt.position = new Vector3(plate.X, plate.Y + Height, plate.Z);
            // Without a camera the plate is still moved, but it keeps its last rotation.
            Camera cam = MainCamera();
            if (cam == null) return;

            // A WorldSpace canvas faces along its own local +Z: point it at the camera, then flip it.
            Transform t = plate.Root.transform;
            t.LookAt(cam.transform.position, Vector3.up);
            t.Rotate(0f, 180f, 0f);
        }

        private static void Remove(string id)
        {
            if (!_plates.TryGetValue(id, out Plate plate)) return;
            // Destroy takes effect at the end of the frame; the entry is removed from the
            // dictionary even if Destroy throws.
            try { if (plate.Root != null) UnityEngine.Object.Destroy(plate.Root); } catch { }
            _plates.Remove(id);
            Plugin.LogInstance.LogInfo($"[ShopUI] name plate removed for '{id}'");
        }

        private static void EnsureRoot()
        {
            // Unity's overloaded null check also treats a destroyed root as null, so a destroyed
            // root is built again.
            if (_root != null) return;
            _root = new GameObject("ShopUI.NamePlates") { layer = 5 };
            _root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }

        private static Camera MainCamera()
        {
            try { Camera main = Camera.main; if (main != null) return main; } catch { }
            // Falls back to the camera from ProjectM.CameraManager and returns null if that call
            // throws too.
            try { return ProjectM.CameraManager.GetCamera(); } catch { return null; }
        }

        private static MerchantDto Find(List<MerchantDto> merchants, string id)
        {
            for (int i = 0; i < merchants.Count; i++)
            {
                MerchantDto m = merchants[i];
                // Returns the first matching entry; null entries are skipped.
                if (m != null && m.Id == id) return m;
            }
            return null;
        }
    }
}
