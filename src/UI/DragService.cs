/*
 * Drags one window at a time with the mouse. A left press over the handle arms the drag and
 * records the grab offset in the window's parent space. Later ticks move anchoredPosition through
 * the optional clamp, and releasing the button ends the drag and fires the ended callback. The
 * static fields keep the active window and its callbacks between ticks, so each window's per-frame
 * code passes its own arguments to Tick and calls Cancel when it closes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System;

namespace ShopUI.Client.UI;

// Window drag, driven by polling the Mouse device - the same way ClickService detects
// clicks. Grab offset keeps the window where it was grabbed.
internal static class DragService
{
    private static RectTransform _window;
    private static RectTransform _fallbackSpace;
    private static Func<Vector2, Vector2> _clamp;
    private static Action _ended;
    /// <summary>
    /// The pointer position minus anchoredPosition at press time, in drag-space coordinates.
    /// Subtracting it later keeps the grabbed point under the cursor.
    /// </summary>
    private static Vector2 _grabOffset;
    private static Vector2 _pressPosition;

    public static bool Dragging { get; private set; }

    // True when the last drag actually MOVED the window (beyond the movement threshold) -
    // callers use it to tell a drag from a plain click on a title that is itself a button.
    public static bool Moved { get; private set; }

    // clamp maps the candidate position back onto the screen; ended fires once on release
    // (used to persist the final position without burdening the config every frame).
    public static void Tick( RectTransform window, Transform handle,
                             Func<Vector2, Vector2> clamp, Action ended,
                             RectTransform fallbackSpace )
    {
        if( window == null || handle == null )
            return;

        // While one window is being dragged, ticks for other windows are ignored.
        if( Dragging && _window != window )
            return;
        var eventSystem = EventSystem.current;
        if( eventSystem == null )
            return;
        var mouse = Mouse.current;
        if( mouse == null )
            return;

        if( !Dragging )
        {
            if( !mouse.leftButton.wasPressedThisFrame )
                return;

            // Only a press ON the handle arms the drag.
            if( !PointerOver( eventSystem, handle ) )
                return;

            // Positions are converted in the window's parent space (or the fallback space).
            RectTransform space = DragSpace( window, fallbackSpace );
            if( space == null )
                return;

            _window = window;
            _fallbackSpace = fallbackSpace;
            _clamp = clamp;
            _ended = ended;
            Dragging = true;
            Moved = false;
            _pressPosition = mouse.position.ReadValue();

            // For example, a press at local (300, 200) on a window anchored at (250, 180) gives an
            // offset of (50, 20), so moving the pointer to (400, 260) places the window at (350,
            // 240).
            if( RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    space, mouse.position.ReadValue(), CanvasCamera( space ), out Vector2 pressLocal ) )
                _grabOffset = pressLocal - window.anchoredPosition;

            return;
        }

        // The drag space is resolved again on each tick. If it is gone, the drag is cancelled
        // without calling the ended callback.
        RectTransform dragSpace = DragSpace( _window, _fallbackSpace );
        if( dragSpace == null )
        {
            Cancel( _window );
            return;
        }

        if( mouse.leftButton.isPressed
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                dragSpace, mouse.position.ReadValue(), CanvasCamera( dragSpace ), out Vector2 local ) )
        {
            // Movement past a small radius marks a real drag (callers suppress the
            // title-button click when the user dragged instead of pressing).
            if( !Moved && Vector2.Distance( mouse.position.ReadValue(), _pressPosition ) > 8f )
                Moved = true;

            _window.anchoredPosition = _clamp != null
                ? _clamp( local - _grabOffset )
                : local - _grabOffset;
        }

        if( mouse.leftButton.wasReleasedThisFrame )
        {
            // The callback is captured before Cancel clears _ended and is invoked afterwards, so
            // it runs with Dragging already false.
            Action final = _ended;
            Cancel( _window );
            final?.Invoke();
        }
    }

    // Abort the drag without firing the done-callback - a window that closes mid-drag
    // must not carry a dangling drag into its next life.
    public static void Cancel( RectTransform window )
    {
        // Ignored unless this window owns the active drag. Moved is left unchanged so callers can
        // still read it.
        if( !Dragging || _window != window )
            return;

        Dragging = false;
        _window = null;
        _fallbackSpace = null;
        _clamp = null;
        _ended = null;
    }

    private static RectTransform DragSpace( RectTransform window, RectTransform fallbackSpace )
    {
        Transform parentTransform = window.parent;
        RectTransform parent = parentTransform != null ? parentTransform.GetComponent<RectTransform>() : null;
        // The parent's RectTransform takes precedence; fallbackSpace is used only when the window
        // has no RectTransform parent.
        return parent != null ? parent : fallbackSpace;
    }

    // Overlay canvases use no camera; other render modes use the canvas's worldCamera.
    private static Camera CanvasCamera( RectTransform space )
    {
        Canvas canvas = space.GetComponentInParent<Canvas>();
        return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
    }

    private static bool PointerOver( EventSystem es, Transform root )
    {
        // Any hit counts, not just the topmost, as long as it is the handle or one of its
        // descendants.
        var data = new PointerEventData( es ) { position = Mouse.current.position.ReadValue() };
        var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
        es.RaycastAll( data, hits );
        for( int i = 0; i < hits.Count; i++ )
        {
            GameObject hit = hits[i].gameObject;
            if( hit == null )
                continue;

            Transform t = hit.transform;
            if( t == root || t.IsChildOf( root ) )
                return true;
        }

        return false;
    }
}
