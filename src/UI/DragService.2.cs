using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ShopUI.Client.UI;

/// Window dragging through the new Input System.
internal static class DragService
{
    private static RectTransform _window;
    private static RectTransform _fallbackSpace;
    private static Func<Vector2, Vector2> _clamp;
    private static Action _ended;
    private static Vector2 _grabOffset;

    public static bool Dragging { get; private set; }

    public static void Tick(RectTransform window, Transform handle, Func<Vector2, Vector2> clamp, Action ended, RectTransform fallbackSpace)
    {
        if (window == null || handle == null) return;
        // While one window is being dragged, ignore the others.
        if (Dragging && _window != window) return;

        var es = EventSystem.current;
        if (es == null) return;
        var mouse = Mouse.current;
        if (mouse == null) return;

        if (!Dragging)
        {
            // A drag starts only on the frame the button goes down over the handle or one of its
            // children. Every raycast hit is checked, not only the topmost.
            if (!mouse.leftButton.wasPressedThisFrame) return;
            if (!PointerOver(es, handle)) return;
            RectTransform space = DragSpace(window, fallbackSpace);
            if (space == null) return;
            _window = window;
            _fallbackSpace = fallbackSpace;
            _clamp = clamp;
            _ended = ended;
            Dragging = true;
            // offset: not jump on mouse center, grab at the spot where user pressed
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(space, mouse.position.ReadValue(),
                CanvasCamera(space), out Vector2 local))
                _grabOffset = local - window.anchoredPosition;
            // The window does not move on the frame the drag starts.
            return;
        }

        // The space is looked up again every frame. If the window loses its parent rect and there
        // is no fallback, the drag is cancelled.
        RectTransform space2 = DragSpace(_window, _fallbackSpace);
        if (space2 == null) { Cancel(_window); return; }
        if (mouse.leftButton.isPressed &&
            RectTransformUtility.ScreenPointToLocalPointInRectangle(space2, mouse.position.ReadValue(),
                CanvasCamera(space2), out Vector2 local2))
        {
            _window.anchoredPosition = _clamp != null ? _clamp(local2 - _grabOffset) : local2 - _grabOffset;
        }
        if (mouse.leftButton.wasReleasedThisFrame)
        {
            // The callback is saved and state cleared first, so ended sees Dragging false.
            Action end = _ended;
            Cancel(_window);
            end?.Invoke();
        }
    }

    /// <summary>
    /// Does nothing unless this window is the one being dragged. ended is not invoked.
    /// </summary>
    public static void Cancel(RectTransform window)
    {
        if (!Dragging || _window != window) return;
        Dragging = false;
        _window = null;
        _fallbackSpace = null;
        _clamp = null;
        _ended = null;
    }

    private static RectTransform DragSpace(RectTransform window, RectTransform fallbackSpace)
    {
        Transform parent = window.parent;
        RectTransform parentRect = parent != null ? parent.GetComponent<RectTransform>() : null;
        // The parent's RectTransform wins; fallbackSpace is used only when there is none.
        return parentRect != null ? parentRect : fallbackSpace;
    }

    // Gets the rendering camera of the nearest canvas (null is OK in ScreenSpaceOverlay).
    private static Camera CanvasCamera(RectTransform space)
    {
        Canvas canvas = space.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-to-local conversion.
        return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    }

    private static bool PointerOver(EventSystem es, Transform root)
    {
        var ped = new PointerEventData(es) { position = Mouse.current.position.ReadValue() };
        var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        es.RaycastAll(ped, results);
        for (int i = 0; i < results.Count; i++)
        {
            GameObject hit = results[i].gameObject;
            if (hit != null && hit.transform.IsChildOf(root)) return true;
        }
        return false;
    }
}
