using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShopUI.Client.UI;

/// Stable button clicks and hover glow for UI menus,
/// driven by the Input System and a raycast hit test.
internal static class ClickService
{
    /// <summary>
    /// Per-element state. BaseColor is captured from Visual the first time its state changes;
    /// BaseValid false forces a recapture.
    /// </summary>
    private class Target
    {
        public RectTransform Rect;
        public Graphic Visual;
        public string Name;
        public Action Handler;
        public Color BaseColor;
        public bool BaseValid;
        public bool Hovered;
        public bool Pressed;
    }

    private static readonly List<Target> _targets = new();
    private static Target _pressed;
    private static Target _hover;
    private static float _nextHoverCheck;

    public static void Register(RectTransform rect, Graphic visual, string name, Action handler)
    {
        if (rect == null) return;
        // Registering the same rect again replaces the old entry, so each rect has at most one
        // target.
        Unregister(rect);
        _targets.Add(new Target { Rect = rect, Visual = visual, Name = name, Handler = handler });
        var button = rect.GetComponent<Button>();
        // The Button's own tint is turned off so it does not fight the colours set in Paint.
        if (button != null) button.transition = Selectable.Transition.None;
    }

    public static void Unregister(RectTransform rect)
    {
        for (int i = _targets.Count - 1; i >= 0; i--)
            if (_targets[i].Rect == rect) _targets.RemoveAt(i);
    }

    public static void Clear()
    {
        _targets.Clear();
        _pressed = null;
        _hover = null;
    }

    /// <summary>
    /// The next state change takes whatever colour Visual has at that moment as the new base.
    /// </summary>
    public static void ResetBaseColors()
    {
        for (int i = 0; i < _targets.Count; i++) _targets[i].BaseValid = false;
    }

    public static void Tick()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;
        Vector2 pos = mouse.position.ReadValue();

        // click on release if left button is still on the same element
        if (_pressed != null && mouse.leftButton.wasReleasedThisFrame)
        {
            // The press is cleared before the hit test, so a release anywhere ends it. The handler
            // runs only if the release lands on the same target.
            Target pressed = _pressed; _pressed = null;
            if (HitTest(pos) == pressed) Invoke(pressed);
        }
        // Release is handled first, so a release and a new press in one frame still start a fresh
        // press.
        if (_pressed == null && mouse.leftButton.wasPressedThisFrame)
            _pressed = HitTest(pos);

        // hover is not critical: hit test once every 80 ms
        float now = Time.realtimeSinceStartup;
        if (now >= _nextHoverCheck)
        {
            // Between checks _hover keeps its last value, so hover can lag the pointer by up to
            // 0.08 s.
            _nextHoverCheck = now + 0.08f;
            _hover = HitTest(pos);
        }
    }

    private static Target HitTest(Vector2 position)
    {
        var es = EventSystem.current;
        if (es == null) return null;
        var ped = new PointerEventData(es) { position = position };
        var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        es.RaycastAll(ped, results);
        if (results.Count == 0) return null;

        // first hit wins; walk up from it to the nearest registered target
        GameObject hit = results[0].gameObject;
        if (hit == null) return null;
        for (Transform t = hit.transform; t != null; t = t.parent)
        {
            var rect = t.GetComponent<RectTransform>();
            if (rect == null) continue;
            Target target = Find(rect);
            if (target == null) continue;
            var button = target.Rect.GetComponent<Button>();
            // A non-interactable button blocks the hit outright instead of passing it to a
            // registered parent.
            if (button != null && !button.interactable) return null;
            return target;
        }
        return null;
    }

    private static Target Find(RectTransform rect)
    {
        for (int i = 0; i < _targets.Count; i++)
            if (_targets[i].Rect == rect) return _targets[i];
        return null;
    }

    private static void Invoke(Target target)
    {
        try { target.Handler?.Invoke(); }
        catch (Exception e) { Plugin.LogInstance.LogError($"[ShopUI] button '{target.Name}' handler failed: {e}"); }
    }

    private static void Paint()
    {
        // The loop runs backwards because targets whose rect was destroyed are removed in place.
        for (int i = _targets.Count - 1; i >= 0; i--)
        {
            var target = _targets[i];
            if (target.Rect == null) { _targets.RemoveAt(i); continue; }
            if (target.Visual == null) continue;
            bool pressed = _pressed == target;
            bool hover = _hover == target;
            // Colours change only when the state flips, so a colour set elsewhere stays until the
            // next hover or press change.
            if (pressed == target.Pressed && hover == target.Hovered) continue;
            target.Pressed = pressed;
            target.Hovered = hover;
            if (!target.BaseValid) { target.BaseColor = target.Visual.color; target.BaseValid = true; }
            Color basec = target.BaseColor;
            // Pressed is 65% brightness with alpha kept, e.g. r 0.8 becomes 0.52.
            if (pressed) target.Visual.color = new Color(basec.r * 0.65f, basec.g * 0.65f, basec.b * 0.65f, basec.a);
            else if (hover)
            {
                // Hover blends 22% toward Neon, then brightens 5% and caps at 1. For base r 0.2
                // and neon r 1.0: 0.2 + 0.8*0.22 = 0.376, then *1.05 = 0.395.
                float w = 0.22f; Color n = UiSkin.Neon;
                float r = basec.r + (n.r - basec.r) * w, g = basec.g + (n.g - basec.g) * w, b = basec.b + (n.b - basec.b) * w;
                target.Visual.color = new Color(Math.Min(1f, r * 1.05f), Math.Min(1f, g * 1.05f), Math.Min(1f, b * 1.05f), basec.a);
            }
            else target.Visual.color = basec;
        }
    }
}
